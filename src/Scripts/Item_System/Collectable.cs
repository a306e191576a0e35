/*
 * A world object the player can pick up, carry as a see-through preview and put down on surfaces.
 * Collect takes it off its carrier body, turns its colliders off, swaps in the preview material
 * and listens to the player's rotate and drop input. While it is held, FixedUpdate casts from the
 * camera for a surface and tints the preview by whether the spot is free, and Update eases the
 * object towards that surface or towards a hold point in front of the player. Place or Drop stops
 * the input, restores the materials and runs PlacePart, which eases the object into its final pose
 * and only then gives it a rigidbody. Objects attached to it learn of each change of carrier
 * through OnRigidbodyChanged, and it follows the body it hangs on in the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Collectable : MonoBehaviour, ICollectable, IVolatileRigidbody, IInteractInfo
{
    /// <summary>
    /// Each frame covers this times deltaTime of the remaining gap. At 60 frames a second t is
    /// 0.25; below 15 frames a second Lerp clamps t to 1 and the object snaps to its target.
    /// </summary>
    private const float holdFollowSpeed = 15f;
    /// <summary>
    /// Scales mouse deltas so that they add up to whole 90 degree steps in SetRotation. With the
    /// look and object sensitivities both at 1, about 61 units of mouse movement make one step.
    /// </summary>
    private const float rotationSensitivity = 0.0165f;

    public float mass = 1f;
    public float placeSpeed = 3f;
    public bool disableWhenNotHeld;
    /// <summary>
    /// Where the object floats, in the player's local space, when the camera cast finds no surface;
    /// SetTransform also shrinks it to pocketScale there.
    /// </summary>
    public Vector3 holdPosition = new Vector3(0.75f, 0.5f, 1.25f);
    public float pocketScale = 0.5f;

    [Space(10)]
    public string interactionTextLeft = "Pick Up";
    public string interactionTextRight = " <i>0<#A37DE7>1</color>2</i>";
    public int interactionTextLines = 1;
    public string interactionTextLeftCollected = "Place\nRotate\nCrosshair";
    public string interactionTextRightCollected = " <i>0<#A37DE7>1</color>2</i>\n R + <i>012</i>\n <i>01<#A37DE7>2</color></i>";
    public int interactionTextLinesCollected = 3;

    [HideInInspector] public bool heldByPlayer;
    [HideInInspector] public PlayerInteract playerInteract;
    [HideInInspector] public Transform player;
    [HideInInspector] public Quaternion manualRotation = Quaternion.identity;
    [HideInInspector] public Vector2 rotationFromMouse;
    [HideInInspector] public bool camRotationLocked;
    [HideInInspector] public Transform targetedObject;
    [HideInInspector] public RaycastHit targetedObjectHit;
    [HideInInspector] public Quaternion targetedObjectRotation = Quaternion.identity;
    [HideInInspector] public Vector3 previewPosition;
    [HideInInspector] public Quaternion previewRotation = Quaternion.identity;
    [HideInInspector] public IEnumerator placeCoroutine;

    // The parts are found in the object's own hierarchy (children that belong to no other Collectable) unless set.
    [NonSerialized] private Collider[] ownColliders;
    [NonSerialized] private Renderer[] ownRenderers;
    [NonSerialized] private Material[][] defaultMaterials;
    [NonSerialized] private WindObject ownWindObject;
    [NonSerialized] private Rigidbody carrier;
    [NonSerialized] private bool carrierSet;
    private IVolatileRigidbody connectedVolatileRigidbody;

    public Collider[] colliders
    {
        get { if (ownColliders == null) ownColliders = OwnParts<Collider>(); return ownColliders; }
        set { ownColliders = value; }
    }

    public Renderer[] renderers
    {
        // A read goes through the setter, which records each renderer's current materials as the
        // defaults. In this class the first read happens inside SetRendererMaterials, before it
        // swaps any material, so the recorded materials are the object's own.
        get { if (ownRenderers == null) renderers = OwnParts<Renderer>(); return ownRenderers; }
        set
        {
            ownRenderers = value;
            defaultMaterials = new Material[value.Length][];
            for (int i = 0; i < value.Length; i++)
                defaultMaterials[i] = (Material[])value[i].materials.Clone();
        }
    }

    public WindObject windObject
    {
        get
        {
            // Reading this adds a WindObject when the object has none, so even the check in Awake
            // creates one.
            if (!ownWindObject && !TryGetComponent(out ownWindObject))
                ownWindObject = gameObject.AddComponent<WindObject>();
            return ownWindObject;
        }
        set { ownWindObject = value; }
    }

    // The body that carries this object: its own, its airship's, or the one it is attached to.
    public Rigidbody rigidbody
    {
        // carrierSet keeps a carrier that was set to null at null, instead of looking up the
        // object's own Rigidbody again. This matters after Collect, because Destroy only removes
        // the component at the end of the frame.
        get { if (!carrierSet) { carrierSet = true; carrier = GetComponent<Rigidbody>(); } return carrier; }
        set { carrierSet = true; carrier = value; }
    }

    public Rigidbody Rigidbody { get => rigidbody; set => rigidbody = value; }
    public Action<Rigidbody> OnRigidbodyChanged { get; set; }

    /// <summary>
    /// Half the object's height along the surface normal. Placement lifts the centre this far off
    /// the hit point, and Obstructed sizes its box from it.
    /// </summary>
    protected virtual float YHalfExtent => 0.5f;

    private T[] OwnParts<T>() where T : Component
    {
        List<T> parts = new List<T>();
        foreach (T part in GetComponentsInChildren<T>(true))
        {
            // GetComponentInParent starts at the part's own object, so a part under a nested
            // Collectable belongs to that one and not to this.
            if (part.GetComponentInParent<Collectable>() == this)
                parts.Add(part);
        }
        return parts.ToArray();
    }

    protected virtual void Awake()
    {
        if (TryGetComponent(out Rigidbody own))
        {
            own.mass = mass;
            if (!windObject.rigidbody)
                windObject.rigidbody = own;
        }
        // The object starts out not held. With disableWhenNotHeld set, Update and FixedUpdate stay
        // off until Collect turns the component back on. playerInteract is still unset here, so
        // there is nothing to unsubscribe.
        Disable();
    }

    protected virtual void Disable()
    {
        heldByPlayer = false;
        if (disableWhenNotHeld)
            enabled = false;

        if (playerInteract != null)
        {
            playerInteract.input.SecondaryInteractPressed -= OnRotationBegin;
            playerInteract.input.SecondaryInteractReleased -= OnRotationEnd;
            playerInteract.input.DropPressed -= Drop;

            // A rotation still in progress gives its camera locks back here, since the release
            // input is no longer heard.
            if (camRotationLocked)
                OnRotationEnd();
        }
    }

    public float GetMass()
    {
        return mass;
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public virtual void SetRigidbodyValues()
    {
        rigidbody.mass = mass;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    public virtual bool Collect(Transform player, PlayerInteract playerInteract)
    {
        // Stops any easing left from an earlier Place or Drop, which would otherwise keep moving
        // the object and then give it a rigidbody while it is held.
        StopPlaceCoroutine();
        windObject.enabled = false;
        this.playerInteract = playerInteract;
        this.player = player;
        heldByPlayer = true;
        if (disableWhenNotHeld)
            enabled = true;

        manualRotation = Quaternion.identity;
        playerInteract.input.SecondaryInteractPressed += OnRotationBegin;
        playerInteract.input.SecondaryInteractReleased += OnRotationEnd;
        playerInteract.input.DropPressed += Drop;

        transform.SetParent(FloatingWorldOrigin.origin);
        // Physics queries skip disabled colliders, so Obstructed's box never finds the held object
        // itself.
        EnableColliders(false);
        SetRendererMaterials(playerInteract.previewMaterialClear);

        UnsubscribeToVolatileRigidbody();
        // Only a body on this object is destroyed; a body of another object it rode on is just let
        // go.
        if (rigidbody && rigidbody.gameObject == gameObject)
            Destroy(rigidbody);
        Rigidbody = null;
        // Attached objects receive null and, through their OnConnectedRigidbodyChanged, fall off
        // with bodies of their own.
        OnRigidbodyChanged?.Invoke(null);

        OnCollect();
        return true;
    }

    public virtual bool Place()
    {
        if (!playerInteract.RaycastFromCamera(out RaycastHit hit) || hit.collider.GetComponent<RideableRope>())
            return false;

        Transform hitTransform = hit.collider.transform;
        Vector3 position = hit.point + hit.normal * YHalfExtent;
        // This is the same pose SetTransform previews: the surface's up is turned onto the normal,
        // then the player's heading and the manual 90 degree steps are applied, so the object
        // lands as it was shown.
        Quaternion rotation = Quaternion.FromToRotation(hitTransform.up, hit.normal) * hitTransform.rotation * player.rotation * manualRotation;
        if (Obstructed(position, rotation))
            return false;

        // Subtracting the origin's position stores the pose relative to the translated origin.
        // StartCoroutine runs PlacePart up to its first yield at once, so the colliders, parenting
        // and OnPlace happen before Disable runs.
        placeCoroutine = PlacePart(position - FloatingWorldOrigin.origin.position, rotation);
        StartCoroutine(placeCoroutine);
        heldByPlayer = false;
        // Turning the component off does not stop the coroutine; Unity stops coroutines only when
        // the object is deactivated or they are stopped explicitly.
        Disable();
        SetRendererMaterialsToDefault();
        return true;
    }

    public virtual void Drop()
    {
        playerInteract.currentCollectable = null;
        heldByPlayer = false;
        Disable();
        SetRendererMaterialsToDefault();
        UnsubscribeToVolatileRigidbody();
        // The target is the current local pose, so the easing only brings the scale back to 1
        // (from 0.5 when the object was at the hold point) before the object gets a body and
        // falls.
        placeCoroutine = PlacePart(transform.localPosition, transform.localRotation);
        StartCoroutine(placeCoroutine);
        // Cleared last, because Disable above still needs it to unsubscribe the input handlers.
        playerInteract = null;
    }

    public virtual void OnCollect()
    {
    }

    public virtual void OnPlace()
    {
    }

    // Eases the object to a pose relative to the world origin, then gives it its own rigidbody.
    protected IEnumerator PlacePart(Vector3 targetPosition, Quaternion targetRotation)
    {
        EnableColliders(true);
        transform.SetParent(FloatingWorldOrigin.origin);
        // The object is registered only once, however often it is placed or dropped.
        if (!ProceduralIslands.cleanupList.Contains(gameObject))
            ProceduralIslands.cleanupList.Add(gameObject);
        OnPlace();
        Vector3 startPosition = transform.localPosition;
        float startScale = transform.localScale.x;
        Quaternion startRotation = transform.localRotation;
        float time = 0f;

        while (time < 1f)
        {
            // time runs from 0 to 1 in 1/placeSpeed seconds, about 0.33 s at the default of 3; Min
            // makes the last frame land exactly on the target.
            time = Mathf.Min(time + Time.deltaTime * placeSpeed, 1f);
            float t = Pigeon.EaseFunctions.EaseOutQuintic(time);
            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, t);
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1f, t);
            transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, t);
            yield return null;
        }

        // A body left over from before is reused, otherwise one is added. Subscribers then learn
        // of the new carrier and can ride on it.
        if (!TryGetComponent(out Rigidbody body))
            body = gameObject.AddComponent<Rigidbody>();
        Rigidbody = body;
        SetRigidbodyValues();
        windObject.rigidbody = body;
        windObject.enabled = true;
        OnRigidbodyChanged?.Invoke(body);
        placeCoroutine = null;
    }

    public void StopPlaceCoroutine()
    {
        if (placeCoroutine != null)
        {
            StopCoroutine(placeCoroutine);
            placeCoroutine = null;
        }
    }

    // Objects without extent (tethers) sit on the surface they are placed on: nothing to check.
    public virtual bool Obstructed(Vector3 position, Quaternion rotation)
    {
        // With the default half extent of 0.5, the box is 0.7 wide and centred 0.5 off the
        // surface. Its lower face therefore stays 0.15 clear of the surface it rests on, and only
        // other colliders count as obstructions.
        return YHalfExtent > 0f && Physics.CheckBox(position, Vector3.one * (YHalfExtent * 0.7f), rotation);
    }

    protected virtual void Update()
    {
        if (heldByPlayer)
        {
            // Works on the cast result left by the last FixedUpdate. SetTransform must run first
            // because it sets previewRotation, which SetRotation then copies to the arrows.
            SetTransform();
            SetRotation();
        }
    }

    protected virtual void FixedUpdate()
    {
        if (heldByPlayer)
        {
            RaycastForObjects();
            // previewPosition is relative to the origin, so the origin's position is added back
            // for the world-space check. In FixedUpdate, deltaTime is the fixed step.
            Color target = Obstructed(FloatingWorldOrigin.origin.position + previewPosition, previewRotation) ? playerInteract.previewColorObstructed : playerInteract.previewColorClear;
            Color color = playerInteract.SetPreviewColor(Color.Lerp(playerInteract.previewMaterialColor, target, playerInteract.previewColorLerpSpeed * Time.deltaTime));
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].material.SetColor("BaseColor", color);
        }
    }

    protected virtual void RaycastForObjects()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit hit))
        {
            targetedObject = hit.collider.transform;
            targetedObjectHit = hit;
        }
        else
        {
            targetedObject = null;
        }
    }

    protected virtual void SetTransform()
    {
        if (targetedObject)
        {
            // The offset is kept relative to the origin so it stays valid if the origin shifts.
            // The rotation arrows need a world position, so the origin's position is added back
            // for them.
            Vector3 targetOffset = targetedObjectHit.point - FloatingWorldOrigin.origin.position + targetedObjectHit.normal * YHalfExtent;
            targetedObjectRotation = Quaternion.FromToRotation(targetedObject.up, targetedObjectHit.normal) * targetedObject.rotation * player.rotation;
            playerInteract.rotationArrows.position = targetOffset + FloatingWorldOrigin.origin.position;
            // The surface's velocity lets the preview keep up with a moving body; a surface
            // without a rigidbody counts as still.
            Vector3 velocity = targetedObjectHit.rigidbody ? targetedObjectHit.rigidbody.velocity : Vector3.zero;
            LerpTransform(targetOffset, velocity, 1f, targetedObjectRotation);
        }
        else
        {
            LerpTransform(player.TransformPoint(holdPosition) - FloatingWorldOrigin.origin.position, playerInteract.playerMovement.velocityFromConnectedRigidbody, pocketScale, player.rotation);
        }
    }

    // Rotates in 90 degree steps while the rotate key is held, as RotateCollectable does.
    protected virtual void SetRotation()
    {
        if (!playerInteract.input.SecondaryInteract)
            return;

        Vector2 delta = playerInteract.input.RotateDelta;
        if (!playerInteract.input.gamepad)
        {
            // Mouse deltas are scaled down and have x negated; gamepad values are added as they
            // come.
            delta *= playerInteract.playerLook.lookSensitivity * playerInteract.objectRotationSensitivity * rotationSensitivity;
            delta.x = -delta.x;
        }
        rotationFromMouse += delta;

        // Casting to int truncates towards zero, so an axis must reach a size of 1 before it
        // turns, and the clamp allows one step per axis per frame. For example, x at 0.6 and then
        // plus 0.5 gives 1.1, which makes one 90 degree yaw step; x is then reset to 0 and the
        // extra 0.1 is dropped.
        int x = Mathf.Clamp((int)rotationFromMouse.x, -1, 1);
        int y = Mathf.Clamp((int)rotationFromMouse.y, -1, 1);
        if (x != 0 || y != 0)
        {
            // The step is multiplied on the left, so it turns about the axes of the surface and
            // player frame that LerpTransform puts in front of manualRotation, not about the
            // object's already turned axes.
            manualRotation = Quaternion.Euler(y * 90f, x * 90f, 0f) * manualRotation;
            if (x != 0)
                rotationFromMouse.x = 0f;
            if (y != 0)
                rotationFromMouse.y = 0f;
        }
        playerInteract.rotationArrows.rotation = previewRotation;
    }

    // Moves the held object towards its preview pose; velocity carries it along with a moving target.
    protected void LerpTransform(Vector3 targetPosition, Vector3 velocity, float scale, Quaternion rotation)
    {
        previewPosition = targetPosition;
        previewRotation = rotation * manualRotation;
        float t = holdFollowSpeed * Time.deltaTime;
        // Adding this frame's movement of the target before lerping keeps the object from trailing
        // behind a moving surface or player.
        transform.localPosition = Vector3.Lerp(transform.localPosition + velocity * Time.deltaTime, previewPosition, t);
        transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * scale, t);
        transform.localRotation = Quaternion.Lerp(transform.localRotation, previewRotation, t);
    }

    protected virtual void OnRotationBegin()
    {
        rotationFromMouse = Vector2.zero;
        // Records that this object holds the look locks, which are counts shared with other users.
        // OnRotationEnd then gives back only what was taken, even when it is called from Disable
        // or on a release without a press.
        camRotationLocked = true;
        playerInteract.playerLook.RotationLockRequests++;
        playerInteract.playerLook.ZoomLockRequests++;
        playerInteract.lockCrosshairPosition = true;
        playerInteract.rotationArrows.gameObject.SetActive(true);
        playerInteract.rotating = true;
    }

    protected virtual void OnRotationEnd()
    {
        if (camRotationLocked)
        {
            playerInteract.playerLook.RotationLockRequests--;
            playerInteract.playerLook.ZoomLockRequests--;
        }
        camRotationLocked = false;
        playerInteract.lockCrosshairPosition = false;
        playerInteract.rotating = false;
    }

    public void EnableColliders(bool enable)
    {
        for (int i = 0; i < colliders.Length; i++)
            colliders[i].enabled = enable;
    }

    // Every material slot shows the given material; the slot count stays, so outline slots can still be removed.
    public void SetRendererMaterials(Material material)
    {
        for (int i = 0; i < renderers.Length; i++)
        {
            Material[] materials = new Material[renderers[i].materials.Length];
            for (int j = 0; j < materials.Length; j++)
                materials[j] = material;
            renderers[i].materials = materials;
        }
    }

    public void SetRendererMaterialsToDefault()
    {
        for (int i = 0; i < renderers.Length; i++)
            renderers[i].materials = (Material[])defaultMaterials[i].Clone();
    }

    public void SubscribeToVolatileRigidbody(Transform target)
    {
        UnsubscribeToVolatileRigidbody();
        // Only one body is followed at a time: the old subscription is removed first, and a target
        // without an IVolatileRigidbody leaves the field null.
        if (target.TryGetComponent(out connectedVolatileRigidbody))
            connectedVolatileRigidbody.OnRigidbodyChanged += OnConnectedRigidbodyChanged;
    }

    public void UnsubscribeToVolatileRigidbody()
    {
        if (connectedVolatileRigidbody != null)
        {
            connectedVolatileRigidbody.OnRigidbodyChanged -= OnConnectedRigidbodyChanged;
            connectedVolatileRigidbody = null;
        }
    }

    // The body this object is attached to changed: follow the new one, or fall off with a body of its own; what is attached to this object follows.
    public virtual void OnConnectedRigidbodyChanged(Rigidbody newRigidbody)
    {
        if (newRigidbody)
        {
            Rigidbody = newRigidbody;
            OnRigidbodyChanged?.Invoke(newRigidbody);
            return;
        }

        // The object falls where it is: a running easing is only stopped, not finished, and the
        // steps that end PlacePart follow after it stops listening to the old body.
        StopPlaceCoroutine();
        transform.SetParent(FloatingWorldOrigin.origin);
        UnsubscribeToVolatileRigidbody();
        if (!TryGetComponent(out Rigidbody body))
            body = gameObject.AddComponent<Rigidbody>();
        Rigidbody = body;
        SetRigidbodyValues();
        windObject.rigidbody = body;
        windObject.enabled = true;
        OnRigidbodyChanged?.Invoke(body);
    }

    public string GetTitleText()
    {
        // Unity appends (Clone) to the names of instantiated objects, so Rock(Clone) gives Rock.
        return name.Replace("(Clone)", "").Trim();
    }

    public string GetTextLeft()
    {
        return heldByPlayer ? interactionTextLeftCollected : interactionTextLeft;
    }

    public string GetTextRight()
    {
        return heldByPlayer ? interactionTextRightCollected : interactionTextRight;
    }

    public int GetTextLines()
    {
        return heldByPlayer ? interactionTextLinesCollected : interactionTextLines;
    }
}
