// Stand-in for Risk of Rain 2's asset storage (the game is not available here): the game's own
// prefabs the code loads, each registered under its path or address with a builder that makes it
// on first use; LegacyResourcesAPI and Addressables read from here.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class GameAssets
    {
        static readonly Dictionary<string, Func<Object>> builders = new Dictionary<string, Func<Object>>();
        static readonly Dictionary<string, Object> built = new Dictionary<string, Object>();

        static GameAssets()
        {
            GameBodies.Register();
            GameEffects.Register();
        }

        internal static void Register(string key, Func<Object> build) => builders[key] = build;

        // For the builders: a prefab root (outside the scene) and a child under one of its parts.
        internal static GameObject Prefab(string name) => new GameObject(name) { isPrefab = true };
        internal static GameObject Child(GameObject parent, string name, Vector3 localPosition = default)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        internal static Object Find(string key)
        {
            if (key == null) return null;
            if (built.TryGetValue(key, out Object asset)) return asset;
            if (!builders.TryGetValue(key, out Func<Object> build)) return null;
            return built[key] = build();
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => GameAssets.Find(path) as T;
    }
}
