// Stand-in for UnityEngine's renderers, Material, MaterialPropertyBlock, Shader, Mesh, Graphics and ScreenCapture (Unity
// is not available here): nothing is drawn; each holds the values that the code sets so they can be read back; a
// screenshot is a blank picture of the screen's size.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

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

        /// <summary>
        /// Find always returns a new Shader here, even for an unknown name, whereas Unity returns
        /// null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        internal Renderer owner;

        /// <summary>
        /// The shader argument is ignored, so the material keeps no shader, unlike Unity, where it
        /// sets the material's shader.
        /// </summary>
        public Material(Shader shader)
        {
        }

        /// <summary>
        /// Only the name and texture offsets are copied here, whereas Unity copies all of the
        /// source material's properties and its shader.
        /// </summary>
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

    // Nothing is drawn, so the screenshot is a blank PNG (black, RGB) of the screen's size, written at the path given.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * 3];
                for (int y = 0; y < h; y++)
                {
                    z.Write(row, 0, row.Length);
                }
            }
            var header = new byte[13];
            BigEndian(header, 0, w);
            BigEndian(header, 4, h);
            header[8] = 8;
            header[9] = 2;
            using (var file = File.Create(filename))
            {
                file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                Chunk(file, "IHDR", header);
                Chunk(file, "IDAT", pixels.ToArray());
                Chunk(file, "IEND", new byte[0]);
            }
        }

        static void BigEndian(byte[] to, int at, uint v)
        {
            to[at] = (byte)(v >> 24);
            to[at + 1] = (byte)(v >> 16);
            to[at + 2] = (byte)(v >> 8);
            to[at + 3] = (byte)v;
        }

        static void BigEndian(byte[] to, int at, int v) => BigEndian(to, at, (uint)v);

        // A chunk: its length, type, data and the CRC-32 of type and data.
        static void Chunk(Stream to, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BigEndian(chunk, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < chunk.Length - 4; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            BigEndian(chunk, chunk.Length - 4, ~crc);
            to.Write(chunk, 0, chunk.Length);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit does nothing here, so dest keeps its contents, unlike Unity, which renders source
        /// into dest through the material.
        /// </summary>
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
