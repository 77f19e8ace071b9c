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
        /// <summary>
        /// Each of these starts at 0 here; Unity's DepthOfField gives them nonzero defaults.
        /// </summary>
        public FloatParameter focusDistance = new FloatParameter();
        public FloatParameter aperture = new FloatParameter();
        public FloatParameter focalLength = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
    }

    public enum PostProcessEvent
    {
        /// <summary>
        /// AfterStack is 0 here; in Unity it is 2, after BeforeTransparent and BeforeStack.
        /// </summary>
        AfterStack
    }

    public abstract class PostProcessEffectRenderer<T> where T : PostProcessEffectSettings
    {
        public T settings;

        public abstract void Render(PostProcessRenderContext context);
    }

    public sealed class PostProcessRenderContext
    {
        public CommandBuffer command = new CommandBuffer();
        public PropertySheetFactory propertySheets = new PropertySheetFactory();
        public RenderTargetIdentifier source;
        public RenderTargetIdentifier destination;
    }

    public struct RenderTargetIdentifier
    {
    }

    public static class RuntimeUtilities
    {
        // Nothing is drawn here.
        public static void BlitFullscreenTriangle(this CommandBuffer command, RenderTargetIdentifier source,
            RenderTargetIdentifier destination, PropertySheet sheet, int pass)
        {
        }
    }

    public sealed class PropertySheetFactory
    {
        /// <summary>
        /// Returns a new sheet on each call; Unity's factory keeps one sheet per shader and returns
        /// it again.
        /// </summary>
        public PropertySheet Get(Shader shader)
        {
            return new PropertySheet();
        }
    }

    public sealed class PropertySheet
    {
        public MaterialPropertyBlock properties = new MaterialPropertyBlock();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PostProcessAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped here; Unity's attribute keeps them.
        /// </summary>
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
