// Stand-in for Unity's Post Processing Stack v2 (Unity is not available here): the components, profiles and effect
// settings hold their values; no effect is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public class ParameterOverride<T>
    {
        public T value;

        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }

    [Serializable]
    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter();
        public FloatParameter aperture = new FloatParameter();
        public FloatParameter focalLength = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
    }

    public enum PostProcessEvent
    {
        AfterStack
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PostProcessAttribute : Attribute
    {
        public PostProcessAttribute(Type renderer, PostProcessEvent eventType, string menuItem, bool allowInSceneView)
        {
        }
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty;

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (PostProcessEffectSettings s in settings)
            {
                if (s is T match)
                {
                    outSetting = match;
                    return true;
                }
            }
            outSetting = null;
            return false;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
            TemporalAntialiasing
        }

        public Antialiasing antialiasingMode;
    }
}
