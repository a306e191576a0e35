/*
 * Models one end of a rope that joins two Tether objects. The end marked hostTether owns the
 * VertletRope: it applies the length limit in FixedUpdate and simulates and draws the rope, while
 * the other end only supplies its position and rigidbody through connectedTether. An end is either
 * held by a player, using the player's rigidbody, or placed on a surface, taking the hit rigidbody
 * or one it adds to itself. After a change of body, AreTetherRigidbodiesDifferent updates the
 * host's connectedToDifferentObjects flag. The length limit is skipped when both ends share one
 * body.
 */
using System;
using UnityEngine;

public class Tether : Collectable, IRope
{
    /// <summary>
    /// Only the host's value is read. Awake forces it true, and the non-host end writes into its
    /// connected host instead of itself.
    /// </summary>
    public bool connectedToDifferentObjects = true;

    public Tether connectedTether;
    public bool hostTether;
    public VertletRope rope;
    public Action<Extractable> OnAttached;

    [HideInInspector]public Extractable attachedExtractable;

    public float ropeAttachPosition = 0.125f;

    public float tensionForce;

    /// <summary>
    /// When set, the rope end and the length checks follow the player's position rather than this
    /// transform.
    /// </summary>
    [HideInInspector]public bool usePlayerAsConnectedBody;

    protected override float YHalfExtent => 0;

    public VertletRope GetRope()
    {
        return rope;
    }

    public void ResetupRope()
    {
        if (hostTether)
        {
            rope.Setup(rope.maxLength);
        }
    }

