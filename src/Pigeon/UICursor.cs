/*
 * Moves a software cursor over a canvas from mouse or gamepad input and plays pointer events on
 * the widgets beneath it. Each Update moves the cursor, sends enter and exit as the Button under
 * it changes, and sends down and up on the primary action. It also drags the EasySlider under the
 * cursor at the press. Setup must be given the canvas first.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Pigeon
{
    public class UICursor : MonoBehaviour
    {
        public InputManager input;
        public float sensitivity = 1f;

        PlayerControls controls;
        Canvas canvas;
        Button hovered;
        Button pressed;
        EasySlider dragged;
        bool wasDown;

        public void Setup(Canvas canvas)
        {
            this.canvas = canvas;
            if (input == null) input = GetComponentInParent<InputManager>();
            // Own controls exist only when no InputManager is found; they are created once and
            // disposed in OnDestroy.
            if (input == null && controls == null)
            {
                controls = new PlayerControls();
                controls.Enable();
            }
        }

        void OnDestroy()
        {
            controls?.Dispose();
        }

        void Update()
        {
            if (canvas == null) return;

            RectTransform rectTransform = (RectTransform)transform;
            rectTransform.anchoredPosition += Delta * sensitivity;

            Button under = At<Button>(transform.position);
            if (under != hovered)
            {
                // Buttons ignore the event data, so null is passed.
                if (hovered != null) hovered.OnPointerExit(null);
                if (under != null) under.OnPointerEnter(null);
                hovered = under;
            }

            bool down = input != null ? input.PrimaryAction : controls.Player.PrimaryAction.ReadValue<float>() > 0.5f;
            // Only the press edge starts a click; holding does not repeat it.
            if (down && !wasDown && hovered != null)
            {
                pressed = hovered;
                pressed.OnPointerDown(null);
            }
            else if (!down && pressed != null)
            {
                // Release goes to the button that was pressed, even if the cursor has moved off
                // it.
                pressed.OnPointerUp(null);
                pressed = null;
            }
            PointerEventData data = new PointerEventData(EventSystem.current) { position = transform.position };
            // The slider is chosen at the press and keeps receiving drags while held, even off its
            // rect; a press over no slider leaves it null.
            if (down && !wasDown && (dragged = At<EasySlider>(transform.position)) != null) dragged.OnPointerDown(data);
            else if (down && dragged != null) dragged.OnDrag(data);
            wasDown = down;
        }

        // A gamepad's stick is a rate per second, as InputManager takes it.
        Vector2 Delta => input != null ? input.MouseDelta : controls.Player.MouseDelta.ReadValue<Vector2>() * (controls.Player.MouseDelta.activeControl?.device is Gamepad ? Time.deltaTime : 1f);

        // The last widget under the cursor's screen point, seen through the canvas's camera when it has one (a world-space canvas).
        T At<T>(Vector3 point) where T : Component
        {
            T found = null;
            foreach (T widget in canvas.GetComponentsInChildren<T>())
            {
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)widget.transform, point, canvas.worldCamera))
                {
                    found = widget;
                }
            }
            return found;
        }
    }
}
