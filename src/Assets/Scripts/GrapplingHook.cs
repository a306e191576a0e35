/*
 * Drives a grappling hook on the player: a raycast request attaches it to a hit object, and a
 * physics step keeps the player within the rope length of the hit point. ToggleGrapple starts or
 * ends the grapple. StartGrapple records the hit in the object's local space, raises the attached
 * rigidbody's interpolation and subscribes to events that can end the grapple. FixedUpdate pulls
 * the player, and pushes the other body back, when the next step would leave the rope's reach.
 * EndGrapple and BreakTether undo that setup. The component stays disabled whenever no grapple is
 * active, so Update, FixedUpdate and LateUpdate run only while hooked.
 */
using UnityEngine;

public class GrapplingHook : MonoBehaviour, IRope
{
    private PlayerInteract playerInteract;
    private PlayerMovement playerMovement;

    private Transform hookedObject;
    /// <summary>
    /// The hit point is kept in the hooked object's local space, so the hook follows the object
    /// when it moves or rotates.
    /// </summary>
    private Vector3 localHitPosition;

    float ropeLength;
    public float breakVelocity;
    public VertletRope rope;
    public float retractSpeed;

    private Rigidbody attachedRigidbody;
    private Extractable attachedExtractable;
    /// <summary>
    /// Holds the attached body's own interpolation mode, so BreakTether can restore it after the
    /// grapple forces Interpolate.
    /// </summary>
    RigidbodyInterpolation attachedRigidbodyInterpolateMode;
    IVolatileRigidbody attachedVolatileRigidbody;

    public float minGrappleLength;
    public float maxGrappleLength;

    public float boostForce;
    public float boostCooldownTime;
    public float boostUpForce;
    /// <summary>
    /// Counts down in Update; a boost is allowed only once it reaches zero or below.
    /// </summary>
    private float boostCooldownCounter;
    /// <summary>
    /// The lambda is kept in a field so OnDestroy can remove the same delegate instance from the
    /// static event.
    /// </summary>
    private System.Action<ICollectable> onCollectableCollected;

    public VertletRope GetRope() { return rope; }

    public void ResetupRope()
    {
        rope.Setup();
    }

    private void Awake()
    {
        playerInteract = GetComponent<PlayerInteract>();
        playerMovement = GetComponent<PlayerMovement>();


        playerInteract.input.TertiaryActionPressed += ToggleGrapple;

        playerInteract.input.JumpPressed += Boost;

        // If the object being collected is the one hooked, the grapple ends rather than keeping a
        // rope to it.
        PlayerInteract.onCollectableCollected += onCollectableCollected = (collectable) =>
        {
            if (hookedObject && collectable == hookedObject.GetComponent<ICollectable>())
            {
                EndGrapple();
            }
        };


        rope.Setup();

        hookedObject = null;

        // Starts disabled, so the per-frame and physics callbacks stay idle until StartGrapple
        // enables the component.
        enabled = false;
    }

    private void OnDestroy()
    {
        PlayerInteract.onCollectableCollected -= onCollectableCollected;
    }

    public Vector3 HookPosition
    {
        get
        {
            // If the hooked object is gone, reading the hook position ends the grapple and falls
            // back to the player's own position.
            if (!hookedObject)
            {
                EndGrapple();
                return transform.localPosition;
            }

            // The world point is shifted by the floating origin, putting it in the same frame as
            // transform.localPosition.
            return hookedObject.TransformPoint(localHitPosition) - FloatingWorldOrigin.origin.position;
        }
    }

    public void ToggleGrapple()
    {
        if (hookedObject)
        {
            EndGrapple();
        }
        else
        {
            // The raycast result arrives through the StartGrapple callback, which does nothing if
            // the ray missed.
            playerInteract.RequestRaycast(StartGrapple);
        }
    }

    public void StartGrapple(bool successful, RaycastHit hit)
    {
        if (successful)
        {
            hookedObject = hit.transform;

            attachedRigidbody = hit.rigidbody;
            if (attachedRigidbody)
            {
                attachedRigidbodyInterpolateMode = attachedRigidbody.interpolation;
                attachedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;

                // Some bodies can swap their Rigidbody; this subscription keeps the grapple
                // attached to the replacement.
                attachedVolatileRigidbody = attachedRigidbody.GetComponent<IVolatileRigidbody>();
                if (attachedVolatileRigidbody != null)
                {
                    attachedVolatileRigidbody.OnRigidbodyChanged += OnAttachedRigidbodyChanged;
                }
            }

            attachedExtractable = hookedObject.GetComponent<Extractable>();
            if (attachedExtractable)
            {
                attachedExtractable.OnDestroyed += EndGrapple;
            }

            localHitPosition = hookedObject.InverseTransformPoint(hit.point);

            // The initial rope length is the current distance, so attaching causes no sudden pull.
            ropeLength = Vector3.Distance(HookPosition, transform.localPosition);

            rope.SetSegmentLength(ropeLength);
            rope.lineRenderer.enabled = true;

            enabled = true;

            // This counter is paired with the decrement in EndGrapple, which only runs while
            // enabled, so each start is matched by one release.
            playerInteract.playerLook.ZoomLockRequests++;

            playerInteract.actionHintInfoText.SetHover(true);
        }
    }

