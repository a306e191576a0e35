/*
 * Builds one input action map in code, with one action per player control bound to keyboard, mouse
 * and gamepad, and exposes it through the PlayerActions struct. Callers enable the map, then poll
 * actions, as UICursor reads MouseDelta and PrimaryAction. Alternatively they register one
 * IPlayerActions receiver whose methods get every started, performed and canceled phase.
 */
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

// The input actions of the player (the class Unity generates from the actions asset), with their default bindings.
public class PlayerControls : IInputActionCollection, IDisposable
{
    /// <summary>
    /// Every action lives in this one map, so enabling, disabling and device filtering apply to all
    /// of them together.
    /// </summary>
    private readonly InputActionMap m_Player = new InputActionMap();
    private readonly InputAction m_Player_Movement, m_Player_MouseDelta, m_Player_Rotate, m_Player_PrimaryInteract, m_Player_SecondaryInteract,
        m_Player_Jump, m_Player_Sprint, m_Player_ScrollDelta, m_Player_ScrollAction, m_Player_PrimaryAction, m_Player_SecondaryAction,
        m_Player_TertiaryAction, m_Player_Drop, m_Player_Menu, m_Player_CursorPosition;
    /// <summary>
    /// The receiver SetCallbacks last subscribed, kept so it can be unsubscribed when replaced.
    /// </summary>
    private IPlayerActions m_PlayerActionsCallbackInterface;

