/*
 * A collectable raw material of one of four kinds, spawned from per-kind prefabs, that the player
 * can pick up, carry, drop or attach to surfaces. Collect removes the resource's own rigidbody and
 * reports null through OnRigidbodyChanged. Place raycasts from the camera and eases the resource
 * onto the hit. When the hit transform carries an IAirshipPart, the resource is parented to it and
 * then takes the hit rigidbody. When its connected rigidbody goes away,
 * OnConnectedRigidbodyChanged unparents it and gives it its own rigidbody under wind again.
 */
using UnityEngine;

public class Resource : Collectable
{
    public enum Type
    {
        Wood,
        Fiber,
        Stone,
        Metal
    }

    public Type type;

    public AirshipGroup AirshipGroup { get; set; }

    protected override float YHalfExtent => 0.205f;

    /// <summary>
    /// Prefabs for each kind; they must be assigned before SpawnResource is called, and each needs
    /// a Resource component on its root.
    /// </summary>
    public static GameObject woodObject, fiberObject, stoneObject, metalObject;

    /// <summary>
    /// Instantiates the prefab for the kind under the floating origin; an undefined enum value
    /// returns null.
    /// </summary>
    public static Resource SpawnResource(Type type)
    {
        switch (type)
        {
            case Type.Wood:
                return Instantiate(woodObject, FloatingWorldOrigin.origin).GetComponent<Resource>();
            case Type.Fiber:
                return Instantiate(fiberObject, FloatingWorldOrigin.origin).GetComponent<Resource>();
            case Type.Stone:
                return Instantiate(stoneObject, FloatingWorldOrigin.origin).GetComponent<Resource>();
            case Type.Metal:
                return Instantiate(metalObject, FloatingWorldOrigin.origin).GetComponent<Resource>();
            default:
                return null;
        }
    }

    /// <summary>
    /// Same as above, but under the given parent.
    /// </summary>
    public static Resource SpawnResource(Type type, Transform parent)
    {
        switch (type)
        {
            case Type.Wood:
                return Instantiate(woodObject, parent).GetComponent<Resource>();
            case Type.Fiber:
                return Instantiate(fiberObject, parent).GetComponent<Resource>();
            case Type.Stone:
                return Instantiate(stoneObject, parent).GetComponent<Resource>();
            case Type.Metal:
                return Instantiate(metalObject, parent).GetComponent<Resource>();
            default:
                return null;
        }
    }

    public override void OnConnectedRigidbodyChanged(Rigidbody newRigidbody)
    {
        // A non-null rigidbody is adopted and passed to listeners, with no other change.
        if (newRigidbody)
        {
            Rigidbody = newRigidbody;
            OnRigidbodyChanged?.Invoke(newRigidbody);
            return;
        }

        // Losing the connected rigidbody detaches the resource: it returns under the floating
        // origin, reuses or adds its own rigidbody, and rejoins the wind simulation.
        StopPlaceCoroutine();
        transform.SetParent(FloatingWorldOrigin.origin);
        UnsubscribeToVolatileRigidbody();
        Rigidbody = GetComponent<Rigidbody>();
        if (!Rigidbody)
        {
            Rigidbody = gameObject.AddComponent<Rigidbody>();
        }
        SetRigidbodyValues();
        windObject.rigidbody = Rigidbody;
        windObject.enabled = true;
        OnRigidbodyChanged?.Invoke(Rigidbody);
    }

    public override bool Collect(Transform player, PlayerInteract playerInteract)
    {
        StopPlaceCoroutine();
        windObject.enabled = false;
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
            // Drop is also subscribed, so a held resource can be let go where it is.
            playerInteract.input.DropPressed += Drop;
        }
        transform.SetParent(FloatingWorldOrigin.origin);
        this.player = player;
        EnableColliders(false);
        SetRendererMaterials(playerInteract.previewMaterialClear);

        if (rigidbody)
        {
            // The rigidbody field is destroyed only when it is this object's own component, not a
            // rigidbody borrowed from what the resource was attached to.
            if (rigidbody == GetComponent<Rigidbody>())
            {
                Destroy(rigidbody);
            }
        }
        OnRigidbodyChanged?.Invoke(null);

