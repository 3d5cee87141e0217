// Stand-in of the engine's API, written from the plug-in's calls: shaders, materials, property
// blocks, textures, meshes, renderers, physics bodies, lights, cameras, command buffers and
// settings. Nothing is rasterised: draws are recorded as text in StandIn.Draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RFloat = 18 }
    public enum RenderTextureFormat { ARGBHalf = 2 }
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum LightType { Directional = 1 }
    public enum LightShadows { None }
    public enum LightRenderMode { ForcePixel = 1 }
    public enum ForceMode { Acceleration = 5 }
    public enum RigidbodyInterpolation { None }
    public enum CollisionDetectionMode { ContinuousSpeculative = 3 }
    [Flags] public enum DepthTextureMode { Depth = 1 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly List<string> Names = new List<string>();
        /// <summary>Every shader loaded from a bundle, by name.</summary>
        internal static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>
        /// Always true here; in Unity it depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            if (Ids.TryGetValue(name, out int id)) return id;
            Names.Add(name);
            return Ids[name] = Names.Count - 1;
        }

        /// <summary>A shader loaded from a bundle, or null.</summary>
        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader s) ? s : null;

        public static void SetGlobalTexture(int id, Texture value) =>
            StandIn.Draws.Add("global " + Names[id] + "=" + value?.name);
    }

    public class ComputeShader : Object { }

    public class Material : Object
    {
        internal readonly Shader Shader;

        public Material(Shader shader) => Shader = shader;

        public Texture mainTexture { get; set; }
        public override string ToString() => Shader?.name ?? "(no shader)";
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public void SetFloat(int id, float value) => Set(id, value.ToString("R", CultureInfo.InvariantCulture));
        public void SetVector(int id, Vector4 value) => Set(id, value.ToString());
        public void SetVectorArray(int id, Vector4[] values) => Set(id, "[" + string.Join(" ", values) + "]");
        public void SetColor(string name, Color value) => _values[name] = value.ToString();
        public void SetTexture(int id, Texture value) => Set(id, value?.name);
        public void SetBuffer(int id, ComputeBuffer value) => Set(id, value.ToString());

        private void Set(int id, string value) => _values[Shader.Names[id]] = value;

        /// <summary>The values set, by name, for StandIn.Draws.</summary>
        public override string ToString() => string.Join(" ", _values.Select(p => p.Key + "=" + p.Value));
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>A valid 1x1 PNG: the blank placeholder of every screenshot and encoding.</summary>
        internal static readonly byte[] Blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "white" };
        /// <summary>
        /// Returns a copy of Blank whatever the quality or the texture holds, unlike Unity, which
        /// encodes the texture's pixels as JPEG.
        /// </summary>
        public byte[] EncodeToJPG(int quality) => (byte[])Blank.Clone();
    }

    public sealed class Texture3D : Texture
    {
        internal Color[] Pixels;
        internal readonly int Depth;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Depth = depth;
        }

        public void SetPixels(Color[] colors) => Pixels = (Color[])colors.Clone();
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTextureFormat format { get; set; }
    }

    public sealed class ComputeBuffer
    {
        internal readonly int Count, Stride;
        internal Array Data;

        public ComputeBuffer(int count, int stride)
        {
            Count = count;
            Stride = stride;
        }

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (Data == null) Data = Array.CreateInstance(data.GetType().GetElementType(), Count);
            Array.Copy(data, managedBufferStartIndex, Data, computeBufferStartIndex, count);
        }

        public void Release() => Data = null;
        public override string ToString() => "buffer " + Count + "x" + Stride;
    }

    public sealed class Mesh : Object
    {
        internal int[] Indices;
        internal MeshTopology Topology;

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        public int[] triangles
        {
            get => Indices;
            set => SetIndices(value, MeshTopology.Triangles, 0);
        }

        /// <summary>
        /// Indices are stored without checking them against vertices; Unity rejects indices that
        /// reference vertices the mesh lacks.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            Indices = indices;
            Topology = topology;
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = null;
            Indices = null;
        }

        public void MarkDynamic() { }
        public void RecalculateNormals() { }
        /// <summary>
        /// Bounds are left as set; Unity recomputes them from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public override string ToString() => string.Format("{0} ({1} vertices, {2} {3} indices)", name, vertices.Length, Indices?.Length ?? 0, Topology);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        internal MaterialPropertyBlock Properties;

        public Material sharedMaterial { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => Properties = properties;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshCollider : Component
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    /// <summary>Moves only where the plug-in moves it; its centre of mass is its position.</summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => position;

        /// <summary>
        /// Moves at once here; Unity applies the move in the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;

        /// <summary>An acceleration changes the velocity over one fixed step.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force * Time.fixedDeltaTime;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => new CommandBuffer[0];
    }

    public sealed class ReflectionProbe : Behaviour
    {
        /// <summary>
        /// Every property is a fixed value here; Unity returns the probe's configured settings.
        /// </summary>
        public int mode => 0;
        public int refreshMode => 0;
        public int timeSlicingMode => 0;
        public int resolution => 128;
        public bool hdr => true;
        public int importance => 1;
        public Vector3 size => new Vector3(10f, 10f, 10f);
    }

    /// <summary>Its settings are the host's to set; its command buffers are recorded into
    /// StandIn.Draws when it renders.</summary>
    public sealed class Camera : Behaviour
    {
        internal readonly Dictionary<CameraEvent, List<CommandBuffer>> Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR => true;
        public bool allowMSAA => false;
        public bool forceIntoRenderTexture => false;
        public int renderingPath => 1;
        public int actualRenderingPath => 1;
        public int clearFlags => 1;

        internal static IEnumerable<Camera> Enabled() => StandIn.Components<Camera>().Where(c => c.enabled);

        public static int allCamerasCount => Enabled().Count();

        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (Camera c in Enabled().Take(cameras.Length)) cameras[n++] = c;
            return n;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!Buffers.TryGetValue(evt, out List<CommandBuffer> list)) Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (Buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            Buffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : new CommandBuffer[0];
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) =>
            StandIn.Draws.Add(string.Format("{0}: DrawMesh {1} shader {2} layer {3} {4}", camera?.name, mesh, material, layer, properties));
    }

    /// <summary>The placeholder bundle: a text file, one shader name a line.</summary>
    public sealed class AssetBundle : Object
    {
        private Object[] _assets;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var shaders = new List<Object>();
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var shader = new Shader { name = line };
                Shader.Loaded[line] = shader;
                shaders.Add(shader);
            }
            return new AssetBundle { name = Path.GetFileName(path), _assets = shaders.ToArray() };
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
        /// <summary>
        /// Clears only the asset list and ignores the argument, so loaded shaders stay in
        /// Shader.Loaded; Unity with true also destroys objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => _assets = new Object[0];
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.Components<T>().ToArray();
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Always a 1x1 texture here; Unity captures the screen at its resolution.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(1, 1) { name = "screenshot" };
        /// <summary>
        /// Writes the blank image at once and ignores superSize; Unity writes the rendered frame at
        /// the end of the frame, scaled by superSize.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize) => File.WriteAllBytes(filename, Texture2D.Blank);
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Every quality setting is fixed here; Unity reports those of the active quality level.
        /// </summary>
        public static string[] names => new[] { "Stand-in" };
        public static int GetQualityLevel() => 0;
        public static int shadows => 0;
        public static int shadowResolution => 0;
        public static int shadowProjection => 0;
        public static int shadowCascades => 4;
        public static float shadowDistance => 100f;
        public static Vector3 shadowCascade4Split => new Vector3(0.067f, 0.2f, 0.467f);
        public static int antiAliasing => 0;
        public static int pixelLightCount => 4;
        public static int vSyncCount => 1;
        public static int anisotropicFiltering => 1;
        public static float lodBias => 1f;
        public static int activeColorSpace => 0;
    }

    public static class RenderSettings
    {
        public static int ambientMode => 0;
        public static Color ambientLight => new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity => 1f;
        public static float reflectionIntensity => 1f;
        public static int defaultReflectionMode => 0;
        public static bool fog => false;
        public static Material skybox => null;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardAlpha = 8 }
    public enum LightEvent { BeforeShadowMap }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off }
    public enum BuiltinShaderType
    {
        DeferredShading, DeferredReflections, LegacyDeferredLighting, ScreenSpaceShadows, DepthNormals, MotionVectors,
        LightHalo, LensFlare
    }

    public struct RenderTargetIdentifier
    {
        private string _name;

        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier { _name = "temporary " + id };
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier { _name = type.ToString() };
        public override string ToString() => _name;
    }

    /// <summary>Records its commands as text; a camera lists them when it renders.</summary>
    public class CommandBuffer
    {
        internal readonly List<string> Commands = new List<string>();

        public string name { get; set; }
        /// <summary>
        /// The total length of the recorded command texts, not the buffer's memory size as in
        /// Unity.
        /// </summary>
        public int sizeInBytes => Commands.Sum(c => c.Length);

        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Commands.Add(string.Format("GetTemporaryRT {0} {1}x{2} depth {3} {4} {5}", nameID, width, height, depthBuffer, filter, format));
        public void ReleaseTemporaryRT(int nameID) => Commands.Add("ReleaseTemporaryRT " + nameID);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Commands.Add("SetRenderTarget " + rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Commands.Add(string.Format("ClearRenderTarget depth {0} colour {1} {2}", clearDepth, clearColor, backgroundColor));

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount, MaterialPropertyBlock properties) =>
            Commands.Add(string.Format("DrawProcedural shader {0} pass {1} {2} {3}x{4} {5}", material, shaderPass, topology, vertexCount, instanceCount, properties));
    }

    public static class GraphicsSettings
    {
        public static Object renderPipelineAsset => null;
        public static Shader GetCustomShader(BuiltinShaderType type) => null;
        public static int GetShaderMode(BuiltinShaderType type) => 1;
    }
}
