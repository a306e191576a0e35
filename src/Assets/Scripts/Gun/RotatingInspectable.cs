/*
 * Lets a player inspect and aim a part with the mouse. While inspecting, mouse deltas add up into
 * clamped yaw and pitch, which are applied at once to cameraFocus. The two rotator transforms then
 * follow cameraFocus smoothly. BeginInteract points the player's camera at cameraFocus, hides the
 * crosshair and adds an interaction lock; EndInteract undoes each of those on the player stored by
 * BeginInteract. ResetRotation eases the rotators back to the default pose, and a new
 * BeginInteract cancels it.
 */
using UnityEngine;

public class RotatingInspectable : AirshipPart, IInspectable
{
    protected PlayerInteract focusedPlayerInteract;
    protected bool inspecting;

    [Space(20)]
    public Transform cameraFocus;
    public Transform horizontalRotator;
    public Transform verticalRotator;
    [Space(20)]
    public float rotateSpeed = 5;
    public float sensitivityMultiplier = 1;
    public float minYAngle = -65;
    public float maxYAngle = 50;
    public bool constrainYAngle = true;
    public float minXAngle = -100;
    public float maxXAngle = 100;

    private Vector3 defaultRotation;
    private Vector3 defaultPosition;

    private float x;
    private float y;

    private const float resetRotateSpeed = 2;

    private System.Collections.IEnumerator resetRotationCoroutine;

    /// <summary>
    /// Editor defaults for the prompt labels; each line count matches the number of
    /// newline-separated entries in the left label.
    /// </summary>
    private void Reset()
    {
        interactionTextLeft = "Pick Up\nMount";
        interactionTextRight = " <i>0<#A37DE7>1</color>2</i>\n E";

        interactionTextLeftCollected = "Place\nRotate\nCrosshair";
        interactionTextRightCollected = " <i>0<#A37DE7>1</color>2</i>\n R + <i>012</i>\n <i>01<#A37DE7>2</color></i>";

        interactionTextLines = 2;
        interactionTextLinesCollected = 3;
    }
    protected override void Awake()
    {
        base.Awake();
        defaultRotation = cameraFocus.localEulerAngles;
        // Stored in verticalRotator's local space so RotateGun and the reset can put cameraFocus
        // back at the same offset after the part has turned.
        defaultPosition = verticalRotator.InverseTransformPoint(cameraFocus.position);
    }

    public virtual void BeginInteract(PlayerInteract playerInteract)
    {
        // A running reset would fight the mouse-driven rotation, so it is stopped before
        // inspection starts.
        if (resetRotationCoroutine != null)
        {
            StopCoroutine(resetRotationCoroutine);
            resetRotationCoroutine = null;
        }
        focusedPlayerInteract = playerInteract;
        playerInteract.playerLook.FocusOnObject(cameraFocus);
        focusedPlayerInteract.InteractionLockRequests++;
        playerInteract.crosshair.gameObject.SetActive(false);
        inspecting = true;
    }

    public virtual void EndInteract(PlayerInteract playerInteract)
    {
        inspecting = false;
        focusedPlayerInteract.crosshair.gameObject.SetActive(true);
        focusedPlayerInteract.playerLook.EndFocusOnObject();
        // Uses the stored player rather than the argument; this decrement must pair with the
        // increment in BeginInteract to keep the lock count balanced.
        focusedPlayerInteract.InteractionLockRequests--;
    }

    protected override void Update()
    {
        base.Update();
        if (inspecting)
        {
            RotateGun();
        }
    }

    protected virtual void RotateGun()
    {
        x += PlayerLook.ClampAngle(focusedPlayerInteract.playerLook.input.MouseDelta.x * focusedPlayerInteract.playerLook.lookSensitivity * sensitivityMultiplier);
        y -= PlayerLook.ClampAngle(focusedPlayerInteract.playerLook.input.MouseDelta.y * focusedPlayerInteract.playerLook.lookSensitivity * sensitivityMultiplier);

        // Pitch is always clamped; for example, y at 45 with a +10 frame delta becomes 55 and is
        // cut to maxYAngle 50. Yaw is clamped to the X range only when constrainYAngle is set;
        // otherwise it accumulates freely.
        if (y > maxYAngle)
            y = maxYAngle;
        else if (y < minYAngle)
            y = minYAngle;

        if (constrainYAngle)
        {
            if (x > maxXAngle)
                x = maxXAngle;
            else if (x < minXAngle)
                x = minXAngle;
        }
            
        cameraFocus.localRotation = Quaternion.Euler(defaultRotation.x + y, defaultRotation.y + x, 0);

        // The rotators trail cameraFocus: each frame closes rotateSpeed * deltaTime of the gap,
        // for example 5 * 0.016 = 0.08, so they ease in rather than snap. Yaw is built in world
        // space from this part's rotation, and pitch in verticalRotator's local space.
        horizontalRotator.rotation = Quaternion.Lerp(horizontalRotator.rotation,transform.rotation * Quaternion.Euler(0, cameraFocus.localEulerAngles.y, 0), rotateSpeed * Time.deltaTime);
        verticalRotator.localRotation = Quaternion.Lerp(verticalRotator.localRotation, Quaternion.Euler(cameraFocus.localEulerAngles.x, 0, 0), rotateSpeed * Time.deltaTime);

        cameraFocus.position = verticalRotator.TransformPoint(defaultPosition);
    }

    public void ResetRotation()
    {
        resetRotationCoroutine = ResetRotationCoroutine();
        StartCoroutine(resetRotationCoroutine);
    }

    private System.Collections.IEnumerator ResetRotationCoroutine()
    {
        // Zeroing the accumulators and snapping cameraFocus first gives the ease a fixed target.
        // The rotators then move from their captured poses over 1 / resetRotateSpeed = 0.5 seconds
        // on an ease-out curve.
        x = 0;
        y = 0;

        Quaternion horizontalRotation = horizontalRotator.rotation;
        Quaternion verticalRotation = verticalRotator.localRotation;

        cameraFocus.localRotation = Quaternion.Euler(defaultRotation.x + y, defaultRotation.y + x, 0);
        cameraFocus.position = verticalRotator.TransformPoint(defaultPosition);

        float time = 0;
        while (time < 1)
        {
            time += resetRotateSpeed * Time.deltaTime;

            horizontalRotator.rotation = Quaternion.Lerp(horizontalRotation, transform.rotation * Quaternion.Euler(0, cameraFocus.localEulerAngles.y, 0), Pigeon.EaseFunctions.EaseOutCubic(time));
            verticalRotator.localRotation = Quaternion.Lerp(verticalRotation, Quaternion.Euler(cameraFocus.localEulerAngles.x, 0, 0), Pigeon.EaseFunctions.EaseOutCubic(time));

            yield return null;
        }

        resetRotationCoroutine = null;
    }
}
