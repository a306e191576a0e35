/*
 * Runs an orbit camera around the player. LateUpdate turns mouse input into yaw and pitch, eases a
 * focus point toward the player, and places the camera behind that point at the current distance.
 * FixedUpdate sweeps a box from the player toward the camera and sets the target distance to the
 * hit distance, or to the last scrolled distance when nothing is hit; SetDistance then eases
 * toward that target. FocusOnObject parents the camera to another transform and suspends orbiting.
 * EndFocusOnObject starts a coroutine that ramps followInterpolation from 0 back to 1, so the
 * camera blends back instead of jumping. The yaw is passed to PlayerMovement as targetRotation.
 */
using System.Collections;
using System.Collections.Generic;
using Pigeon;
using UnityEngine;

public class PlayerLook : MonoBehaviour
{
    /// <summary>
    /// Hermite keys for the return-to-follow blend: value 0 at time 0 with slope 1, and value 1 at
    /// time 1 with slope 3.225. The curve rises slowly through the middle and most steeply at the
    /// end.
    /// </summary>
    private static readonly Keyframe[] keys =
    {
        new Keyframe(0, 0, 0, 1), new Keyframe(1, 1, 3.225f, 0)
    };

    private static readonly AnimationCurve returnToFollowCurve = new AnimationCurve(keys);

    [Space(20)] public float lookSensitivity = 0.05f;

    public float zoomSensitivity = 2f;

    [Space(20)] [SerializeField] private float defaultDistance = 6;

    public float minDistance = 1.75f;
    public float maxDistance = 20f;
    [SerializeField] private float distanceLerpSpeed = 5f;

    /// <summary>
    /// Largest gap, in local units, allowed between focusPosition and the player; SetFocusPosition
    /// caps its lerp so the focus never trails further than this.
    /// </summary>
    [Space(20)] [Min(0)] [SerializeField] private float followDistance = 0.5f;
    /// <summary>
    /// Fraction of the focus-to-player gap closed per second of unscaled time; 0.9 leaves 10% of
    /// the gap after one second at any frame rate.
    /// </summary>
    [Range(0, 1)] [SerializeField] private float focusCentering = 0.9f;
    [SerializeField] private float returnToFollowSpeed = 0.4f;
    [HideInInspector] public Transform transform;
    [HideInInspector] public InputManager input;
    public PlayerMovement playerMovement;
    private Transform playerTransform;
    [HideInInspector] public Camera camera;
    private float x;
    private float y;
    [Space(20)] [SerializeField] private Vector2 offset;
    [Space(20)] public float minYAngle;
    public float maxYAngle;
    [HideInInspector] public float distance;
    private float targetDistance;
    private float lastManualDistance;

    [SerializeField] private LayerMask obstructionMask;

    private Vector3 cameraHalfExtents;

    [HideInInspector] public Vector3 focusPosition;

    private bool focusedOnObject = false;
    [SerializeField] private float objectFocusSpeed;

    private IEnumerator moveToFocusObjectCoroutine;

    /// <summary>
    /// Blend weight between the camera's current pose and its computed orbit pose; 1 snaps, and
    /// lower values come from EnableFollowPlayer's curve.
    /// </summary>
    private float followInterpolation;
    /// <summary>
    /// Kept from the previous frame when the player has moved less than 0.01 from the focus.
    /// </summary>
    private float followInterpolateAmount;

    private int _rotationLockRequests = 0;

    /// <summary>
    /// Counts callers that want mouse look frozen; any value above zero blocks yaw and pitch input,
    /// and the setter floors at zero so extra decrements cannot leave it negative.
    /// </summary>
    public int RotationLockRequests
    {
        get => _rotationLockRequests;
        set
        {
            _rotationLockRequests = value;
            if (_rotationLockRequests < 0)
                _rotationLockRequests = 0;
        }
    }

    private int _zoomLockRequests = 0;

    /// <summary>
    /// Same counting scheme as RotationLockRequests, but it blocks scroll zoom.
    /// </summary>
    public int ZoomLockRequests
    {
        get => _zoomLockRequests;
        set
        {
            _zoomLockRequests = value;
            if (_zoomLockRequests < 0)
                _zoomLockRequests = 0;
        }
    }

    [HideInInspector] public float fov;

    private void Awake()
    {
        transform = gameObject.transform;
        playerTransform = playerMovement.gameObject.transform;
        camera = GetComponent<Camera>();
        input = playerMovement.GetComponent<InputManager>();
        // Any ScrollAction event puts both the target distance and the remembered manual distance
        // back to defaultDistance.
        input.ScrollAction += ResetDistance;
        distance = defaultDistance;
        targetDistance = defaultDistance;
        lastManualDistance = defaultDistance;
        SetCameraHalfExtents();
        focusPosition = playerTransform.localPosition;
        // Starting at 1 means the first LateUpdate places the camera directly instead of blending
        // from its scene pose.
        followInterpolation = 1;

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        fov = camera.fieldOfView;
    }

