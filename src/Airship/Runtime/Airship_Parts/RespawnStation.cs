/*
 * An interactable airship part that makes itself the player's single active respawn station,
 * switching off the previous station's renderer and spin.
 */
using UnityEngine;

public class RespawnStation : AirshipPart, IInteractable
{
    public GameObject activeRenderer;
    public Transform spinObject;
    public Vector3 respawnPoint;
    public float rotateSpeed;
    public bool isActive;

    public void Interact(PlayerInteract playerInteract)
    {
        if (playerInteract.respawnStation)
        {
            playerInteract.respawnStation.activeRenderer.SetActive(false);
            playerInteract.respawnStation.isActive = false;
        }
        playerInteract.respawnStation = this;
        playerInteract.respawnStation.isActive = true;
        playerInteract.respawnStation.activeRenderer.SetActive(true);
    }

    protected override void Update()
    {
        base.Update();
        // Only the active station spins, at rotateSpeed degrees per second about its local y axis.
        if (isActive)
        {
            spinObject.Rotate(0, rotateSpeed * Time.deltaTime, 0);
        }
    }
}
