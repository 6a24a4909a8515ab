/*
 * Runs a three-hit punch combo as an entity state: the skill supplies the step, OnEnter scales the
 * duration and plays the pose, and FixedUpdate fires once past 28% of that duration, then returns
 * to the main state. Only the authority launches the projectile, while every copy shows the muzzle
 * flash. The step is sent over the network so remote copies play the same hit.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk
{
    // Spirit Punch: each cast plays the next of three hits, the third coming
    // out as a heavier, slower finisher. Timing follows attack speed.
    public sealed class ForcePunch : ForceState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// At attack speed 1 a normal hit lasts 0.42 s and the finisher lasts 0.546 s.
        /// </summary>
        const float BaseDuration = 0.42f;
        const float FireFraction = 0.28f;
        int step;
        float duration;
        bool fired;

        /// <summary>
        /// A non-negative step maps to 0, 1 or 2, so steps 3, 4 and 5 replay steps 0, 1 and 2.
        /// </summary>
        public void SetStep(int i) => step = i % 3;
        bool IsFinisher => step == 2;

        public override void OnEnter()
        {
            base.OnEnter();
            // The divisor is floored at 0.1, so very low attack speed can stretch a hit to ten
            // times its base length at most. At attack speed 2, the finisher lasts 0.42 × 1.3 / 2
            // = 0.273 s.
            duration = BaseDuration * (IsFinisher ? 1.3f : 1f) / Mathf.Max(0.1f, attackSpeedStat);
            var ray = GetAimRay();
            StartAimMode(ray, 2f, false);
            PlayPose(IsFinisher ? ForcePose.PunchBoth : step == 0 ? ForcePose.PunchLeft : ForcePose.PunchRight, ray.direction, duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag makes Fire run exactly once per state. With a 0.42 s duration, the
            // hit fires at about 0.118 s.
            if (!fired && fixedAge >= duration * FireFraction) Fire();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Fire()
        {
            fired = true;
            if (ReyPunch.Muzzle) EffectManager.SimpleMuzzleFlash(ReyPunch.Muzzle, gameObject, step == 0 ? "ReyHandL" : "ReyHandR", false);
            // The flash runs on every copy, but only the authority spawns the projectile, so it is
            // not fired twice.
            if (!isAuthority) return;
            var prefab = IsFinisher ? ReyPunch.Finisher : ReyPunch.Shot;
            if (!prefab) return;
            var ray = GetAimRay();
            var fire = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = ray.origin,
                rotation = Util.QuaternionSafeLookRotation(ray.direction),
                owner = gameObject,
                damage = damageStat * (IsFinisher ? Plugin.FinisherDamage.Value : Plugin.PunchDamage.Value),
                force = IsFinisher ? 600f : 200f,
                crit = RollCrit()
            };
            ProjectileManager.instance.FireProjectile(fire);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // A byte is enough because the step is always below 3.
            writer.Write((byte)step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte() % 3;
        }

        /// <summary>
        /// Other skills cannot cut the punch short until the hit has fired. After that, anything
        /// may interrupt it.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired ? InterruptPriority.Any : InterruptPriority.Skill;
    }
}
