/*
 * Aimable mount that fires and reels in a Harpoon while a player inspects it. BeginInteract hooks
 * the primary action to firing or detaching and the secondary interact to switching between
 * retracting and loosening; EndInteract unhooks them. Holding the secondary action during
 * FixedUpdate changes the rope length or pulls a loose spear back, and a loose spear within
 * reloadRadius is restowed at its recorded pose.
 */
using Pigeon;
using TMPro;
using UnityEngine;

public class HarpoonGun : RotatingInspectable, IInspectable {
    [Space(20)]
    public GameObject canvas;
    
    private Vector3 defaultHarpoonPosition;
    private Quaternion defaultHarpoonRotation;
    [HideInInspector] public bool retracting = true;
    [Space(20)]
    public Harpoon harpoon;
    public float fireForce;
    public float retractForce;
    public float retractSpeed;
    public float reloadRadius;
    [HideInInspector] public bool harpoonFired;

    protected override void Awake() {
        base.Awake();
        // Stowed pose recorded so RetrieveGrapple can return the spear to it; a stowed spear
        // detects no collisions.
        defaultHarpoonPosition = harpoon.transform.localPosition;
        defaultHarpoonRotation = harpoon.transform.localRotation;
        harpoon.rigidbody.detectCollisions = false;
    }

    public override void OnCollect() {
        if (harpoonFired)
            RetrieveGrapple();
        ResetRotation();
    }

    public override void BeginInteract(PlayerInteract playerInteract) {
        // Set before base.BeginInteract because FixedUpdate reads its input. Each call adds
        // handlers that EndInteract removes, and the mode resets to retracting.
        focusedPlayerInteract = playerInteract;
        base.BeginInteract(playerInteract);
        canvas.SetActive(true);
        playerInteract.input.PrimaryActionPressed += FireSpear;
        playerInteract.input.SecondaryInteractPressed += SwitchRetractRelease;
        retracting = true;
    }

    public override void EndInteract(PlayerInteract playerInteract) {
        base.EndInteract(playerInteract);
        canvas.SetActive(false);
        playerInteract.input.PrimaryActionPressed -= FireSpear;
        playerInteract.input.SecondaryInteractPressed -= SwitchRetractRelease;
    }

    /// <summary>
    /// Once fired, the same button only detaches an attached spear; a fired spear that is not
    /// attached ignores it.
    /// </summary>
    private void FireSpear() {
        if (harpoonFired) {
            if (harpoon.attached) {
                harpoon.Detach();
            }
        }
        else {
            harpoonFired = true;
            harpoon.collider.enabled = true;
            harpoon.SetAwake(true);
            harpoon.transform.SetParent(FloatingWorldOrigin.origin);
            harpoon.rigidbody.isKinematic = false;
            harpoon.rigidbody.detectCollisions = true;
            // Launched as an impulse along the vertical rotator's forward axis after being
            // unparented to the floating world origin.
            harpoon.rigidbody.AddForce(verticalRotator.forward * fireForce, ForceMode.Impulse);
            harpoon.distanceText.gameObject.SetActive(true);
        }
    }

    private void SwitchRetractRelease() {
        retracting = !retracting;
        harpoon.keybindText.text = (harpoon.attached ? "Detach\n" : "Fire\n") + (retracting ? "Retract\nSwitch to Loosening" : "Loosen\nSwitch to Retracting");
    }

    protected override void FixedUpdate() {
        base.FixedUpdate();
        // Acts only while inspecting, with the spear out and the secondary action held.
        if (inspecting && harpoonFired && focusedPlayerInteract.input.SecondaryAction) {
            Vector3 direction = harpoon.StartPosition - harpoon.EndPosition;
            if (!harpoon.attached) {
                // A loose spear is pulled toward the muzzle, or given more rope up to maxLength.
                if (retracting) {
                    harpoon.rigidbody.AddForceAtPosition(direction.normalized * retractForce, FloatingWorldOrigin.origin.position + harpoon.EndPosition);
                }
                else {
                    harpoon.length += retractSpeed * Time.fixedDeltaTime;
                    if (harpoon.length > harpoon.rope.maxLength)
                        harpoon.length = harpoon.rope.maxLength;
                    harpoon.rope.SetSegmentLength(harpoon.length);
                }
            }
            else {
                if (retracting) {
                    // Attached rope changes by retractSpeed per second, clamped to 0.1..maxLength;
                    // retractSpeed 5 with fixedDeltaTime 0.02 changes it by 0.1 per step.
                    harpoon.length -= retractSpeed * Time.fixedDeltaTime;
                    if (harpoon.length < 0.1f)
                        harpoon.length = 0.1f;
                }
                else {
                    harpoon.length += retractSpeed * Time.fixedDeltaTime;
                    if (harpoon.length > harpoon.rope.maxLength)
                        harpoon.length = harpoon.rope.maxLength;
                }
                harpoon.rope.SetSegmentLength(harpoon.length);
            }
            
            // Uses the distance measured before this step's force was applied.
            if (!harpoon.attached && direction.magnitude < reloadRadius) {
                RetrieveGrapple();
            }
        }
    }

    /// <summary>
    /// Undoes FireSpear, parenting the spear back under the vertical rotator at its stowed pose.
    /// </summary>
    private void RetrieveGrapple() {
        if (harpoon.attached) {
            harpoon.Detach();
        }
        harpoon.collider.enabled = false;
        harpoonFired = false;
        harpoon.SetAwake(false);
        harpoon.rigidbody.isKinematic = true;
        harpoon.transform.parent = verticalRotator;
        harpoon.transform.localPosition = defaultHarpoonPosition;
        harpoon.transform.localRotation = defaultHarpoonRotation;
        harpoon.rigidbody.detectCollisions = false;
        harpoon.attachedText.text = "Ready";
        harpoon.keybindText.text = "Fire\n" + (retracting ? "Retract\nSwitch to Loosening" : "Loosen\nSwitch to Retracting");
        harpoon.distanceText.gameObject.SetActive(false);
    }
}
