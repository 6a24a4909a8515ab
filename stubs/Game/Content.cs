// Stand-in for the game's content loading and catalogs (Risk of Rain 2 is not available here): the
// content pack providers collected by ContentManager, run as the game runs them (static content,
// then the pack, then finalize), their packs registered in the catalogs; SurvivorDef, UnlockableDef.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        internal float progress;
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output = new ContentPack();
        internal float progress;
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class FinalizeAsyncArgs
    {
        internal float progress;
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.networkSoundEventDefs.Add(src.networkSoundEventDefs.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        // Every pack loaded so far, for the host to show.
        internal static readonly List<ContentPack> loadedPacks = new List<ContentPack>();
        public static SurvivorDef[] survivorDefs => loadedPacks.SelectMany(p => p.survivorDefs).ToArray();

        // The game's content loading: collect the providers, run each one's three steps in order (all
        // static loads, then all packs, then all finalizes), then register the packs in the catalogs.
        internal static List<ContentPack> LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) Engine.Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Engine.Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (var provider in providers) Engine.Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));

            var invincible = RoR2Content.Buffs.HiddenInvincibility; // the game's own content comes first
            foreach (var pack in packs)
            {
                BuffCatalog.Register(pack.buffDefs);
                NetworkSoundEventCatalog.Register(pack.networkSoundEventDefs);
                BodyCatalog.Register(pack.bodyPrefabs);
                MasterCatalog.Register(pack.masterPrefabs);
            }
            loadedPacks.AddRange(packs);
            return packs;
        }
    }
}

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public bool hidden;
    }

    /// <summary>
    /// Empty in this stub, unlike the game's UnlockableDef, which carries data of its own such as
    /// its name and name token.
    /// </summary>
    public class UnlockableDef : ScriptableObject
    {
    }

    // Bodies by name: the loaded packs' bodies, then the game's own ("LemurianBody", ...).
    public static class BodyCatalog
    {
        static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static GameObject FindBodyPrefab(string bodyName)
            => bodyPrefabs.FirstOrDefault(b => b.name == bodyName) ?? GameAssets.Find("Prefabs/CharacterBodies/" + bodyName) as GameObject;

        internal static void Register(IEnumerable<GameObject> prefabs)
        {
            foreach (var prefab in prefabs)
                if (prefab && prefab.GetComponent<CharacterBody>() && !bodyPrefabs.Contains(prefab)) bodyPrefabs.Add(prefab);
        }
    }

    // Masters by name: the loaded packs' masters, then the game's own ("CommandoMaster", ...).
    public static class MasterCatalog
    {
        static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        public static GameObject FindMasterPrefab(string name)
            => masterPrefabs.FirstOrDefault(m => m.name == name) ?? GameAssets.Find("Prefabs/CharacterMasters/" + name) as GameObject;

        internal static void Register(IEnumerable<GameObject> prefabs)
        {
            foreach (var prefab in prefabs)
                if (prefab && prefab.GetComponent<CharacterMaster>() && !masterPrefabs.Contains(prefab)) masterPrefabs.Add(prefab);
        }
    }
}
