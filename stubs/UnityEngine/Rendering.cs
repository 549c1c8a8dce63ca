// Stand-in for Unity's rendering objects. Nothing is rendered: meshes, materials, shaders and
// textures only hold what the plug-in sets, and Texture2D.LoadImage decodes PNG and JPG through
// StbImageSharp. Shader.Find knows the pipeline's shaders and their properties.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        private static Texture2D white;
        public static Texture2D whiteTexture => white ??= CreateWhite();
        private static Texture2D CreateWhite()
        {
            var texture = new Texture2D(4, 4) { name = "UnityWhite" };
            texture.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
            return texture;
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (colors.Length != width * height) throw new ArgumentException("Array size does not match the texture.");
            pixels = (Color[])colors.Clone();
        }


        /// <summary>
        /// Only the readable flag changes here; in Unity, Apply also uploads the pixel data to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        internal bool Load(byte[] data, bool markNonReadable)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                pixels = new Color[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = ((height - 1 - y) * width + x) * 4;
                        pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                    }
                isReadable = !markNonReadable;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false) => texture.Load(data, markNonReadable);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new()
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Smoothness", "_Metallic", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_Surface" },
            ["Standard"] = new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
        };
        private static readonly Dictionary<string, Shader> loaded = new();
        internal string[] properties = Array.Empty<string>();

        public static Shader Find(string name)
        {
            if (loaded.TryGetValue(name, out var shader)) return shader;
            if (!Known.TryGetValue(name, out var properties)) return null;
            // Only the three shader names in Known are found and every other name gives null,
            // while Unity finds any shader included in the build.
            return loaded[name] = new Shader { name = name, properties = properties };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
        public void EnableKeyword(string keyword) => values["keyword:" + keyword] = true;
        public void SetShaderPassEnabled(string pass, bool enabled) => values["pass:" + pass] = enabled;
    }

    public sealed class Mesh : Object
    {
        private List<int>[] submeshes = { new() };
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; private set; } = Array.Empty<Vector2>();
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set => submeshes = new[] { value.ToList() };
        }
        public int subMeshCount
        {
            get => submeshes.Length;
            set => submeshes = Enumerable.Range(0, value).Select(i => i < submeshes.Length ? submeshes[i] : new List<int>()).ToArray();
        }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The channel argument is ignored and every call replaces uv, whereas Unity writes the
        /// given UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        public void SetTriangles(List<int> list, int submesh)
        {
            if (list.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: index out of bounds.");
            submeshes[submesh] = list.ToList();
        }
        /// <summary>
        /// Both recalculations are empty here; Unity computes normals and bounds from the mesh's
        /// vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 4 }

    public sealed class ParticleSystem : Component
    {
        internal bool playOnAwakeValue = true, loopValue = true, playingValue;
        internal float durationValue = 5f, angleValue = 25f, radiusValue = 1f;
        internal MinMaxCurve lifetime, speed, size, gravity, rate;
        internal MinMaxGradient colour;
        internal ParticleSystemSimulationSpace space;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal readonly List<Burst> bursts = new();

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        /// <summary>
        /// Play and Stop only set a flag; no particles are emitted or simulated, unlike Unity.
        /// </summary>
        public void Play() => playingValue = true;
        public void Stop() => playingValue = false;

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool playOnAwake { get => s.playOnAwakeValue; set => s.playOnAwakeValue = value; }
            public bool loop { get => s.loopValue; set => s.loopValue = value; }
            public float duration { get => s.durationValue; set => s.durationValue = value; }
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value; }
            public MinMaxCurve startSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxCurve startSize { get => s.size; set => s.size = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value; }
            public MinMaxGradient startColor { get => s.colour; set => s.colour = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value; }
            public void SetBurst(int index, Burst burst)
            {
                while (s.bursts.Count <= index) s.bursts.Add(default);
                s.bursts[index] = burst;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radiusValue; set => s.radiusValue = value; }
            public float angle { get => s.angleValue; set => s.angleValue = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