    public void EndGrapple()
    {
        // Guarding on enabled makes repeated calls harmless, for example from both the Extractable
        // event and HookPosition.
        if (enabled)
        {
            if (attachedExtractable)
            {
                attachedExtractable.OnDestroyed -= EndGrapple;
            }

            BreakTether();

            enabled = false;

            rope.lineRenderer.enabled = false;

            playerInteract.playerLook.ZoomLockRequests--;
        }
    }

    public void OnAttachedRigidbodyChanged(Rigidbody newRigidbody)
    {
        if (newRigidbody)
        {
            attachedRigidbody = newRigidbody;
            attachedRigidbodyInterpolateMode = attachedRigidbody.interpolation;
            attachedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
        }
        else
        {
            EndGrapple();
        }
    }

    private void LateUpdate()
    {
        rope.startPosition = transform.localPosition;
        rope.endPosition = HookPosition;
        rope.DrawRope();
    }

    private void Update()
    {
        if (boostCooldownCounter > 0) boostCooldownCounter -= Time.deltaTime;

        if (playerInteract.input.ScrollDelta.y != 0)
        {
            // A positive scroll shortens the rope. For example, retractSpeed 5, zoomSensitivity 1,
            // scroll y 120 and a delta time of 0.016 give a change of −9.6, which is then clamped
            // to the min and max lengths.
            ropeLength += retractSpeed * playerInteract.playerLook.zoomSensitivity * -playerInteract.input.ScrollDelta.y * Time.deltaTime;

            if (ropeLength < minGrappleLength)
                ropeLength = minGrappleLength;
            else if (ropeLength > maxGrappleLength)
                ropeLength = maxGrappleLength;

            print(ropeLength);

            rope.SetSegmentLength(ropeLength);
        }
    }

    private void FixedUpdate()
    {
        if (!hookedObject)
        {
            BreakTether();
        }

        // The player's position one physics step ahead is predicted from the current velocity.
        Vector3 velocityOffset = playerMovement.Rigidbody.velocity * Time.fixedDeltaTime;

        Vector3 ropeEndPosition = transform.localPosition + velocityOffset;

        Vector3 hookPosition = HookPosition;

        if (Vector3.Distance(ropeEndPosition, hookPosition) > ropeLength)
        {
            // This is the offset from that predicted position back onto the rope's sphere, divided
            // by the step time. For example, with ropeLength 10, a predicted distance of 12 and a
            // step of 0.02, the correction is 2 units inward, or 100 units per second.
            Vector3 targetForce = ((ropeEndPosition - hookPosition).normalized * ropeLength + hookPosition - transform.localPosition - velocityOffset) / Time.fixedDeltaTime;

            // The force is scaled by the attached body's mass, or by 100 when the hook is on
            // something without a rigidbody.
            playerMovement.Rigidbody.AddForce(((attachedRigidbody ? attachedRigidbody.mass : 100f)) * targetForce);

            if (attachedRigidbody)
            {
                if (!attachedRigidbody.isKinematic)
                {
                    // A dynamic body receives the opposite pull, scaled by the player's mass.
                    attachedRigidbody.AddForce(-playerMovement.Rigidbody.mass * targetForce);
                }
                else if (attachedExtractable)
                {
                    if (attachedExtractable.enabled)
                    {
                        // A kinematic body with an active Extractable is handed only the player's
                        // mass.
                        attachedExtractable.AddForce(playerMovement.Rigidbody.mass);
                    }
                    else
                    {
                        // Once the Extractable is disabled, the grapple switches to the
                        // Extractable's rigidbody and gives it interpolation as well.
                        attachedRigidbody = attachedExtractable.rigidbody;
                        attachedRigidbodyInterpolateMode = attachedRigidbody.interpolation;
                        attachedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                    }
                }
            }
        }

        rope.startPosition = transform.localPosition;
        rope.endPosition = HookPosition;
        rope.Simulate();
    }

    /// <summary>
    /// BreakTether clears the hook target and unhooks events but leaves the component enabled;
    /// EndGrapple is what disables it.
    /// </summary>
    private void BreakTether()
    {
        hookedObject = null;
        if (attachedRigidbody)
        {
            attachedRigidbody.interpolation = attachedRigidbodyInterpolateMode;
        }

        if (attachedVolatileRigidbody != null)
        {
            attachedVolatileRigidbody.OnRigidbodyChanged -= OnAttachedRigidbodyChanged;
            attachedVolatileRigidbody = null;
        }

        playerInteract.actionHintInfoText.SetHover(false);
    }

    public void Boost()
    {
        // A boost needs an active grapple, the player off the ground and an expired cooldown.
        if (enabled && !playerMovement.Grounded)
        {
            if (boostCooldownCounter <= 0)
            {
                Vector3 force = playerInteract.playerLook.transform.forward * boostForce;
                // The vertical part is replaced rather than added, so the upward impulse is the
                // same whatever the look pitch.
                force.y = boostUpForce;

                playerMovement.Rigidbody.AddForce(force, ForceMode.Impulse);



                boostCooldownCounter = boostCooldownTime;
            }
        }
    }
}
