/*
 * Lets a player inspect an object. BeginInteract turns the player's view to cameraFocus (or to the
 * object itself when that is unset), adds an interaction lock and hides the crosshair; with a
 * canvas, it also gives the canvas the player's camera and a cursor. EndInteract undoes each of
 * these steps.
 */
using UnityEngine;

public class Inspectable : MonoBehaviour, IInspectable
{
    public Transform cameraFocus;
    public Canvas canvas;

    protected PlayerInteract focusedPlayerInteract;
    protected bool inspecting;

    public virtual void BeginInteract(PlayerInteract playerInteract)
    {
        focusedPlayerInteract = playerInteract;
        playerInteract.playerLook.FocusOnObject(cameraFocus ? cameraFocus : transform);
        // This is a shared count, so each BeginInteract must be matched by one EndInteract, or
        // interaction stays locked.
        playerInteract.InteractionLockRequests++;
        playerInteract.crosshair.gameObject.SetActive(false);
        if (canvas)
        {
            canvas.worldCamera = playerInteract.playerLook.camera;
            playerInteract.EnableCursor(canvas);
        }
        inspecting = true;
    }

    public virtual void EndInteract(PlayerInteract playerInteract)
    {
        inspecting = false;
        playerInteract.playerLook.EndFocusOnObject();
        playerInteract.InteractionLockRequests--;
        playerInteract.crosshair.gameObject.SetActive(true);
        if (canvas)
        {
            canvas.worldCamera = null;
            playerInteract.DisableCursor();
        }
        focusedPlayerInteract = null;
    }
}