    private void LateUpdate()
    {
        if (!focusedOnObject)
        {
            if (RotationLockRequests == 0)
            {
                // Mouse delta is scaled into degrees and accumulated; ClampAngle only folds
                // single-frame deltas beyond ±360, so x itself is not wrapped.
                x += ClampAngle(input.MouseDelta.x * lookSensitivity);
                y -= ClampAngle(input.MouseDelta.y * lookSensitivity);
            }

            // Yaw is captured before the platform spin is added, so the player is steered by mouse
            // yaw alone; PlayerMovement.Update adds the platform spin to the body separately.
            float rotationY = x;

            if (playerMovement.LastConnectedRigidbody)
            {
                // Converts platform spin in radians per second into this frame's degrees, so the
                // view turns with a rotating surface; 0.5 rad/s at 60 fps adds about 0.48°.
                x += playerMovement.LastConnectedRigidbody.angularVelocity.y * Mathf.Rad2Deg * Time.deltaTime;
            }

            if (y > maxYAngle)
            {
                y = maxYAngle;
            }
            else if (y < minYAngle)
            {
                y = minYAngle;
            }

            // Distance must be updated before the pose is built, because the camera offset uses
            // -distance along the view axis.
            SetDistance();
            SetFocusPosition();

            Quaternion rotation = Quaternion.Euler(y, x, 0);
            // offset.x and offset.y shift the camera sideways and up in view space, and -distance
            // pushes it back from the focus along the view direction.
            var position = rotation * new Vector3(offset.x, offset.y, -distance) + focusPosition;
            // An exact comparison works here because EnableFollowPlayer clamps time to 1, and the
            // curve's last key is exactly 1.
            if (followInterpolation == 1)
            {
                transform.rotation = rotation;
                transform.localPosition = position;
            }
            else
            {
                // While returning from an object focus, the current pose is first carried by one
                // frame of platform velocity and then blended toward the orbit pose by the curve
                // weight.
                transform.rotation = Quaternion.LerpUnclamped(transform.localRotation, rotation, followInterpolation);
                transform.localPosition = Vector3.LerpUnclamped(
                    transform.localPosition + playerMovement.velocityFromConnectedRigidbody * Time.deltaTime, position,
                    followInterpolation);
            }

            playerMovement.targetRotation = rotationY;
        }
    }

    /// <summary>
    /// Box-casts a near-plane-sized box from the player along the view line; a hit distance
    /// replaces the target distance, and with no hit the target goes back to the last scrolled
    /// value.
    /// </summary>
    private void FixedUpdate()
    {
        Quaternion rotation = transform.rotation;
        var backward = rotation * Vector3.forward;
        var cameraOffset = backward * camera.nearClipPlane;
        var position = playerTransform.position;
        // The player position cancels out, leaving forward * (nearClipPlane - distance): this
        // points back from the player toward the camera. The cast length then adds one unit.
        var positionToTransform = position - backward * distance + cameraOffset - position;
        var magnitude = positionToTransform.magnitude + 1f;
        var direction = positionToTransform / magnitude;

        // The cast starts from the player shifted by one fixed step of platform velocity, matching
        // the platform carry applied in LateUpdate.
        if (Physics.BoxCast(playerTransform.position + playerMovement.velocityFromConnectedRigidbody * Time.fixedDeltaTime, cameraHalfExtents,
                direction,
                out var hit, rotation,
                magnitude, obstructionMask))
            targetDistance = hit.distance;
        else
            targetDistance =
                lastManualDistance;

        // Clamps the target to [minDistance, maxDistance]; the early return only skips the lower
        // check.
        if (targetDistance > maxDistance)
        {
            targetDistance = maxDistance;
            return;
        }

        if (targetDistance < minDistance)
        {
            targetDistance = minDistance;
        }
    }


    /// <summary>
    /// Moves focusPosition a frame-rate-independent step toward the player. At focusCentering 0.9
    /// and a 0.016 s frame, 0.1^0.016 ≈ 0.964, so the focus keeps 96.4% of its offset this frame.
    /// </summary>
    private void SetFocusPosition()
    {
        float distanceToFollow = Vector3.Distance(playerTransform.localPosition, focusPosition);
        if (distanceToFollow > 0.01f)
        {
            followInterpolateAmount = Mathf.Pow(1 - focusCentering, Time.unscaledDeltaTime);
        }

        if (RotationLockRequests > 0 || distanceToFollow > followDistance)
        {
            // Caps the kept fraction so the focus ends at most followDistance away. For example, 2
            // units behind with followDistance 0.5 allows at most 0.25, leaving the focus 0.5
            // behind.
            followInterpolateAmount = Mathf.Min(followInterpolateAmount, followDistance / distanceToFollow);
        }


        // The lerp runs from the player to the old focus, so the amount is the share of the old
        // offset kept, not the share travelled.
        focusPosition = Vector3.Lerp(playerTransform.localPosition, focusPosition,
            followInterpolateAmount);
    }

