/*
 * Registers a stun debuff and hooks every HealthComponent.TakeDamage call. A target that already
 * carries the debuff takes extra damage scaled by StunnedDamageBonus. After the original damage
 * runs, a living target hit by a Stun1s attack from Rey's body gets the debuff for one second, but
 * only if that target can be stunned.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using Shadow.RayRisk;
using Shadow.RayRisk.Template.Modules;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Shadow.RayRisk
{
    internal static class ForceStun
    {
        const float StunSeconds = 1f;

        internal static BuffDef Stunned;

        internal static void Init()
        {
            Stunned = Content.CreateAndAddBuff("RayRiskForceStunned",
                ReyHenryAssets.LoadIcon("RayRiskForceChoke") ?? ReyHenryAssets.LoadIcon("portrait"),
                new Color(0.55f, 0.8f, 1f), false, true);
            On.RoR2.HealthComponent.TakeDamage += TakeDamage;
        }

        static void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (self && self.body && damageInfo != null && Stunned && self.body.HasBuff(Stunned))
                damageInfo.damage *= 1f + Plugin.StunnedDamageBonus.Value;

            orig(self, damageInfo);
            // These checks run after orig, so the debuff is applied only when the hit landed and
            // left the target alive.
            if (!self || !self.alive || !self.body || damageInfo == null || damageInfo.rejected || !Stunned) return;
            if ((damageInfo.damageType.damageType & DamageType.Stun1s) == 0) return;

            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Rey is recognised by the attacker body's name token, not by which skill dealt the
            // hit.
            if (!attacker || attacker.baseNameToken != Plugin.ReyNameToken) return;
            var reaction = self.GetComponent<SetStateOnHurt>();
            if (!reaction || !reaction.canBeStunned) return;

            // Clearing before adding means a new stun restarts the one-second timer rather than
            // sitting beside an older one.
            self.body.ClearTimedBuffs(Stunned);
            self.body.AddTimedBuff(Stunned, StunSeconds);
        }
    }
}
