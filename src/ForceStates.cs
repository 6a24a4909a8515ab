/*
 * Entity states behind the Force skills. ForceState supplies the shared pieces: damage scaled by
 * the caster's Force level and boss status, an enemy search bounded by radius and line of sight,
 * and model poses. ForcePull and ForcePush derive from ForceCast, which syncs aim and camera data
 * from the authority, plays effects on every peer, applies hits on the server and finishes in the
 * same OnEnter. ForceDash and ForceDashSlide move the caster on the authority. ForceChannel
 * subclasses hit and lift nearby enemies in evenly spaced pulses over a fixed duration.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Orbs;
using Shadow.RayRisk.Template;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace Shadow.RayRisk
{
    public abstract class ForceState : BaseSkillState
    {
        ReyHenryModel posedModel;
        protected virtual float ForceRange { get => Plugin.BaseRange.Value; }
        /// <summary>
        /// Hits, forces and lifts require the server and a living caster. Poses and effects run
        /// without this check.
        /// </summary>
        protected bool CanAffectEnemies { get => NetworkServer.active && characterBody && characterBody.healthComponent && characterBody.healthComponent.alive; }
        /// <summary>
        /// Bosses get Plugin.BossScale on damage and on the mass used for knockback; every other
        /// body gets 1.
        /// </summary>
        protected static float BossMultiplier(CharacterBody body) { return body.isBoss ? Plugin.BossScale.Value : 1f; }
        /// <summary>
        /// Damage is damageStat times the Force multiplier, the coefficient and the boss factor.
        /// For example, damageStat 12 at rank 1 (multiplier 2) with coefficient 3 on a normal enemy
        /// deals 72. The victim body is returned so callers can act after the hit.
        /// </summary>
        protected CharacterBody Hit(HurtBox hurt, float coefficient, float procCoefficient = 1f)
        {
            HealthComponent health = hurt.healthComponent;
            CharacterBody target = health.body;
            health.TakeDamage(new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * coefficient * BossMultiplier(target), position = hurt.transform.position, procCoefficient = procCoefficient, damageType = DamageType.Freeze2s, damageColorIndex = DamageColorIndex.Void });
            return target;
        }
        /// <summary>
        /// Lazily yields the main hurtbox of each living enemy-team body within radius that is in
        /// line of sight of the origin. Without an aim ray, the origin is the caster's core and the
        /// area is a full sphere. With one, bodies on the caster's team, or at or behind the plane
        /// through the ray's origin, are skipped.
        /// </summary>
        protected IEnumerable<HurtBox> Enemies(float radius, Ray? aim = null)
        {
            TeamIndex team = GetTeam();
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            Vector3 origin = aim?.origin ?? characterBody.corePosition;
            float radiusSquared = radius * radius;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent || !enemies.HasTeam(body.teamComponent.teamIndex))
                    continue;
                HurtBox hurt = body.mainHurtBox;
                if (!hurt)
                    continue;
                Vector3 p = hurt.transform.position;
                Vector3 delta = p - origin;
                if (delta.sqrMagnitude > radiusSquared)
                    continue;
                if (aim.HasValue && (body.teamComponent.teamIndex == team || Vector3.Dot(delta, aim.Value.direction) <= 0f))
                    continue;
                if (Plugin.HasLineOfSight(origin, p))
                    yield return hurt;
            }
        }
        protected void Finish() { if (isAuthority) outer.SetNextStateToMain(); }
        /// <summary>
        /// Caches the ReyHenryModel found under the model. If none is found, the lookup is retried
        /// on the next call, and the pose calls do nothing meanwhile.
        /// </summary>
        ReyHenryModel PosedModel()
        {
            if (!posedModel)
            {
                Transform model = GetModelTransform();
                posedModel = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return posedModel;
        }
        internal void PlayPose(ForcePose pose, Vector3 aim, float duration = 0f) { if (PosedModel()) posedModel.PlayPose(pose, aim, duration); }
        internal void ReleasePose(ForcePose pose) { if (PosedModel()) posedModel.ReleasePose(pose); }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
    public abstract class AimedForceState : ForceState
    {
        Vector3 castDirection;
        /// <summary>
        /// Combines the current aim origin with the direction fixed at entry, so the cast keeps its
        /// heading while the caster moves.
        /// </summary>
        protected Ray Aim { get => new Ray(GetAimRay().origin, castDirection); }
        public override void OnEnter()
        {
            base.OnEnter();
            // The authority takes its own aim. Other peers keep the direction received in
            // OnDeserialize and use their local aim only if it is zero.
            if (isAuthority || castDirection == Vector3.zero)
                castDirection = GetAimRay().direction;
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(castDirection); }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Vector3 direction = reader.ReadVector3();
            float magnitude = direction.sqrMagnitude;
            // Directions with a squared length outside 0.001 to 4 are turned into zero instead of
            // being normalized.
            castDirection = magnitude > 0.001f && magnitude < 4f ? direction.normalized : Vector3.zero;
        }
    }
    public abstract class ForceCast : AimedForceState
    {
        /// <summary>
        /// Cosine of 6 degrees: a crosshair target must lie inside a 6 degree cone around the
        /// camera's forward.
        /// </summary>
        static readonly float MinAimDot = Mathf.Cos(6f * Mathf.Deg2Rad);
        Vector3 cameraOffset;
        protected Vector3 CameraForward { get; private set; }
        internal abstract ForcePose Pose { get; }
        public override void OnEnter()
        {
            base.OnEnter();
            Ray aim = Aim;
            if (isAuthority)
            {
                // Only the authority has the camera ray, so its offset from the aim origin and its
                // forward are stored here and sent by OnSerialize.
                Ray cameraRay = CameraRigController.ModifyAimRayIfApplicable(aim, gameObject, out _);
                cameraOffset = cameraRay.origin - aim.origin; CameraForward = cameraRay.direction.normalized;
            }
            // Pose and Present run on every peer. Cast needs CanAffectEnemies. The state ends on
            // the same tick it enters.
            PlayPose(Pose, aim.direction);
            Present(aim);
            if (CanAffectEnemies)
                Cast(aim);
            Finish();
        }
        protected virtual void Present(Ray aim) { }
        protected abstract void Cast(Ray aim);
        /// <summary>
        /// Writes must match the read order in OnDeserialize, and both follow the base class's
        /// castDirection.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(cameraOffset); writer.Write(CameraForward); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); cameraOffset = reader.ReadVector3(); CameraForward = reader.ReadVector3().normalized; }
        protected List<HurtBox> CrosshairTargets(Ray aim, float range)
        {
            List<HurtBox> targets = new List<HurtBox>();
            // Negated comparisons make NaN fail as well. An offset beyond 100 units, or a forward
            // that is not unit length, such as the zero default, yields no targets.
            if (!(cameraOffset.sqrMagnitude <= 100f * 100f) || !(CameraForward.sqrMagnitude > .99f))
                return targets;
            // Candidates come from the aim-side half-space within range. Each must also fall
            // inside the 6 degree cone and be in line of sight from the camera position.
            Vector3 cameraOrigin = aim.origin + cameraOffset;
            foreach (HurtBox hurt in Enemies(range, aim))
            {
                Vector3 position = hurt.transform.position;
                if (Vector3.Dot((position - cameraOrigin).normalized, CameraForward) >= MinAimDot && Plugin.HasLineOfSight(cameraOrigin, position))
                    targets.Add(hurt);
            }
            return targets;
        }
    }
    public sealed class ForcePull : ForceCast
    {
        internal override ForcePose Pose => ForcePose.Pull;
        protected override void Present(Ray aim) { ReyWind.Pull(ReyLightning.ChildPosition(this, "ReyHandR"), aim.direction); Util.PlaySound("Play_huntress_shift_mini_blink", gameObject); }
        protected override void Cast(Ray aim)
        {
            foreach (HurtBox hurt in CrosshairTargets(aim, ForceRange))
            {
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive)
                    continue;
                HealthComponent health = hurt.healthComponent;
                CharacterBody target = health.body;
                IPhysMotor motor = target.GetComponent<IPhysMotor>();
                if (motor != null && !health.IsImmuneToPhysicsForces())
                {
                    // The target speed grows 3.5 per unit beyond 2 units, capped at 42. At 10
                    // units it is 28, and from 14 units on it is 42.
                    Vector3 toCore = characterBody.corePosition - target.corePosition;
                    float speed = Mathf.Clamp((toCore.magnitude - 2f) * 3.5f, 0f, 42f); // Ramps in but never pulls beyond core.
                    if (speed > 0f)
                    {
                        Vector3 velocity = toCore.normalized * speed;
                        // The force is the gap between the desired velocity and the current one,
                        // times the boss-scaled mass, so it replaces the target's motion rather
                        // than adding to it.
                        health.TakeDamageForce((velocity - motor.velocity) * (motor.mass * BossMultiplier(target)), true, false);
                    }
                }
                Hit(hurt, Plugin.PullDamage.Value);
            }
        }
    }
    public class ForcePush : ForceCast
    {
        internal override ForcePose Pose => ForcePose.Push;
        protected override void Present(Ray aim) { ReyWind.Push(characterBody ? characterBody.corePosition : aim.origin, aim.direction); Util.PlaySound("Play_huntress_shift_mini_blink", gameObject); }
        protected override void Cast(Ray aim)
        {
            float range = ForceRange;
            // Rejecting a non-positive range also keeps distance / range below from dividing by
            // zero.
            if (range <= 0f)
                return;
            Vector3 origin = characterBody.corePosition;
            // The query is copied into a list so the walk over all bodies finishes before any push
            // or damage. With no aim ray passed, the push reaches all around the caster.
            foreach (HurtBox hurt in new List<HurtBox>(Enemies(range)))
            {
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive)
                    continue;
                Vector3 from = hurt.transform.position - origin;
                float distance = from.magnitude;
                // The push points horizontally away from the caster, falling back to the aim
                // direction when the target is at or directly above or below the caster. It is
                // then tilted up by 0.35 and normalized.
                Vector3 side = Vector3.ProjectOnPlane(distance > .001f ? from / distance : aim.direction, Vector3.up);
                Vector3 direction = ((side.sqrMagnitude > .001f ? side.normalized : aim.direction) + Vector3.up * .35f).normalized;
                // Speed falls from 36 at the caster to 14 at the edge of range. With range 20, a
                // target 10 away moves at 25.
                ApplyPush(hurt, direction * Mathf.Lerp(36f, 14f, distance / range));
            }
        }
        protected void ApplyPush(HurtBox hurt, Vector3 velocity)
        {
            HealthComponent health = hurt.healthComponent;
            CharacterBody target = health.body;
            IPhysMotor motor = target ? target.GetComponent<IPhysMotor>() : null;
            if (motor != null && !health.IsImmuneToPhysicsForces())
                health.TakeDamageForce((velocity - motor.velocity) * (motor.mass * BossMultiplier(target)), true, true);
            // Unlike Hit, this applies the hurtbox's damage modifier and raises OnHitEnemy and
            // OnHitAll directly. The DamageInfo force is zero because the knockback was already
            // applied above.
            DamageInfo damageInfo = new DamageInfo { attacker = gameObject, inflictor = gameObject, inflictedHurtbox = hurt, position = hurt.transform.position, force = Vector3.zero, damage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.PushDamage.Value, damageType = DamageType.Freeze2s, canRejectForce = true, procCoefficient = 1f };
            damageInfo.ModifyDamageInfo(hurt.damageModifier);
            health.TakeDamage(damageInfo);
            GlobalEventManager manager = GlobalEventManager.instance;
            if (!manager)
                return;
            manager.OnHitEnemy(damageInfo, health.gameObject); manager.OnHitAll(damageInfo, health.gameObject);
        }
    }
    public sealed class ForceDash : AimedForceState
    {
        /// <summary>
        /// The burst covers 0.18 s at 46 units per second, about 8.3 units.
        /// </summary>
        const float BurstDuration = .18f, BurstSpeed = 46f;
        float remaining = BurstDuration, lastStep;
        Vector3 lastPosition, direction;
        readonly ForceDashField field = new ForceDashField();
        public override void Update() { base.Update(); field.Blur(GetModelTransform(), Time.time); }
        public override void OnEnter()
        {
            base.OnEnter(); field.Begin(characterBody); field.Repel(characterBody);
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            direction = Aim.direction;
            PlayPose(ForcePose.Dash, direction);
            Vector3 flatDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (characterDirection && flatDirection.sqrMagnitude > .001f)
                characterDirection.forward = flatDirection.normalized;
            // The authority starts the burst from rest. Aiming even slightly upward briefly
            // ungrounds the motor so it can leave the floor.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
                if (direction.y > .03f && characterMotor.Motor)
                    characterMotor.Motor.ForceUnground(.1f);
            }
        }
        /// <summary>
        /// Repel runs on every peer, and movement runs only on the authority. Velocity is zeroed
        /// each tick and motion is applied as displacement, so gravity does not build up.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            field.Repel(characterBody);
            if (!isAuthority)
                return;
            if (!characterMotor || !characterMotor.Motor) { Finish(); return; }
            float speed = BurstSpeed;
            if (remaining <= 0f)
            {
                // After the burst, holding the key keeps steering along the live aim at
                // DashHoldSpeed. DashMaxHold is measured from entry, so it includes the burst.
                // Releasing the key, or running out of hold time, carries momentum and finishes.
                if (!IsKeyDownAuthority() || fixedAge >= Plugin.DashMaxHold.Value)
                { CarryMomentum(); return; }
                direction = GetAimRay().direction;
                Vector3 flatDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (characterDirection && flatDirection.sqrMagnitude > .001f)
                    characterDirection.forward = flatDirection.normalized;
                if (direction.y > .03f && characterMotor.isGrounded)
                    characterMotor.Motor.ForceUnground(.1f);
                speed = Plugin.DashHoldSpeed.Value;
                lastStep = GetDeltaTime();
            }
            else { lastStep = Mathf.Min(remaining, GetDeltaTime()); remaining -= lastStep; }
            lastPosition = characterMotor.Motor.TransientPosition;
            characterMotor.velocity = Vector3.zero;
            characterMotor.AddDisplacement(direction * (speed * lastStep));
        }
        void CarryMomentum()
        {
            // Measures the speed actually reached along the dash over the last step; 0.5 units in
            // 0.02 s gives 25. That value is clamped to 0..46 and capped at the larger of 1.35
            // times sprint speed and 14. With moveSpeed 7 and a 1.45 sprint multiplier, the cap is
            // 14.
            float travelled = Vector3.Dot(characterMotor.Motor.TransientPosition - lastPosition, direction) / lastStep;
            float dashSpeed = Mathf.Clamp(travelled, 0f, BurstSpeed);
            float baseSpeed = characterBody ? characterBody.moveSpeed * characterBody.sprintingSpeedMultiplier : 10f;
            float carriedSpeed = Mathf.Min(dashSpeed, Mathf.Max(baseSpeed * 1.35f, 14f));
            Vector3 velocity = direction * carriedSpeed;
            // A grounded exit drops vertical speed, while an airborne one keeps at most 10 up or
            // down.
            velocity.y = characterMotor.isGrounded ? 0f : Mathf.Clamp(velocity.y, -10f, 10f);
            characterMotor.velocity = velocity;
            if (characterBody)
                characterBody.isSprinting = true;
            Finish();
        }
        public override void OnExit() { ReleasePose(ForcePose.Dash); field.End(characterBody); base.OnExit(); }
    }
    public sealed class ForceDashSlide : ForceState
    {
        const float Duration = .32f;
        readonly ForceDashField field = new ForceDashField();
        public override void OnEnter() { base.OnEnter(); field.Begin(characterBody); }
        public override void Update() { base.Update(); field.Blur(GetModelTransform(), Time.time); }
        public override void OnExit() { ReleasePose(ForcePose.Dash); field.End(characterBody); base.OnExit(); }
        /// <summary>
        /// Lasts at most 0.32 s and ends early once the caster leaves the ground. Until then,
        /// movement input passes straight to the motor.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate(); field.Repel(characterBody);
            if (!isAuthority)
                return;
            if (!characterMotor || !characterMotor.isGrounded || fixedAge >= Duration) { Finish(); return; }
            characterMotor.moveDirection = inputBank ? inputBank.moveVector : Vector3.zero;
        }
    }
    public abstract class ForceChannel : ForceState
    {
        readonly List<HurtBox> targets = new List<HurtBox>();
        int pulsesApplied;
        protected abstract float Duration { get; }
        protected abstract int PulseCount { get; }
        protected abstract float Damage { get; }
        protected abstract float LiftSpeed { get; }
        internal abstract ForcePose Pose { get; }
        protected virtual float RadiusMultiplier { get => 1f; }
        protected virtual float ProcCoefficient { get => 1f; }
        protected virtual int PulsesPerLift { get => 1; }
        protected virtual void BeginPresentation() { PlayPose(Pose, GetAimRay().direction); }
        protected virtual void EndPresentation() { ReleasePose(Pose); }
        public override void OnEnter() { base.OnEnter(); BeginPresentation(); }
        public override void OnExit() { EndPresentation(); base.OnExit(); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (CanAffectEnemies)
            {
                // Pulses are spaced evenly over Duration, with an epsilon against rounding.
                // Choke's 120 pulses over 2.4 s fall every 0.02 s, so 60 are due at 1.2 s. The
                // loop catches up when a tick runs late.
                int due = Mathf.Min(PulseCount, Mathf.FloorToInt((fixedAge + .001f) * PulseCount / Duration));
                while (pulsesApplied < due)
                {
                    // Every PulsesPerLift-th pulse also lifts, so Choke lifts on 12 of its 120
                    // pulses.
                    pulsesApplied++; Pulse(pulsesApplied % PulsesPerLift == 0);
                }
            }
            // Ending is checked apart from pulsing, so a state that applies no pulses still
            // finishes at Duration.
            if (fixedAge + .001f >= Duration)
                Finish();
        }
        void Pulse(bool lift)
        {
            // A MaxTargets of 0 hits nothing. A negative value never counts down to 0, so it
            // imposes no cap.
            int remaining = Plugin.MaxTargets.Value;
            if (remaining == 0)
                return;
            targets.Clear();
            foreach (HurtBox target in Enemies(ForceRange * RadiusMultiplier))
            {
                targets.Add(target);
                if (--remaining == 0)
                    break;
            }
            foreach (HurtBox hurt in targets)
            {
                if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive) continue;
                CharacterBody target = Hit(hurt, Damage, ProcCoefficient);
                if (lift && target.healthComponent.alive)
                    Lift(target);
            }
        }
        /// <summary>
        /// Replaces the target's velocity with LiftSpeed straight up, scaled by boss mass. Bodies
        /// without a CharacterMotor are skipped.
        /// </summary>
        protected virtual void Lift(CharacterBody target)
        {
            CharacterMotor motor = target.characterMotor;
            if (!motor)
                return;
            Vector3 velocity = (Vector3.up * LiftSpeed) - motor.velocity;
            motor.ApplyForce(velocity * (motor.mass * BossMultiplier(target)), true, false);
        }
    }
    public sealed class ForceChoke : ForceChannel
    {
        internal override ForcePose Pose => ForcePose.Choke;
        protected override float Duration => 2.4f;
        protected override int PulseCount => 120;
        protected override float Damage => Plugin.ChokeDamage.Value;
        protected override float LiftSpeed => 5f;
        protected override float RadiusMultiplier => 2f;
        protected override float ProcCoefficient => .1f;
        protected override int PulsesPerLift => 10;
    }
    public sealed class ForceMeditation : ForceChannel
    {
        internal override ForcePose Pose => ForcePose.Meditate;
        protected override float Duration => 3.2f;
        protected override int PulseCount => 32;
        /// <summary>
        /// Four times ChokeDamage on each of 32 pulses totals 128 times ChokeDamage, against
        /// Choke's 120.
        /// </summary>
        protected override float Damage => Plugin.ChokeDamage.Value * 4f;
        protected override float LiftSpeed => 8f;
        protected override float RadiusMultiplier => 1.35f;
        protected override float ProcCoefficient => .1f;
        /// <summary>
        /// Each cast has its own dictionary, and a body's hover height is fixed at its first lift.
        /// </summary>
        readonly Dictionary<CharacterBody, float> hoverHeights = new Dictionary<CharacterBody, float>();
        protected override void Lift(CharacterBody target)
        {
            IPhysMotor motor = target.GetComponent<IPhysMotor>();
            if (motor == null)
                return;
            if (!hoverHeights.TryGetValue(target, out float hoverHeight))
                hoverHeights[target] = hoverHeight = target.corePosition.y + 3f * BossMultiplier(target);
            // Acts like a spring: 5 units of speed per unit below the hover height, plus a small
            // term against gravity, clamped between -5 and LiftSpeed. Two units below the height
            // gives 10 plus that term, which clamps to 8.
            float speed = Mathf.Clamp((hoverHeight - target.corePosition.y) * 5f - Physics.gravity.y * .05f, -5f, LiftSpeed);
            Vector3 velocity = (Vector3.up * speed) - motor.velocity;
            // Bosses are handled through the higher hover height, so no boss factor is applied to
            // the mass here.
            target.healthComponent.TakeDamageForce(velocity * motor.mass, true, false);
        }
    }
}
