/*
 * Runs one player's in-game menu. The InputManager's MenuPressed event opens it at level 1 and
 * each later press steps back a level, while UI buttons raise or lower the level directly. Update
 * slides the menu strip, the title and the options panel toward positions derived from subMenu and
 * optionsSubMenu, and hides the menu once the strip returns to 0. Opening adds one rotation-lock
 * and one interaction-lock request and frees the cursor; reaching level 0 removes them and relocks
 * it, so opens and closes must pair. The class also relays option values to PlayerLook and rebinds
 * InputManager actions interactively.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public class MenuController : MonoBehaviour
{
    InputManager inputManager;
    PlayerInteract playerInteract;
    /// <summary>
    /// True from opening until the strip has slid back to 0. Update animates nothing while it is
    /// false.
    /// </summary>
    bool active = false;

    public GameObject menu;
    public RectTransform menuMove;
    public RectTransform optionsSubMenus;
    public RectTransform title;
    public float titleOutPosition;
    public float titleInPosition;

    /// <summary>
    /// 0 means closed, 1 is the main menu and higher values go deeper. The strip targets x =
    /// subMenu * menuLength.
    /// </summary>
    int subMenu = 0;
    int optionsSubMenu = 0;

    [Space(10)]
    public float menuLength;
    public float subMenuHeight;
    public float menuMoveSpeed;
    public float cameraRectSpeed;

    /// <summary>
    /// Unity runs Awake before OnEnable, so inputManager already exists when the event is
    /// subscribed.
    /// </summary>
    void Awake()
    {
        playerInteract = GetComponent<PlayerInteract>();
        inputManager = GetComponent<InputManager>();
    }

    void OnEnable()
    {
        inputManager.MenuPressed += MenuPressed;
    }

    void OnDisable()
    {
        inputManager.MenuPressed -= MenuPressed;
    }

    void Update()
    {
        if (active)
        {
            Vector2 position = menuMove.localPosition;
            // Lerping by speed * deltaTime closes a fraction of the remaining gap each frame
            // rather than moving over a fixed time. Example: speed 10 at 60 fps closes about a
            // sixth of the gap per frame.
            menuMove.localPosition = new Vector2(Mathf.Lerp(position.x, subMenu * menuLength, menuMoveSpeed * Time.deltaTime), position.y);
            title.localPosition = new Vector2(Mathf.Lerp(title.localPosition.x, subMenu == 0 ? titleOutPosition : titleInPosition, menuMoveSpeed * Time.deltaTime), title.localPosition.y);
            optionsSubMenus.localPosition = new Vector2(optionsSubMenus.localPosition.x, Mathf.Lerp(optionsSubMenus.localPosition.y, optionsSubMenu * subMenuHeight, menuMoveSpeed * Time.deltaTime));

            // Uses the position read before this frame's move. The menu hides only when subMenu is
            // 0 and the strip is within 0.01 of zero.
            if (subMenu == 0 && Mathf.Abs(position.x) < 0.01f)
            {
                active = false;
                menu.SetActive(false);
                title.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Animates only y and height of the first player's camera viewport toward targetRect. Time
    /// advances by cameraRectSpeed once per frame, not scaled by deltaTime, so 0.05 takes 20
    /// frames.
    /// </summary>
    System.Collections.IEnumerator SetCameraRect(Rect targetRect)
    {
        Rect originalRect = FloatingWorldOrigin.playerInteracts[0].playerLook.camera.rect;
        Rect rect = new Rect(originalRect);
        FloatingWorldOrigin.playerInteracts[0].playerLook.camera.rect = rect;

        float time = 0;

        while (time < 1)
        {
            // Each step is applied after the current frame has rendered.
            yield return new WaitForEndOfFrame();
            
            time += cameraRectSpeed;

            if (time > 1)
                time = 1;

            rect.y = Mathf.Lerp(originalRect.y, targetRect.y, time);
            rect.height = Mathf.Lerp(originalRect.height, targetRect.height, time);

            FloatingWorldOrigin.playerInteracts[0].playerLook.camera.rect = rect;
        }
    }

    public void MenuPressed()
    {
        if(subMenu == 0)
        {
            active = true;
            menu.SetActive(true);
            title.gameObject.SetActive(true);
            subMenu = 1;
            // Counters rather than flags, so other systems can hold their own locks at the same
            // time.
            playerInteract.playerLook.RotationLockRequests++;
            playerInteract.InteractionLockRequests++;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SetPauseMenu(true);
        }
        else
        {
            // Steps back one level. Locks are released and the cursor relocked only when the level
            // reaches 0.
            subMenu--;

            if(subMenu == 0)
            {
                playerInteract.playerLook.RotationLockRequests--;
                playerInteract.InteractionLockRequests--;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                SetPauseMenu(false);
            }
        }
    }

    public void IncreaseSubMenu()
    {
        subMenu++;
    }

    /// <summary>
    /// Same release path as MenuPressed, for UI back buttons.
    /// </summary>
    public void DecreaseSubMenu()
    {
        subMenu--;

        if(subMenu == 0)
        {
            playerInteract.playerLook.RotationLockRequests--;
            playerInteract.InteractionLockRequests--;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SetPauseMenu(false);
        }
    }

    // The pause canvas opens with the first player's menu and closes with the menu of the player who opened it.
    void SetPauseMenu(bool open)
    {
        if (open ? OptionsMenu.menuPlayerInteract == null : OptionsMenu.menuPlayerInteract == playerInteract)
            playerInteract.TogglePauseMenu();
    }

    /// <summary>
    /// Closes the menu at once with no slide and releases the locks, then starts the death
    /// sequence. The strip is snapped to x = 0 and active stays true, so the next Update hides the
    /// menu.
    /// </summary>
    public void OpenDeathScreenTEMP()
    {
        subMenu = 0;

        playerInteract.playerLook.RotationLockRequests--;
        playerInteract.InteractionLockRequests--;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        menuMove.localPosition = new Vector2(subMenu * menuLength, menuMove.localPosition.y);
        title.localPosition = new Vector2(titleOutPosition, title.localPosition.y);

        SetPauseMenu(false);
        GetComponent<PlayerDeath>().InitiateDeath();
    }

    public void SetOptionsSubMenu(int n)
    {
        optionsSubMenu = n;
    }

    public void SetLookSensitivity(float value)
    {
        // Slider values are scaled down. Example: 100 gives 0.5.
        playerInteract.playerLook.lookSensitivity = value * 0.005f;
    }

    public void SetZoomSensitivity(float value)
    {
        playerInteract.playerLook.zoomSensitivity = value;
    }

    public void QuitToDesktop()
    {
        Application.Quit();
    }

    public static void LoadScene(int scene)
    {
        SceneManager.LoadScene(scene);
    }

    /// <summary>
    /// Picks the action for the binding and disables the InputManager before starting interactive
    /// rebinding. Escape cannot be bound and cancels instead, and a match waits 0.1 s for a
    /// possibly better control. Both the complete and cancel paths dispose the operation and
    /// re-enable input. The callback gets the formatted control name, or null if cancelled.
    /// </summary>
    public void RemapInput(RebindButton.InputBindings binding, System.Action<string> callback)
    {
        InputAction actionToRebind;

        switch (binding)
        {
            case RebindButton.InputBindings.Movement:
                actionToRebind = inputManager.controls.Player.Movement;
                break;
            case RebindButton.InputBindings.Jump:
                actionToRebind = inputManager.controls.Player.Jump;
                break;
            case RebindButton.InputBindings.Sprint:
                actionToRebind = inputManager.controls.Player.Sprint;
                break;
            case RebindButton.InputBindings.PrimaryAction:
                actionToRebind = inputManager.controls.Player.PrimaryAction;
                break;
            case RebindButton.InputBindings.SecondaryAction:
                actionToRebind = inputManager.controls.Player.SecondaryAction;
                break;
            case RebindButton.InputBindings.PrimaryInteract:
                actionToRebind = inputManager.controls.Player.PrimaryInteract;
                break;
            case RebindButton.InputBindings.SecondaryInteract:
                actionToRebind = inputManager.controls.Player.SecondaryInteract;
                break;
            case RebindButton.InputBindings.ScrollAction:
                actionToRebind = inputManager.controls.Player.ScrollAction;
                break;
            default:
                // Throws before any input is disabled, so controls stay active.
                throw new System.Exception("No input binding selected for RemapInput.");
        }
        
        inputManager.OnDisable();

        actionToRebind.PerformInteractiveRebinding()
            .WithControlsExcluding("/Keyboard/Escape")
            .WithCancelingThrough("/Keyboard/Escape")
            .OnMatchWaitForAnother(0.1f)
            .OnComplete(
            operation => 
            {
                callback.Invoke(operation.canceled ? null : InputManager.FormatKeybindString(operation.selectedControl.name));
                
                // The path is read before Dispose releases the operation.
                string path = operation.selectedControl?.path;
                
                operation.Dispose();
                inputManager.OnEnable();
                
                print("REBOUND KEY TO " + path);
            })
            .OnCancel(operation => { callback.Invoke(null); operation.Dispose(); inputManager.OnEnable(); })
            .Start();
    }

    /// <summary>
    /// Returns the formatted name of the first control bound to each action.
    /// </summary>
    public string GetInputKeybind(RebindButton.InputBindings binding)
    {
        switch (binding)
        {
            case RebindButton.InputBindings.Movement:
                return InputManager.FormatKeybindString(inputManager.controls.Player.Movement.controls[0].name);
            case RebindButton.InputBindings.Jump:
                return InputManager.FormatKeybindString(inputManager.controls.Player.Jump.controls[0].name);
            case RebindButton.InputBindings.Sprint:
                return InputManager.FormatKeybindString(inputManager.controls.Player.Sprint.controls[0].name);
            case RebindButton.InputBindings.PrimaryAction:
                return InputManager.FormatKeybindString(inputManager.controls.Player.PrimaryAction.controls[0].name);
            case RebindButton.InputBindings.SecondaryAction:
                return InputManager.FormatKeybindString(inputManager.controls.Player.SecondaryAction.controls[0].name);
            case RebindButton.InputBindings.PrimaryInteract:
                return InputManager.FormatKeybindString(inputManager.controls.Player.PrimaryInteract.controls[0].name);
            case RebindButton.InputBindings.SecondaryInteract:
                return InputManager.FormatKeybindString(inputManager.controls.Player.SecondaryInteract.controls[0].name);
            case RebindButton.InputBindings.ScrollAction:
                return InputManager.FormatKeybindString(inputManager.controls.Player.ScrollAction.controls[0].name);
            default:
                throw new System.Exception("No input binding selected for RemapInput.");
        }
    }
}
