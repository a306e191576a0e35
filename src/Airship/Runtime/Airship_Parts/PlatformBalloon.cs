/*
 * A collectable balloon that, when placed against a rigidbody, floats upward. A top rope holds it
 * to a hook on a separate platform group, and that platform hangs from the hit point by a
 * simulated bottom rope. Collect hides the platform, removes the balloon's own rigidbody and hides
 * the top line. Place either attaches to the hit rigidbody and adds a fresh rigidbody, or, when no
 * rigidbody is hit, eases the balloon onto the surface. Each physics step applies lift and rope
 * constraints as pairs of opposite impulses on the two ends, and LateUpdate draws both ropes.
 */
using System.Collections;
using UnityEngine;

public class PlatformBalloon : Collectable
{
    /// <summary>
    /// Offset of the rope attach point below the hook's origin, in hook space; it is the start of
    /// the bottom rope and the drawn end of the top line.
    /// </summary>
    public static Vector3 localHookBottomPosition = new Vector3(0f, -0.56f, 0f);

    public float drag;
    [Space(10)]
    public float upwardForce;
    protected Rigidbody attachedRigidbody;
    protected Transform attachedObject;
    public float topRopeLength;
    public float elasticity;
    public LineRenderer topLineRenderer;
    public VertletRope bottomRope;
    public AirshipGroup basePlatform;
    public Transform hook;
    private Vector3 localAttachedPoint;
    /// <summary>
    /// Hides rather than overrides any inherited GetMass, so only calls through a PlatformBalloon
    /// reference get the rounded value; a mass of 2.5 rounds to 2, since halves round to even.
    /// </summary>
    public new int GetMass() => Mathf.RoundToInt(mass);
    

    public Vector3 basePlatformPlacePosition;

    /// <summary>
    /// Half height is the radius of the first collider, which must be a SphereCollider or the cast
    /// throws.
    /// </summary>
    protected override float YHalfExtent => ((SphereCollider)colliders[0]).radius;

    protected override void Awake() {
        // The balloon starts disabled, and bottomRope.Setup runs once here before any simulation.
        Disable();
        bottomRope.Setup();
    }

