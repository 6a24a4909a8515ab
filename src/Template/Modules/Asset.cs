using System.Collections.Generic;
using System.IO;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Asset
    {
        // A bundle can be loaded only once per process, so every load after the first reuses it.
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

        /// <summary>
        /// The bundle file sits next to the plugin DLL. Null, with a warning, when it is missing.
        /// </summary>
        internal static AssetBundle LoadAssetBundle(string bundleName)
        {
            if (bundles.TryGetValue(bundleName, out AssetBundle cached)) return cached;
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bundleName);
            AssetBundle bundle = AssetBundle.LoadFromFile(file);
            if (!bundle)
            {
                Log.Warning("Could not load the asset bundle " + file);
                return null;
            }
            bundles.Add(bundleName, bundle);
            return bundle;
        }

        // The game's own crosshair, for example "Standard" for the standard crosshair.
        internal static GameObject LoadCrosshair(string crosshairName)
        {
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            if (!crosshair) Log.Warning("Missing crosshair " + crosshairName);
            return crosshair;
        }

        internal static GameObject LoadEffect(AssetBundle bundle, string resourceName, bool parentToTransform)
        {
            return LoadEffect(bundle, resourceName, "", parentToTransform);
        }

        /// <summary>
        /// A copy of the bundle's effect prefab under its own name, set up and registered as an
        /// effect, so EffectManager can spawn it. Null when the bundle lacks it.
        /// </summary>
        internal static GameObject LoadEffect(AssetBundle bundle, string resourceName, string soundName, bool parentToTransform)
        {
            GameObject source = bundle ? bundle.LoadAsset<GameObject>(resourceName) : null;
            if (!source)
            {
                Log.Warning("Missing effect " + resourceName + " in the asset bundle.");
                return null;
            }

            GameObject effect = PrefabAPI.InstantiateClone(source, resourceName, false);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (!component) component = effect.AddComponent<EffectComponent>();
            // The effect keeps the prefab's own size; a parented effect follows the transform it
            // was spawned on.
            component.applyScale = false;
            component.parentToReferencedTransform = parentToTransform;
            component.positionAtReferencedTransform = true;
            component.soundName = soundName;
            // A spawned effect removes itself after a while unless the prefab already does.
            if (!effect.GetComponent<DestroyOnTimer>()) effect.AddComponent<DestroyOnTimer>().duration = 12f;
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }
    }
}
