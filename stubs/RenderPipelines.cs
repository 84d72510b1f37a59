// Stand-in for Unity's render pipeline volumes (UnityEngine.Rendering) and URP's colour adjustments
// (UnityEngine.Rendering.Universal): a volume's profile holds its components and their values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeComponent
    {
    }

    public class FloatParameter
    {
        public float value;
    }

    public class VolumeProfile
    {
        private List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        /// <summary>
        /// The overrides argument is ignored, whereas URP uses it to set the override state of
        /// every parameter.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            T component = new T();
            components.Add(component);
            return component;
        }
    }

    public class Volume : Component
    {
        public VolumeProfile profile = new VolumeProfile();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter saturation = new FloatParameter();
    }
}
