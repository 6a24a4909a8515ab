// Stand-in for the game's skills (Risk of Rain 2 is not available here): skill defs with stock and
// cooldown, stepped (combo) skill defs, skill families and their variants, the GenericSkill slot that
// hands its activation state to the named state machine, and the SkillLocator.
using System;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting, hideCooldown;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            // Sets the state, cancels sprinting and spends stock only. The game's OnExecute also
            // tells the character body that the skill was activated, which this stub leaves out.
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateMachine.InstantiateState(activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        // Recharge: one rechargeStock each baseRechargeInterval while below the maximum.
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            // The interval used is baseRechargeInterval as it stands. The game's GenericSkill
            // scales it by the body's cooldown reductions, which this stub ignores;
            // cooldownRemaining below is unscaled for the same reason.
            if (skillSlot.stock >= skillSlot.maxStock) return;
            skillSlot.rechargeStopwatch += deltaTime;
            if (skillSlot.rechargeStopwatch < baseRechargeInterval) return;
            skillSlot.rechargeStopwatch -= baseRechargeInterval;
            skillSlot.stock = Math.Min(skillSlot.maxStock, skillSlot.stock + rechargeStock);
            if (skillSlot.stock >= skillSlot.maxStock) skillSlot.rechargeStopwatch = 0f;
        }
    }

    // A combo: each use starts the next step; the combo goes back to step 0 once the skill has been
    // ready and unused for longer than stepGraceDuration.
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public class InstanceData : BaseSkillInstanceData { public int step; public float stepResetTimer; }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        protected override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter) setter.SetStep(((InstanceData)skillSlot.skillInstanceData).step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            var data = (InstanceData)skillSlot.skillInstanceData;
            data.step++;
            if (data.step >= stepCount) data.step = 0;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
            var data = (InstanceData)skillSlot.skillInstanceData;
            data.stepResetTimer = skillSlot.CanExecute() ? data.stepResetTimer + deltaTime : 0f;
            if (data.stepResetTimer > stepGraceDuration) data.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public bool hideInCharacterSelect;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => skillFamily ? skillFamily.defaultSkillDef : null;

        [field: NonSerialized] public SkillDef baseSkill { get; private set; }
        [field: NonSerialized] public SkillDef skillDef { get; private set; }
        [field: NonSerialized] public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }
        [field: NonSerialized] public EntityStateMachine stateMachine { get; private set; }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public int stock { get; set; }
        public int maxStock { get; private set; }
        public float rechargeStopwatch { get; set; }
        public float cooldownRemaining => skillDef && stock < maxStock ? skillDef.baseRechargeInterval - rechargeStopwatch : 0f;
        public bool mustKeyPress => skillDef && skillDef.mustKeyPress;

        void Awake() { if (!baseSkill) SetBaseSkill(defaultSkillDef); }

        public void SetBaseSkill(SkillDef skillDef)
        {
            baseSkill = this.skillDef = skillDef;
            if (!skillDef) return;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            maxStock = skillDef.baseMaxStock;
            stock = maxStock;
            rechargeStopwatch = 0f;
            skillInstanceData = skillDef.OnAssigned(this);
        }

        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken, keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
