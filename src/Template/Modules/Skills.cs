using System;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Skills
    {
        /// <summary>
        /// Removes every GenericSkill from the body and empties the SkillLocator slots, so the
        /// cloned body starts without the original survivor's skills.
        /// </summary>
        internal static void ClearGenericSkills(GameObject bodyPrefab)
        {
            foreach (GenericSkill skill in bodyPrefab.GetComponentsInChildren<GenericSkill>(true))
                UnityEngine.Object.DestroyImmediate(skill);
            SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
            if (!locator) return;
            locator.primary = null;
            locator.secondary = null;
            locator.utility = null;
            locator.special = null;
        }

        /// <summary>
        /// A GenericSkill with an empty family of its own, put into the matching SkillLocator slot.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, SkillSlot skillSlot, bool hidden)
        {
            GenericSkill skill = CreateGenericSkillWithSkillFamily(bodyPrefab, skillSlot.ToString(), skillSlot.ToString(), hidden);
            SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>();
            switch (skillSlot)
            {
                case SkillSlot.Primary: locator.primary = skill; break;
                case SkillSlot.Secondary: locator.secondary = skill; break;
                case SkillSlot.Utility: locator.utility = skill; break;
                case SkillSlot.Special: locator.special = skill; break;
            }
            return skill;
        }

        /// <summary>
        /// A GenericSkill outside the four slots, with an empty family of its own. The family is
        /// registered in the content pack and named after the body, for example
        /// "RayRiskBodyExtra1Family".
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, string familyName, string genericSkillName, bool hidden)
        {
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = genericSkillName;
            skill.hideInCharacterSelect = hidden;

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + familyName + "Family";
            family.variants = new SkillFamily.Variant[0];
            skill._skillFamily = family;
            Content.AddSkillFamily(family);
            return skill;
        }

        /// <summary>
        /// Appends the defs as variants, in order; the first variant of a family is its default.
        /// </summary>
        internal static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            int start = skillFamily.variants.Length;
            SkillFamily.Variant[] variants = skillFamily.variants;
            Array.Resize(ref variants, start + skillDefs.Length);
            for (int i = 0; i < skillDefs.Length; i++)
                variants[start + i] = new SkillFamily.Variant { skillDef = skillDefs[i] };
            skillFamily.variants = variants;
        }

        internal static void AddPrimarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        internal static void AddSecondarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        internal static void AddUtilitySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        internal static void AddSpecialSkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }

        internal static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            return CreateSkillDef<SkillDef>(skillDefInfo);
        }

        /// <summary>
        /// A skill def of type T with every field of the info copied, registered in the content pack.
        /// </summary>
        internal static T CreateSkillDef<T>(SkillDefInfo skillDefInfo) where T : SkillDef
        {
            T skillDef = ScriptableObject.CreateInstance<T>();
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillName = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.icon = skillDefInfo.skillIcon;
            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;
            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.canceledFromSprinting = skillDefInfo.canceledFromSprinting;
            Content.AddSkillDef(skillDef);
            return skillDef;
        }
    }

    /// <summary>
    /// The values a skill def is made from. The defaults hold one stock that each use spends and
    /// that comes back after the recharge interval.
    /// </summary>
    internal class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool mustKeyPress;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;

        public SkillDefInfo() { }

        /// <summary>
        /// The short form for a primary attack: no cooldown, and nothing is required or spent, so
        /// it can be used again as soon as its state allows. An agile skill can be used while
        /// sprinting without stopping the sprint.
        /// </summary>
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool agile)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            requiredStock = 0;
            stockToConsume = 0;
            cancelSprintingOnActivation = !agile;
        }
    }
}
