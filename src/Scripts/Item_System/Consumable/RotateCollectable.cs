/*
 * Turns this object in 90-degree steps while the secondary action is held. Mouse movement builds
 * up per axis, and each whole unit of it changes a target rotation, which Update eases the local
 * rotation toward every frame.
 */
using UnityEngine;

public class RotateCollectable : MonoBehaviour
{
    private InputManager input;

    private Quaternion targetRotation = Quaternion.identity;
    private Quaternion previousTargetRotation = Quaternion.identity;

    public float rotateSpeed;

    public float rotationSensitivity;
    public PlayerLook playerLook;

    public Vector2 rotationFromMouse;

    public float mouseDeltaThreshold;

    private void Awake()
    {
        input = FindObjectOfType<InputManager>();
    }

    private void Update()
    {
        if (input.SecondaryAction)
        {
            Rotate();
        }
        // This runs even when the button is up, so a step begun earlier keeps easing in. With
        // rotateSpeed 5 at 60 fps, each frame covers about 8% of the remaining angle.
        transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRotation, rotateSpeed * Time.deltaTime);
    }

    private void Rotate()
    {
        Vector2 mouseDelta = input.MouseDelta * playerLook.lookSensitivity * rotationSensitivity;
        mouseDelta.x = -mouseDelta.x;

        if (Mathf.Abs(mouseDelta.x) < mouseDeltaThreshold)
        {
            mouseDelta.x = 0;
        }
        if (Mathf.Abs(mouseDelta.y) < mouseDeltaThreshold)
        {
            mouseDelta.y = 0;
        }

        rotationFromMouse += mouseDelta;
        // Truncates toward zero, so 1.7 gives 1 and -0.4 gives 0. After clamping, one frame turns
        // at most one step per axis.
        Vector2Int rotation = new Vector2Int(rotationFromMouse.x < 0 ? Mathf.CeilToInt(rotationFromMouse.x) : Mathf.FloorToInt(rotationFromMouse.x),
            rotationFromMouse.y < 0 ? Mathf.CeilToInt(rotationFromMouse.y) : Mathf.FloorToInt(rotationFromMouse.y));

        rotation.x = Mathf.Clamp(rotation.x, -1, 1);
        rotation.y = Mathf.Clamp(rotation.y, -1, 1);

        if (rotation.x != 0 || rotation.y != 0)
        {
            previousTargetRotation = Quaternion.Euler(targetRotation.eulerAngles);
            // The first two factors cancel, leaving Euler(step) * previousTargetRotation, so the
            // step turns about the parent's axes rather than the object's own.
            targetRotation = previousTargetRotation * Quaternion.Inverse(previousTargetRotation) * Quaternion.Euler(rotation.y * 90f, rotation.x * 90f, 0) * previousTargetRotation;

            if (rotation.x != 0)
            {
                rotation.x = 0;
                rotationFromMouse.x = 0;
            }

            if (rotation.y != 0)
            {
                rotation.y = 0;
                rotationFromMouse.y = 0;
            }
        }
    }
}
