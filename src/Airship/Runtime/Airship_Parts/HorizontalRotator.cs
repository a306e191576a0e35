/*
 * A placeable airship part that spins a child rigidbody about its own up axis. Player interaction
 * toggles the spin on and off. The part also takes over placement of other parts onto it, so those
 * parts become children of the spinning transform. The placement override converts the target into
 * world space and checks obstruction and connectivity. It then starts a coroutine on the placed
 * part that reparents it under the rotator and eases it into place, and gives that part the child
 * override so anything placed on it also lands under the rotator. FixedUpdate reapplies fixed mass
 * properties each physics step before driving the spin.
 */
using System.Collections;
using UnityEngine;

public class HorizontalRotator : AirshipPart, IInteractable
{
    public float rotateSpeed;
    public bool continuous;
    private bool rotating;
    private AirshipPart attachedPart;

    public Transform rotator;
    public Rigidbody rotatorRigidbody;
    public Collider rotatorCollider;

    public Vector3 originalCenterOfMass;
    public Vector3 originalInertiaTensor;

    public float inertiaTensorMultiplier;

    protected override void Awake()
    {
        base.Awake();
    }

    public void Interact(PlayerInteract playerInteract)
    {
        // Each interaction flips the spin on or off; FixedUpdate reads this flag.
        rotating = !rotating;
    }

    public override void OnCollect()
    {
        // Collisions on the spinning body are off while the part is held; OnPlace turns them back
        // on.
        rotatorRigidbody.detectCollisions = false;
    }

    public override void OnPlace()
    {
        rotatorRigidbody.detectCollisions = true;
        // The center of mass is captured with x and z zeroed, so it sits on the spin axis;
        // FixedUpdate writes it back every step.
        originalCenterOfMass = rotatorRigidbody.centerOfMass;
        originalCenterOfMass.x = 0;
        originalCenterOfMass.z = 0;
        originalInertiaTensor = rotatorRigidbody.inertiaTensor;
    }

    #region Connectivity
    public override bool OverrideOtherPlaceOnThis(AirshipPart otherPart, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group)
    {
        // The target arrives in the group's local space and is turned into world space for the
        // obstruction test and for the coroutine, which converts it again into rotator space.
        targetPosition = group.transform.TransformPoint(targetPosition);
        targetRotation = group.transform.rotation * targetRotation;

        if (otherPart.Obstructed(targetPosition, targetRotation) || !otherPart.ConnectedToTarget())
        {
            return false;
        }

        // The placed part inherits the child override, so later parts placed onto it are also
        // parented under the rotator.
        otherPart.otherPlaceOnThisOverrides = OverrideOtherPlaceOnChild;
        // The coroutine runs on the placed part rather than on this rotator and is stored in the
        // part's placeCoroutine field, which the coroutine clears when it finishes.
        otherPart.placeCoroutine = PlaceOtherPart(otherPart, targetPosition, targetRotation, group);
        otherPart.StartCoroutine(otherPart.placeCoroutine);

        return true;
    }

    private bool OverrideOtherPlaceOnChild(AirshipPart otherPart, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group)
    {
        // Unlike the top-level override, the target position and rotation are used as passed, with
        // no conversion from group space.
        if (otherPart.Obstructed(targetPosition, targetRotation) || !otherPart.ConnectedToTarget())
        {
            return false;
        }

        otherPart.otherPlaceOnThisOverrides = OverrideOtherPlaceOnChild;
        otherPart.placeCoroutine = PlaceOtherPartOnChild(otherPart, targetPosition, targetRotation, group);
        otherPart.StartCoroutine(otherPart.placeCoroutine);

        return true;
    }

    IEnumerator PlaceOtherPart(AirshipPart part, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group)
    {
        part.EnableColliders(true);
        part.AirshipGroup = group;
        part.AirshipGroup.AddPart(part);
        // Parenting to the rotator makes the part turn with it; the target is then re-expressed in
        // rotator space so the lerp below works in local coordinates.
        part.transform.SetParent(rotator);
        part.OnPlace();

        targetPosition = rotator.InverseTransformPoint(targetPosition);
        targetRotation = Quaternion.Inverse(rotator.rotation) * targetRotation;

        Vector3 startPosition = part.transform.localPosition;
        float startScale = part.transform.localScale.x;
        Quaternion startRotation = part.transform.localRotation;
        float time = 0f;
        // time advances by deltaTime times placeSpeed and is clamped to 1, so the ease takes about
        // 1/placeSpeed seconds (placeSpeed 4 finishes in a quarter second); the quintic ease-out
        // drives position, uniform scale toward 1 and rotation.
        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;
            if (time > 1f)
            {
                time = 1f;
            }
            float interpolant = Pigeon.EaseFunctions.EaseOutQuintic(time);
            part.transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, interpolant);
            part.transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1f, interpolant);
            part.transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, interpolant);
            yield return null;
        }

        part.placeCoroutine = null;
    }

    /// <summary>
    /// Runs the same steps as PlaceOtherPart for parts placed through the child override.
    /// </summary>
    IEnumerator PlaceOtherPartOnChild(AirshipPart part, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group)
    {
        part.EnableColliders(true);
        part.AirshipGroup = group;
        part.AirshipGroup.AddPart(part);
        part.transform.SetParent(rotator);
        part.OnPlace();

        targetPosition = rotator.InverseTransformPoint(targetPosition);
        targetRotation = Quaternion.Inverse(rotator.rotation) * targetRotation;

        Vector3 startPosition = part.transform.localPosition;
        float startScale = part.transform.localScale.x;
        Quaternion startRotation = part.transform.localRotation;
        float time = 0f;
        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;
            if (time > 1f)
            {
                time = 1f;
            }
            float interpolant = Pigeon.EaseFunctions.EaseOutQuintic(time);
            part.transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, interpolant);
            part.transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1f, interpolant);
            part.transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, interpolant);
            yield return null;
        }

        part.placeCoroutine = null;
    }
    #endregion

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        // Center of mass and inertia are rewritten every physics step, keeping them fixed rather
        // than derived from the colliders now under the rotator; the tensor is a uniform 0.16
        // scaled by inertiaTensorMultiplier, so a multiplier of 2 gives (0.32, 0.32, 0.32).
        rotatorRigidbody.centerOfMass = originalCenterOfMass;
        rotatorRigidbody.inertiaTensor = Vector3.one * 0.16f * inertiaTensorMultiplier;
        rotatorRigidbody.inertiaTensorRotation = Quaternion.identity;

        if (rotating)
        {
            // Angular velocity is set outright rather than added as torque, so the spin stays at
            // rotateSpeed radians per second about the rotator's current up axis.
            rotatorRigidbody.angularVelocity = rotator.up * rotateSpeed;
        }
    }
}
