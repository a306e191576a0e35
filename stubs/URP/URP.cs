// Stand-in for Unity's render pipeline volumes (URP post-processing): plain state that keeps the values it is given.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        /// <summary>
        /// This is a plain field in this stub, whereas Unity's Volume.profile getter instantiates a
        /// copy of the shared profile on first read.
        /// </summary>
        public VolumeProfile profile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class ClampedFloatParameter
    {
        public float min, max;
        float v;
        public ClampedFloatParameter(float value, float min, float max) { this.min = min; this.max = max; this.value = value; }
        public float value { get => v; set => v = Mathf.Clamp(value, min, max); }
        public void Interp(float from, float to, float t) { value = from + (to - from) * t; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
    }
}
