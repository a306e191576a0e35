using UnityEngine;

namespace Pigeon
{
    public class ColorPicker : EasySlider
    {
        public EasySlider hueSlider;

        [SerializeField] float valueY;

        public float ValueY
        {
            get => valueY;
            set => valueY = Mathf.Clamp(value, 0f, 1f);
        }

        public Color GetColor()
        {
            return Color.HSVToRGB(hueSlider.Value, Value, ValueY);
        }
    }
}