    public PlayerControls()
    {
        // W, S, A and D supply the vector's up, down, left and right parts; the left stick is a
        // second binding alongside them.
        m_Player_Movement = m_Player.AddAction("Movement");
        m_Player_Movement.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        m_Player_Movement.AddBinding("<Gamepad>/leftStick");
        m_Player_MouseDelta = AddAction("MouseDelta", "<Mouse>/delta");
        // A rate per second (InputManager takes each frame's share): a second of full stick at the default look sensitivity, 2250 * 0.04, turns the camera 90 degrees.
        m_Player_MouseDelta.AddBinding("<Gamepad>/rightStick", processors: "scaleVector2(x=2250,y=2250)");
        // Rotate reads the same mouse and stick as MouseDelta but without the stick's scale, so it
        // gets the raw stick values.
        m_Player_Rotate = AddAction("Rotate", "<Mouse>/delta", "<Gamepad>/rightStick");
        m_Player_PrimaryInteract = AddAction("PrimaryInteract", "<Keyboard>/e", "<Gamepad>/buttonWest");
        m_Player_SecondaryInteract = AddAction("SecondaryInteract", "<Keyboard>/r", "<Gamepad>/rightShoulder");
        m_Player_Jump = AddAction("Jump", "<Keyboard>/space", "<Gamepad>/buttonSouth");
        m_Player_Sprint = AddAction("Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress");
        m_Player_ScrollDelta = AddAction("ScrollDelta", "<Mouse>/scroll");
        m_Player_ScrollAction = AddAction("ScrollAction", "<Mouse>/middleButton", "<Gamepad>/rightStickPress");
        // The trigger is analogue; UICursor counts PrimaryAction as held above 0.5.
        m_Player_PrimaryAction = AddAction("PrimaryAction", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
        m_Player_SecondaryAction = AddAction("SecondaryAction", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
        m_Player_TertiaryAction = AddAction("TertiaryAction", "<Keyboard>/f", "<Gamepad>/leftShoulder");
        m_Player_Drop = AddAction("Drop", "<Keyboard>/q", "<Gamepad>/buttonNorth");
        m_Player_Menu = AddAction("Menu", "<Keyboard>/escape", "<Gamepad>/start");
        // CursorPosition has a mouse binding only.
        m_Player_CursorPosition = AddAction("CursorPosition", "<Mouse>/position");
    }

    /// <summary>
    /// Each path becomes its own binding, so any listed device can trigger the action; no paths
    /// give an action with no bindings.
    /// </summary>
    private InputAction AddAction(string name, params string[] bindings)
    {
        InputAction action = m_Player.AddAction(name);
        foreach (string binding in bindings)
        {
            action.AddBinding(binding);
        }
        return action;
    }

    /// <summary>
    /// Null lets the map use every device; a list restricts all actions to those devices.
    /// </summary>
    public ReadOnlyArray<InputDevice>? devices
    {
        get => m_Player.devices;
        set => m_Player.devices = value;
    }

    public void Enable()
    {
        m_Player.Enable();
    }

    public void Disable()
    {
        m_Player.Disable();
    }

    /// <summary>
    /// Dispose only disables the map.
    /// </summary>
    public void Dispose()
    {
        m_Player.Disable();
    }

    /// <summary>
    /// A new wrapper struct on each access; every copy points at this instance, so all state lives
    /// here, not in the struct.
    /// </summary>
    public PlayerActions @Player => new PlayerActions(this);

    public struct PlayerActions
    {
        private readonly PlayerControls m_Wrapper;
        public PlayerActions(PlayerControls wrapper) { m_Wrapper = wrapper; }
        public InputAction @Movement => m_Wrapper.m_Player_Movement;
        public InputAction @MouseDelta => m_Wrapper.m_Player_MouseDelta;
        public InputAction @Rotate => m_Wrapper.m_Player_Rotate;
        public InputAction @PrimaryInteract => m_Wrapper.m_Player_PrimaryInteract;
        public InputAction @SecondaryInteract => m_Wrapper.m_Player_SecondaryInteract;
        public InputAction @Jump => m_Wrapper.m_Player_Jump;
        public InputAction @Sprint => m_Wrapper.m_Player_Sprint;
        public InputAction @ScrollDelta => m_Wrapper.m_Player_ScrollDelta;
        public InputAction @ScrollAction => m_Wrapper.m_Player_ScrollAction;
        public InputAction @PrimaryAction => m_Wrapper.m_Player_PrimaryAction;
        public InputAction @SecondaryAction => m_Wrapper.m_Player_SecondaryAction;
        public InputAction @TertiaryAction => m_Wrapper.m_Player_TertiaryAction;
        public InputAction @Drop => m_Wrapper.m_Player_Drop;
        public InputAction @Menu => m_Wrapper.m_Player_Menu;
        public InputAction @CursorPosition => m_Wrapper.m_Player_CursorPosition;
        public void Enable() { m_Wrapper.m_Player.Enable(); }
        public void Disable() { m_Wrapper.m_Player.Disable(); }

        public void SetCallbacks(IPlayerActions instance)
        {
            // The previous receiver is unsubscribed first so no action calls two receivers;
            // passing null only removes it.
            if (m_Wrapper.m_PlayerActionsCallbackInterface != null)
            {
                Subscribe(m_Wrapper.m_PlayerActionsCallbackInterface, false);
            }
            m_Wrapper.m_PlayerActionsCallbackInterface = instance;
            if (instance != null)
            {
                Subscribe(instance, true);
            }
        }

        /// <summary>
        /// One list serves both directions, so removal mirrors adding exactly; a new action needs a
        /// line here and a method in IPlayerActions.
        /// </summary>
        private void Subscribe(IPlayerActions instance, bool add)
        {
            Hook(@Movement, instance.OnMovement, add);
            Hook(@MouseDelta, instance.OnMouseDelta, add);
            Hook(@Rotate, instance.OnRotate, add);
            Hook(@PrimaryInteract, instance.OnPrimaryInteract, add);
            Hook(@SecondaryInteract, instance.OnSecondaryInteract, add);
            Hook(@Jump, instance.OnJump, add);
            Hook(@Sprint, instance.OnSprint, add);
            Hook(@ScrollDelta, instance.OnScrollDelta, add);
            Hook(@ScrollAction, instance.OnScrollAction, add);
            Hook(@PrimaryAction, instance.OnPrimaryAction, add);
            Hook(@SecondaryAction, instance.OnSecondaryAction, add);
            Hook(@TertiaryAction, instance.OnTertiaryAction, add);
            Hook(@Drop, instance.OnDrop, add);
            Hook(@Menu, instance.OnMenu, add);
            Hook(@CursorPosition, instance.OnCursorPosition, add);
        }

        private static void Hook(InputAction action, Action<InputAction.CallbackContext> callback, bool add)
        {
            // The same callback gets all three phases, and a receiver tells them apart by
            // context.phase.
            if (add)
            {
                action.started += callback;
                action.performed += callback;
                action.canceled += callback;
            }
            else
            {
                action.started -= callback;
                action.performed -= callback;
                action.canceled -= callback;
            }
        }
    }

    /// <summary>
    /// One method per action, matched by name in Subscribe; each receives every phase of its
    /// action.
    /// </summary>
    public interface IPlayerActions
    {
        void OnMovement(InputAction.CallbackContext context);
        void OnMouseDelta(InputAction.CallbackContext context);
        void OnRotate(InputAction.CallbackContext context);
        void OnPrimaryInteract(InputAction.CallbackContext context);
        void OnSecondaryInteract(InputAction.CallbackContext context);
        void OnJump(InputAction.CallbackContext context);
        void OnSprint(InputAction.CallbackContext context);
        void OnScrollDelta(InputAction.CallbackContext context);
        void OnScrollAction(InputAction.CallbackContext context);
        void OnPrimaryAction(InputAction.CallbackContext context);
        void OnSecondaryAction(InputAction.CallbackContext context);
        void OnTertiaryAction(InputAction.CallbackContext context);
        void OnDrop(InputAction.CallbackContext context);
        void OnMenu(InputAction.CallbackContext context);
        void OnCursorPosition(InputAction.CallbackContext context);
    }
}
