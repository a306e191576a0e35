/*
 * Receives callbacks from the PlayerControls Player action map and turns them into properties that
 * other code polls, plus C# events that fire on press or release. Each handler stores the latest
 * value of its action. Button handlers raise their pressed event in the started phase, and some
 * also raise a released event in the canceled phase. Both enabling and disabling do nothing while
 * controls is null. A static helper turns binding names into strings for UI prompts.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class InputManager : MonoBehaviour, PlayerControls.IPlayerActions
{
    public enum InputBindings
    {
        MovementForward,
        MovementBack,
        MovementRight,
        MovementLeft,
        Look,
        PrimaryAction,
        SecondaryAction,
        TertiaryAction,
        PrimaryInteract,
        SecondaryInteract,
        Jump,
        Sprint,
        Scroll,
        ScrollPress,
        Drop,
        Menu,
    }

    // Public
    public PlayerControls controls;

    public Vector2 Movement { get; private set; }
    public Vector2 MouseDelta { get; private set; }
    public Vector2 RotateDelta { get; private set; }
    public bool PrimaryInteract { get; private set; }
    public bool SecondaryInteract { get; private set; }
    public bool Jump { get; private set; }
    public bool Sprint { get; private set; }
    public Vector2 ScrollDelta { get; private set; }
    public bool PrimaryAction { get; private set; }
    public bool SecondaryAction { get; private set; }
    public bool TertiaryAction { get; private set; }
    public bool gamepad;

    /// <summary>
    /// Raised only when a movement callback delivers a vector different from the stored one, so
    /// repeated identical values stay silent.
    /// </summary>
    public System.Action OnMovementChanged;

    public System.Action PrimaryInteractPressed;
    public System.Action SecondaryInteractPressed;
    public System.Action SecondaryInteractReleased;
    public System.Action JumpPressed;
    public System.Action ScrollAction;

    public System.Action PrimaryActionPressed;
    public System.Action PrimaryActionReleased;
    public System.Action SecondaryActionPressed;
    public System.Action SecondaryActionReleased;
    public System.Action TertiaryActionPressed;
    public System.Action TertiaryActionReleased;

    public System.Action DropPressed;
    public System.Action MenuPressed;

    // Statics

    public const string uiColorTan = "#FAF6D6";
    public const string uiColorBlue = "#79C8F1";
    public const string uiColorPurple = "#A37DE7";

    /// <summary>
    /// Fixed rich-text strings returned by FormatKeybindString in place of mouse button control
    /// names.
    /// </summary>
    public const string leftMouse = "<i>0<#A37DE7>1</color>2</i>";
    public const string rightMouse = "<i>01<#A37DE7>2</color></i>";
    public const string middleMouse = "<i>012<#A37DE7>5</color></i>";
    public const string forwardMouse = "<i>3<#A37DE7>4</color>012</i>";
    public const string backMouse = "<i><#A37DE7>3</color>4012</i>";
    /// <summary>
    /// Maps the five mouse button control names to their preformatted constants and upper-cases any
    /// other name, then always prepends one space; for example "space" returns " SPACE". A null
    /// input reaches the default branch and throws on ToUpper.
    /// </summary>
    public static string FormatKeybindString(string input)
    {
        switch (input)
        {
            case "leftButton":
                input = leftMouse;  break;
            case "rightButton":
                input = rightMouse; break;
            case "middleButton":
                input = middleMouse; break;
            case "forwardButton":
                input = forwardMouse; break;
            case "backButton":
                input = backMouse; break;
            default:
                input = input.ToUpper();
                break;
        }
        return " " + input;
    }

    public bool gamepadControls = false;
    /// <summary>
    /// Reads the action's current value on every get instead of storing it, which is why
    /// OnCursorPosition does nothing.
    /// </summary>
    public Vector2 CursorPosition { get => controls.Player.CursorPosition.ReadValue<Vector2>(); }

    private void Awake()
    {
    }

    private void Update()
    {
       
    }

    public void OnEnable()
    {
        controls?.Enable();
    }

    public void OnDisable()
    {
        controls?.Disable();
    }

    void OnInteractTemp(InputAction.CallbackContext context)
    {

    }

    void PlayerControls.IPlayerActions.OnMovement(InputAction.CallbackContext context)
    {
        // The previous value is kept so the change check below can compare against it after the
        // property is overwritten.
        Vector2 lastMove = Movement;
        Movement = context.ReadValue<Vector2>();

        if (Movement != lastMove)
        {
            OnMovementChanged?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnMouseDelta(InputAction.CallbackContext context)
    {
        // The event's own device decides the scaling. Gamepad stick values are multiplied by
        // Time.deltaTime to give a per-frame amount, while other devices, such as a mouse, pass
        // through unchanged.
        MouseDelta = context.control?.device is Gamepad ?  context.ReadValue<Vector2>() * Time.deltaTime : context.ReadValue<Vector2>();
    }

    public void OnRotate(InputAction.CallbackContext context)
    {
        // Unlike OnMouseDelta, this scaling depends on the public gamepad field rather than on the
        // device that sent the event.
        RotateDelta = gamepad ? context.ReadValue<Vector2>() * Time.deltaTime : context.ReadValue<Vector2>();
    }

    void PlayerControls.IPlayerActions.OnPrimaryInteract(InputAction.CallbackContext context)
    {
        // The property tracks the held state on every phase, but the event fires only once per
        // press, in the started phase.
        PrimaryInteract = context.ReadValueAsButton();
        if (context.started)
        {
            PrimaryInteractPressed?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnSecondaryInteract(InputAction.CallbackContext context)
    {
        // Covers both edges. Subscribers get separate pressed and released events, while
        // SecondaryInteract reports whether the button is down.
        SecondaryInteract = context.ReadValueAsButton();
        if (context.started)
        {
            SecondaryInteractPressed?.Invoke();
        }
        else if (context.canceled)
        {
            SecondaryInteractReleased?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnJump(InputAction.CallbackContext context)
    {
        Jump = context.ReadValueAsButton();
        if (context.started)
        { 
            JumpPressed?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnSprint(InputAction.CallbackContext context)
    {
        // Sprint is exposed only as a polled state and has no matching event.
        Sprint = context.ReadValueAsButton();
    }

    void PlayerControls.IPlayerActions.OnScrollDelta(InputAction.CallbackContext context)
    {
        // When gamepad is true, the scroll vector is scaled by frame time, the same way as in
        // OnRotate.
        ScrollDelta = gamepad ? context.ReadValue<Vector2>() * Time.deltaTime : context.ReadValue<Vector2>();
    }

    void PlayerControls.IPlayerActions.OnScrollAction(InputAction.CallbackContext context)
    {
        // Only the started phase is acted on, so each press raises ScrollAction once, and the
        // performed and canceled phases are ignored.
        if (context.started)
        {
            ScrollAction?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnPrimaryAction(InputAction.CallbackContext context)
    {
        PrimaryAction = context.ReadValueAsButton();
        if (context.started)
        {
            PrimaryActionPressed?.Invoke();
        }
        else if (context.canceled)
        {
            PrimaryActionReleased?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnSecondaryAction(InputAction.CallbackContext context)
    {
        SecondaryAction = context.ReadValueAsButton();
        if (context.started)
        {
            SecondaryActionPressed?.Invoke();
        }
        else if (context.canceled)
        {
            SecondaryActionReleased?.Invoke();
        }
    }

    /// <summary>
    /// MenuPressed fires once per press and no menu state is stored.
    /// </summary>
    void PlayerControls.IPlayerActions.OnMenu(InputAction.CallbackContext context)
    {
        if (context.started)
        {
            MenuPressed?.Invoke();
        }
    }

    void PlayerControls.IPlayerActions.OnCursorPosition(InputAction.CallbackContext context)
    {
        // input read directly from action
    }

    public void OnTertiaryAction(InputAction.CallbackContext context)
    {
        TertiaryAction = context.ReadValueAsButton();
        if (context.started)
        {
            TertiaryActionPressed?.Invoke();
        }
        else if (context.canceled)
        {
            TertiaryActionReleased?.Invoke();
        }
    }

    public void OnDrop(InputAction.CallbackContext context)
    {
        // DropPressed fires once per press and nothing is stored for later polling.
        if (context.started)
        {
            DropPressed?.Invoke();
        }
    }
}