        OnCollect();
        return true;
    }

    public override bool Place()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit hit))
        {
            Transform hitTransform = hit.collider.transform;
            if (hitTransform.GetComponent<RideableRope>()) // Cannot attach to a Rideable Rope.
            {
                return false;
            }

            // The resource is lifted off the surface by its half height of 0.205 along the normal;
            // a hit at y=1 on a flat floor puts its center at y=1.205.
            Vector3 attachedPosition = hit.point + hit.normal * YHalfExtent;
            Vector3 attachedLocalPosition;

            attachedLocalPosition = hitTransform.InverseTransformPoint(attachedPosition);
            // The rotation aligns the hit transform's up with the normal and applies the player's
            // facing and manual rotation, then is expressed relative to the hit transform for the
            // parented case.
            Quaternion localRotation = Quaternion.Inverse(hitTransform.rotation) * (Quaternion.FromToRotation(hitTransform.up, hit.normal) * hitTransform.rotation * player.rotation * manualRotation);

            Quaternion attachedRotation = hitTransform.rotation * localRotation;

            if (Obstructed(attachedPosition, attachedRotation))
            {
                return false;
            }
            // Rigidbody is cleared while the ease runs; the parented path sets it to the hit
            // rigidbody when done.
            SubscribeToVolatileRigidbody(hitTransform);
            Rigidbody = null;

            // Surfaces without an IAirshipPart get a world placement relative to the floating
            // origin; airship parts get local coordinates and parenting.
            if (hitTransform.GetComponent<IAirshipPart>() == null)
            {
                placeCoroutine = PlacePart(attachedPosition - FloatingWorldOrigin.origin.position, attachedRotation);
            }
            else
            {
                placeCoroutine = PlacePart(attachedLocalPosition, localRotation, hitTransform, hit.rigidbody);
            }

            StartCoroutine(placeCoroutine);
            heldByPlayer = false;
            Disable();
            SetRendererMaterialsToDefault();
            playerInteract.lineRect.gameObject.SetActive(false);
            playerInteract.lineRightText.gameObject.SetActive(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removes any rigidbody of its own, parents to the hit transform, and eases position, scale
    /// and rotation over about 1/placeSpeed seconds; only then does it take the hit rigidbody.
    /// </summary>
    protected System.Collections.IEnumerator PlacePart(Vector3 targetPosition, Quaternion targetRotation, Transform parent, Rigidbody hitRigidbody)
    {
        EnableColliders(enable: true);
        if (TryGetComponent(out Rigidbody rigidbody))
        {
            Destroy(rigidbody);
        }
        transform.SetParent(parent);
        OnPlace();
        Vector3 startPosition = transform.localPosition;
        float startScale = transform.localScale.x;
        Quaternion startRotation = transform.localRotation;
        float time = 0f;
        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;
            if (time > 1f)
            {
                time = 1f;
            }
            float interpolant = Pigeon.EaseFunctions.EaseOutQuintic(time);
            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, interpolant);
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1f, interpolant);
            transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, interpolant);
            yield return null;
        }

        Rigidbody = hitRigidbody;

        placeCoroutine = null;
    }

    public override void Drop()
    {
        playerInteract.currentCollectable = null;
        heldByPlayer = false;
        Disable();
        SetRendererMaterialsToDefault();
        UnsubscribeToVolatileRigidbody();
        // The placement targets the resource's current local pose.
        placeCoroutine = PlacePart(transform.localPosition, transform.localRotation);
        StartCoroutine(placeCoroutine);
        playerInteract.lineRect.gameObject.SetActive(false);
        playerInteract.lineRightText.gameObject.SetActive(false);
        // playerInteract is cleared last because the lines above still use it.
        playerInteract = null;
    }

    /// <summary>
    /// Attaches at once to the given transform and rigidbody, with the same steps as Place and
    /// PlacePart but no raycast, obstruction check or easing.
    /// </summary>
    public void AttachManually(Transform hitTransform, Rigidbody hitRigidbody)
    {
        SubscribeToVolatileRigidbody(hitTransform);
        Rigidbody = null;
        heldByPlayer = false;
        Disable();
        SetRendererMaterialsToDefault();
        EnableColliders(enable: true);
        if (TryGetComponent(out Rigidbody rigidbody))
        {
            Destroy(rigidbody);
        }
        transform.SetParent(hitTransform);
        OnPlace();
        Rigidbody = hitRigidbody;
    }
}
