// Stand-in host calls for Unity's Input System: the host presses and releases device buttons and moves device values.
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Host
    {
        public static void Press(ButtonControl button)
        {
            button.pressFrame = Time.frameCount + 1;
            InputState.Change(button, new Vector2(1f, 0f), true);
        }

        public static void Release(ButtonControl button) => InputState.Change(button, Vector2.zero, false);

        public static void SetValue(InputControl control, Vector2 value) => InputState.Change(control, value, false);

        public static Gamepad AddGamepad() => InputState.AddGamepad();
    }
}
