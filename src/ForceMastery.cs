/*
 * Fills a mastery meter clamped to 0–100; reaching 100 grants the Plugin.Ascendant buff, and
 * ForceStormSkillDef reports ready only while that buff is present.
 */
using RoR2;
using UnityEngine;

namespace Shadow.RayRisk
{
    public sealed class ForceMastery : MonoBehaviour
    {
        internal float Value { get; private set; }

        internal void Add(CharacterBody body, float amount)
        {
            Value = Mathf.Clamp(Value + amount, 0f, 100f);
            // Nothing here resets the meter or removes the buff; the HasBuff check stops a second
            // stack.
            if (Value >= 100f && !body.HasBuff(Plugin.Ascendant)) body.AddBuff(Plugin.Ascendant);
        }
    }

    public sealed class ForceStormSkillDef : RoR2.Skills.SkillDef
    {
        public override bool IsReady(GenericSkill skillSlot) => skillSlot.characterBody &&
            skillSlot.characterBody.HasBuff(Plugin.Ascendant) && base.IsReady(skillSlot);
    }
}
