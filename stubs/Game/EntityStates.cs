// Stand-in for the game's entity states and state machines (Risk of Rain 2 is not available here):
// EntityStateMachine runs its state's FixedUpdate/Update and switches states between steps;
// EntityState, BaseState and BaseSkillState give states the body's parts and stats; the main state
// executes skills from the input bank; spawn, idle, stun, freeze and death states.
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        /// <summary>
        /// This stub holds the Type itself, unlike the game's, which keeps the state type's name as
        /// a string and resolves the Type from that name when it is read.
        /// </summary>
        Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType; }
        public Type stateType { get => type; set => type = value; }
    }

    public interface ISkillState { GenericSkill activatorSkillSlot { get; set; } }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge { get; set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        // The host is the server and every state its authority, unless its machine plays another
        // peer's copy of a body.
        protected bool isAuthority => outer.hasAuthority;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected float GetDeltaTime() => Time.fixedDeltaTime;
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponentInChildren<Animator>() : null;
        }

        /// <summary>
        /// In this stub this only crossfades to the state on the named layer and ignores
        /// playbackRateParam and duration. The game also sets that animator parameter so the clip
        /// plays out over duration seconds.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            var animator = GetModelAnimator();
            if (animator) animator.CrossFadeInFixedTime(animationStateName, transition, animator.GetLayerIndex(layerName));
        }

        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
            => PlayAnimation(layerName, animationStateName, playbackRateParam, duration, crossfadeDuration);
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!characterBody) return;
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            critStat = characterBody.crit;
        }

        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.master && Util.CheckRoll(critStat, characterBody.master);
        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
        /// <summary>
        /// This stub ignores snap; in the game it makes the model's aim animation jump to the aim
        /// direction at once instead of easing toward it.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection) characterDirection.forward = aimRay.direction;
            if (characterBody) characterBody.SetAimTimer(duration);
        }
        // Camera recoil: there is no camera here.
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        // Whether the button of the slot that started this state is held.
        protected bool IsKeyDownAuthority()
        {
            if (!skillLocator || !inputBank) return false;
            switch (skillLocator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return inputBank.skill1.down;
                case SkillSlot.Secondary: return inputBank.skill2.down;
                case SkillSlot.Utility: return inputBank.skill3.down;
                case SkillSlot.Special: return inputBank.skill4.down;
                default: return false;
            }
        }
    }

    // Walking from the input bank's move vector, and each held skill button executing its skill.
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// This stub handles only walking, facing and skill buttons; the game's main state also
        /// handles jumping and sprinting.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!inputBank) return;
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            if (characterDirection)
                characterDirection.moveVector = characterBody && characterBody.aimTimer > 0f ? inputBank.aimDirection : inputBank.moveVector;
            if (!skillLocator) return;
            HandleSkill(skillLocator.primary, inputBank.skill1);
            HandleSkill(skillLocator.secondary, inputBank.skill2);
            HandleSkill(skillLocator.utility, inputBank.skill3);
            HandleSkill(skillLocator.special, inputBank.skill4);
        }

        static void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && button.down && (!skill.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }
    }

    // Arrival: a short moment before the body takes input.
    public class SpawnTeleporterState : BaseState
    {
        public const float duration = 0.5f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class Idle : EntityState { }

    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void OnEnter() { base.OnEnter(); if (characterMotor) characterMotor.moveDirection = Vector3.zero; }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= stunDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    public class FrozenState : BaseState
    {
        public float freezeDuration = 2f;
        public override void OnEnter() { base.OnEnter(); if (characterMotor) characterMotor.moveDirection = Vector3.zero; }
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= freezeDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    public class GenericCharacterDeath : BaseState
    {
        /// <summary>
        /// This stub only stops the motor and never leaves the state. The game's death state also
        /// plays the death animation and later removes the body.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); if (characterMotor) characterMotor.moveDirection = Vector3.zero; }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        [field: NonSerialized] public EntityState state { get; private set; }
        [NonSerialized] EntityState nextState;
        [NonSerialized] internal bool hasAuthority = true;

        public static EntityStateMachine FindByCustomName(GameObject obj, string customName)
            => obj ? obj.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;

        internal static EntityState InstantiateState(SerializableEntityStateType type)
            => type.stateType != null && typeof(EntityState).IsAssignableFrom(type.stateType) ? (EntityState)Activator.CreateInstance(type.stateType) : null;

        void Start()
        {
            if (state != null) return;
            SetState(nextState ?? InstantiateState(initialStateType) ?? InstantiateState(mainStateType) ?? new Idle());
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType) ?? new Idle());
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority interruptPriority)
            => ((nextState ?? state)?.GetMinimumInterruptPriority() ?? InterruptPriority.Any) <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();
        void OnDestroy() => state?.OnExit();
    }

    // Keeps the body's state machines for the network; nothing is sent here.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
