/*
 * Drains an Extractable connected by tether into a spawned resource. A permanent tether holds the
 * extractor itself, while the connection tether reports what it latched onto and sets
 * connectedExtractable. BeginExtraction toggles a coroutine that fills the progress bar over the
 * extractable's extractionTime, then spawns the resource and destroys the extractable. Place snaps
 * the part onto an airship part's face or onto any surface hit by the camera ray, and refuses when
 * the two tethers are farther apart than the rope allows. While inspected, the player's camera
 * focuses on cameraFocus and the cursor is enabled for the canvas.
 */
using Pigeon;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Extractor : AirshipPart, IInspectable {
    public Transform cameraFocus;
    public Canvas canvas;
    public Graphic progressBar;
    /// <summary>
    /// Full bar width read in Awake; the bar is scaled from this value during extraction and reset
    /// to it afterwards.
    /// </summary>
    private float progressBarWidth;

    public Tether attachedTether;
    public Tether connectionTether;

    [HideInInspector] public Extractable connectedExtractable;
    private System.Collections.IEnumerator extractionCoroutine;

    protected override void Awake() {
        base.Awake();
        attachedTether.AttachManuallyPermanent(transform, rigidbody);
        connectionTether.AttachManually(transform, rigidbody);
        // The connection tether reports what it latched onto; a truthy extractable connects,
        // anything else disconnects and stops a running extraction.
        connectionTether.OnAttached += extractable => {
            if (extractable)
                ConnectToExtractable(extractable);
            else
                DisconnectFromExtractable();
        };
        // Keeps the permanent tether bound to whatever rigidbody this part currently has, since
        // SetRigidbodyValues raises OnRigidbodyChanged.
        OnRigidbodyChanged += SetTetherRigidbody;
        progressBarWidth = progressBar.rectTransform.sizeDelta.x;
    }

    /// <summary>
    /// Picking the extractor up cancels extraction, then hands the permanent tether to the player
    /// so the player acts as its connected body.
    /// </summary>
    public override void OnCollect() {
        if (extractionCoroutine != null)
            StopExtraction();
        attachedTether.SetPlayerInteract(playerInteract);
        attachedTether.usePlayerAsConnectedBody = true;
    }

    /// <summary>
    /// Reverses OnCollect: the tether goes back to this part's own rigidbody.
    /// </summary>
    public override void OnPlace() {
        attachedTether.SetPlayerInteract(null);
        attachedTether.Rigidbody = rigidbody;
        attachedTether.usePlayerAsConnectedBody = false;
    }

    private void SetTetherRigidbody(Rigidbody rigidbody) {
        attachedTether.Rigidbody = rigidbody;
    }
    
    public override void SetRigidbodyValues() {
        base.SetRigidbodyValues();
        OnRigidbodyChanged?.Invoke(rigidbody);
    }

    public void ConnectToExtractable(Extractable extractable) {
        connectedExtractable = extractable;
    }

    public void DisconnectFromExtractable() {
        connectedExtractable = null;
        if (extractionCoroutine != null)
            StopExtraction();
    }

    /// <summary>
    /// Works as a toggle: a call while extraction runs stops it instead of restarting it.
    /// </summary>
    public void BeginExtraction() {
        if (extractionCoroutine != null) {
            StopExtraction();
            return;
        }
        // Requires a connected extractable whose rigidbody lives on the extractable's own
        // GameObject; otherwise nothing starts.
        if (!connectedExtractable || connectedExtractable.rigidbody.gameObject != connectedExtractable.gameObject) {
            return;
        }
        extractionCoroutine = ExtractOverTime();
        StartCoroutine(extractionCoroutine);
    }

    /// <summary>
    /// Expects extractionCoroutine to be set, which the callers here check first; the bar is
    /// restored to its full stored width.
    /// </summary>
    public void StopExtraction() {
        StopCoroutine(extractionCoroutine);
        extractionCoroutine = null;
        progressBar.rectTransform.sizeDelta = new Vector2(progressBarWidth, progressBar.rectTransform.sizeDelta.y);
    }

    /// <summary>
    /// time runs from 0 to 1, advancing by deltaTime / extractionTime each frame; with
    /// extractionTime 4 at 60 fps each frame adds about 0.0042, so it finishes after about 240
    /// frames, or 4 seconds. The bar width follows an eased curve of that fraction.
    /// </summary>
    private System.Collections.IEnumerator ExtractOverTime() {
        float time = 0;
        while (time < 1) {
            time += 1 / connectedExtractable.extractionTime * Time.deltaTime;
            progressBar.rectTransform.sizeDelta =
                new Vector2(progressBarWidth * EaseFunctions.EaseInOutQuadratic(time), progressBar.rectTransform.sizeDelta.y);
            yield return null;
        }
        SpawnResource();
        // Listeners are told before the object is destroyed; a Harpoon stuck in the extractable
        // detaches here.
        connectedExtractable.OnDestroyed?.Invoke();
        Destroy(connectedExtractable.gameObject);
        extractionCoroutine = null;
    }

    /// <summary>
    /// Returns true once the part is committed, either because an override handled it or because
    /// the PlacePart coroutine started.
    /// </summary>
    public override bool Place() {
        // Refuses placement when the tethers are already farther apart than the permanent tether's
        // rope can reach.
        if (Vector3.Distance(attachedTether.transform.position, connectionTether.transform.position) > attachedTether.rope.maxLength)
            return false;
        if (playerInteract.RaycastFromCamera(out RaycastHit hit)) {
            var hitParent = hit.collider.transform;
            if (hitParent.GetComponent<RideableRope>())
                return false;
            
            Vector3 adjustedCenter;
            Vector3 targetPosition;
            Quaternion targetRotation;
            
            AirshipGroup airship = null;
            if (hitParent.TryGetComponent<AirshipPart>(out var part)) {
                if (!part.AirshipGroup)
                    AirshipGroup.CreateGroup(part);
                airship = part.AirshipGroup;
                if (!airship.allowPlacing)
                    return false;
                
                // The hit normal is brought into the hit part's local space and each axis rounded,
                // snapping it to a face direction: (0.98, 0.1, 0) becomes (1, 0, 0). The centre
                // then sits half the part's local y scale plus 0.5 out from that face, so on a
                // part with y scale 1 it lands 1 unit away.
                Vector3 snappedNormal = hitParent.InverseTransformDirection(hit.normal);
                snappedNormal.x = Mathf.Round(snappedNormal.x);
                snappedNormal.y = Mathf.Round(snappedNormal.y);
                snappedNormal.z = Mathf.Round(snappedNormal.z);
                adjustedCenter = hitParent.localPosition + hitParent.localRotation * snappedNormal * (hitParent.localScale.y * 0.5f + 0.5f);
                targetPosition = part.AirshipGroup.transform.TransformPoint(adjustedCenter);
                // Turns the hit part's rotation so its up axis matches the hit normal, then makes
                // it relative to the airship group and applies the player's manual rotation.
                targetRotation = hitParent.rotation *
                                 Quaternion.Inverse(Quaternion.FromToRotation(
                                     Quaternion.Inverse(hitParent.rotation) * hit.normal,
                                     Vector3.up));
                targetRotation = Quaternion.Inverse(part.AirshipGroup.transform.rotation) * targetRotation * manualRotation;
            }
            else {
                // Any other surface: half a unit out along the normal, with adjustedCenter
                // relative to the floating world origin and the rotation including the player's
                // facing.
                targetPosition = hit.point + hit.normal * 0.5f;
                adjustedCenter = targetPosition - FloatingWorldOrigin.origin.position;
                targetRotation = Quaternion.FromToRotation(hitParent.up, hit.normal) * hitParent.rotation * player.rotation * manualRotation;

                // A non-kinematic IAirshipPart is grouped like an AirshipPart, and the position
                // and rotation are converted into that group's local space.
                if (hitParent.TryGetComponent<IAirshipPart>(out var iAirshipPart) &&
                    !iAirshipPart.GetRigidbody().isKinematic) {
                    if (!iAirshipPart.AirshipGroup)
                        AirshipGroup.CreateGroup(iAirshipPart);
                    
                    airship = iAirshipPart.AirshipGroup;
                    if (!airship.allowPlacing)
                        return false;
                    
                    adjustedCenter = airship.transform.InverseTransformPoint(adjustedCenter + FloatingWorldOrigin.origin.position);
                    targetRotation = Quaternion.Inverse(airship.transform.rotation) * targetRotation;
                }
            }
            
            // The hit part may take over placement, first through its otherPlaceOnThisOverrides
            // delegate, then through OverrideOtherPlaceOnThis; only when neither does, or no
            // AirshipPart was hit, is the part placed here.
            bool overridePlacement = false;
            if (part && part.otherPlaceOnThisOverrides != null) {
                overridePlacement = part.otherPlaceOnThisOverrides.Invoke(this, hitParent.localPosition + hit.normal, 
                    hitParent.rotation *
                    Quaternion.Inverse(Quaternion.FromToRotation(
                        Quaternion.Inverse(hitParent.rotation) * hit.normal,
                        Vector3.up)) * manualRotation, airship);
            }
            if (!part || (!overridePlacement && !part.OverrideOtherPlaceOnThis(this, adjustedCenter, targetRotation, airship))) {
                // Obstruction is tested with a world rotation, so a group-local rotation is
                // multiplied back by the group's rotation; with a targeted airship part the part
                // must also be connected to it.
                if (targetedAirshipPart
                        ? Obstructed(targetPosition, airship ? airship.transform.rotation * targetRotation : targetRotation) ||
                          !ConnectedToTarget()
                        : Obstructed(targetPosition, airship ? airship.transform.rotation * targetRotation : targetRotation))
                    return false;
                    
                placeCoroutine = PlacePart(adjustedCenter, targetRotation, airship);
                StartCoroutine(placeCoroutine);
            }
            
            // Reached on every accepted path, overrides included, so the part leaves the player's
            // hands and its materials return to default.
            heldByPlayer = false;
            Disable();
            SetRendererMaterialsToDefault();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The resource is registered in ProceduralIslands.cleanupList, placed one unit above the
    /// extractor and attached to its rigidbody.
    /// </summary>
    public void SpawnResource() {
        var resource = Resource.SpawnResource(connectedExtractable.type, transform);
        ProceduralIslands.cleanupList.Add(resource.gameObject);
        resource.transform.localPosition = Vector3.up;
        resource.AttachManually(transform, rigidbody);
    }

    /// <summary>
    /// Must be paired with EndInteract: the lock request counter is incremented here and
    /// decremented there, and the canvas camera set here is cleared there.
    /// </summary>
    public virtual void BeginInteract(PlayerInteract playerInteract) {
        playerInteract.playerLook.FocusOnObject(cameraFocus);
        playerInteract.InteractionLockRequests++;
        playerInteract.crosshair.gameObject.SetActive(false);
        canvas.worldCamera = playerInteract.playerLook.camera;
        playerInteract.EnableCursor(canvas);
    }

    public virtual void EndInteract(PlayerInteract playerInteract) {
        playerInteract.playerLook.EndFocusOnObject();
        playerInteract.InteractionLockRequests--;
        playerInteract.crosshair.gameObject.SetActive(true);
        canvas.worldCamera = null;
        playerInteract.DisableCursor();
    }
}
