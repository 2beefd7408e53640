// Stand-in for the engine's rendering types (UnityEngine, UnityEngine.Rendering and the HD render
// pipeline's HDMaterial): renderer state, meshes with linear-blend skinning for BakeMesh and bounds,
// materials as property bags, and the camera render events. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled = true;
        public bool forceRenderingOff;
        public uint renderingLayerMask = 1;

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        /// <summary>Stand-in: a renderer draws while it is enabled, on, and in an active hierarchy.</summary>
        public bool isVisible => this && enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        /// <summary>
        /// Unity takes a renderer's bounds from its geometry. Here a plain renderer gives a
        /// zero-size box at its world position.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        public bool forceMatrixRecalculationPerRender;

        /// <summary>The skinned vertices in world space: each is the weighted sum of its bones' skinning.</summary>
        Vector3[] Skin()
        {
            if (!sharedMesh) return new Vector3[0];
            Vector3[] source = sharedMesh.vertices;
            BoneWeight[] weights = sharedMesh.boneWeights;
            Matrix4x4[] bind = sharedMesh.bindposes;
            Matrix4x4[] pose = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length && i < bind.Length; i++)
                pose[i] = bones[i] ? bones[i].localToWorldMatrix * bind[i] : transform.localToWorldMatrix;
            Vector3[] result = new Vector3[source.Length];
            for (int v = 0; v < source.Length; v++)
            {
                if (v >= weights.Length) { result[v] = transform.TransformPoint(source[v]); continue; }
                BoneWeight w = weights[v];
                result[v] = pose[w.boneIndex0].MultiplyPoint3x4(source[v]) * w.weight0
                    + pose[w.boneIndex1].MultiplyPoint3x4(source[v]) * w.weight1
                    + pose[w.boneIndex2].MultiplyPoint3x4(source[v]) * w.weight2
                    + pose[w.boneIndex3].MultiplyPoint3x4(source[v]) * w.weight3;
            }
            return result;
        }

        /// <summary>Writes the posed vertices into mesh, in this renderer's local space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            mesh.vertices = Skin().Select(p => toLocal.MultiplyPoint3x4(p)).ToArray();
        }

        /// <summary>
        /// Every read skins all vertices and wraps them tightly, whatever updateWhenOffscreen says.
        /// Unity recomputes skinned bounds from the posed vertices only when updateWhenOffscreen is
        /// on.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                Vector3[] skinned = Skin();
                if (skinned.Length == 0) return base.bounds;
                Bounds b = new Bounds(skinned[0], Vector3.zero);
                foreach (Vector3 p in skinned) b.Encapsulate(p);
                return b;
            }
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0];
        BoneWeight[] weightData = new BoneWeight[0];
        Matrix4x4[] bindData = new Matrix4x4[0];

        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = (Vector3[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightData.Clone(); set => weightData = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindData.Clone(); set => bindData = (Matrix4x4[])value.Clone(); }
        /// <summary>
        /// This is always true, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;
    }

    public class Texture : Object
    {
        public Texture(string name) { this.name = name; }
    }

    /// <summary>
    /// A property bag. HasProperty answers only for the properties the material was made with
    /// (its shader's); values set under other names are kept but not declared.
    /// </summary>
    public sealed class Material : Object
    {
        readonly HashSet<string> declared;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        /// <summary>
        /// This stays a fixed 2000 whatever the shader, whereas Unity reports the shader's queue
        /// unless the material overrides it.
        /// </summary>
        public int renderQueue = 2000;

        /// <summary>Stand-in: a material whose shader has these properties.</summary>
        public Material(string name, params string[] shaderProperties)
        {
            this.name = name;
            declared = new HashSet<string>(shaderProperties);
        }

        public Material(Material source)
        {
            name = source.name;
            declared = new HashSet<string>(source.declared);
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            renderQueue = source.renderQueue;
        }

        public bool HasProperty(string property) => declared.Contains(property);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Texture GetTexture(string property) => values.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_Scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_Offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Stand-in: raises the events around one camera's (empty) rendering.</summary>
        internal static void Render(Camera camera)
        {
            beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
            endCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>A renderer's part: the stand-in accepts every material as it is.</summary>
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material;
    }
}
