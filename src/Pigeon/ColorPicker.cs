/*
 * A two-axis colour field: the inherited X value is saturation, ValueY is brightness, and hue
 * comes from hueSlider.
 */
using UnityEngine;
using UnityEngine.EventSystems;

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

        public override void OnDrag(PointerEventData eventData)
        {
            Rect rect = ((RectTransform)transform).rect;
            // ValueY is set before the base call invokes OnValueChanged, so listeners already see
            // both axes.
            ValueY = Mathf.InverseLerp(rect.y, rect.yMax, transform.InverseTransformPoint(eventData.position).y);
            base.OnDrag(eventData);
        }

        public Color GetColor()
        {
            return Color.HSVToRGB(hueSlider.Value, Value, ValueY);
        }
    }
}
