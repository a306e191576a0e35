/*
 * Checks each frame whether the player has fallen below a height measured against the floating
 * world origin. If so, it locks input, freezes the body, ends any grapple, drops any held
 * collectable, detaches tethers and shows the death screen. One of two public respawn methods then
 * undoes the locks, moves the player to the active respawn station or to the fixed start point,
 * and hides the UI. The dead flag stops a second death until a respawn clears it.
 */
using UnityEngine;

public class PlayerDeath : MonoBehaviour
{
    public Transform player;
    PlayerInteract playerInteract;

    public float deathHeight;
    bool dead;
    public GameObject deathCanvas;
    public GameObject respawnStationButton;
    public Vector3 startRespawnPoint;
    public GameObject partSpawner;

    void Awake()
    {
        // The player must be assigned, since every other method reaches the player's systems
        // through this cached reference.
        playerInteract = player.GetComponent<PlayerInteract>();
    }
    void Update()
    {
        // Subtracting the origin's height keeps the threshold fixed in world terms while the
        // origin shifts; for example, a player at -50 with the origin at -40 gives -10, which
        // triggers death when deathHeight is -5.
        if (!dead && player.position.y - FloatingWorldOrigin.origin.position.y < deathHeight)
        {
            InitiateDeath();
        }
    }

    public void InitiateDeath()
    {
        dead = true;
        //lock controls and make kinematic
        playerInteract.InteractionLockRequests++;
        // Each lock counter is raised once here and lowered by a respawn, which then forces all of
        // them to zero.
        playerInteract.playerLook.RotationLockRequests++;
        playerInteract.playerLook.ZoomLockRequests++;
        // A kinematic body stops physics from moving the player while the death screen is open.
        playerInteract.playerMovement.Rigidbody.isKinematic = true;

        if (playerInteract.GetComponent<GrapplingHook>())
        {
            playerInteract.GetComponent<GrapplingHook>().EndGrapple();
        }

        if (playerInteract.currentCollectable != null)
        {
            playerInteract.currentCollectable.Drop();
        }

        //show ui
        deathCanvas.SetActive(true);
        (deathCanvas.transform as RectTransform).anchoredPosition = new Vector2(0, playerInteract.ScreenBottom);
        playerInteract.EnableCursor(playerInteract.playerCanvas);

        // The station respawn button is shown only when a respawn station is set.
        respawnStationButton.SetActive(playerInteract.respawnStation);

        for (int i = 0; i < player.childCount; i++)
        {
            if (player.GetChild(i).TryGetComponent(out Tether tether))
            {
                // Passing null detaches each tether attached to the player.
                tether.OnConnectedRigidbodyChanged(null);
            }
        }
    }

    public void RespawnAtRespawnStation()
    {
        //unlock controls and activate rigidbody
        playerInteract.InteractionLockRequests--;
        playerInteract.playerLook.RotationLockRequests--;
        playerInteract.playerLook.ZoomLockRequests--;
        playerInteract.playerMovement.Rigidbody.isKinematic = false;
        // The player restarts with a small downward velocity.
        playerInteract.playerMovement.Rigidbody.velocity = Vector3.down;

        //move and hide ui
        player.localPosition = playerInteract.respawnStation.transform.TransformPoint(playerInteract.respawnStation.respawnPoint) - FloatingWorldOrigin.origin.position;
        dead = false;
        deathCanvas.SetActive(false);
        playerInteract.DisableCursor();

        //sanity reset of interaction locking
        playerInteract.InteractionLockRequests = 0;
        playerInteract.playerLook.RotationLockRequests = 0;
        playerInteract.playerLook.ZoomLockRequests = 0;
    }
    public void RespawnAtStart()
    {
        //unlock controls and activate rigidbody
        playerInteract.InteractionLockRequests--;
        playerInteract.playerLook.RotationLockRequests--;
        playerInteract.playerLook.ZoomLockRequests--;
        playerInteract.playerMovement.Rigidbody.isKinematic = false;

        //move and hide ui
        player.localPosition = startRespawnPoint;
        dead = false;
        deathCanvas.SetActive(false);
        playerInteract.DisableCursor();

        //sanity reset of interaction locking
        playerInteract.InteractionLockRequests = 0;
        playerInteract.playerLook.RotationLockRequests = 0;
        playerInteract.playerLook.ZoomLockRequests = 0;

        //spawn more parts so the player isn't permanently stuck on one point
        Instantiate(partSpawner, FloatingWorldOrigin.origin).transform.localPosition = startRespawnPoint + Vector3.up * 5;
    }
}
