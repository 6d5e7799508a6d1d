/*
 * Stand-in for the Unity engine's rendering objects: Mesh (vertex data and bounds), Material (keeps
 * the properties and keywords set on it), Shader (with the property names it declares), Texture2D (a CPU pixel array; PNG loading via
 * ImageConversion decodes 8-bit RGB/RGBA), Renderer/MeshRenderer/SkinnedMeshRenderer/MeshFilter
 * (world bounds from the mesh and transform), Camera, and the render pipeline's per-camera
 * callback. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Triangle mesh data.</summary>
    public sealed class Mesh : Object
    {
        /// <summary>Vertex positions.</summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>Vertex normals.</summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        /// <summary>First UV channel.</summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>Triangle indices (submesh 0).</summary>
        public int[] triangles { get; set; } = new int[0];
        /// <summary>Number of vertices.</summary>
        public int vertexCount => vertices.Length;
        /// <summary>16- or 32-bit indices; 16-bit meshes hold at most 65535 vertices.</summary>
        public IndexFormat indexFormat { get; set; }
        /// <summary>Local bounding box.</summary>
        public Bounds bounds { get; set; }

        /// <summary>Sets the positions (refused, with an error, beyond 65535 with 16-bit indices).</summary>
        public void SetVertices(List<Vector3> v)
        {
            if (indexFormat == IndexFormat.UInt16 && v.Count > 65535)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                return;
            }

            vertices = v.ToArray();
        }

        /// <summary>Sets the normals.</summary>
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>Sets a UV channel (channel 0 is uv).</summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = channel == 0 ? uvs.ToArray() : uv;

        /// <summary>Sets the triangles of a submesh (submesh 0 only) and recalculates the bounds.</summary>
        public void SetTriangles(List<int> t, int submesh)
        {
            triangles = t.ToArray();
            RecalculateBounds();
        }

        /// <summary>Bounds from the vertices.</summary>
        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }

            bounds = b;
        }

        /// <summary>A unit cube centred on the origin.</summary>
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            m.SetVertices(Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, (i >> 2) - 0.5f)).ToList());
            m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            return m;
        }
    }

    /// <summary>A shader, known by name, and the properties it declares.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>
        /// The properties of the game build's shaders, as far as the plug-in and the game read or
        /// set them: the render pipeline's lit shader and the game's car paint.
        /// </summary>
        private static readonly Dictionary<string, string[]> Declared = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[]
            {
                "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_Metallic", "_Smoothness",
            },
            ["Game/Car"] = new[] { "_PlayerPrimaryColor" },
        };

        /// <summary>The property names the shader declares (none for an unknown shader).</summary>
        internal HashSet<string> properties;

        /// <summary>The shader with the given name (made on first request).</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out var s) || s == null)
            {
                Known[name] = s = new Shader
                {
                    name = name,
                    properties = new HashSet<string>(Declared.TryGetValue(name, out var declared) ? declared : new string[0]),
                };
            }

            return s;
        }
    }

    /// <summary>A shader plus the property values and keywords set on it.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>A material with no properties set.</summary>
        public Material(Shader shader) => this.shader = shader;

        /// <summary>A copy of another material: shader, name, properties and keywords.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>The material's shader.</summary>
        public Shader shader { get; set; }

        /// <summary>The "_Color" property.</summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>The "_MainTex" property.</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>True for a property the material's shader declares.</summary>
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        /// <summary>A colour property (clear when unset).</summary>
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        /// <summary>Sets a colour property.</summary>
        public void SetColor(string name, Color value) => _props[name] = value;
        /// <summary>A texture property, or null.</summary>
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>Sets a texture property.</summary>
        public void SetTexture(string name, Texture value) => _props[name] = value;
        /// <summary>Sets a float property.</summary>
        public void SetFloat(string name, float value) => _props[name] = value;
        /// <summary>Turns a shader keyword off.</summary>
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public int width { get; protected set; }
        /// <summary>Height in pixels.</summary>
        public int height { get; protected set; }
        /// <summary>Edge sampling mode.</summary>
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>Anisotropic filtering level.</summary>
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A 2D texture with a CPU copy of its pixels (row 0 at the bottom).</summary>
    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;

        /// <summary>An RGBA32 texture with mipmaps.</summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>A texture of the given size and format.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        private Color32[] Readable() =>
            pixels ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

        /// <summary>All pixels, row by row from the bottom.</summary>
        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        /// <summary>Replaces all pixels.</summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable(), width * height);
        /// <summary>Sets one pixel.</summary>
        public void SetPixel(int x, int y, Color color) => Readable()[y * width + x] = color;

        /// <summary>Uploads the pixels; makeNoLongerReadable drops the CPU copy.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                pixels = null;
            }
        }
    }

    /// <summary>Texture pixel formats.</summary>
    public enum TextureFormat
    {
        /// <summary>8 bits per channel RGBA.</summary>
        RGBA32 = 4,
    }

    /// <summary>Texture edge modes.</summary>
    public enum TextureWrapMode
    {
        /// <summary>Tiles.</summary>
        Repeat,
        /// <summary>Clamps to the edge.</summary>
        Clamp,
    }

    /// <summary>Image file loading.</summary>
    public static class ImageConversion
    {
        /// <summary>Loads a PNG (8-bit RGB or RGBA) into a texture, resizing it; false for other data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            {
                return false;
            }

            int Int(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            int w = Int(16), h = Int(20), bpp = data[25] == 6 ? 4 : data[25] == 2 ? 3 : 0;
            tex.Resize(w, h);
            if (data[24] != 8 || bpp == 0)
            {
                return true;
            }

            var z = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length; at += Int(at) + 12)
            {
                if (data[at + 4] == 'I' && data[at + 5] == 'D' && data[at + 6] == 'A' && data[at + 7] == 'T')
                {
                    z.Write(data, at + 8, Int(at));
                }
            }

            z.Position = 2;
            var raw = new MemoryStream();
            new DeflateStream(z, CompressionMode.Decompress).CopyTo(raw);
            var d = raw.ToArray();
            int stride = w * bpp;
            var prev = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                var cur = new byte[stride];
                int f = d[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                    cur[i] = (byte)(d[y * (stride + 1) + 1 + i] + add);
                }

                for (int x = 0; x < w; x++)
                {
                    int o = x * bpp;
                    tex.pixels[(h - 1 - y) * w + x] = new Color32(cur[o], cur[o + 1], cur[o + 2], bpp == 4 ? cur[o + 3] : (byte)255);
                }

                prev = cur;
            }

            return true;
        }
    }

    /// <summary>Base of components that draw a mesh.</summary>
    public class Renderer : Component
    {
        /// <summary>Drawn when enabled.</summary>
        public bool enabled { get; set; } = true;
        /// <summary>The materials, one per submesh.</summary>
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>Rendering layer bits.</summary>
        public uint renderingLayerMask { get; set; } = 1u;

        /// <summary>The first material.</summary>
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The first material.</summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        internal virtual Mesh DrawnMesh => null;

        /// <summary>World axis-aligned box around the transformed mesh bounds (a point at the position without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                var m = DrawnMesh;
                if (m == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }

                return WorldBox(transform, m.bounds.center, m.bounds.size);
            }
        }

        /// <summary>The world AABB of a local box.</summary>
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center - size * 0.5f), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, (i >> 2) - 0.5f))));
            }

            return b;
        }
    }

    /// <summary>Draws the mesh of the MeshFilter on the same object.</summary>
    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    /// <summary>Draws a skinned mesh.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>The mesh drawn.</summary>
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh => sharedMesh;
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        /// <summary>The mesh.</summary>
        public Mesh sharedMesh { get; set; }

        /// <summary>The mesh.</summary>
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    /// <summary>A camera; the render pipeline's callback is raised for it each frame.</summary>
    public class Camera : Behaviour
    {
        /// <summary>The first active, enabled camera tagged "MainCamera", or null.</summary>
        public static Camera main =>
            Engine.FindAll(typeof(Camera)).Cast<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Index size of a mesh.</summary>
    public enum IndexFormat
    {
        /// <summary>16-bit indices.</summary>
        UInt16,
        /// <summary>32-bit indices.</summary>
        UInt32,
    }

    /// <summary>The render pipeline's drawing context (empty here).</summary>
    public struct ScriptableRenderContext
    {
    }

    /// <summary>Render pipeline callbacks.</summary>
    public static class RenderPipelineManager
    {
        /// <summary>Raised by the engine for each active, enabled camera every frame.</summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void RaiseBeginCameraRendering(Camera cam) => beginCameraRendering?.Invoke(default, cam);
    }
}
