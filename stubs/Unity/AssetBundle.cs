// Stand-in for Unity's AssetBundle (the engine is not available here). Unity's bundle format cannot be
// read here, so a bundle is a plain text file of its own: one entry a line, words split on spaces,
// '#' starts a comment line.
//   mesh NAME                then "v X Y Z [BONE]" vertices (BONE: index in the skin's bone list, weight 1) and "t A B C" triangles
//   prefab NAME / part NAME  lines that build a hierarchy; a prefab can be loaded, a part only used; "." is the root
//     object NAME PARENT X Y Z [SX SY SZ]   a child at a local position (and scale), no rotation
//     skin OBJECT MESH ROOTBONE BONE...     a SkinnedMeshRenderer; bindposes from the bones as placed
//     renderer OBJECT MESH                  a MeshFilter and a MeshRenderer
//     capsule OBJECT RADIUS HEIGHT LAYER    a CapsuleCollider, the object on LAYER
//     locator OBJECT NAME[=OBJECT]...       a ChildLocator naming those objects
//     component OBJECT TYPE                 AddComponent of a stand-in type by its full name
//     use PART                              the lines of PART
//   sprite NAME W H          a blank sprite
// Every renderer gets a material of the game's shader "Hopoo Games/Deferred/Standard". A prefab is built
// outside the scene on its first LoadAsset and kept, so every load returns the same asset, as in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, List<string[]>> blocks = new Dictionary<string, List<string[]>>();
        readonly Dictionary<string, string> kinds = new Dictionary<string, string>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            List<string[]> block = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "mesh" || words[0] == "part" || words[0] == "prefab" || words[0] == "sprite")
                {
                    bundle.kinds[words[1]] = words[0];
                    bundle.blocks[words[1]] = block = new List<string[]>();
                }
                block.Add(words);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out Object asset) && kinds.TryGetValue(name, out string kind))
            {
                string[] head = blocks[name][0];
                if (kind == "prefab") asset = BuildPrefab(name);
                else if (kind == "sprite")
                {
                    int w = int.Parse(head[2]), h = int.Parse(head[3]);
                    asset = Sprite.Create(new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name }, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
                    asset.name = name;
                }
                if (asset) loaded[name] = asset;
            }
            return asset as T;
        }

        GameObject BuildPrefab(string name)
        {
            var root = new GameObject(name) { isPrefab = true };
            Build(name, new Dictionary<string, Transform> { ["."] = root.transform });
            return root;
        }

        void Build(string block, Dictionary<string, Transform> objects)
        {
            foreach (string[] w in blocks[block].Skip(1))
            {
                switch (w[0])
                {
                    case "use":
                        Build(w[1], objects);
                        break;
                    case "object":
                        var child = new GameObject(w[1]);
                        child.transform.SetParent(objects[w[2]], false);
                        child.transform.localPosition = Vector(w, 3);
                        if (w.Length > 6) child.transform.localScale = Vector(w, 6);
                        objects[w[1]] = child.transform;
                        break;
                    case "skin":
                        var skin = objects[w[1]].gameObject.AddComponent<SkinnedMeshRenderer>();
                        skin.bones = w.Skip(4).Select(b => objects[b]).ToArray();
                        skin.rootBone = objects[w[3]];
                        Mesh skinned = BuildMesh(w[2]);
                        // A bindpose takes mesh space into the bone's space at bind time.
                        skinned.bindposes = skin.bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray();
                        skin.sharedMesh = skinned;
                        skin.sharedMaterial = HenryMaterial();
                        break;
                    case "renderer":
                        objects[w[1]].gameObject.AddComponent<MeshFilter>().sharedMesh = BuildMesh(w[2]);
                        objects[w[1]].gameObject.AddComponent<MeshRenderer>().sharedMaterial = HenryMaterial();
                        break;
                    case "capsule":
                        var capsule = objects[w[1]].gameObject.AddComponent<CapsuleCollider>();
                        capsule.radius = Number(w[2]);
                        capsule.height = Number(w[3]);
                        capsule.gameObject.layer = int.Parse(w[4]);
                        break;
                    case "locator":
                        objects[w[1]].gameObject.AddComponent<ChildLocator>().transformPairs = w.Skip(2).Select(pair =>
                        {
                            string[] names = pair.Split('=');
                            return new ChildLocator.NameTransformPair { name = names[0], transform = objects[names[names.Length - 1]] };
                        }).ToArray();
                        break;
                    case "component":
                        objects[w[1]].gameObject.AddComponent(typeof(AssetBundle).Assembly.GetType(w[2], true));
                        break;
                    default:
                        throw new InvalidDataException("Unknown bundle entry " + w[0] + " in " + block);
                }
            }
        }

        Mesh BuildMesh(string name)
        {
            var vertices = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var triangles = new List<int>();
            foreach (string[] w in blocks[name].Skip(1))
            {
                if (w[0] == "t") triangles.AddRange(w.Skip(1).Select(int.Parse));
                else
                {
                    vertices.Add(Vector(w, 1));
                    weights.Add(new BoneWeight { boneIndex0 = w.Length > 4 ? int.Parse(w[4]) : 0, weight0 = 1f });
                }
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Material HenryMaterial() => new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matHenry" };
        static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
        static Vector3 Vector(string[] w, int at) => new Vector3(Number(w[at]), Number(w[at + 1]), Number(w[at + 2]));
    }
}
