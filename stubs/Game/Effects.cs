// Stand-in for Risk of Rain 2's effects (the game is not available here): EffectManager spawns an
// effect prefab into the scene with its EffectData, applies the scale and raises the
// EffectComponent's reset as the game does on spawn; each spawn is recorded for the host to show.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public float scale = 1f;
        public Quaternion rotation = Quaternion.identity;
        public GameObject rootObject;
        internal Transform referencedTransform;

        internal EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectDef
    {
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
        public GameObject prefab { get; set; }
        public string prefabName => prefab ? prefab.name : null;
    }

    public class EffectComponent : MonoBehaviour
    {
        [NonSerialized] public EffectData effectData;
        public bool applyScale;
        public bool noEffectData;
        public string soundName;
        public bool parentToReferencedTransform;
        public bool positionAtReferencedTransform;
        public event Action<bool> OnEffectComponentReset;

        // What the game does when the spawned effect starts: place, scale, sound, then the reset.
        internal void Play()
        {
            Transform referenced = effectData.referencedTransform;
            if (referenced && positionAtReferencedTransform) transform.SetPositionAndRotation(referenced.position, referenced.rotation);
            if (referenced && parentToReferencedTransform) transform.SetParent(referenced, true);
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
            OnEffectComponentReset?.Invoke(true);
        }
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        float age;

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }
    }

    // Holds the override materials of its particle elements, which the plug-in whitens.
    public class OmniEffect : MonoBehaviour
    {
        [Serializable]
        public class OmniEffectElement
        {
            public Material particleSystemOverrideMaterial;
        }

        [Serializable]
        public class OmniEffectGroup
        {
            public OmniEffectElement[] omniEffectElements;
        }

        public OmniEffectGroup[] omniEffectGroups = new OmniEffectGroup[0];
    }

    // A bullet tracer: the line from the effect data's start to its origin.
    public class Tracer : MonoBehaviour
    {
        void Start()
        {
            var data = GetComponent<EffectComponent>()?.effectData;
            var line = GetComponent<LineRenderer>();
            if (data == null || !line) return;
            line.positionCount = 2;
            line.SetPosition(0, data.start);
            line.SetPosition(1, data.origin);
        }
    }

    public static class EffectManager
    {
        // One spawned effect, as the host shows it (scale is the instance's after its reset).
        internal sealed class Spawned
        {
            internal string name;
            internal Vector3 origin;
            internal float dataScale, scale;
        }

        internal static readonly List<Spawned> spawned = new List<Spawned>();

        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            Vector3 position = effectData.referencedTransform ? effectData.referencedTransform.position : effectData.origin;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, position, effectData.rotation);
            var component = effect.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData.Clone();
                component.Play();
            }
            if (!effect.GetComponent<DestroyOnTimer>()) UnityEngine.Object.Destroy(effect, 1f);
            spawned.Add(new Spawned
            {
                name = effectPrefab.name, origin = effectData.origin,
                dataScale = effectData.scale, scale = effect.transform.localScale.x,
            });
        }

        // The effect at the owner's model child named muzzleName; nothing when there is none.
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!effectPrefab || !obj) return;
            var locator = obj.GetComponent<ModelLocator>();
            var model = locator ? locator.modelTransform : null;
            var children = model ? model.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            if (!muzzle) return;
            SpawnEffect(effectPrefab, new EffectData { origin = muzzle.position, rotation = muzzle.rotation, rootObject = obj, referencedTransform = muzzle }, transmit);
        }
    }
}