    /// <summary>
    /// Hides the line UI on the previous player before switching, so only one player shows it.
    /// Passing null clears player but keeps the current Rigidbody.
    /// </summary>
    public void SetPlayerInteract(PlayerInteract playerInteract)
    {
        if (this.playerInteract)
        {
            this.playerInteract.lineRect.gameObject.SetActive(false);
            this.playerInteract.lineRightText.gameObject.SetActive(false);
        }
        
        this.playerInteract = playerInteract;
        if (playerInteract)
        {
            player = playerInteract.transform;
            Rigidbody = playerInteract.playerMovement.Rigidbody;

            playerInteract.lineRect.gameObject.SetActive(true);
            playerInteract.lineRightText.gameObject.SetActive(true);
        }
        else
        {
            player = null;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        if (hostTether)
        {
            rope.Setup(rope.maxLength);
        }

        connectedToDifferentObjects = true;
    }

    public override void OnConnectedRigidbodyChanged(Rigidbody newRigidbody)
    {
        // A null body means the thing this end was attached to is gone. The end then detaches to
        // the world origin and gets its own Rigidbody so it can fall freely.
        if (newRigidbody)
        {
            Rigidbody = newRigidbody;
        }
        else
        {
            StopPlaceCoroutine();
            transform.SetParent(FloatingWorldOrigin.origin);
            UnsubscribeToVolatileRigidbody();

            Rigidbody = gameObject.AddComponent<Rigidbody>();
            SetRigidbodyValues();
        }

        AreTetherRigidbodiesDifferent();
        OnRigidbodyChanged?.Invoke(Rigidbody);
    }

    private void AreTetherRigidbodiesDifferent()
    {
        if (hostTether)
        {
            // Both branches write the host's flag; the comparison is the same from either end.
            connectedToDifferentObjects = Rigidbody != connectedTether.Rigidbody;
        }
        else
        {
            connectedTether.connectedToDifferentObjects = Rigidbody != connectedTether.Rigidbody;
        }
    }

    public override void SetRigidbodyValues()
    {
        Rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        base.SetRigidbodyValues();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();

        if (hostTether)
        {
            if (connectedToDifferentObjects)
            {
                // Displacement expected over the next physics step; only this end's motion is
                // predicted.
                Vector3 velocity = Rigidbody ? Rigidbody.velocity * Time.fixedDeltaTime : Vector3.zero;
                // Positions are taken relative to FloatingWorldOrigin.origin and converted back to
                // world space when forces are applied.
                Vector3 attachPosition = (usePlayerAsConnectedBody ? player.position : transform.position) - FloatingWorldOrigin.origin.position;
                Vector3 futureAttachPosition = attachPosition + velocity;

                Vector3 connectedTetherPosition = (connectedTether.usePlayerAsConnectedBody ? connectedTether.player.position : connectedTether.transform.position) - FloatingWorldOrigin.origin.position;

                if (Vector3.Distance(futureAttachPosition, connectedTetherPosition) > rope.maxLength)
                {
                    // The force moves the predicted point back onto the sphere of radius maxLength
                    // around the other end. Example: other end at the origin, maxLength 10, attach
                    // at (10,0,0), step displacement (0.5,0,0). The prediction is 10.5 away, the
                    // target is (10,0,0), and force = (-0.5,0,0) / 0.02 = (-25,0,0).
                    Vector3 force = (((futureAttachPosition - connectedTetherPosition).normalized * rope.maxLength + connectedTetherPosition) - attachPosition - velocity) / Time.fixedDeltaTime;

                    if (Rigidbody)
                    {
                        if (!Rigidbody.isKinematic)//Add force to the attach point rigidbody if entity isn't an extractable
                        {
                            // Scaled by the other end's mass, or 1 if it has none; the connected
                            // end gets the opposite force scaled by this end's mass.
                            Rigidbody.AddForceAtPosition((connectedTether.Rigidbody ? connectedTether.Rigidbody.mass : 1f) * force, attachPosition + FloatingWorldOrigin.origin.position);
                        }
                        else//Else add force to the attach point extractable if it isn't disabled
                        {
                            // A kinematic body does not respond to forces, so the pull goes to the
                            // enabled extractable instead. A disabled extractable hands its
                            // rigidbody over for the following steps.
                            if (attachedExtractable)
                            {
                                if (attachedExtractable.enabled)
                                    attachedExtractable.AddForce((connectedTether.Rigidbody ? connectedTether.Rigidbody.mass : 1f));
                                else
                                    Rigidbody = attachedExtractable.rigidbody;
                            }
                        }
                    }

                    if (connectedTether.Rigidbody)
                    {
                        if (!connectedTether.Rigidbody.isKinematic)//Same as above, but else statement also checks if the extractable is disabled
                        {
                            connectedTether.Rigidbody.AddForceAtPosition((Rigidbody ? -Rigidbody.mass : -1f) * force, connectedTetherPosition + FloatingWorldOrigin.origin.position);
                        }
                        else if (connectedTether.attachedExtractable)
                        {
                            if (connectedTether.attachedExtractable.enabled)
                                connectedTether.attachedExtractable.AddForce((Rigidbody ? Rigidbody.mass : 1f));
                            else
                                connectedTether.Rigidbody = connectedTether.attachedExtractable.rigidbody;
                        }
                    }
                }
            }

            //Set the ropes new positions
            rope.startPosition = (usePlayerAsConnectedBody ? player.position : transform.position) - FloatingWorldOrigin.origin.position;
            rope.endPosition = (connectedTether.usePlayerAsConnectedBody ? connectedTether.player.position : connectedTether.transform.position) - FloatingWorldOrigin.origin.position;

            // The rope is stepped on the host only, every fixed step, even when both ends share a
            // body.
            rope.Simulate();
        }
    }

    protected override void Update()
    {
        base.Update();

        // Runs while the end is held or following the player, and draws a UI line from this end to
        // the connected tether in screen space.
        if(heldByPlayer || usePlayerAsConnectedBody)
        {
            Vector3 hingePosition = usePlayerAsConnectedBody ? transform.position : previewPosition + FloatingWorldOrigin.origin.position;

            Vector2 anchorPoint = playerInteract.playerLook.camera.WorldToScreenPoint(hingePosition);
            Vector2 otherAnchorPoint = playerInteract.playerLook.camera.WorldToScreenPoint(connectedTether.transform.position);

            // The line's length is the screen distance, its anchor is the midpoint, and its angle
            // comes from Atan2 converted to degrees.
            playerInteract.lineRect.rectTransform.sizeDelta = new Vector2((otherAnchorPoint - anchorPoint).magnitude, playerInteract.lineRect.rectTransform.sizeDelta.y);
            playerInteract.lineRect.rectTransform.anchoredPosition = (otherAnchorPoint + anchorPoint) * 0.5f;
            Vector3 rotation = new Vector3(0, 0, Mathf.Atan2(otherAnchorPoint.y - anchorPoint.y, otherAnchorPoint.x - anchorPoint.x) * 180 / Mathf.PI);
            playerInteract.lineRect.transform.localEulerAngles = rotation;

            // Past ±90 degrees the label would be upside down, so it is turned 180 degrees. Its
            // anchor is then moved back by its own size, rotated to the new angle, so it stays on
            // the same side of the line. For example, a connected end straight to the left gives
            // 180, then 0, and a shift of exactly the label size.
            if (rotation.z > 90 || rotation.z < -90)
            {
                rotation.z -= 180;

                float cos = Mathf.Cos(rotation.z * Mathf.Deg2Rad);
                float sin = Mathf.Sin(rotation.z * Mathf.Deg2Rad);
                Vector2 offset = playerInteract.lineRightText.rectTransform.sizeDelta;

                anchorPoint -= new Vector2(cos * offset.x - sin * offset.y, sin * offset.x + cos * offset.y);
            }

            playerInteract.lineRightText.rectTransform.localEulerAngles = rotation;
            playerInteract.lineRightText.rectTransform.anchoredPosition = anchorPoint;

            // World distance between the ends, shown to one decimal and turned red once it exceeds
            // maxLength.
            float distance = Vector3.Distance(hingePosition, connectedTether.transform.position);
            playerInteract.lineRightText.text = "<b>" + distance.ToString("0.0") + "</b>m";

            if (distance > rope.maxLength)
            {
                playerInteract.lineRightText.color = playerInteract.uiColorRed;
            }
            else
            {
                playerInteract.lineRightText.color = playerInteract.uiColorWhite;
            }
        }
    }

    private void LateUpdate()
    {
        if (hostTether)
        {
            // Drawing in LateUpdate uses the final positions of the frame. Each end is lifted
            // ropeAttachPosition along its local up axis, unlike the pivot positions used for
            // simulation.
            rope.startPosition = (usePlayerAsConnectedBody ? player.position : transform.TransformPoint(new Vector3(0, ropeAttachPosition, 0))) - FloatingWorldOrigin.origin.position;
            rope.endPosition = (connectedTether.usePlayerAsConnectedBody ? connectedTether.player.position : connectedTether.transform.TransformPoint(new Vector3(0, ropeAttachPosition, 0))) - FloatingWorldOrigin.origin.position;
            
            rope.DrawRope();
        }
    }

    public override bool Collect(Transform player, PlayerInteract playerInteract)
    {
        // Out of reach: if the end is still parented to the player, it is detached and given its
        // own Rigidbody; otherwise only a hint is shown. Either way nothing is collected.
        if(Vector3.Distance(player.position, connectedTether.transform.position) > rope.maxLength)
        {
            print("Too Far");
            if (transform.parent == player)
            {
                StopPlaceCoroutine();
                transform.SetParent(FloatingWorldOrigin.origin);
                UnsubscribeToVolatileRigidbody();

                Rigidbody = gameObject.AddComponent<Rigidbody>();
                SetRigidbodyValues();
            }
            else
            {
                playerInteract.SetHintText("Too Far", 4, 1);
            }
            return false;
        }
        // The end will no longer sit on that extractable, so the extractable's destruction must
        // not detach it.
        if (attachedExtractable)
        {
            attachedExtractable.OnDestroyed -= CallConnectedRigidbodyChangedToNull;
        }

        StopPlaceCoroutine();

        windObject.enabled = false;
        this.playerInteract = playerInteract;

        heldByPlayer = true;
        usePlayerAsConnectedBody = true;
        if (disableWhenNotHeld) enabled = true;

        manualRotation = Quaternion.identity;

        if(playerInteract != null)
        {
            playerInteract.input.SecondaryInteractPressed += OnRotationBegin;
            playerInteract.input.SecondaryInteractReleased += OnRotationEnd;

            playerInteract.input.DropPressed += Drop;
        }

        transform.SetParent(FloatingWorldOrigin.origin);
        this.player = player;
        EnableColliders(false);
        SetRendererMaterials(playerInteract.previewMaterialClear);

        UnsubscribeToVolatileRigidbody();
        // Removes this object's own Rigidbody if that is the current one. Listeners are told with
        // null before the player's body is adopted.
        if(rigidbody == GetComponent<Rigidbody>()) Destroy(rigidbody);
        OnRigidbodyChanged?.Invoke(null);
        rigidbody = playerInteract.playerMovement.Rigidbody;

        AreTetherRigidbodiesDifferent();

        playerInteract.lineRect.gameObject.SetActive(true);
        playerInteract.lineRightText.gameObject.SetActive(true);

        OnCollect();

        // Null tells listeners the end is attached to no extractable.
        OnAttached?.Invoke(null);

        return true;
    }

    public override bool Place()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit raycastHit))
        {
            Transform hitTransform = raycastHit.collider.transform;
            // YHalfExtent is 0 for a tether, so the end sits exactly on the hit point.
            Vector3 position = raycastHit.point + raycastHit.normal * YHalfExtent;
            if(Vector3.Distance(position, connectedTether.transform.position) > rope.maxLength)
            {
                return false;
            }

            // Rotation in hitTransform's local space that tilts the player's facing so the part's
            // up follows the surface normal; Obstructed checks its world form.
            Quaternion rotation = Quaternion.Inverse(hitTransform.rotation) * (Quaternion.FromToRotation(hitTransform.up, raycastHit.normal) * hitTransform.rotation * player.rotation);
            if (Obstructed(position, hitTransform.rotation * rotation))
            {
                return false;
            }

            Vector3 localPosition = hitTransform.InverseTransformPoint(position);

            SubscribeToVolatileRigidbody(hitTransform);
            // Left null during the placement ease; PlacePart assigns the hit body when the ease
            // ends.
            Rigidbody = null;

            placeCoroutine = PlacePart(localPosition, rotation, hitTransform, raycastHit.rigidbody);
            StartCoroutine(placeCoroutine);

            heldByPlayer = false;
            usePlayerAsConnectedBody = false;

            Disable();

            SetRendererMaterialsToDefault();

            playerInteract.lineRect.gameObject.SetActive(false);
            playerInteract.lineRightText.gameObject.SetActive(false);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Eases local position, scale toward 1 and rotation over 1 / placeSpeed seconds, with time
    /// capped at 1 so the last frame lands exactly on the target. The end then takes the hit
    /// rigidbody, which may be null. It looks for an Extractable on that rigidbody, or else on the
    /// parent, and subscribes so that the extractable's destruction detaches this end.
    /// </summary>
    protected System.Collections.IEnumerator PlacePart(Vector3 targetPosition, Quaternion targetRotation, Transform parent, Rigidbody hitRigidbody)
    {
        EnableColliders(true);

        if (TryGetComponent(out Rigidbody rig)) Destroy(rig);
        transform.SetParent(parent);

        OnPlace();

        Vector3 startPosition = transform.localPosition;
        float startScale = transform.localScale.x;

        Quaternion startRotation = transform.localRotation;

        float time = 0;
        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;
            if (time > 1) time = 1;

            float smoothedTime = Pigeon.EaseFunctions.EaseOutQuintic(time);

            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, smoothedTime);
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1, smoothedTime);

            transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, smoothedTime);

            yield return null;
        }
        Rigidbody = hitRigidbody;
        AreTetherRigidbodiesDifferent();

        attachedExtractable = hitRigidbody ? hitRigidbody.GetComponent<Extractable>() : parent.GetComponent<Extractable>();
        if (attachedExtractable)
        {
            attachedExtractable.OnDestroyed += CallConnectedRigidbodyChangedToNull;
        }

        OnAttached?.Invoke(attachedExtractable);

        placeCoroutine = null;
    }

    /// <summary>
    /// Same ease as the four-argument overload, but the end finishes with a Rigidbody of its own
    /// and reports no extractable; Drop uses it to leave the end loose in the world.
    /// </summary>
    protected System.Collections.IEnumerator PlacePart(Vector3 targetPosition, Quaternion targetRotation, Transform parent)
    {
        EnableColliders(true);

        transform.SetParent(parent);

        OnPlace();

        Vector3 startPosition = transform.localPosition;
        float startScale = transform.localScale.x;

        Quaternion startRotation = transform.localRotation;

        float time = 0;
        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;
            if (time > 1) time = 1;

            float smoothedTime = Pigeon.EaseFunctions.EaseOutQuintic(time);

            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, smoothedTime);
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1, smoothedTime);

            transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, smoothedTime);

            yield return null;
        }

        Rigidbody = gameObject.AddComponent<Rigidbody>();
        SetRigidbodyValues();
        AreTetherRigidbodiesDifferent();

        OnAttached?.Invoke(null);

        placeCoroutine = null;
    }

    private void CallConnectedRigidbodyChangedToNull()
    {
        OnConnectedRigidbodyChanged(null);
    }

    public override void Drop()
    {
        // Allows one extra unit of slack over maxLength and refuses to drop an obstructed end; on
        // refusal the player keeps holding it.
        if (Vector3.Distance(transform.position, connectedTether.transform.position) > rope.maxLength + 1 || Obstructed(transform.position, transform.rotation))
        {
            return;
        }

        playerInteract.currentCollectable = null;

        heldByPlayer = false;
        usePlayerAsConnectedBody = false;

        Disable();

        SetRendererMaterialsToDefault();

        UnsubscribeToVolatileRigidbody();

        // Eases in place under the world origin, since the target is the current local pose.
        placeCoroutine = PlacePart(transform.localPosition, transform.localRotation, FloatingWorldOrigin.origin);
        StartCoroutine(placeCoroutine);

        playerInteract.lineRect.gameObject.SetActive(false);
        playerInteract.lineRightText.gameObject.SetActive(false);

        playerInteract = null;
    }

    /// <summary>
    /// Attaches at once, with no ease, reach check or obstruction check, and subscribes to the hit
    /// transform as Place does.
    /// </summary>
    public void AttachManually(Transform hitTransform, Rigidbody hitRigidbody)
    {
        SubscribeToVolatileRigidbody(hitTransform);

        heldByPlayer = false;
        usePlayerAsConnectedBody = false;

        Disable();

        SetRendererMaterialsToDefault();
        EnableColliders(true);

        if (TryGetComponent(out Rigidbody rig)) Destroy(rig);
        transform.SetParent(hitTransform);

        OnPlace();

        Rigidbody = hitRigidbody;
        AreTetherRigidbodiesDifferent();
    }

    /// <summary>
    /// Same as AttachManually, except it neither subscribes to the hit transform nor re-enables the
    /// colliders.
    /// </summary>
    public void AttachManuallyPermanent(Transform hitTransform, Rigidbody hitRigidbody)
    {
        heldByPlayer = false;
        usePlayerAsConnectedBody = false;

        Disable();

        SetRendererMaterialsToDefault();

        if (TryGetComponent(out Rigidbody rig)) Destroy(rig);
        transform.SetParent(hitTransform);

        OnPlace();

        Rigidbody = hitRigidbody;
        AreTetherRigidbodiesDifferent();
    }
}
