/*
 * Registers the mod's content with the game's content manager. Initialize subscribes to provider
 * collection, and the handler adds this instance. Static loading sets the pack identifier, runs
 * ReyPunch.Load and ReySurvivor setup, and then copies each static list into the matching pack
 * collection. That order means content added by those steps is included, while anything added to
 * the lists afterward is not.
 */
namespace Shadow.RayRisk.Template.Modules
{
    using Shadow.RayRisk;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using RoR2;
    using RoR2.ContentManagement;
    using RoR2.Skills;
    using UnityEngine;

internal class ContentPacks : IContentPackProvider
{
    public string identifier => Plugin.MODUID;

    internal ContentPack contentPack = new ContentPack();

    /// <summary>
    /// Static lists that gather content from anywhere in the mod until LoadStaticContentAsync
    /// copies them.
    /// </summary>
    public static List<GameObject> bodyPrefabs = new List<GameObject>();
    public static List<GameObject> masterPrefabs = new List<GameObject>();
    public static List<GameObject> projectilePrefabs = new List<GameObject>();
    public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
    public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
    public static List<SkillFamily> skillFamilies = new List<SkillFamily>();
    public static List<SkillDef> skillDefs = new List<SkillDef>();
    public static List<Type> entityStates = new List<Type>();
    public static List<BuffDef> buffDefs = new List<BuffDef>();
    public static List<EffectDef> effectDefs = new List<EffectDef>();
    public static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

    public void Initialize()
    {
        ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
    }

    private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
    {
        addContentPackProvider(this);
    }

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        // The identifier setter is not public, so GetSetMethod(true) fetches it through
        // reflection.
        typeof(ContentPack).GetProperty("identifier", BindingFlags.Public | BindingFlags.Instance).GetSetMethod(true)
            .Invoke(contentPack, new object[] { identifier });

        // Both run before the lists are copied below.
        yield return ReyPunch.Load();
        new ReySurvivor().Initialize();

        contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
        contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
        contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
        contentPack.survivorDefs.Add(survivorDefs.ToArray());
        contentPack.unlockableDefs.Add(unlockableDefs.ToArray());
        contentPack.skillDefs.Add(skillDefs.ToArray());
        contentPack.skillFamilies.Add(skillFamilies.ToArray());
        contentPack.entityStateTypes.Add(entityStates.ToArray());
        contentPack.buffDefs.Add(buffDefs.ToArray());
        contentPack.effectDefs.Add(effectDefs.ToArray());
        contentPack.networkSoundEventDefs.Add(networkSoundEventDefs.ToArray());

        // All work happens in this single step, so progress jumps straight to complete.
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        // Copies the pack filled during static loading into the game's output pack.
        ContentPack.Copy(contentPack, args.output);
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
    {
        // There is nothing left to finalize.
        args.ReportProgress(1f);
        yield break;
    }
}
}
