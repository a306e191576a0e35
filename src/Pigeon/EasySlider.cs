using UnityEngine;
using UnityEngine.Events;

namespace Pigeon
{
    public class EasySlider : MonoBehaviour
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

        public int RandomInt()
        {
            return Random.Range(Mathf.CeilToInt(minValue), Mathf.FloorToInt(maxValue) + 1);
        }

        public float RandomFloat()
        {
            return Random.Range(minValue, maxValue);
        }
    }
}
