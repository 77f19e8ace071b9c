// Stand-in for UnityEngine's renderers, Material, MaterialPropertyBlock, Shader, Mesh and Graphics (Unity is not
// available here): nothing is drawn; each holds the values that the code sets so they can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => globalFloats[nameID] = value;

        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        internal Renderer owner;

        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            offsets = new Dictionary<string, Vector2>(source.offsets);
        }

        public Vector2 mainTextureOffset
        {
            get => offsets.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.zero;
            set => SetTextureOffset("_MainTex", value);
        }

        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public class Mesh : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Bounds localBounds;

        Material assigned;
        // Per material index + 1 (slot 0 for the whole renderer); entries are replaced, never changed, so copies made by
        // Instantiate stay apart.
        Dictionary<string, object>[] blocks = new Dictionary<string, object>[1];

        // As in Unity, reading gives this renderer its own copy of the material it was given (also after Instantiate).
        public Material material
        {
            get
            {
                if (assigned != null && assigned.owner != this)
                {
                    assigned = new Material(assigned) { owner = this };
                }
                return assigned;
            }
            set => assigned = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.values.Clear();
            if (materialIndex + 1 < blocks.Length && blocks[materialIndex + 1] != null)
            {
                foreach (var kv in blocks[materialIndex + 1])
                {
                    properties.values[kv.Key] = kv.Value;
                }
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex + 1 >= blocks.Length)
            {
                System.Array.Resize(ref blocks, materialIndex + 2);
            }
            blocks[materialIndex + 1] = new Dictionary<string, object>(properties.values);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting = true;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
        public static Color ambientGroundColor;
        public static Color ambientEquatorColor;
        public static float ambientIntensity = 1f;
        public static Rendering.DefaultReflectionMode defaultReflectionMode;
        public static Cubemap customReflection;
        public static float reflectionIntensity = 1f;
    }

    // Nothing is drawn, so there is no picture to save.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum DefaultReflectionMode
    {
        Skybox,
        Custom
    }

    public class CommandBuffer
    {
    }
}
