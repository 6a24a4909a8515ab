using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules.BaseStates
{
    /// <summary>
    /// One melee swing. A subclass sets the fields in OnEnter before calling base.OnEnter. The
    /// hitbox group is hit between attackStartPercentTime and attackEndPercentTime of the swing,
    /// each enemy once; after earlyExitPercentTime a held button starts the next swing.
    /// </summary>
    public class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        protected int swingIndex;

        protected string hitboxGroupName = "SwordGroup";
        protected DamageTypeCombo damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        protected float damageCoefficient = 3.5f;
        protected float procCoefficient = 1f;
        protected float pushForce = 300f;
        protected Vector3 bonusForce = Vector3.zero;
        protected float baseDuration = 1f;
        protected float attackStartPercentTime = 0.2f;
        protected float attackEndPercentTime = 0.4f;
        protected float earlyExitPercentTime = 0.4f;
        protected float hitStopDuration = 0.012f;
        protected float attackRecoil = 0.75f;
        protected float hitHopVelocity = 4f;

        protected string swingSoundString = "";
        protected string muzzleString = "SwingCenter";
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;

        /// <summary>
        /// Time into the swing; it stands still during hit stop. duration is baseDuration scaled
        /// by attack speed.
        /// </summary>
        protected float stopwatch;
        protected float duration;

        private OverlapAttack attack;
        private bool hasFired;
        private bool hasHopped;
        private bool inHitPause;
        private float hitPauseTimer;
        private Vector3 storedVelocity;

        // The stepped skill def hands each new swing its step before OnEnter.
        public void SetStep(int i)
        {
            swingIndex = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // An attack speed of 2 halves the swing.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(GetAimRay(), 0.5f + duration, false);
            PlayAttackAnimation();

            // One attack for the whole swing, so each enemy is hit once however many ticks it
            // fires on.
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                damageType = damageType,
                hitEffectPrefab = hitEffectPrefab,
                hitBoxGroup = FindHitBoxGroup(),
                isCrit = RollCrit(),
                impactSound = impactSound
            };
        }

        private HitBoxGroup FindHitBoxGroup()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponents<HitBoxGroup>().FirstOrDefault(group => group.groupName == hitboxGroupName) : null;
        }

        protected virtual void PlayAttackAnimation()
        {
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex), playbackRateParam, duration, 0.05f);
        }

        protected virtual void PlaySwingEffect()
        {
            if (swingEffectPrefab) EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, true);
        }

        private void OnHitEnemyAuthority()
        {
            // The hop comes once per swing, and only in the air, keeping the attacker up while
            // juggling.
            if (!hasHopped && characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
            {
                Vector3 velocity = characterMotor.velocity;
                velocity.y = hitHopVelocity;
                characterMotor.velocity = velocity;
                hasHopped = true;
            }
            // Hit stop: the swing and the attacker stand still for a moment, then go on with the
            // velocity they had.
            if (!inHitPause && hitStopDuration > 0f)
            {
                storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
                hitPauseTimer = hitStopDuration / attackSpeedStat;
                inHitPause = true;
            }
        }

        private void FireAttack()
        {
            // The sound, effect and recoil come once, when the attack window opens.
            if (!hasFired)
            {
                hasFired = true;
                Util.PlaySound(swingSoundString, gameObject);
                PlaySwingEffect();
                if (isAuthority) AddRecoil(-1f * attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
            }
            if (!isAuthority || !attack.hitBoxGroup) return;
            // The push follows the aim at the moment of the hit.
            attack.forceVector = GetAimRay().direction * pushForce + bonusForce;
            if (attack.Fire()) OnHitEnemyAuthority();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (inHitPause)
            {
                // Checked before counting down, so a hit stop shorter than a step still holds one.
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (hitPauseTimer > 0f) { hitPauseTimer -= Time.fixedDeltaTime; return; }
                inHitPause = false;
                if (characterMotor) characterMotor.velocity = storedVelocity;
            }
            stopwatch += Time.fixedDeltaTime;

            // The window fires each tick; a swing too short for a tick inside it still strikes once.
            if (stopwatch >= duration * attackStartPercentTime && (stopwatch <= duration * attackEndPercentTime || !hasFired))
                FireAttack();

            if (!isAuthority) return;
            if (stopwatch >= duration * earlyExitPercentTime && IsKeyDownAuthority())
            {
                // Back to idle with the button held, so the skill starts the next swing at once.
                outer.SetNextStateToMain();
                return;
            }
            if (stopwatch >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // A swing cut off during hit stop gives the attacker its velocity back.
            if (inHitPause && characterMotor) characterMotor.velocity = storedVelocity;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // After the early exit point the next swing, or any other skill, may cut in.
            return stopwatch >= duration * earlyExitPercentTime ? InterruptPriority.Any : InterruptPriority.Skill;
        }
    }
}