    /// <summary>
    /// Stops any running transition so two coroutines never drive the camera at once, then parents
    /// the camera to focus; LateUpdate leaves the camera alone while focusedOnObject is set.
    /// </summary>
    public void FocusOnObject(Transform focus)
    {
        if (moveToFocusObjectCoroutine != null)
        {
            StopCoroutine(moveToFocusObjectCoroutine);
        }

        focusedOnObject = true;
        transform.SetParent(focus);
        moveToFocusObjectCoroutine = MoveToFocusObject();
        // The handle is stored so a later FocusOnObject or EndFocusOnObject can stop this
        // coroutine.
        StartCoroutine(moveToFocusObjectCoroutine);
    }

    public void EndFocusOnObject()
    {
        if (moveToFocusObjectCoroutine != null)
        {
            StopCoroutine(moveToFocusObjectCoroutine);
        }

        // StartCoroutine runs EnableFollowPlayer up to its first yield at once, so
        // followInterpolation is already below 1 when LateUpdate resumes, and the camera blends
        // from where it is.
        transform.SetParent(FloatingWorldOrigin.origin);
        moveToFocusObjectCoroutine = EnableFollowPlayer();
        StartCoroutine(moveToFocusObjectCoroutine);
        focusedOnObject = false;
    }

    /// <summary>
    /// Drives followInterpolation from 0 to 1 over 1/returnToFollowSpeed seconds of unscaled time
    /// (2.5 s at 0.4), so it also runs when timeScale is zero.
    /// </summary>
    private IEnumerator EnableFollowPlayer()
    {
        followInterpolation = 0;

        float time = 0f;

        while (time < 1)
        {
            time += returnToFollowSpeed * Time.unscaledDeltaTime;
            // Clamping lets the last step evaluate the curve at exactly 1 and then leave the loop.
            if (time > 1) time = 1;

            followInterpolation = returnToFollowCurve.Evaluate(time);

            yield return null;
        }


        // Clearing the handle marks that no transition is running.
        moveToFocusObjectCoroutine = null;
    }

    /// <summary>
    /// Slides the camera to the new parent's origin and rotation, eased with EaseOutQuintic over
    /// 1/objectFocusSpeed seconds of unscaled time.
    /// </summary>
    private IEnumerator MoveToFocusObject()
    {
        // SetParent keeps the world pose by default, so these local values give the camera's
        // current place relative to the focus object.
        Vector3 initialPosition = transform.localPosition;
        Quaternion initialRotation = transform.localRotation;

        float time = 0f;

        while (time < 1)
        {
            time += objectFocusSpeed * Time.unscaledDeltaTime;
            if (time > 1) time = 1;

            float fraction = EaseFunctions.EaseOutQuintic(time);

            transform.localPosition = Vector3.LerpUnclamped(initialPosition, Vector3.zero, fraction);

            transform.localRotation = Quaternion.LerpUnclamped(initialRotation, Quaternion.identity, fraction);

            yield return null;
        }


        moveToFocusObjectCoroutine = null;
    }

    /// <summary>
    /// Scroll changes the target, and distance eases toward it; at distanceLerpSpeed 5 and a 0.02 s
    /// frame, 10% of the gap closes.
    /// </summary>
    private void SetDistance()
    {
        if (ZoomLockRequests == 0)
        {
            //Scroll wheel
            if (input.ScrollDelta.y != 0f)
            {
                targetDistance += input.ScrollDelta.y * zoomSensitivity;
                // Remembered so FixedUpdate can return to it once nothing blocks the camera.
                lastManualDistance = targetDistance;
            }
        }

        distance = Mathf.Lerp(distance, targetDistance,
            distanceLerpSpeed * Time.unscaledDeltaTime);
    }

    private void ResetDistance()
    {
        targetDistance = defaultDistance;
        lastManualDistance = defaultDistance;
    }

    /// <summary>
    /// Computes the half-size of the near clip plane, used as the box for the obstruction cast. For
    /// example, near 0.3, fov 60° and aspect 16:9 give a half-height of 0.3·tan30° ≈ 0.173 and a
    /// half-width ≈ 0.308. Call this again after fov, near plane or aspect change.
    /// </summary>
    public void SetCameraHalfExtents()
    {
        // Degrees-to-radians factor, so heightRatio / 2 * fieldOfView is half the vertical fov in
        // radians.
        const float heightRatio = 2 * Mathf.PI / 360;

        float heightAtDistance = camera.nearClipPlane * Mathf.Tan(heightRatio / 2 * camera.fieldOfView);
        // z is zero, so the cast box is flat along the view axis.
        cameraHalfExtents = new Vector3(0, heightAtDistance, 0);
        cameraHalfExtents.x = cameraHalfExtents.y * camera.aspect;
    }

    /// <summary>
    /// Shifts by one turn only when outside [-360, 360]: 370 becomes 10, -400 becomes -40, and 800
    /// only drops to 440.
    /// </summary>
    public static float ClampAngle(float angle)
    {
        if (angle < -360F)
            angle += 360F;
        else if (angle > 360F)
            angle -= 360F;
        return angle;
    }
}
