// Stand-in for the engine's AssetBundle (UnityEngine): reads the placeholder bundle, a JSON file
// that describes each prefab's nodes, humanoid avatar and skinned meshes, and builds it as an asset.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        JsonElement assets;

        /// <summary>The bundle at path, or null when there is no file there.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            return new AssetBundle { name = Path.GetFileName(path), assets = JsonDocument.Parse(File.ReadAllText(path)).RootElement };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            // Only GameObject prefabs load in this stub, and any other T gives null, while Unity's
            // LoadAsset also loads textures, materials, meshes and other asset types.
            if (typeof(T) != typeof(GameObject) || !assets.TryGetProperty(name, out JsonElement prefab)) return null;
            return (T)(Object)Build(prefab);
        }

        static Vector3 V(JsonElement e) => new Vector3(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());

        static GameObject Build(JsonElement prefab)
        {
            GameObject root = new GameObject(prefab.GetProperty("root").GetString(), true);
            Dictionary<string, Transform> nodes = new Dictionary<string, Transform> { [root.name] = root.transform };
            foreach (JsonElement n in prefab.GetProperty("nodes").EnumerateArray())
            {
                Transform t = new GameObject(n[0].GetString(), true).transform;
                t.SetParent(nodes[n[1].GetString()], false);
                t.position = V(n[2]);
                JsonElement q = n[3];
                t.rotation = new Quaternion(q[0].GetSingle(), q[1].GetSingle(), q[2].GetSingle(), q[3].GetSingle());
                nodes[t.name] = t;
            }
            JsonElement anim = prefab.GetProperty("animator");
            Animator animator = nodes[anim.GetProperty("node").GetString()].gameObject.AddComponent<Animator>();
            animator.avatar = new Avatar(root.name + "Avatar", anim.GetProperty("avatar").EnumerateObject().ToDictionary(
                p => (HumanBodyBones)System.Array.IndexOf(HumanTrait.BoneName, p.Name), p => p.Value.GetString()));
            // One texture asset per name, shared by the materials that use it.
            Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
            foreach (JsonElement r in prefab.GetProperty("renderers").EnumerateArray())
            {
                GameObject holder = new GameObject(r.GetProperty("name").GetString(), true);
                holder.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer skin = holder.AddComponent<SkinnedMeshRenderer>();
                skin.bones = r.GetProperty("bones").EnumerateArray().Select(b => nodes[b.GetString()]).ToArray();
                Material material = new Material(r.GetProperty("material").GetString(), "_MainTex");
                string texture = r.GetProperty("texture").GetString();
                if (!textures.ContainsKey(texture)) textures[texture] = new Texture(texture);
                material.mainTexture = textures[texture];
                skin.sharedMaterial = material;
                Mesh mesh = new Mesh { name = holder.name };
                mesh.vertices = r.GetProperty("vertices").EnumerateArray().Select(V).ToArray();
                mesh.boneWeights = r.GetProperty("weights").EnumerateArray().Select(w => new BoneWeight
                {
                    boneIndex0 = w[0].GetInt32(), weight0 = w[1].GetSingle(),
                    boneIndex1 = w[2].GetInt32(), weight1 = w[3].GetSingle(),
                    boneIndex2 = w[4].GetInt32(), weight2 = w[5].GetSingle(),
                    boneIndex3 = w[6].GetInt32(), weight3 = w[7].GetSingle()
                }).ToArray();
                // Bind poses: each bone's inverse world matrix times the renderer's, at bind time.
                mesh.bindposes = skin.bones.Select(b => b.worldToLocalMatrix * holder.transform.localToWorldMatrix).ToArray();
                skin.sharedMesh = mesh;
            }
            root.transform.localScale = V(prefab.GetProperty("scale"));
            return root;
        }
    }
}
