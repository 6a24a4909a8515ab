// Stand-in for the game's CharacterBody, CharacterMaster and teams (Risk of Rain 2 is not available
// here): base and level stats, the stats hook, buffs and timed buffs, and masters spawning bodies
// with their loadout and skin.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        // IgnoreKnockback: the stand-in's way to make a body immune to physics forces.
        [Flags] public enum BodyFlags { None = 0, IgnoreKnockback = 1 << 20 }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject _defaultCrosshairPrefab, preferredPodPrefab;
        public Transform aimOriginTransform;
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 100f, baseRegen, baseArmor, baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseMoveSpeed = 7f, baseAcceleration = 80f;
        public int baseJumpCount = 1;
        public float levelMaxHealth, levelRegen, levelDamage;
        public float sprintingSpeedMultiplier = 1.45f;
        public uint skinIndex;

        public CharacterMaster master { get; internal set; }
        public bool isBoss { get; internal set; }
        public float level { get; internal set; } = 1f;
        public bool isSprinting { get; set; }
        public float maxHealth { get; internal set; }
        public float regen { get; internal set; }
        public float armor { get; internal set; }
        public float damage { get; internal set; }
        public float attackSpeed { get; internal set; }
        public float crit { get; internal set; }
        public float moveSpeed { get; internal set; }
        public float acceleration { get; internal set; }
        internal float aimTimer;

        [NonSerialized] int[] buffs = new int[0];
        [NonSerialized] readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        class TimedBuff { public BuffIndex buffIndex; public float timer; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HurtBoxGroup hurtBoxGroup
        {
            get
            {
                var model = modelLocator ? modelLocator.modelTransform : null;
                return model ? model.GetComponent<HurtBoxGroup>() : null;
            }
        }
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
        /// <summary>
        /// This is always the body's own pivot here, while the game uses the body's core transform
        /// when one is set.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        void Awake()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.health = maxHealth;
        }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            foreach (var timed in timedBuffs.ToArray())
            {
                timed.timer -= dt;
                if (timed.timer > 0f) continue;
                timedBuffs.Remove(timed);
                RemoveBuff(timed.buffIndex);
            }
        }

        // The game's stat formula (base plus growth per level above 1), run through the stats hook.
        public void RecalculateStats()
        {
            float oldMax = maxHealth;
            On.RoR2.CharacterBody.Run(this, self => self.BaseStats());
            var health = healthComponent;
            // A higher maximum heals by the difference, as in the game.
            if (health && oldMax > 0f && maxHealth > oldMax && health.alive) health.health += maxHealth - oldMax;
            if (health && health.health > maxHealth) health.health = maxHealth;
        }

        /// <summary>
        /// Only health, regeneration and damage grow with level here, and buffs, items and
        /// sprinting change nothing except through the stats hook. The game's own recalculation
        /// also counts items and buffs and multiplies move speed by sprintingSpeedMultiplier while
        /// sprinting.
        /// </summary>
        void BaseStats()
        {
            float levels = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            armor = baseArmor;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            moveSpeed = baseMoveSpeed;
            acceleration = baseAcceleration;
        }

        public void SetAimTimer(float duration) => aimTimer = duration;
        // The crosshair's spread: there is no crosshair here.
        public void AddSpreadBloom(float value) { }

        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void AddBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, GetBuffCount(buffType) - 1);
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;

        /// <summary>
        /// Any caller may change buff counts here, while the game ignores AddBuff and RemoveBuff
        /// with a warning when they are not called on the server.
        /// </summary>
        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            var def = BuffCatalog.GetBuffDef(buffType);
            if (!def) return;
            newCount = Mathf.Max(0, def.canStack ? newCount : Mathf.Min(newCount, 1));
            if (GetBuffCount(buffType) == newCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, BuffCatalog.buffCount);
            buffs[(int)buffType] = newCount;
            RecalculateStats();
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            // A buff that cannot stack keeps one timer, lengthened if the new one is longer.
            var existing = timedBuffs.Find(t => t.buffIndex == buffDef.buffIndex);
            if (!buffDef.canStack && existing != null && HasBuff(buffDef)) { existing.timer = Mathf.Max(existing.timer, duration); return; }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration });
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            foreach (var timed in timedBuffs.FindAll(t => t.buffIndex == buffDef.buffIndex))
            {
                timedBuffs.Remove(timed);
                RemoveBuff(buffDef);
            }
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        // The loadout: a variant index per GenericSkill of the body (in component order), and the skin.
        internal int[] skillVariants;
        internal uint skinIndex;
        [NonSerialized] CharacterBody body;

        public CharacterBody GetBody() => body ? body : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            var skills = body.GetComponents<GenericSkill>();
            for (int i = 0; skillVariants != null && i < skills.Length && i < skillVariants.Length; i++)
            {
                var variants = skills[i].skillFamily ? skills[i].skillFamily.variants : null;
                if (variants != null && skillVariants[i] >= 0 && skillVariants[i] < variants.Length)
                    skills[i].SetBaseSkill(variants[skillVariants[i]].skillDef);
            }
            body.skinIndex = skinIndex;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skinIndex);
            return body;
        }

        // The old body is removed at once and a new one made from the same master.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            if (body) DestroyImmediate(body.gameObject);
            return SpawnBody(footPosition, rotation);
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = 0xFF };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0) a &= (byte)~(1 << (int)teamIndex); }
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var team = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }
}
