/*
 * Registers the survivor's content by appending each object to its matching list in ContentPacks.
 * The Add methods take objects already built elsewhere, such as by Prefabs, Skills and
 * SurvivorBase. The CreateAndAdd methods build a buff, effect or network sound def from their
 * arguments, register it, and return it so the caller can keep a reference. Only entity state
 * types are checked for duplicates, so calling any other Add twice lists the object twice.
 */
using System;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    // Everything made here goes into the static lists of ContentPacks, which
    // LoadStaticContentAsync copies into the content pack after ReySurvivor.Initialize.
    internal static class Content
    {
        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            ContentPacks.bodyPrefabs.Add(bodyPrefab);
        }

        internal static void AddMasterPrefab(GameObject masterPrefab)
        {
            ContentPacks.masterPrefabs.Add(masterPrefab);
        }

        internal static void AddProjectilePrefab(GameObject projectilePrefab)
        {
            ContentPacks.projectilePrefabs.Add(projectilePrefab);
        }

        internal static void AddSurvivorDef(SurvivorDef survivorDef)
        {
            // SurvivorBase registers the body prefab before this def, and the def's bodyPrefab
            // points to that same prefab.
            ContentPacks.survivorDefs.Add(survivorDef);
        }

        internal static void AddUnlockableDef(UnlockableDef unlockableDef)
        {
            ContentPacks.unlockableDefs.Add(unlockableDef);
        }

        internal static void AddSkillDef(SkillDef skillDef)
        {
            ContentPacks.skillDefs.Add(skillDef);
        }

        internal static void AddSkillFamily(SkillFamily skillFamily)
        {
            ContentPacks.skillFamilies.Add(skillFamily);
        }

        // Several skill defs share one state type, so each type is listed only once.
        internal static void AddEntityState(Type entityState)
        {
            if (!ContentPacks.entityStates.Contains(entityState)) ContentPacks.entityStates.Add(entityState);
        }

        internal static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            // BuffDef is a ScriptableObject, so it is made with CreateInstance rather than a
            // constructor.
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;
            ContentPacks.buffDefs.Add(buffDef);
            // The def is returned so the caller can keep it and apply the buff later.
            return buffDef;
        }

        internal static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // Unlike the ScriptableObject defs here, EffectDef is constructed directly around the
            // prefab.
            EffectDef effectDef = new EffectDef(effectPrefab);
            ContentPacks.effectDefs.Add(effectDef);
            return effectDef;
        }

        // The def's index is given by the game's catalog once the pack is loaded.
        internal static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef soundEventDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            soundEventDef.name = eventName;
            // The same string names the asset and sets eventName, the sound event that the def
            // plays.
            soundEventDef.eventName = eventName;
            ContentPacks.networkSoundEventDefs.Add(soundEventDef);
            return soundEventDef;
        }
    }
}
