// Stand-in for the game's health and damage (Risk of Rain 2 is not available here): HealthComponent
// with its TakeDamage hook, invincibility, armor, crits, death, damage reports and knockback;
// DamageInfo and its damage types; hurt boxes; the hurt reactions (stun, freeze) and death states.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health { get; internal set; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run(this, damageInfo, (self, info) => self.TakeDamageProcess(info));

        void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) damageInfo.rejected = true;
            if (damageInfo.rejected) return;

            float damage = damageInfo.damage;
            // Crits double the damage at a fixed rate here, while the game multiplies by the
            // attacker body's crit multiplier, which is 2 only by default.
            if (damageInfo.crit) damage *= 2f;
            if ((damageInfo.damageType.damageType & DamageType.WeakPointHit) != 0) damage *= 1.5f;
            float armor = body ? body.armor : 0f;
            damage *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            damage = Mathf.Max(0f, damage);
            // All damage comes off health here: unlike the game, there is no barrier or shield to
            // take it first, so a plain 50-point hit on an unarmoured body at 120 health leaves
            // 70.
            health = Mathf.Max(0f, health - damage);

            if (!(damageInfo.canRejectForce && IsImmuneToPhysicsForces()) && damageInfo.force != Vector3.zero)
                TakeDamageForce(damageInfo.force, false, false);

            var report = new DamageReport(damageInfo, this, damage);
            var reaction = GetComponent<SetStateOnHurt>();
            if (reaction) reaction.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                var death = GetComponent<CharacterDeathBehavior>();
                if (death) death.OnDeath();
            }
        }

        void FixedUpdate()
        {
            // Regeneration, per second of the body's regen stat.
            if (alive && body && body.regen > 0f) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Force reaches only a CharacterMotor here, while in the game a body without one has the
        /// force added to its Rigidbody.
        /// </summary>
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
        }

        public bool IsImmuneToPhysicsForces() => body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreKnockback) != 0;
    }

    [Flags]
    public enum DamageType : uint
    {
        /// <summary>
        /// Only these four of the game's many damage-type flags exist here.
        /// </summary>
        Generic = 0, WeakPointHit = 16, Stun1s = 32, Freeze2s = 256,
    }

    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType damageType) { combo.damageType |= damageType; return combo; }
    }

    public enum DamageColorIndex : byte { Default, Bleed, Heal, Item, Fragile, Sniper, Poison, CritHeal, Void }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, canRejectForce = true, rejected;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;

        public void ModifyDamageInfo(HurtBox.DamageModifier damageModifier)
        {
            if (damageModifier == HurtBox.DamageModifier.Weak) damageType.damageType |= DamageType.WeakPointHit;
        }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly GameObject attacker;
        public readonly TeamIndex attackerTeamIndex, victimTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim ? victim.gameObject : null);
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }
    }

    // Holds the game's global damage events. OnHitEnemy / OnHitAll run the on-hit item effects in the
    // game; with no items here they count their calls so a run can show they were raised.
    public class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;
        internal static int onHitEnemyCount, onHitAllCount;
        public static event Action<DamageReport> onServerDamageDealt;

        public static GlobalEventManager instance => current ? current : (current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>());

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { if (damageInfo != null && victim) onHitEnemyCount++; }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { if (damageInfo != null) onHitAllCount++; }
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public DamageModifier damageModifier;
        public bool isBullseye;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
    }

    // The hurt reaction: a Freeze2s hit freezes for 2 s, a Stun1s hit stuns for 1 s, where allowed.
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true, canBeFrozen = true;

        internal void OnTakeDamageServer(DamageReport report)
        {
            var type = report.damageInfo.damageType.damageType;
            // Only the stun and freeze flags set a state here, while the game's SetStateOnHurt can
            // also put a body into its hurt state when one hit takes a large enough share of its
            // health.
            if (!report.victim.alive) return;
            if ((type & DamageType.Freeze2s) != 0 && canBeFrozen) Set(new FrozenState { freezeDuration = 2f }, InterruptPriority.Frozen);
            else if ((type & DamageType.Stun1s) != 0 && canBeStunned) Set(new StunState { stunDuration = 1f }, InterruptPriority.Stun);
        }

        void Set(EntityState state, InterruptPriority priority)
        {
            if (targetStateMachine && targetStateMachine.SetInterruptState(state, priority))
                foreach (var machine in idleStateMachine)
                    if (machine) machine.SetNextState(new Idle());
        }
    }

    // On death the body's machine plays the death state and the others idle.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        internal void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(new GenericCharacterDeath());
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }
}
