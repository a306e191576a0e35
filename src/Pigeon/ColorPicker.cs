using UnityEngine;
using UnityEngine.Events;

namespace Pigeon
{
    public class ColorPicker : EasySlider
    {
        public EasySlider hueSlider;
        public UnityEvent<float> OnValueYChanged = new UnityEvent<float>();

        [SerializeField] float valueY;

        public float ValueY
        {
            get => valueY;
            set
            {
                valueY = Mathf.Clamp(value, 0f, 1f);
                OnValueYChanged?.Invoke(valueY);
            }
        }

        public Color GetColor()
        {
            return Color.HSVToRGB(hueSlider.Value, Value, ValueY);
        }
    }
}
