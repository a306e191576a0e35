/*
 * Drives a player's crosshair, raycast-based interaction and on-screen interaction info. Input
 * events only queue a raycast request and its callback. FixedUpdate then casts from the camera
 * through the crosshair and passes the result to that callback, which picks up or places a
 * collectable, begins or ends an inspection, or triggers an interactable. FixedUpdate also casts
 * on every step while no interaction lock is held, outlining the hovered Collectable and animating
 * the title and detail panels through SetInteractInfo. Update places those panels beside the
 * crosshair and scales the rotation arrows, and the pause menu raises or lowers lock counts on
 * every registered player at once.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Pigeon;

public class PlayerInteract : MonoBehaviour
{
    // Stat variables
    public static float interactDistance = 10f;
    /// <summary>
    /// Rate for the per-frame Lerp that pulls the crosshair back to the viewport centre. With a
    /// factor of speed times deltaTime, a value of 20 at 60 fps covers about a third of the
    /// remaining distance each frame.
    /// </summary>
    public static float crosshairMoveSpeed = 20f;
    /// <summary>
    /// Works out to about 3840 for any nonzero width (width divided by width/3840), and
    /// ScreenHeight below to about 2160. All crosshair and panel positions therefore use a fixed
    /// reference space rather than pixels, and as static initializers these are evaluated once.
    /// </summary>
    public static float ScreenWidth = 1f / (Screen.width / 3840.0f) * Screen.width;
    public static float ScreenHeight = 1f / (Screen.height / 2160.0f) * Screen.height;

    // Component references
    [HideInInspector] public PlayerMovement playerMovement;
    /// <summary>
    /// Must be assigned in the inspector, because Awake takes cameraTransform from it and all
    /// viewport maths read its camera's rect.
    /// </summary>
    public PlayerLook playerLook;
    [HideInInspector] public GrapplingHook grapple;
    [HideInInspector] public Transform cameraTransform;
    [HideInInspector] public InputManager input;

    // Raycast variables
    public const int raycastLayerMask = ~(1 << 2);
    /// <summary>
    /// Held collectable. While it is non-null, the primary action places it instead of casting, and
    /// SetInteractInfo keeps only the detail panel open.
    /// </summary>
    public ICollectable currentCollectable;
    /// <summary>
    /// Object being inspected. While it is non-null, primary interact ends the inspection, and
    /// RaycastForInteractables refuses any object already held in this field by any player.
    /// </summary>
    public IInspectable currentInspectable;
    /// <summary>
    /// Holds one pending callback per overload, so a second request before the next FixedUpdate
    /// replaces the first, which is then never called.
    /// </summary>
    private Action<bool, RaycastHit> raycastHitCallback;
    private Action<bool, Transform> raycastTransformCallback;
    /// <summary>
    /// Set by RequestRaycast and cleared in FixedUpdate before the callback runs, so a callback
    /// that requests again is queued for the next physics step.
    /// </summary>
    private bool raycastHitRequested;
    private bool raycastTransformRequested;

    /// <summary>
    /// Raised after a successful Collect, with the collectable that is now held.
    /// </summary>
    public static Action<ICollectable> onCollectableCollected;

    // Crosshair variables
    public RectTransform crosshair;
    /// <summary>
    /// Extra multiplier on mouse delta, applied together with cursorSensitivity in SetCrosshair.
    /// </summary>
    const float crosshairSensitivity = 1.42f;
    /// <summary>
    /// True while the crosshair is off centre. It makes CrosshairRay cast through the crosshair
    /// instead of straight along the camera's forward.
    /// </summary>
    private bool customRaycastPosition;
    /// <summary>
    /// When set, SetCrosshair leaves the crosshair where it is even while the secondary action is
    /// held.
    /// </summary>
    [HideInInspector] public bool lockCrosshairPosition;

    // Raycast position variables
    private Vector3 previousPlayerPosition;
    /// <summary>
    /// Change in the player's local position over the last physics step, multiplied by
    /// fixedDeltaTime. CrosshairRay shifts every ray origin by this value.
    /// </summary>
    private Vector3 playerVelocity;

    // Placement variables
    public Material previewMaterialClear;
    public float previewColorLerpSpeed;
    [ColorUsage(true, true)]
    public Color previewColorClear;
    [ColorUsage(true, true)]
    public Color previewColorObstructed;
    /// <summary>
    /// Last colour passed to SetPreviewColor.
    /// </summary>
    [HideInInspector] public Color previewMaterialColor;

    public Color uiColorWhite;
    public Color uiColorRed;

    // Object rotation variables
    public Transform rotationArrows;
    public Renderer horizontalArrow;
    public Renderer verticalArrow;
    [HideInInspector] public bool rotating;
    public float arrowScaleSpeed;
    /// <summary>
    /// Collectable currently drawn with the two outline materials appended to each of its
    /// renderers. ContinuousRaycast or UnfocusOnObject strips those materials again and clears this
    /// field.
    /// </summary>
    private Collectable focusedAirshipPart;
    public Material outlineMaskMaterial;
    public Material outlineFillMaterial;

    // Interaction info variables
    private IInteractInfo currentInteractInfo;
    /// <summary>
    /// True from the moment a panel is opened until both panels have shrunk below zero width in
    /// SetInteractInfo. Update positions the panels only while it is set.
    /// </summary>
    private bool interactInfoActive;
    [Space(20)]
    public RectOutline interactionInfoTitleOutline;
    public TextMeshProUGUI interactionTitleText;
    public RectOutline interactionInfoDetailOutline;
    public TextMeshProUGUI interactionTextLeft;
    public TextMeshProUGUI interactionTextRight;
    [Space(10)]
    public RectOutline hintInfoOutline;
    public TextMeshProUGUI hintInfoText;
    IEnumerator hintInfoCoroutine;
    [Space(10)]
    public float interactInfoSpeed;
    public float interactTitleWidth;
    public float interactDetailWidth;
    /// <summary>
    /// Outline thickness set in the inspector on the title panel. Awake captures it before zeroing
    /// that panel, and every panel animation uses it as the full thickness.
    /// </summary>
    float interactOutlineThickness;
    /// <summary>
    /// Target height of the detail panel: 90 units for one text line plus 65 for each further line,
    /// so three lines give 90 + 2 × 65 = 220.
    /// </summary>
    float interactInfoHeight;
    public Vector2 interactionInfoOffset;
    public float interactionInfoRotateAmount;
    public AnimationCurve interactionInfoScaleCurve;

    [Space(10)]
    public Pigeon.Button actionHintInfoText;

    [HideInInspector] public RespawnStation respawnStation;

    // Cursor interaction variables
    [Space(20)]
    public Graphic lineRect;
    public TextMeshProUGUI lineRightText;

    public Canvas cursorCanvas;
    public UICursor cursor;
    [HideInInspector] public float cursorSensitivity;
    [HideInInspector] public float objectRotationSensitivity;

    private int _interactionLockRequests;

    /// <summary>
    /// Count of open requests to block interaction. The setter clamps at zero, so an extra
    /// decrement leaves 0 rather than a negative value, and hover casting runs only while the count
    /// is 0.
    /// </summary>
    public int InteractionLockRequests { 
        get => _interactionLockRequests; 
        set 
        {
            _interactionLockRequests = value;
            if (_interactionLockRequests < 0)
            {
                _interactionLockRequests = 0;
            }
        }
    }

    public Canvas playerCanvas;

    /// <summary>
    /// Shared by all players and looked up only by an Awake that finds it unset.
    /// </summary>
    private static Canvas pauseMenu;

    /// <summary>
    /// Caches components from this object before OnEnable subscribes to input. The title panel's
    /// thickness is saved and then zeroed, so it starts with no visible outline.
    /// </summary>
    private void Awake()
    {
        playerMovement = GetComponent<PlayerMovement>();
        grapple = GetComponent<GrapplingHook>();
        cameraTransform = playerLook.GetComponent<Transform>();
        input = GetComponent<InputManager>();

        interactOutlineThickness = interactionInfoTitleOutline.thickness;
        interactionInfoTitleOutline.thickness = 0.0f;

        // Unity's Object-to-bool conversion treats an unassigned or destroyed Canvas as false, so
        // the lookup also reruns after the menu has been destroyed.
        if (pauseMenu == false)
        {
            pauseMenu = FindObjectOfType<FloatingWorldOrigin>().pauseMenu;
        }
    }

    /// <summary>
    /// Binds the input events. This runs after Awake has set input, and OnDisable removes the same
    /// four handlers so a disabled player stops reacting.
    /// </summary>
    public void OnEnable()
    {
        input.PrimaryActionPressed += RequestRaycastForCollectables;
        input.PrimaryInteractPressed += RequestRaycastForInteractables;
        input.SecondaryActionPressed += LockCrosshair;
        input.SecondaryActionReleased += UnlockCrosshair;
    }

    public void OnDisable()
    {
        input.PrimaryActionPressed -= RequestRaycastForCollectables;
        input.PrimaryInteractPressed -= RequestRaycastForInteractables;
        input.SecondaryActionPressed -= LockCrosshair;
        input.SecondaryActionReleased -= UnlockCrosshair;
    }

    /// <summary>
    /// Opening or closing applies to every player in FloatingWorldOrigin.playerInteracts. Each
    /// player gets its interaction, rotation and zoom locks raised or lowered by one and its
    /// crosshair hidden or shown, which keeps the counters balanced over an open and a close. The
    /// opener is recorded in OptionsMenu, and this player's cursor is shown on open and hidden on
    /// close.
    /// </summary>
    public void TogglePauseMenu()
    {
        if (pauseMenu.gameObject.activeSelf)
        {
            pauseMenu.gameObject.SetActive(false);
            for (int i = 0; i < FloatingWorldOrigin.playerInteracts.Count; i++)
            {
                FloatingWorldOrigin.playerInteracts[i].InteractionLockRequests--;
                FloatingWorldOrigin.playerInteracts[i].playerLook.RotationLockRequests--;
                FloatingWorldOrigin.playerInteracts[i].playerLook.ZoomLockRequests--;
                FloatingWorldOrigin.playerInteracts[i].crosshair.gameObject.SetActive(true);
            }

            DisableCursor();
            OptionsMenu.menuPlayerInteract = null;
        }
        else
        {
            OptionsMenu.menuPlayerInteract = this;
            pauseMenu.gameObject.SetActive(true);
            for (int i = 0; i < FloatingWorldOrigin.playerInteracts.Count; i++)
            {
                FloatingWorldOrigin.playerInteracts[i].InteractionLockRequests++;
                FloatingWorldOrigin.playerInteracts[i].playerLook.RotationLockRequests++;
                FloatingWorldOrigin.playerInteracts[i].playerLook.ZoomLockRequests++;
                FloatingWorldOrigin.playerInteracts[i].crosshair.gameObject.SetActive(false);
            }
            EnableCursor(pauseMenu);
        }
    }

    /// <summary>
    /// Shows the cursor canvas, sets the cursor up for the given canvas, and starts it at the
    /// centre of this player's viewport. For example, a camera rect covering the lower half of the
    /// screen gives (1920, 540).
    /// </summary>
    public void EnableCursor(Canvas canvas)
    {
        cursorCanvas.gameObject.SetActive(true);
        cursor.Setup(canvas);

        (cursor.transform as RectTransform).anchoredPosition = ScreenCenter;
    }

    public void DisableCursor()
    {
        cursorCanvas.gameObject.SetActive(false);
    }

    /// <summary>
    /// While the secondary action is held, the camera stops rotating so mouse movement goes to the
    /// crosshair in SetCrosshair. The matching release lowers the count again.
    /// </summary>
    private void LockCrosshair()
    {
        playerLook.RotationLockRequests++;
    }

    private void UnlockCrosshair()
    {
        playerLook.RotationLockRequests--;
    }

    /// <summary>
    /// Stores the colour and writes it to the preview material's BaseColor property. Returning the
    /// argument lets a caller assign and apply it in one expression.
    /// </summary>
    public Color SetPreviewColor(Color color)
    {
        previewMaterialColor = color;
        previewMaterialClear.SetColor("BaseColor", color);
        return color;
    }

    /// <summary>
    /// Stopping the running coroutine first makes a new hint restart its grow animation from
    /// whatever width the old one had reached, so two coroutines never drive the same panel.
    /// </summary>
    public void SetHintText(string text, float inOutSpeed, float stayTime)
    {
        if (hintInfoCoroutine != null)
        {
            StopCoroutine(hintInfoCoroutine);
        }
        hintInfoText.text = text;
        hintInfoCoroutine = ShowHintText(inOutSpeed, stayTime);
        StartCoroutine(hintInfoCoroutine);
    }

    /// <summary>
    /// Each phase advances time by inOutSpeed per second, clamped at 1, so it lasts 1/inOutSpeed
    /// seconds. A speed of 4 gives 0.25 s to open, stayTime seconds held, then 0.25 s to close.
    /// </summary>
    private IEnumerator ShowHintText(float inOutSpeed, float stayTime)
    {
        hintInfoOutline.gameObject.SetActive(true);

        float initialWidth = hintInfoOutline.rectTransform.sizeDelta.x;
        float time = 0.0f;
        while (time < 1.0f)
        {
            time += inOutSpeed * Time.deltaTime;
            if (time > 1.0f) { time = 1.0f; }
            float easedTime = EaseFunctions.EaseOutQuintic(time);

            // Eases the width from its current value to the detail panel width, and the thickness
            // from 1 to the captured full thickness.
            hintInfoOutline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(initialWidth, interactDetailWidth, easedTime), hintInfoOutline.rectTransform.sizeDelta.y);
            hintInfoOutline.thickness = Mathf.Lerp(1.0f, interactOutlineThickness, easedTime);
            yield return null;
        }

        yield return new WaitForSeconds(stayTime);
        
        time = 0.0f;
        while (time < 1.0f)
        {
            time += inOutSpeed * Time.deltaTime;
            if (time > 1.0f) { time = 1.0f; }
            float easedTime = EaseFunctions.EaseOutQuintic(time);

            // Closing runs from the full width down to 1, not from the width actually reached.
            // Afterwards the panel is hidden and the handle cleared, so SetHintText knows nothing
            // is running.
            hintInfoOutline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(interactDetailWidth, 1.0f, easedTime), hintInfoOutline.rectTransform.sizeDelta.y);
            hintInfoOutline.thickness = Mathf.Lerp(interactOutlineThickness, 1.0f, easedTime);
            yield return null;
        }

        hintInfoOutline.gameObject.SetActive(false);
        hintInfoCoroutine = null;
    }

    /// <summary>
    /// Pushing the sensitivity every frame makes changes to cursorSensitivity apply on the next
    /// frame.
    /// </summary>
    private void Update()
    {
        cursor.sensitivity = cursorSensitivity;
        SetCrosshair();

        // Set interaction info position
        if (interactInfoActive)
        {
            // Panels are positioned relative to the crosshair in reference units. Their vertical
            // anchors are pinned to the bottom of this camera's viewport, so subtracting
            // ScreenBottom turns the crosshair's y into a viewport-relative value.
            Vector2 infoPosition = crosshair.anchoredPosition + interactionInfoOffset;
            infoPosition.y -= ScreenBottom;

            interactionInfoTitleOutline.rectTransform.anchorMin = new Vector2(interactionInfoTitleOutline.rectTransform.anchorMin.x, playerLook.camera.rect.y);
            interactionInfoTitleOutline.rectTransform.anchorMax = new Vector2(interactionInfoTitleOutline.rectTransform.anchorMax.x, playerLook.camera.rect.y);
            interactionInfoDetailOutline.rectTransform.anchorMin = new Vector2(interactionInfoDetailOutline.rectTransform.anchorMin.x, playerLook.camera.rect.y);
            interactionInfoDetailOutline.rectTransform.anchorMax = new Vector2(interactionInfoDetailOutline.rectTransform.anchorMax.x, playerLook.camera.rect.y);

            // If interactInfo is leaving the viewport on the right, move it left
            if (infoPosition.x + interactionInfoTitleOutline.rectTransform.rect.width - ScreenRight > 0)
            {
                // Flips the panel to the left of the crosshair when its right edge would pass
                // ScreenRight.
                infoPosition -= new Vector2(interactionInfoTitleOutline.rectTransform.rect.width, 0);
            }
            // If interactInfo is leaving the viewport on the top, move it down
            if (infoPosition.y + interactionInfoTitleOutline.rectTransform.rect.height + interactionInfoOffset.y - ScreenTop + ScreenBottom > 0)
            {
                // Drops the panel by its own height if the title would poke above the viewport
                // top. Otherwise it lifts the panel by the detail panel's height when that panel,
                // which sits below the title, would fall under the viewport bottom.
                infoPosition -= new Vector2(0, interactionInfoTitleOutline.rectTransform.rect.height);
            }
            else if (infoPosition.y - interactionInfoDetailOutline.rectTransform.rect.height - interactionInfoOffset.y < 0)
            {
                infoPosition += new Vector2(0, interactionInfoDetailOutline.rectTransform.rect.height);
            }

            interactionInfoTitleOutline.rectTransform.anchoredPosition = infoPosition;

            if (hintInfoOutline.gameObject.activeSelf)
            {
                hintInfoOutline.rectTransform.anchorMin = new Vector2(hintInfoOutline.rectTransform.anchorMin.x, playerLook.camera.rect.y);
                hintInfoOutline.rectTransform.anchorMax = new Vector2(hintInfoOutline.rectTransform.anchorMax.x, playerLook.camera.rect.y);

                // The hint panel sits level with the title, shifted left by twice the horizontal
                // offset.
                hintInfoOutline.rectTransform.anchoredPosition = new Vector2(infoPosition.x - interactionInfoOffset.x * 2.0f, infoPosition.y);
            }

            // Places the detail panel below the title by twice the vertical offset.
            infoPosition.y -= interactionInfoOffset.y * 2.0f;

            interactionInfoDetailOutline.rectTransform.anchoredPosition = infoPosition;
        }
        else if (hintInfoOutline.gameObject.activeSelf)
        {
            // With the hint shown and the info panels inactive, the same placement and edge tests
            // apply. They are still measured with the title and detail panel sizes, so the hint
            // lands where it would beside them.
            Vector2 infoPosition = crosshair.anchoredPosition + interactionInfoOffset;
            infoPosition.y -= ScreenBottom;

            // If interactInfo is leaving the viewport on the right, move it left
            if (infoPosition.x + interactionInfoTitleOutline.rectTransform.rect.width - ScreenRight > 0)
            {
                infoPosition -= new Vector2(interactionInfoTitleOutline.rectTransform.rect.width, 0);
            }
            // If interactInfo is leaving the viewport on the top, move it down
            if (infoPosition.y + interactionInfoTitleOutline.rectTransform.rect.height + interactionInfoOffset.y - ScreenTop + ScreenBottom > 0)
            {
                infoPosition -= new Vector2(0, interactionInfoTitleOutline.rectTransform.rect.height);
            }
            else if (infoPosition.y - interactionInfoDetailOutline.rectTransform.rect.height - interactionInfoOffset.y < 0)
            {
                infoPosition += new Vector2(0, interactionInfoDetailOutline.rectTransform.rect.height);
            }

            hintInfoOutline.rectTransform.anchorMin = new Vector2(hintInfoOutline.rectTransform.anchorMin.x, playerLook.camera.rect.y);
            hintInfoOutline.rectTransform.anchorMax = new Vector2(hintInfoOutline.rectTransform.anchorMax.x, playerLook.camera.rect.y);

            infoPosition.x -= interactionInfoOffset.x * 2.0f;
            hintInfoOutline.rectTransform.anchoredPosition = infoPosition;
        }
        
        // Scale object rotation arrows
        if (rotating)
        {
            // Frame-rate-dependent ease toward full size.
            rotationArrows.localScale = Vector3.one * Mathf.Lerp(rotationArrows.localScale.x, 1.0f, arrowScaleSpeed * Time.deltaTime);
        }
        else
        {
            if (rotationArrows.localScale.x > 0.0f)
            {
                // Below 0.02 the arrows snap to zero and are deactivated. The Lerp that follows
                // keeps the scale at zero, and the outer check then skips this block on later
                // frames.
                if (rotationArrows.localScale.x < 0.02f)
                {
                    rotationArrows.localScale = Vector3.zero;
                    rotationArrows.gameObject.SetActive(false);
                }
                rotationArrows.localScale = Vector3.one * Mathf.Lerp(rotationArrows.localScale.x, 0.0f, arrowScaleSpeed * Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// The camera rect is normalized, so multiplying the reference size by it component-wise gives
    /// the viewport's edges and centre in reference units. A rect of (0, 0, 1, 0.5) gives bottom 0,
    /// top 1080 and centre (1920, 540).
    /// </summary>
    public Vector2 ScreenCenter { get => new Vector2(ScreenWidth, ScreenHeight) * playerLook.camera.rect.center; }

    public float ScreenBottom { get => ScreenHeight * playerLook.camera.rect.y; }
    public float ScreenTop { get => ScreenHeight * playerLook.camera.rect.yMax; }
    public float ScreenLeft { get => ScreenWidth * playerLook.camera.rect.x; }
    public float ScreenRight { get => ScreenWidth * playerLook.camera.rect.xMax; }

    /// <summary>
    /// While the secondary action is held and nothing is locked, mouse delta moves the crosshair,
    /// clamped to this camera's viewport edges. Otherwise the crosshair eases back to the centre
    /// and snaps there once its local position is within 0.1 of the origin. customRaycastPosition
    /// stays true until that snap, or until the crosshair already sits exactly at the centre.
    /// </summary>
    private void SetCrosshair()
    {
        if (input.SecondaryAction && InteractionLockRequests == 0)
        {
            if (lockCrosshairPosition == false)
            {
                // Example: a delta of (10, 0) with cursorSensitivity 1 moves the crosshair 14.2
                // units right.
                Vector2 crosshairPosition = crosshair.anchoredPosition + input.MouseDelta * cursorSensitivity * crosshairSensitivity;
                
                if (crosshairPosition.x < ScreenLeft)
                {
                    crosshairPosition.x = ScreenLeft;
                }
                else if (crosshairPosition.x > ScreenRight)
                {
                    crosshairPosition.x = ScreenRight;
                }

                if (crosshairPosition.y < ScreenBottom)
                {
                    crosshairPosition.y = ScreenBottom;
                }
                else if (crosshairPosition.y > ScreenTop)
                {
                    crosshairPosition.y = ScreenTop;
                }
                crosshair.anchoredPosition = crosshairPosition;
                customRaycastPosition = true;
            }
        }
        else
        {
            if (crosshair.anchoredPosition != ScreenCenter)
            {
                if (crosshair.localPosition.magnitude > 0.1f)
                {
                    crosshair.anchoredPosition = Vector2.Lerp(crosshair.anchoredPosition, ScreenCenter, crosshairMoveSpeed * Time.deltaTime);
                    customRaycastPosition = true;
                }
                else
                {
                    crosshair.anchoredPosition = ScreenCenter;
                    customRaycastPosition = false;
                }
            }
            else
            {
                customRaycastPosition = false;
            }
        }
    }

    /// <summary>
    /// With a collectable held, the primary action tries to place it, is ignored while any lock is
    /// held, and drops the item only if Place reports success. With nothing held, it queues a
    /// pickup raycast, and RequestRaycast applies the lock check.
    /// </summary>
    private void RequestRaycastForCollectables()
    {
        if (currentCollectable is not null)
        {
            if (InteractionLockRequests > 0)
            {
                return;
            }
            if (currentCollectable.Place())
            {
                currentInteractInfo = null;
                currentCollectable = null;
            }
        }
        else
        {
            RequestRaycast(RaycastForCollectables);
        }
    }

    private void RaycastForCollectables(bool hit, Transform hitTransform)
    {
        // Collect may refuse, in which case nothing is held and no event fires.
        if (hit &&
            hitTransform.TryGetComponent(out ICollectable collectable) &&
            collectable.Collect(transform, this))
        {
            currentCollectable = collectable;

            onCollectableCollected?.Invoke(currentCollectable);

            // Title text is not updated here, and SetInteractInfo's held-collectable branch
            // collapses the title, so only the detail panel stays in view while carrying.
            if (collectable is IInteractInfo interactInfo)
            {
                interactInfoActive = true;
                interactionInfoTitleOutline.gameObject.SetActive(true);
                interactionInfoDetailOutline.gameObject.SetActive(true);
                interactionTextLeft.text = interactInfo.GetTextLeft();
                interactionTextRight.text = interactInfo.GetTextRight();
                interactInfoHeight = 90 + (interactInfo.GetTextLines() - 1) * 65;
            }
        }
    }

    /// <summary>
    /// Primary interact toggles inspection. Ending an inspection tolerates one outstanding lock
    /// request but not two or more.
    /// </summary>
    private void RequestRaycastForInteractables()
    {
        if (currentInspectable is not null)
        {
            if (InteractionLockRequests > 1)
            {
                return;
            }
            currentInspectable.EndInteract(this);
            currentInspectable = null;
        }
        else
        {
            RequestRaycast(RaycastForInteractables);
        }
    }

    private void RaycastForInteractables(bool hit, Transform hitTransform)
    {
        if (hit)
        {
            if (hitTransform.TryGetComponent(out IInspectable inspectable))
            {
                // An object already inspected by any player cannot be taken over.
                for (int i = 0; i < FloatingWorldOrigin.playerInteracts.Count; i++)
                {
                    if (FloatingWorldOrigin.playerInteracts[i].currentInspectable == inspectable)
                    {
                        return;
                    }
                }
                currentInspectable = inspectable;
                currentInspectable.BeginInteract(this);
                // Removes the hover outline from whatever this player was looking at.
                UnfocusOnObject();
            }
            else
            {
                // Only a hit without an IInspectable gets a one-shot Interact call.
                if (hitTransform.TryGetComponent(out IInteractable interactable))
                {
                    interactable.Interact(this);
                }
            }
        }
    }

    /// <summary>
    /// Queues a raycast for the next FixedUpdate. While locked, the callback is not queued and
    /// instead runs at once with a miss of (false, null).
    /// </summary>
    public void RequestRaycast(Action<bool, Transform> callback)
    {
        if (InteractionLockRequests > 0)
        {
            callback.Invoke(false, null);
            return;
        }

        raycastTransformCallback = callback;
        raycastTransformRequested = true;
    }

    /// <summary>
    /// Works like the Transform overload but reports the full RaycastHit. A miss while locked
    /// arrives as a default RaycastHit.
    /// </summary>
    public void RequestRaycast(Action<bool, RaycastHit> callback)
    {
        if (InteractionLockRequests > 0)
        {
            callback.Invoke(false, new RaycastHit());
            return;
        }

        raycastHitCallback = callback;
        raycastHitRequested = true;
    }

    /// <summary>
    /// Raycasts run in the physics step. The velocity is sampled first, so the requested and
    /// continuous casts of this step all use the same origin offset.
    /// </summary>
    private void FixedUpdate()
    {
        playerVelocity = (playerMovement.transform.localPosition - previousPlayerPosition) * Time.fixedDeltaTime;
        previousPlayerPosition = playerMovement.transform.localPosition;

        if (raycastTransformRequested)
        {
            raycastTransformRequested = false;

            raycastTransformCallback(
                RaycastFromCamera(out Transform hitTransform),
                hitTransform);
        }

        if (raycastHitRequested)
        {
            raycastHitRequested = false;

            raycastHitCallback(
                RaycastFromCamera(out RaycastHit hit),
                hit);
        }

        // While locked, hover casting stops and SetInteractInfo(null) runs each step, so the
        // panels animate as if nothing were focused.
        if (InteractionLockRequests == 0)
        {
            ContinuousRaycast();
        }
        else
        {
            SetInteractInfo(null);
        }
    }

    /// <summary>
    /// Moves the hover outline onto the Collectable under the crosshair, or clears it when nothing
    /// suitable is hit, then updates the info panels for whatever the ray hit.
    /// </summary>
    private void ContinuousRaycast()
    {
        RaycastFromCamera(out Transform hitTransform);

        if (hitTransform && hitTransform.TryGetComponent(out Collectable partToPlace))
        {
            if (partToPlace != focusedAirshipPart)
            {
                if (focusedAirshipPart)
                {
                    // Removing the last two materials assumes the two outline materials appended
                    // below are still at the end of each renderer's list.
                    for (int i = 0; i < focusedAirshipPart.renderers.Length; i++)
                    {
                        List<Material> materials = focusedAirshipPart.renderers[i].sharedMaterials.ToList();
                        materials.RemoveAt(materials.Count - 1);
                        materials.RemoveAt(materials.Count - 1);
                        focusedAirshipPart.renderers[i].materials = materials.ToArray();
                    }
                }

                focusedAirshipPart = partToPlace;

                for (int i = 0; i < focusedAirshipPart.renderers.Length; i++)
                {
                    // Reading sharedMaterials into a list keeps the part's own materials first, so
                    // the mask and fill land in the last two slots.
                    List<Material> materials = focusedAirshipPart.renderers[i].sharedMaterials.ToList();
                    materials.Add(outlineMaskMaterial);
                    materials.Add(outlineFillMaterial);
                    focusedAirshipPart.renderers[i].materials = materials.ToArray();
                }
            }
        }
        else
        {
            if (focusedAirshipPart)
            {
                for (int i = 0; i < focusedAirshipPart.renderers.Length; i++)
                {
                    List<Material> materials = focusedAirshipPart.renderers[i].sharedMaterials.ToList();
                    materials.RemoveAt(materials.Count - 1);
                    materials.RemoveAt(materials.Count - 1);
                    focusedAirshipPart.renderers[i].materials = materials.ToArray();
                }
                focusedAirshipPart = null;
            }
        }
        
        SetInteractInfo(hitTransform);
    }

    /// <summary>
    /// Performs the same two-material removal as ContinuousRaycast when an inspection begins.
    /// </summary>
    private void UnfocusOnObject()
    {
        if (focusedAirshipPart)
        {
            for (int i = 0; i < focusedAirshipPart.renderers.Length; i++)
            {
                List<Material> materials = focusedAirshipPart.renderers[i].sharedMaterials.ToList();
                materials.RemoveAt(materials.Count - 1);
                materials.RemoveAt(materials.Count - 1);
                focusedAirshipPart.renderers[i].materials = materials.ToArray();
            }
            focusedAirshipPart = null;
        }
    }

    /// <summary>
    /// Hovering a new IInteractInfo with nothing held or inspected opens both panels and fills
    /// their texts, and hovering the same one keeps easing them toward full size. With nothing held
    /// and nothing focused, both panels shrink until each width drops below zero, then they are
    /// hidden. While a collectable is held, the title shrinks and the detail panel grows.
    /// </summary>
    private void SetInteractInfo(Transform focusedHit)
    {
        IInteractInfo newFocus = null;

        // TryGetComponent is evaluated last, so newFocus stays null whenever a collectable or
        // inspectable is held.
        if (focusedHit &&
            currentCollectable == null &&
            currentInspectable == null &&
            focusedHit.TryGetComponent(out newFocus))
        {
            if (newFocus != currentInteractInfo)
            {
                interactInfoActive = true;
                interactionInfoTitleOutline.gameObject.SetActive(true);
                interactionInfoDetailOutline.gameObject.SetActive(true);
                currentInteractInfo = newFocus;

                interactionTitleText.text = currentInteractInfo.GetTitleText();
                interactionTextLeft.text = currentInteractInfo.GetTextLeft();
                interactionTextRight.text = currentInteractInfo.GetTextRight();
                // One text line gives 90, and two give 155.
                interactInfoHeight = 90 + (currentInteractInfo.GetTextLines() - 1) * 65;
            }
            else
            {
                // Called from FixedUpdate, where Time.deltaTime reads the fixed step. The factor
                // eases the title toward 90 units tall and the configured width.
                interactionInfoTitleOutline.rectTransform.sizeDelta = Vector2.Lerp(interactionInfoTitleOutline.rectTransform.sizeDelta, new Vector2(interactTitleWidth, 90), interactInfoSpeed * Time.deltaTime);
                interactionInfoTitleOutline.thickness = Mathf.Lerp(interactionInfoTitleOutline.thickness, interactOutlineThickness, interactInfoSpeed * Time.deltaTime);

                interactionInfoDetailOutline.rectTransform.sizeDelta = Vector2.Lerp(interactionInfoDetailOutline.rectTransform.sizeDelta, new Vector2(interactDetailWidth, interactInfoHeight), interactInfoSpeed * Time.deltaTime);
                interactionInfoDetailOutline.thickness = interactionInfoTitleOutline.thickness;
            }
        }
        // If info is active and nothing with info is focused, shrink it
        else if (currentCollectable == null && interactInfoActive && newFocus == null)
        {
            // Width eases toward -1 so that it eventually drops below zero, which is the signal to
            // hide the panels.
            currentInteractInfo = null;
            interactionInfoTitleOutline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(interactionInfoTitleOutline.rectTransform.rect.width, -1, interactInfoSpeed * Time.deltaTime), interactionInfoTitleOutline.rectTransform.rect.height);
            interactionInfoTitleOutline.thickness = Mathf.Lerp(interactionInfoTitleOutline.thickness, 1.0f, interactInfoSpeed * Time.deltaTime);

            interactionInfoDetailOutline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(interactionInfoDetailOutline.rectTransform.rect.width, -1, interactInfoSpeed * Time.deltaTime), interactionInfoDetailOutline.rectTransform.rect.height);
            interactionInfoDetailOutline.thickness = interactionInfoTitleOutline.thickness;

            // Both panels must be below zero before hiding, which with a small interactInfoSpeed
            // takes many steps.
            if (interactionInfoTitleOutline.rectTransform.sizeDelta.x < 0 && interactionInfoDetailOutline.rectTransform.sizeDelta.x < 0)
            {
                interactInfoActive = false;
                interactionInfoTitleOutline.gameObject.SetActive(false);
                interactionInfoDetailOutline.gameObject.SetActive(false);
                return;
            }
        }
        // If info is active, and an object is being placed
        else if (interactInfoActive && currentCollectable != null)
        {
            // The title collapses while the detail panel, carrying the held item's text, grows to
            // full size.
            interactionInfoTitleOutline.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(interactionInfoTitleOutline.rectTransform.rect.width, -1, interactInfoSpeed * Time.deltaTime), interactionInfoTitleOutline.rectTransform.rect.height);
            interactionInfoTitleOutline.thickness = Mathf.Lerp(interactionInfoTitleOutline.thickness, 0.0f, interactInfoSpeed * Time.deltaTime);

            // Set interaction detail outline
            interactionInfoDetailOutline.rectTransform.sizeDelta = Vector2.Lerp(interactionInfoDetailOutline.rectTransform.sizeDelta, new Vector2(interactDetailWidth, interactInfoHeight), interactInfoSpeed * Time.deltaTime);
            interactionInfoDetailOutline.thickness = Mathf.Lerp(interactionInfoDetailOutline.thickness, interactOutlineThickness, interactInfoSpeed * Time.deltaTime);
        }
    }

    public bool RaycastFromCamera(out Transform hitTransform)
    {
        // Casts through the crosshair, includes trigger colliders, and skips Unity's built-in
        // Ignore Raycast layer 2. The length adds the camera's distance from the player to
        // interactDistance, so with the camera 4 units away and the default 10, the ray is 14
        // long.
        if (Physics.Raycast(CrosshairRay(), out RaycastHit hit, interactDistance + Vector3.Distance(playerMovement.transform.position, cameraTransform.position), raycastLayerMask, QueryTriggerInteraction.Collide))
        {
            hitTransform = hit.collider.transform;
            return true;
        }

        hitTransform = null;
        return false;
    }

    public bool RaycastFromCamera(out RaycastHit hit)
    {
        // Uses the same length and mask, but the project's default trigger setting instead of
        // forcing trigger hits.
        return Physics.Raycast(CrosshairRay(), out hit, interactDistance + Vector3.Distance(playerMovement.transform.position, cameraTransform.position), raycastLayerMask);
    }

    /// <summary>
    /// Off centre, the ray goes through the crosshair's position via ScreenPointToRay. At centre,
    /// it runs straight along the camera's forward, and both cases are offset by playerVelocity.
    /// </summary>
    Ray CrosshairRay()
    {
        Ray ray;

        if (customRaycastPosition)
        {
            ray = playerLook.camera.ScreenPointToRay(crosshair.position);
            ray.origin += playerVelocity;
        }
        else
        {
            ray = new Ray(cameraTransform.position + playerVelocity, cameraTransform.forward); 
        }

        return ray;
    }

    /// <summary>
    /// Any collision while inspecting a RideableRope ends that ride, and other inspectables are
    /// left alone.
    /// </summary>
    public void OnCollisionEnter(Collision collision)
    {
        if (currentInspectable is not null)
        {
            if (currentInspectable is RideableRope ropeInteractable)
            {
                ropeInteractable.EndInteract(this);
                currentInspectable = null;
            }
        }
    }
}
