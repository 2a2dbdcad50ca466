// Stand-in for Unity's rendering side: renderers, meshes with bind poses readable through the
// internal calls, materials on the URP Lit shader, textures decoded with StbImageSharp, cameras,
// animators, physics queries over an empty world and the render pipeline's camera events. Nothing
// is drawn; the host decides what a camera would draw from the renderers' state.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Bindings
{
    public unsafe struct ManagedSpanWrapper
    {
        public void* begin;
        public int length;
        public ManagedSpanWrapper(void* begin, int length) { this.begin = begin; this.length = length; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public struct ScriptableRenderContext { }

    /// <summary>The host raises these around each camera it renders.</summary>
    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering { get; set; }
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering { get; set; }
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Matrix4x4[] pinnedBindposes = GC.AllocateArray<Matrix4x4>(0, pinned: true);
        readonly Dictionary<int, int[]> triangles = new();
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Unity's mesh array getters return a fresh copy. These properties hand back the very
        /// array that was set, so changing its elements changes the mesh.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; }
        public int subMeshCount { get; set; } = 1;

        public Il2CppStructArray<Matrix4x4> bindposes
        {
            get => (Matrix4x4[])pinnedBindposes.Clone();
            set
            {
                pinnedBindposes = GC.AllocateArray<Matrix4x4>(value.Length, pinned: true);
                for (var i = 0; i < value.Length; i++) pinnedBindposes[i] = value[i];
            }
        }

        public void SetTriangles(Il2CppStructArray<int> indices, int submesh)
        {
            // Only the submesh index is checked, and the indices are stored as given. Unity also
            // rejects indices that point past the vertex count.
            if ((uint)submesh >= (uint)subMeshCount) throw new ArgumentException("Invalid submesh index");
            triangles[submesh] = indices.ToArray();
        }

        public static int get_bindposeCount_Injected(nint self) => FromPtr<Mesh>(self)?.pinnedBindposes.Length ?? 0;

        public static nint GetBindposesArray_Injected(nint self) =>
            FromPtr<Mesh>(self) is { pinnedBindposes.Length: > 0 } mesh ? Marshal.UnsafeAddrOfPinnedArrayElement(mesh.pinnedBindposes, 0) : 0;
    }

    public sealed class Shader : Object
    {
        readonly HashSet<string> properties;
        /// <summary>
        /// Always true here, whereas Unity's answer depends on the graphics hardware.
        /// </summary>
        public bool isSupported => true;
        Shader(string name, params string[] properties) { this.name = name; this.properties = new(properties); }
        internal bool Has(string property) => properties.Contains(property);

        /// <summary>
        /// Only these properties are listed, so HasProperty is false for others that the URP Lit
        /// shader has, such as _Metallic. Find knows no other shader and gives null for any other
        /// name.
        /// </summary>
        static readonly Shader lit = new("Universal Render Pipeline/Lit", "_BaseMap", "_BaseColor", "_Smoothness", "_Cull",
            "_AlphaClip", "_Cutoff", "_Surface", "_ZWrite", "_SrcBlend", "_DstBlend");

        public static Shader Find(string name) => name == lit.name ? lit : null;
    }

    public sealed class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) => this.shader = shader;
        public bool HasProperty(string property) => shader.Has(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_ST.scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] pixels;
        /// <summary>
        /// The format and mip-chain arguments are ignored. Every texture holds four bytes per
        /// pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        internal void Replace(ImageResult image)
        {
            width = image.Width;
            height = image.Height;
            pixels = image.Data;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG bytes into the texture, taking the image's own size.</summary>
        public static unsafe bool LoadImage_Injected(nint texture, ref Bindings.ManagedSpanWrapper data, bool markNonReadable)
        {
            var target = Object.FromPtr<Texture2D>(texture);
            if (!target || data.length <= 0) return false;
            try
            {
                var bytes = new ReadOnlySpan<byte>(data.begin, data.length).ToArray();
                // StbImageSharp also decodes formats such as BMP and TGA, which Unity's LoadImage
                // rejects. The rows stay in the decoder's top-first order, while Unity's texture
                // data starts at the bottom row. markNonReadable is ignored.
                target.Replace(ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// This is recomputed from Screen on each read and has no setter, unlike Unity's settable
        /// Camera.aspect.
        /// </summary>
        public float aspect => Screen.width / (float)Screen.height;
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> flags = new();
        /// <summary>
        /// An unknown name gives false silently, and SetBool creates it. Unity warns that the
        /// parameter does not exist and leaves the animator unchanged.
        /// </summary>
        public bool GetBool(string name) => flags.TryGetValue(name, out var value) && value;
        public void SetBool(string name, bool value) => flags[name] = value;
    }

    public class Collider : Component { }

    public struct RaycastHit
    {
        internal int colliderId;
        public float distance;
        public Collider collider => Object.FromPtr<Collider>(colliderId);
    }

    public static class Physics
    {
        /// <summary>The stand-in world has no colliders, so a cast hits nothing.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }
}
