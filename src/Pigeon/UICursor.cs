using UnityEngine;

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
        bool wasDown;

        public void Setup(Canvas canvas)
        {
            this.canvas = canvas;
            if (input == null) input = GetComponentInParent<InputManager>();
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

            Button under = ButtonAt(transform.position);
            if (under != hovered)
            {
                if (hovered != null) hovered.OnPointerExit(null);
                if (under != null) under.OnPointerEnter(null);
                hovered = under;
            }

            bool down = input != null ? input.PrimaryAction : controls.Player.PrimaryAction.ReadValue<float>() > 0.5f;
            if (down && !wasDown && hovered != null)
            {
                pressed = hovered;
                pressed.OnPointerDown(null);
            }
            else if (!down && pressed != null)
            {
                pressed.OnPointerUp(null);
                pressed = null;
            }
            wasDown = down;
        }

        Vector2 Delta => input != null ? input.MouseDelta : controls.Player.MouseDelta.ReadValue<Vector2>();

        Button ButtonAt(Vector3 point)
        {
            Button found = null;
            foreach (Button button in canvas.GetComponentsInChildren<Button>())
            {
                Rect rect = ((RectTransform)button.transform).rect;
                Vector3 local = button.transform.InverseTransformPoint(point);
                if (local.x >= rect.x && local.x <= rect.xMax && local.y >= rect.y && local.y <= rect.yMax)
                {
                    found = button;
                }
            }
            return found;
        }
    }
}
