/*
 * A horizontal slider whose Value, clamped to minValue through maxValue, follows the pointer on
 * press and drag and is reported through OnValueChanged; it can also draw random values in its
 * range.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Pigeon
{
    public class EasySlider : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public float minValue = 0f;
        public float maxValue = 1f;
        public UnityEvent<float> OnValueChanged = new UnityEvent<float>();

        [SerializeField] float value;

        public float Value
        {
            get => value;
            set => this.value = Mathf.Clamp(value, minValue, maxValue);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // A press jumps straight to the pointer, as a drag would.
            OnDrag(eventData);
        }

        // The value follows the pointer across the rect, clamped at its ends.
        public virtual void OnDrag(PointerEventData eventData)
        {
            Rect rect = ((RectTransform)transform).rect;
            Value = Mathf.Lerp(minValue, maxValue, Mathf.InverseLerp(rect.x, rect.xMax, transform.InverseTransformPoint(eventData.position).x));
            OnValueChanged.Invoke(Value);
        }

        public int RandomInt()
        {
            // Unity's integer Random.Range excludes its maximum, hence the +1: min 1 and max 8
            // yield 1 through 8.
            return Random.Range(Mathf.CeilToInt(minValue), Mathf.FloorToInt(maxValue) + 1);
        }

        public float RandomFloat()
        {
            return Random.Range(minValue, maxValue);
        }
    }
}
