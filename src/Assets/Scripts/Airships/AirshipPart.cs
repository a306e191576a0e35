/*
 * Lets the player pick up a buildable part, preview where it will go, and place it. It can go
 * against another part, joining that part's AirshipGroup, or onto any other surface as a free
 * body. While the part is held, Update moves the preview and applies 90-degree rotation steps from
 * mouse or gamepad. FixedUpdate raycasts for a target and tints the preview by whether it is
 * obstructed or, for side-restricted parts, not connected. Collect attaches handlers to the
 * player's input events and Disable detaches them, so the two must stay paired. Place reuses the
 * target, hit and manualRotation left by the per-frame methods, then runs PlacePart to animate the
 * part into place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.Interactions;
using UnityEngine.Rendering.Universal;

public class AirshipPart : Collectable, IAirshipPart
{
    /// <summary>
    /// Handler a target part can hold; returning true consumes another part's placement on it,
    /// skipping both OverrideOtherPlaceOnThis and the normal placement path.
    /// </summary>
    public delegate bool OtherPlaceOnThisOverrides(AirshipPart otherPart, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group);

    /// <summary>
    /// Faces through which a part may connect, named as local directions; flags can be combined to
    /// allow several faces.
    /// </summary>
    [Flags]
    public enum Sides
    {
        Top = 1 << 0, //1
        Bottom = 1 << 1, //2
        Front = 1 << 2, //4
        Back = 1 << 3, //8
        Right = 1 << 4, //16
        Left = 1 << 5, //32
        Everything = ~0, //All bits set to 1, so it will be compatible with all
    }

    /// <summary>
    /// Faces of this part that may touch another part; when both this part and the target have
    /// Everything, ConnectedToTarget skips the direction test entirely.
    /// </summary>
    public Sides validSides = Sides.Everything;
    /// <summary>
    /// Maps each local unit axis to its side flag; lookups only succeed with exact axis vectors,
    /// which is why callers round hit normals before using it.
    /// </summary>
    public static Dictionary<Vector3, Sides> sideDictionary = new Dictionary<Vector3, Sides>
		{
            { Vector3.up, Sides.Top },
            { Vector3.down, Sides.Bottom },
            { Vector3.forward, Sides.Front },
            { Vector3.back, Sides.Back },
			{ Vector3.right, Sides.Right },
            { Vector3.left, Sides.Left },
        };

    public AirshipGroup airshipGroup;
    public AirshipGroup AirshipGroup { get { return airshipGroup; } set { airshipGroup = value; } }

    /// <summary>
    /// Scales the mouse delta before it is added to the rotation accumulator; after scaling, deltas
    /// under mouseDeltaThreshold are dropped.
    /// </summary>
    private const float rotationSensitivity = 0.0165f;
    private const float mouseDeltaThreshold = 0.01f;
    /// <summary>
    /// Units per second that the accumulator drifts back toward zero on an axis receiving no input.
    /// </summary>
    private const float mouseRotationDecay = 0.5f;
    /// <summary>
    /// Minimum seconds between two rotation steps; rotationLockTimer counts up toward it in Update
    /// and is reset after each step.
    /// </summary>
    private const float rotationLockTime = 0.15f;
    private float rotationLockTimer = 0f;

    /// <summary>
    /// Only used inside SetRotation to rebuild the manual rotation before a new step is composed
    /// onto it.
    /// </summary>
    private Quaternion previousManualRotation = Quaternion.identity;
    /// <summary>
    /// Part under the crosshair, refreshed by RaycastForObjects each physics step while held; null
    /// when the hit object is not an AirshipPart.
    /// </summary>
    protected AirshipPart targetedAirshipPart = null;
    public OtherPlaceOnThisOverrides otherPlaceOnThisOverrides = null;

    /// <summary>
    /// Called on the target part with group-local position and rotation; false lets the normal
    /// placement run, while true means the target handled it.
    /// </summary>
    public virtual bool OverrideOtherPlaceOnThis(AirshipPart otherPart, Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group) 
    {
        return false;
    }

    public float GetMass()
    {
        return mass;
    }

    /// <summary>
    /// A part with its own Rigidbody copies the serialized mass onto it; otherwise a group assigned
    /// beforehand registers the part. In both cases the part starts out not held.
    /// </summary>
    protected override void Awake()
    {
        if (GetComponent<Rigidbody>())
        {
			GetComponent<Rigidbody>().mass = mass;
        }
        else if (AirshipGroup)
        {
            AirshipGroup.AddPart(this);
        }
		Disable();
	}

	/// <summary>
	/// Ends holding: detaches the input handlers Collect attached and, if a rotation was in
	/// progress, releases the camera locks so the look and zoom request counters do not stay
	/// raised.
	/// </summary>
	protected override void Disable()
    {
        heldByPlayer = false;

        if (disableWhenNotHeld)
            enabled = false;

        if (playerInteract != null)
        {
            playerInteract.input.SecondaryInteractPressed -= OnRotationBegin;
            playerInteract.input.SecondaryInteractReleased -= OnRotationEnd;
            playerInteract.input.DropPressed -= Drop;

            if (camRotationLocked)
                OnRotationEnd();
        }
    }

    /// <summary>
    /// Grouped parts share the group's body, so forces and velocity checks must use that body
    /// rather than a component on the part itself.
    /// </summary>
    public Rigidbody GetRigidbody()
    {
        if (AirshipGroup == null)
        {
            return GetComponent<Rigidbody>();
        }
        else
        {
            return AirshipGroup.rigidbody;
        }
    }

    /// <summary>
    /// Picks the part up: it leaves its group and loses its own Rigidbody, listeners are told it
    /// has no body, and the input handlers for rotating and dropping are attached.
    /// </summary>
    public override bool Collect(Transform player, PlayerInteract playerInteract)
    {
        StopPlaceCoroutine();
        windObject.enabled = false;
        this.playerInteract = playerInteract;
        heldByPlayer = true;
        if (disableWhenNotHeld)
            enabled = true;

        // Every pickup starts with no manual rotation.
        manualRotation = Quaternion.identity;
        if (playerInteract != null)
        {
            playerInteract.input.SecondaryInteractPressed += OnRotationBegin;
            playerInteract.input.SecondaryInteractReleased += OnRotationEnd;
            playerInteract.input.DropPressed += Drop;
        }

        Transform oldParent = transform.parent;
        transform.SetParent(FloatingWorldOrigin.origin);

        // The old parent's child count is read after this part was moved out, so it only counts
        // the parts left behind.
        if (oldParent != null && oldParent.GetComponent<AirshipGroup>())
        {
            int siblings = oldParent.childCount;
            // A group left with one part is dissolved, and that part becomes a free body with its
            // own Rigidbody; a group left with none is simply destroyed.
            if (siblings <= 1)
            {
                if (siblings == 1)
                {
                    Transform child = oldParent.GetChild(0);
                    IAirshipPart part = child.GetComponent<IAirshipPart>();
                    if (part is AirshipPart rbPart)
                    {
                        // Stops any placement animation still moving the remaining part before it
                        // is reparented.
                        rbPart.StopPlaceCoroutine();
                    }

                    child.SetParent(FloatingWorldOrigin.origin);
                    part.Rigidbody = child.gameObject.AddComponent<Rigidbody>();
                    part.SetRigidbodyValues();

                    if (part is FloatingRigidbody floater)
                    {
                        part.Rigidbody.useGravity = floater.useGravity;
                        floater.gameObject.layer = 0;
                    }
                    part.Rigidbody.mass = part.GetMass();
                    part.OnRigidbodyChanged?.Invoke(part.Rigidbody);
                }
                Destroy(oldParent.gameObject);
            }
        }

        this.player = player;
        // Colliders stay off while the part is held and are turned back on at the start of
        // PlacePart.
        EnableColliders(false);
        SetRendererMaterials(playerInteract.previewMaterialClear);

        if (AirshipGroup)
            AirshipGroup.RemovePart(this);
        // Removing the part's own body and invoking OnRigidbodyChanged with null tells listeners
        // the part has no body until it is placed again.
        if (TryGetComponent(out Rigidbody rb))
        {
            Destroy(rb);
        }
        OnRigidbodyChanged?.Invoke(null);
        OnCollect();
        AirshipGroup = null;
        return true;
    }

    /// <summary>
    /// Returns false when nothing is hit, the hit is a rope, the target group disallows placing, or
    /// the spot is obstructed or not connected. Otherwise the part stops being held and true is
    /// returned, even when an override handled the placement.
    /// </summary>
    public override bool Place()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit raycastHit))
        {
            Transform targetObject = raycastHit.collider.transform;

            if (targetObject.GetComponent<RideableRope>())
                return false;

            Vector3 offsetPos;
            Vector3 targetPosition;

			Quaternion offsetRot;
            AirshipGroup targetGroup = null;

            if (targetObject.TryGetComponent(out AirshipPart airshipPart))
            {
                // A lone target part gets a group first, so both parts end up in the same group.
                if (!airshipPart.AirshipGroup)
                {
                    AirshipGroup.CreateGroup(airshipPart);
                }
                targetGroup = airshipPart.AirshipGroup;
                if (!targetGroup.allowPlacing)
                    return false;

                // The hit normal is rounded to a local axis, so the new part snaps to a face of
                // the target instead of following small slope errors.
                Vector3 localHitNormal = targetObject.InverseTransformDirection(raycastHit.normal);
                localHitNormal.x = Mathf.Round(localHitNormal.x);
                localHitNormal.y = Mathf.Round(localHitNormal.y);
                localHitNormal.z = Mathf.Round(localHitNormal.z);

                // Group-local position is the target's local position plus the face direction
                // times half the target's height plus half a unit. For example, a target of height
                // 1 gives a distance of 1.
                offsetPos = targetObject.localPosition + targetObject.localRotation * localHitNormal * (targetObject.localScale.y * 0.5f + 0.5f);
                targetPosition = targetGroup.transform.TransformPoint(offsetPos);

				// Builds a rotation whose up axis points out of the hit face by undoing the turn
				// that maps the local normal to up; the next step makes it relative to the group.
				offsetRot = (targetObject.rotation * Quaternion.Inverse(Quaternion.FromToRotation(Quaternion.Inverse(targetObject.rotation) * raycastHit.normal, Vector3.up)));
				offsetRot = Quaternion.Inverse(targetGroup.transform.rotation) * offsetRot;
			}
            else
            {
                // Away from parts, the centre sits half a unit out from the hit point and is
                // stored relative to the floating origin.
                targetPosition = raycastHit.point + raycastHit.normal * 0.5f;
                offsetPos = targetPosition - FloatingWorldOrigin.origin.position;

				// Tilts the target's up axis onto the surface normal, then adds the player's
				// facing.
				offsetRot = Quaternion.FromToRotation(targetObject.up, raycastHit.normal) * targetObject.rotation * player.rotation;
                if (targetObject.TryGetComponent(out IAirshipPart part))
                {
                    // Only a non-kinematic airship body is merged into a group; kinematic ones are
                    // treated like plain surfaces.
                    if (!part.GetRigidbody().isKinematic)
                    {
                        if (!part.AirshipGroup)
                        {
                            AirshipGroup.CreateGroup(part);
                        }
                        targetGroup = part.AirshipGroup;
                        if (!targetGroup.allowPlacing)
                            return false;

                        // Converts the origin-relative offset back to world space and then into
                        // group-local coordinates, because PlacePart animates local transforms.
                        offsetPos= targetGroup.transform.InverseTransformPoint(offsetPos + FloatingWorldOrigin.origin.position);

                        offsetRot = Quaternion.Inverse(targetGroup.transform.rotation) * offsetRot;
                    }
                }
                
            }

            // The player's 90-degree steps are applied last, on the right, so they act in the
            // part's own frame.
            offsetRot *= manualRotation;

            bool prefix = false;
            // The delegate receives world-space values, unlike the virtual override, which
            // receives group-local ones.
            if (airshipPart && airshipPart.otherPlaceOnThisOverrides != null)
            {
                prefix = airshipPart.otherPlaceOnThisOverrides.Invoke(this, targetObject.position + raycastHit.normal, targetObject.rotation * Quaternion.Inverse(Quaternion.FromToRotation(Quaternion.Inverse(targetObject.rotation) * raycastHit.normal, Vector3.up)) * manualRotation, targetGroup);
            }
            
            //If we are hitting an airshippart, try to run a "OtherPlaceOnThis" only if we're not overriding the normal place with the prefix
            if (airshipPart == null
                || (!prefix && !airshipPart.OverrideOtherPlaceOnThis(this, offsetPos, offsetRot, targetGroup)))
            {
                // Obstruction is tested with the world rotation, and the connection test only runs
                // when the last physics-step raycast found an AirshipPart.
                if (targetedAirshipPart ? Obstructed(targetPosition, targetGroup != null ? targetGroup.transform.rotation * offsetRot : offsetRot) || !ConnectedToTarget() : Obstructed(targetPosition, targetGroup != null ? targetGroup.transform.rotation * offsetRot : offsetRot))
                    return false;
                // The running coroutine is kept in placeCoroutine so that a later Collect can stop
                // it through StopPlaceCoroutine.
                placeCoroutine = PlacePart(offsetPos, offsetRot, targetGroup);
                StartCoroutine(placeCoroutine);
            }

            heldByPlayer = false;
            Disable();
            SetRendererMaterialsToDefault();
            return true;
        }
        else
        {
            return false;
        }
    }
    
    /// <summary>
    /// First joins the group or the floating origin, so the local transform being animated is in
    /// the same space as targetPosition. It then eases position, rotation and scale toward 1 over 1
    /// / placeSpeed seconds; for example, a placeSpeed of 4 takes a quarter second. Free parts only
    /// get their Rigidbody at the end, so physics does not act on them during the animation.
    /// </summary>
    protected virtual IEnumerator PlacePart(Vector3 targetPosition, Quaternion targetRotation, AirshipGroup group)
    {
        EnableColliders(true);
        if (group)
        {
            AirshipGroup = group;
            AirshipGroup.AddPart(this);
        }
        else
        {
            transform.SetParent(FloatingWorldOrigin.origin);
        }
        // Each placed object is registered at most once in ProceduralIslands.cleanupList.
        if (!ProceduralIslands.cleanupList.Contains(gameObject))
            ProceduralIslands.cleanupList.Add(gameObject);
        OnPlace();
        Vector3 startPosition = transform.localPosition;
        float startScale = transform.localScale.x;
        Quaternion startRotation = transform.localRotation;
        float time = 0f;

        while (time < 1f)
        {
            time += Time.deltaTime * placeSpeed;

            // Clamping makes the last frame land exactly on the target values.
            if (time > 1f)
                time = 1f;

            float t = Pigeon.EaseFunctions.EaseOutQuintic(time);
            transform.localPosition = Vector3.LerpUnclamped(startPosition, targetPosition, t);
            transform.localScale = Vector3.one * Mathf.LerpUnclamped(startScale, 1f, t);
            transform.localRotation = Quaternion.LerpUnclamped(startRotation, targetRotation, t);

            yield return null;
        }
        if (!group)
        {
            rigidbody = gameObject.AddComponent<Rigidbody>();
            SetRigidbodyValues();
        }
        placeCoroutine = null;
    }

    /// <summary>
    /// Half extents of 0.35 test a 0.7-unit box, so a part sitting flush against a neighbour one
    /// unit away does not count as overlapping it.
    /// </summary>
    public override bool Obstructed(Vector3 position, Quaternion rotation)
    {
        return Physics.CheckBox(position, Vector3.one * 0.35f, rotation);
    }

    /// <summary>
    /// For each side this part allows, rounds the hit normal into the target's local axes to find
    /// which target face was hit. It then checks that the target allows that face and that this
    /// side, turned by previewRotation, points straight against the hit normal. For example, Bottom
    /// (down) with identity rotation on a normal of up sums to zero, so the parts connect. Normals
    /// that round to no single axis are missing from sideDictionary and never connect.
    /// </summary>
    public bool ConnectedToTarget()
    {
        if (validSides == Sides.Everything && targetedAirshipPart.validSides == Sides.Everything)
            return true;
        foreach (KeyValuePair<Vector3, Sides> entry in sideDictionary)
        {
            if (ValidSidesContains(validSides, entry.Value))
            {
                Vector3 localTargetedObjectHitNormal = targetedObject.InverseTransformDirection(targetedObjectHit.normal);
                localTargetedObjectHitNormal.x = Mathf.Round(localTargetedObjectHitNormal.x);
                localTargetedObjectHitNormal.y = Mathf.Round(localTargetedObjectHitNormal.y);
                localTargetedObjectHitNormal.z = Mathf.Round(localTargetedObjectHitNormal.z);
                if (sideDictionary.TryGetValue(localTargetedObjectHitNormal, out Sides targetedSide) && ValidSidesContains(targetedAirshipPart.validSides, targetedSide))
                {
                    Vector3 temp = previewRotation * entry.Key + targetedObjectHit.normal;
					temp.x = Mathf.Round(temp.x);
					temp.y = Mathf.Round(temp.y);
					temp.z = Mathf.Round(temp.z);
					
                    if (temp.x == 0 && temp.y == 0 && temp.z == 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }



    /// <summary>
    /// True only when every bit of flags is present in validSides; for example, Top|Front contains
    /// Top, but Top does not contain Top|Front.
    /// </summary>
    public static bool ValidSidesContains(Sides validSides, Sides flags)
    {
        return (validSides & flags) == flags;
    }

    /// <summary>
    /// The preview is moved first so that SetRotation reads this frame's targetedObjectRotation.
    /// </summary>
    protected override void Update()
    {
        if (heldByPlayer)
        {
            SetTransform();
            SetRotation();
            if (rotationLockTimer < rotationLockTime)
            {
                rotationLockTimer += Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// Runs the target raycast every physics step and moves each renderer's colour toward the
    /// obstructed or clear preview colour, using the same test as Place.
    /// </summary>
    protected override void FixedUpdate()
    {
        if (heldByPlayer)
        {
            RaycastForObjects();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (targetedAirshipPart ? Obstructed(FloatingWorldOrigin.origin.position + previewPosition, previewRotation) || !ConnectedToTarget() : Obstructed(FloatingWorldOrigin.origin.position + previewPosition, previewRotation))
                {
                    renderers[i].material.SetColor("BaseColor", playerInteract.SetPreviewColor(Color.Lerp(playerInteract.previewMaterialColor, playerInteract.previewColorObstructed, playerInteract.previewColorLerpSpeed * Time.deltaTime)));
                }
                else
                {
                    renderers[i].material.SetColor("BaseColor", playerInteract.SetPreviewColor(Color.Lerp(playerInteract.previewMaterialColor, playerInteract.previewColorClear, playerInteract.previewColorLerpSpeed * Time.deltaTime)));
                }
            }
        }
    }

    /// <summary>
    /// Each begin adds one look lock request and one zoom lock request; OnRotationEnd only removes
    /// them while camRotationLocked is set, so they are removed once per begin.
    /// </summary>
    protected override void OnRotationBegin()
    {
        rotationFromMouse = Vector2.zero;
        camRotationLocked = true;
        playerInteract.playerLook.RotationLockRequests++;
        playerInteract.playerLook.ZoomLockRequests++;
        playerInteract.lockCrosshairPosition = true;
        playerInteract.rotationArrows.gameObject.SetActive(true);
        playerInteract.rotating = true;
    }

    protected override void OnRotationEnd()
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

    /// <summary>
    /// While secondary interact is held and the lock timer has run out, turns accumulated input
    /// into 90-degree steps. The accumulator drifts toward zero on idle axes, and a step fires once
    /// an axis reaches a magnitude of 1.
    /// </summary>
    protected override void SetRotation()
    {
        if (playerInteract.input.SecondaryInteract && rotationLockTimer >= rotationLockTime)
        {
            Vector2Int rotation;

            if (playerInteract.input.gamepad)
            {
                Vector2 rotationInput = playerInteract.input.RotateDelta;
                // Gamepad input is added raw and truncated toward zero, so the stick must build up
                // a magnitude of 1 before a step fires; this value is not clamped.
                if (rotationInput.x == 0 && rotationFromMouse.x != 0)
                {
                    if (rotationFromMouse.x < 0)
                    {
                        rotationFromMouse.x += mouseRotationDecay * Time.deltaTime;
                    }
                    else if (rotationFromMouse.x > 0)
                    {
                        rotationFromMouse.x -= mouseRotationDecay * Time.deltaTime;
                    }
                }
                if (rotationInput.y == 0 && rotationFromMouse.y != 0)
                {
                    if (rotationFromMouse.y < 0)
                    {
                        rotationFromMouse.y += mouseRotationDecay * Time.deltaTime;
                    }
                    else if (rotationFromMouse.y > 0)
                    {
                        rotationFromMouse.y -= mouseRotationDecay * Time.deltaTime;
                    }
                }

				rotationFromMouse += rotationInput;

                rotation = new Vector2Int((int)rotationFromMouse.x, (int)rotationFromMouse.y);
            }
            else
            {
                // Mouse delta is scaled by look sensitivity, object sensitivity and
                // rotationSensitivity; x is negated, and deltas below the threshold are dropped.
                Vector2 mouseDelta = playerInteract.input.RotateDelta * playerInteract.playerLook.lookSensitivity * playerInteract.objectRotationSensitivity * rotationSensitivity;
                mouseDelta.x = -mouseDelta.x;
                if (Mathf.Abs(mouseDelta.x) < mouseDeltaThreshold) mouseDelta.x = 0f;
                if (Mathf.Abs(mouseDelta.y) < mouseDeltaThreshold) mouseDelta.y = 0f;

                if (mouseDelta.x == 0 && rotationFromMouse.x != 0)
                {
                    if (rotationFromMouse.x < 0)
                    {
                        rotationFromMouse.x += mouseRotationDecay * Time.deltaTime;
                    }
                    else if (rotationFromMouse.x > 0)
                    {
                        rotationFromMouse.x -= mouseRotationDecay * Time.deltaTime;
                    }
                }
                if (mouseDelta.y == 0 && rotationFromMouse.y != 0)
                {
                    if (rotationFromMouse.y < 0)
                    {
                        rotationFromMouse.y += mouseRotationDecay * Time.deltaTime;
                    }
                    else if (rotationFromMouse.y > 0)
                    {
                        rotationFromMouse.y -= mouseRotationDecay * Time.deltaTime;
                    }
                }

                rotationFromMouse += mouseDelta;

                // Truncates toward zero and clamps to the range -1 to 1, allowing at most one step
                // per axis per frame. For example, 1.3 gives 1 and -0.8 gives 0.
                rotation = new Vector2Int(rotationFromMouse.x < 0 ? Mathf.CeilToInt(rotationFromMouse.x) : Mathf.FloorToInt(rotationFromMouse.x),
                                                rotationFromMouse.y < 0 ? Mathf.CeilToInt(rotationFromMouse.y) : Mathf.FloorToInt(rotationFromMouse.y));

                rotation.x = Mathf.Clamp(rotation.x, -1, 1);
                rotation.y = Mathf.Clamp(rotation.y, -1, 1);
            }

            if (targetedAirshipPart)
            {
                Quaternion originalRotation = targetedObject.rotation;
                // Expresses the camera's yaw in the target's frame and snaps each axis to the
                // nearest 90 degrees, so the arrows and step axes line up with the target's faces.
                Quaternion upElev = Quaternion.Inverse(originalRotation) * Quaternion.Euler(new Vector3(0, playerInteract.playerLook.transform.eulerAngles.y, 0));
                Vector3 euler = upElev.eulerAngles;
                euler.x = Mathf.Round(euler.x / 90) * 90;
                euler.y = Mathf.Round(euler.y / 90) * 90;
                euler.z = Mathf.Round(euler.z / 90) * 90;


                Quaternion upElevEuler = originalRotation * Quaternion.Euler(euler);

                playerInteract.rotationArrows.rotation = upElevEuler;

                // _FillAmount is half the accumulator, so it reads 0.5 when a step fires.
                playerInteract.horizontalArrow.material.SetFloat("_FillAmount", rotationFromMouse.x * 0.5f);
                playerInteract.verticalArrow.material.SetFloat("_FillAmount", rotationFromMouse.y * 0.5f);

                if (rotation.x != 0f || rotation.y != 0f)
                {
                    // Builds the step from Euler angles, 90 degrees about x per vertical unit and
                    // 90 about y per horizontal unit, turned from the snapped camera frame into
                    // the target's frame.
                    Quaternion localRotation = Quaternion.Euler(Quaternion.Inverse(targetedObjectRotation) * upElevEuler *
                                                                                            new Vector3(90 * rotation.y, 90 * rotation.x, 0));
                    previousManualRotation = Quaternion.Euler(manualRotation.eulerAngles);
                    // This expression reduces to localRotation * previousManualRotation, so each
                    // new step is applied on top of the earlier ones in the outer frame.
                    manualRotation = previousManualRotation * (Quaternion.Inverse(previousManualRotation) * localRotation * previousManualRotation);


                    if (rotation.x != 0)
                    {
                        rotation.x = 0;
                        rotationFromMouse.x = 0f;
                    }
                    if (rotation.y != 0)
                    {
                        rotation.y = 0;
                        rotationFromMouse.y = 0f;
                    }

                    // Resetting the timer enforces the rotationLockTime pause before the next
                    // step.
                    rotationLockTimer = 0f;
                }
            }
            else if (targetedObject)
            {
                // For targets that are not parts, the frame includes the player's rotation,
                // matching how SetTransform builds targetedObjectRotation there.
                Quaternion originalRotation = player.rotation * targetedObject.rotation;
                Quaternion upElev = Quaternion.Inverse(originalRotation) * Quaternion.Euler(new Vector3(0, playerInteract.playerLook.transform.eulerAngles.y, 0));
                Vector3 euler = upElev.eulerAngles;
                euler.x = Mathf.Round(euler.x / 90) * 90;
                euler.y = Mathf.Round(euler.y / 90) * 90;
                euler.z = Mathf.Round(euler.z / 90) * 90;


                Quaternion upElevEuler = originalRotation * Quaternion.Euler(euler);

                playerInteract.rotationArrows.rotation = targetedObjectRotation * Quaternion.Inverse(player.rotation) * upElevEuler;

                playerInteract.horizontalArrow.material.SetFloat("_FillAmount", rotationFromMouse.x * 0.5f);
                playerInteract.verticalArrow.material.SetFloat("_FillAmount", rotationFromMouse.y * 0.5f);

                if (rotation.x != 0f || rotation.y != 0f)
                {
                    Quaternion localRotation = Quaternion.Euler(Quaternion.Inverse(originalRotation) * upElevEuler *
                                                                                            new Vector3(90 * rotation.y, 90 * rotation.x, 0));
                    previousManualRotation = Quaternion.Euler(manualRotation.eulerAngles);
                    manualRotation = previousManualRotation * (Quaternion.Inverse(previousManualRotation) * localRotation * previousManualRotation);

                    
                    if (rotation.x != 0)
                    {
                        rotation.x = 0;
                        rotationFromMouse.x = 0f;
                    }
                    if (rotation.y != 0)
                    {
                        rotation.y = 0;
                        rotationFromMouse.y = 0f;
                    }

                    rotationLockTimer = 0f;
                }
            }
        }
    }
    /// <summary>
    /// Caches the crosshair target and hit for SetTransform, SetRotation and Place. On a miss both
    /// target fields are cleared, and the previous hit data is only read again once targetedObject
    /// is set.
    /// </summary>
    protected override void RaycastForObjects()
    {
        if (playerInteract.RaycastFromCamera(out RaycastHit raycastHit))
        {
            targetedObject = raycastHit.collider.transform;
            targetedObjectHit = raycastHit;
            if (targetedObject.TryGetComponent(out targetedAirshipPart))
                return;
            targetedAirshipPart = null;
            return;
        }
        targetedAirshipPart = null;
        targetedObject = null;
    }

    /// <summary>
    /// Positions are passed to LerpTransform relative to the floating origin.
    /// </summary>
    protected override void SetTransform()
    {
        if (targetedObject)
        {
            if (targetedAirshipPart)
            {
                // Against a part, the preview sits one hit normal away from the target's centre,
                // and its up axis follows the hit face.
                Vector3 targetOffset = targetedObject.position - FloatingWorldOrigin.origin.position + targetedObjectHit.normal;

				targetedObjectRotation = targetedObject.rotation;
                
                targetedObjectRotation *= Quaternion.Inverse(Quaternion.FromToRotation(Quaternion.Inverse(targetedObjectRotation) * targetedObjectHit.normal, Vector3.up));

                playerInteract.rotationArrows.localPosition = targetOffset;

                Vector3 velocity;
                // RaycastHit.transform belongs to the Rigidbody when the collider has one, so
                // hitting a grouped part yields the group body's velocity.
                if (targetedObjectHit.transform.TryGetComponent(out Rigidbody rb))
                {
                    velocity = rb.velocity;
                }
                else
                {
                    velocity = Vector3.zero;
                }
                LerpTransform(targetOffset, velocity, 1f, targetedObjectRotation);
            }
            else
			{
				// Against other surfaces, the preview sits half a unit out from the hit point,
				// matching Place.
				Vector3 targetOffset = targetedObjectHit.point - FloatingWorldOrigin.origin.position + targetedObjectHit.normal * 0.5f;


				targetedObjectRotation = Quaternion.FromToRotation(targetedObject.up, targetedObjectHit.normal) * targetedObject.rotation * player.rotation;
                playerInteract.rotationArrows.position = targetOffset + FloatingWorldOrigin.origin.position;
                Vector3 velocity;
                if (targetedObjectHit.transform.TryGetComponent(out Rigidbody rb))
                {
                    velocity = rb.velocity;
                }
                else
                {
                    velocity = Vector3.zero;
                }
                LerpTransform(targetOffset, velocity, 1f, targetedObjectRotation);
            }
        }
        else
        {
            // With nothing targeted, the part follows the hold point at pocketScale, carrying the
            // velocity the player gets from a connected Rigidbody.
            LerpTransform(player.TransformPoint(holdPosition) - FloatingWorldOrigin.origin.position, playerInteract.playerMovement.velocityFromConnectedRigidbody, pocketScale, player.rotation);
        }
    }
}
