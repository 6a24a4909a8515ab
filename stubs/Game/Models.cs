// Stand-in for the game's character models (Risk of Rain 2 is not available here): ModelLocator,
// CharacterModel and its renderer list, ChildLocator's named children, and skins applied by
// ModelSkinController from SkinDefs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        [SerializeField] internal SkinnedMeshRenderer mainSkinnedMeshRenderer;

        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName)
        {
            int i = FindChildIndex(childName);
            return i >= 0 ? transformPairs[i].transform : null;
        }

        public void AddChild(string childName, Transform transform)
        {
            int i = FindChildIndex(childName);
            if (i < 0) { Array.Resize(ref transformPairs, transformPairs.Length + 1); i = transformPairs.Length - 1; }
            transformPairs[i] = new NameTransformPair { name = childName, transform = transform };
        }
    }

    /// <summary>
    /// Only renderer infos exist on this SkinDef, while the game's skins also carry mesh
    /// replacements, object activations and minion skins, none of which ApplySkin here applies.
    /// </summary>
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    // Applying a skin puts each of its renderer infos on the matching renderer of this model (found by
    // its path under the skin's root object, else by name) and makes them the model's renderer list.
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            var skin = skins[skinIndex];
            var infos = new List<CharacterModel.RendererInfo>();
            foreach (var info in skin.rendererInfos)
            {
                var renderer = Match(info.renderer, skin.rootObject);
                if (!renderer) continue;
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
                var applied = info;
                applied.renderer = renderer;
                infos.Add(applied);
            }
            var model = GetComponent<CharacterModel>();
            if (model) model.baseRendererInfos = infos.ToArray();
        }

        Renderer Match(Renderer source, GameObject root)
        {
            if (!source) return null;
            if (source.transform.IsChildOf(transform)) return source;
            var path = new List<string>();
            var t = source.transform;
            for (; t && root && t != root.transform; t = t.parent) path.Insert(0, t.name);
            var found = t && path.Count > 0 ? transform.Find(string.Join("/", path)) : source.transform == (root ? root.transform : null) ? transform : null;
            var renderer = found ? found.GetComponent(source.GetType()) as Renderer : null;
            return renderer ? renderer : GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == source.name && r.GetType() == source.GetType());
        }
    }
}