    public override void SetRigidbodyValues()
    {
        Rigidbody.mass = mass;
        Rigidbody.drag = drag;
        Rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    public override bool Collect(Transform player, PlayerInteract playerInteract)
    {
        StopPlaceCoroutine();
        windObject.enabled = false;
        // The platform is deactivated while the balloon is held; OnPlace moves it and reactivates
        // it.
        basePlatform.gameObject.SetActive(false);
        this.playerInteract = playerInteract;
        heldByPlayer = true;
        if (disableWhenNotHeld)
        {
            enabled = true;
        }
        manualRotation = Quaternion.identity;
        if (playerInteract != null)
        {
            playerInteract.input.SecondaryInteractPressed += OnRotationBegin;
            playerInteract.input.SecondaryInteractReleased += OnRotationEnd;
        }
        transform.SetParent(FloatingWorldOrigin.origin);
        this.player = player;
        EnableColliders(false);
        SetRendererMaterials(playerInteract.previewMaterialClear);
        UnsubscribeToVolatileRigidbody();
        // Clearing attachedRigidbody stops FixedUpdate and LateUpdate from running the rope logic
        // while the balloon is held.
        attachedRigidbody = null;
        if (rigidbody != null)
        {
            Destroy(rigidbody);
        }
        OnRigidbodyChanged?.Invoke(null);
        topLineRenderer.enabled = false;
        OnCollect();
        return true;
    }

    public override bool Place()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit hit))
        {
            attachedObject = hit.collider.transform;
            // When the hit carries a rigidbody, the balloon stays where it is and stores the hit
            // point in attachedObject's local space, so AttachedPoint follows that object as it
            // moves.
            if (hit.transform.TryGetComponent(out Rigidbody rigidbody))
            {
                attachedRigidbody = rigidbody;
                localAttachedPoint = attachedObject.InverseTransformPoint(hit.point);
                EnableColliders(enable: true);
                OnPlace();
                heldByPlayer = false;
                Disable();
                SetRendererMaterialsToDefault();
                transform.localScale = Vector3.one;
                // A new rigidbody is added because Collect destroyed the previous one;
                // SetRigidbodyValues then applies mass, drag and interpolation.
                this.rigidbody = gameObject.AddComponent<Rigidbody>();
                SetRigidbodyValues();
                topLineRenderer.enabled = true;
                return true;
            }

            // With no rigidbody hit, the balloon is eased onto the surface: aligned to the hit
            // normal, turned by the player's facing and manual rotation, raised by the sphere
            // radius, and positioned relative to the floating origin.
            Quaternion rotation = Quaternion.FromToRotation(attachedObject.up, hit.normal) * attachedObject.rotation * player.rotation;
            rotation *= manualRotation;
            placeCoroutine = PlacePart(hit.point + hit.normal * YHalfExtent - FloatingWorldOrigin.origin.position, rotation);
            StartCoroutine(placeCoroutine);
            heldByPlayer = false;
            Disable();
            SetRendererMaterialsToDefault();
            return true;
        }
        return false;
    }

    protected IEnumerator EnablePlatform()
    {
        while (true)
        {
            yield break;
        }
    }

    public override void OnPlace()
    {
        // The platform is set at the fixed offset basePlatformPlacePosition below the balloon's
        // current position.
        basePlatform.airshipTransform.position = transform.position - basePlatformPlacePosition;
        basePlatform.gameObject.SetActive(true);
    }

    #region Obstructions
    public override bool Obstructed(Vector3 position, Quaternion rotation)
    {
        // Ignores the passed position and rotation; it tests a sphere of 35% of the radius at the
        // collider's current world center against all layers, ignoring triggers.
        return Physics.CheckSphere(transform.TransformPoint(((SphereCollider)colliders[0]).center), YHalfExtent * 0.35f, ~0, QueryTriggerInteraction.Ignore);
    }
    #endregion

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        // Physics runs only once the balloon is placed onto a rigidbody, so that it has its own
        // rigidbody and an attached one.
        if ((!heldByPlayer) && (GetComponent<Rigidbody>() && attachedRigidbody))
        {
            // Constant lift straight up in world space, applied as a continuous force each step.
            Rigidbody.AddForce(new Vector3(0f, upwardForce, 0f));

            // Predicts the balloon's next position from its velocity; localPosition is relative to
            // the floating origin it is parented to in Collect, so the hook's world position is
            // shifted the same way.
            Vector3 targetPositionAdjust = Rigidbody.velocity * Time.fixedDeltaTime;
            Vector3 localPoint = transform.localPosition;
            Vector3 localTargetPoint = localPoint + targetPositionAdjust;
            Vector3 hookPosition = hook.position - FloatingWorldOrigin.origin.position;
            float targetHookExtension = Vector3.Distance(localTargetPoint, hookPosition);
            if (targetHookExtension > topRopeLength)
            {
                // Past the rope length, the correction moves the predicted point back onto the
                // sphere of radius topRopeLength around the hook. Dividing by fixedDeltaTime and
                // multiplying by mass turns that move into an impulse. For example, rope 5,
                // predicted distance 5.4 and elasticity 2 give a multiplier of 0.8, so 80% of the
                // correction is applied.
                Vector3 targetPositionAdjustments = (localTargetPoint - hookPosition).normalized * topRopeLength + hookPosition - localPoint - targetPositionAdjust;
                float elasticityMultiplier = (targetHookExtension - topRopeLength) * elasticity;
                if (elasticityMultiplier > 1f)
                {
                    elasticityMultiplier = 1f;
                }
                Vector3 addedForce = Rigidbody.mass * (targetPositionAdjustments / Time.fixedDeltaTime) * elasticityMultiplier;
                Rigidbody.AddForce(addedForce, ForceMode.Impulse);

                // An equal and opposite impulse at the hook pulls the platform toward the balloon.
                basePlatform.rigidbody.AddForceAtPosition(-addedForce, hookPosition + FloatingWorldOrigin.origin.position, ForceMode.Impulse);
                
            }

            // The bottom rope is constrained the same way, between the hook's bottom point on the
            // platform and the attached point, with the opposite impulse on the attached
            // rigidbody.
            if (basePlatform.gameObject.activeSelf)
            {
                targetPositionAdjust = basePlatform.rigidbody.velocity * Time.fixedDeltaTime;
                localPoint = hook.TransformPoint(localHookBottomPosition) - FloatingWorldOrigin.origin.position;
                localTargetPoint = localPoint + targetPositionAdjust;
                Vector3 attachPosition = AttachedPoint;
                targetHookExtension = Vector3.Distance(localTargetPoint, attachPosition);
                if (targetHookExtension > bottomRope.maxLength)
                {
                    Vector3 targetPositionAdjustments = (localTargetPoint - attachPosition).normalized * bottomRope.maxLength + attachPosition - localPoint - targetPositionAdjust;
                    float elasticityMultiplier = (targetHookExtension - bottomRope.maxLength) * elasticity;
                    if (elasticityMultiplier > 1f)
                    {
                        elasticityMultiplier = 1f;
                    }
                    Vector3 addedForce = basePlatform.rigidbody.mass * (targetPositionAdjustments / Time.fixedDeltaTime) * elasticityMultiplier;
                    basePlatform.rigidbody.AddForce(addedForce, ForceMode.Impulse);
                    if (attachedRigidbody)
                    {
                        attachedRigidbody.AddForceAtPosition(-addedForce, attachPosition + FloatingWorldOrigin.origin.position, ForceMode.Impulse);
                    }
                }
                // The rope endpoints are refreshed before Simulate so the rope follows both ends.
                bottomRope.startPosition = localPoint;
                bottomRope.endPosition = attachPosition;
                bottomRope.Simulate();
            }
        }
    }

    /// <summary>
    /// World position of the stored attach point, relative to the floating origin; it needs
    /// attachedObject, which is set in Place.
    /// </summary>
    public Vector3 AttachedPoint => attachedObject.TransformPoint(localAttachedPoint) - FloatingWorldOrigin.origin.position;

    protected virtual void LateUpdate()
    {
        if ((!heldByPlayer) && (GetComponent<Rigidbody>() && attachedRigidbody))
        {
            // The top line runs from the hook's bottom point to the balloon, both in world space.
            topLineRenderer.SetPositions(new Vector3[]
            {
                hook.TransformPoint(localHookBottomPosition),
                transform.position
            });
            bottomRope.DrawRope();
        }
    }
}
