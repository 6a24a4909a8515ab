/*
 * Serves as the BepInEx entry point. It binds the tuning settings, registers the Ascendant buff
 * and content, and ties Force growth to HUD target changes. The rest of the file holds helpers
 * used elsewhere: a world line-of-sight test, optional ExtraSkillSlots support, Force Dash's
 * server-side shield, repel and deflect logic, and the short-lived afterimage ghosts that Dash
 * spawns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Shadow.RayRisk.Template.Modules;

namespace Shadow.RayRisk
{
    /// <summary>
    /// R2API modules are hard dependencies, while ExtraSkillSlots is soft, so the plugin still
    /// loads without it. Every player must run the same version.
    /// </summary>
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency(ReyExtraSlots.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(MODUID, "Ray Risk", MODVERSION)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string MODUID = "shadow.ror2.rayrisk";
        public const string MODVERSION = "0.6.0";

        /// <summary>
        /// ForceStun compares this against an attacker body's baseNameToken to decide whether the
        /// attacker is Rey.
        /// </summary>
        internal const string ReyNameToken = "RAYRISK_REY_NAME";

        public static Plugin instance;

        /// <summary>
        /// These entries stay null until Awake binds them, and callers read them through Value when
        /// they use them.
        /// </summary>
        internal static ConfigEntry<float> PullDamage, PushDamage, ChokeDamage;
        internal static ConfigEntry<float> BaseRange, StormRange, BossScale;
        internal static ConfigEntry<float> PunchDamage, FinisherDamage;
        internal static ConfigEntry<float> DamagePerForceLevel;
        internal static ConfigEntry<float> SaberDamage, GunDamage, GunChainRange, ForceLightningDamage;
        internal static ConfigEntry<float> StrikeDamage, StrikeRadius;
        internal static ConfigEntry<int> ForceLightningTargets;
        internal static ConfigEntry<float> ForceLightningHold;
        internal static ConfigEntry<float> ForceLightningSecondaryHold;
        internal static ConfigEntry<float> DashPushRadius, DashPushSpeed, DashMaxHold;
        internal static ConfigEntry<float> DashHoldSpeed;
        internal static ConfigEntry<float> StunnedDamageBonus;
        internal static ConfigEntry<int> MaxTargets;
        internal static BuffDef Ascendant;

        /// <summary>
        /// The logger is set up before anything else runs. All settings are bound before the
        /// content packs are initialized.
        /// </summary>
        void Awake()
        {
            instance = this;
            Template.Log.Init(Logger);
            HarmonyLib.Harmony.CreateAndPatchAll(typeof(ReySelection));

            PullDamage = Config.Bind("Force", "PullDamage", 1.5f, "Force Pull damage multiplier.");
            PushDamage = Config.Bind("Force", "PushDamage", 3f, "Force Push damage multiplier.");
            ChokeDamage = Config.Bind("Force", "ChokeDamagePerHit", 0.015f, "Force Choke damage multiplier per hit (120 hits per full cast).");
            BaseRange = Config.Bind("Force", "StartingRange", 80f, "Fixed base range for Pull, Push, Choke and Meditation.");
            StormRange = Config.Bind("Force", "AscendantRange", 1200f, "Fixed radius of Force Storm.");
            // A value of 0 is accepted, since the range starts at zero.
            MaxTargets = Config.Bind("Force", "MaxTargets", 12, new ConfigDescription("Maximum simultaneous Choke or Storm targets.", new AcceptableValueRange<int>(0, int.MaxValue)));
            BossScale = Config.Bind("Force", "BossScale", 0.35f, "Boss damage/control multiplier.");
            PunchDamage = Config.Bind("Spirit Punch", "PunchDamage", 3f, "Damage multiplier of the first two Spirit Punch hits.");
            FinisherDamage = Config.Bind("Spirit Punch", "FinisherDamage", 4.5f, "Damage multiplier of the third, exploding Spirit Punch hit.");
            // By the rule in the description, level n needs 1+2+…+n times this value. At the
            // default of 1000, level 3 takes 6000 damage and level 10 takes 55000.
            DamagePerForceLevel = Config.Bind("Force Growth", "DamagePerForceLevel", 1000f, "Damage Rey must deal for Force level 1. Reaching level n costs n times this much more (level 10 at 55 times in total).");
            SaberDamage = Config.Bind("Saber and Pistol", "SaberDamage", 3.5f, "Damage multiplier of each Saber swing.");
            GunDamage = Config.Bind("Saber and Pistol", "GunDamage", 4f, "Damage multiplier of a Lightning Pistol bolt, also dealt by its jump.");
            GunChainRange = Config.Bind("Saber and Pistol", "GunChainRange", 25f, "How far a Lightning Pistol bolt jumps to its second enemy.");
            ForceLightningDamage = Config.Bind("Lightning", "ForceLightningDamage", 0.6f, "Force Lightning damage multiplier per bolt (each target is hit every 0.1 seconds).");
            StrikeDamage = Config.Bind("Lightning", "LightningStrikeBoltDamage", 8f, "Damage multiplier of each of Lightning Strike's five bolts.");
            // Values outside 1 to 50 fall outside the declared acceptable range.
            ForceLightningTargets = Config.Bind("Lightning", "ForceLightningTargets", 4, new ConfigDescription("Enemies near the crosshair each Force Lightning bolt pulse hits.", new AcceptableValueRange<int>(1, 50)));
            StrikeRadius = Config.Bind("Lightning", "StrikeRadius", 9f, "Lightning Strike blast radius in meters.");
            ForceLightningHold = Config.Bind("Lightning", "ForceLightningHoldSeconds", 8f, "Longest the special Force Lightning can be held.");
            ForceLightningSecondaryHold = Config.Bind("Lightning", "ForceLightningSecondaryHoldSeconds", 4f, "Longest the secondary Force Lightning can be held.");
            DashPushRadius = Config.Bind("Force", "DashPushRadius", 8f, "Force Dash throws enemies and turns enemy projectiles within this many meters of Rey.");
            DashPushSpeed = Config.Bind("Force", "DashPushSpeed", 30f, "Speed Force Dash throws nearby enemies outward (bosses scaled by BossScale).");
            DashMaxHold = Config.Bind("Force", "DashMaxHoldSeconds", 3f, "Longest Force Dash lasts while the key is held.");
            DashHoldSpeed = Config.Bind("Force", "DashHoldSpeed", 32f, "Force Dash speed after the first burst, while the key is held (the burst is 46).");
            StunnedDamageBonus = Config.Bind("Force", "StunnedDamageBonus", 0.5f, "Extra damage taken by an enemy stunned by Rey's Force or lightning abilities (0.5 = +50%).");

            Ascendant = Content.CreateAndAddBuff("RayRiskAscendant", ReyHenryAssets.LoadIcon("RayRiskForceStorm") ?? ReyHenryAssets.LoadIcon("portrait"), new Color(1f, 0.8f, 0.27f), false, false);
            new ContentPacks().Initialize();
            // OnDestroy removes this handler from the static event, so ForceGrowth is not called
            // after the plugin is gone.
            RoR2.UI.HUD.onHudTargetChangedGlobal += ForceGrowth.OnHudTargetChanged;
        }

        void OnDestroy() => RoR2.UI.HUD.onHudTargetChangedGlobal -= ForceGrowth.OnHudTargetChanged;

        internal static bool HasLineOfSight(Vector3 origin, Vector3 point)
        {
            var delta = point - origin;
            // Only world-layer geometry blocks the ray, and triggers are ignored. Points closer
            // than 0.1 m count as visible without a cast, which also avoids normalizing a
            // near-zero vector.
            return delta.sqrMagnitude < 0.01f || !Physics.Raycast(origin, delta.normalized, delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }

    // ExtraSkillSlots is optional: AddSlots is kept out of line so its types
    // are only loaded where that mod is installed.
    internal static class ReyExtraSlots
    {
        internal const string Guid = "com.KingEnderBrine.ExtraSkillSlots";

        /// <summary>
        /// Checks BepInEx's loaded-plugin table by GUID.
        /// </summary>
        internal static bool Available => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid);

        internal static void Add(GameObject bodyPrefab, IList<RoR2.Skills.SkillDef> choices, IList<RoR2.Skills.SkillDef> defaults)
        {
            // Does nothing when ExtraSkillSlots is absent.
            if (!Available) return;
            AddSlots(bodyPrefab, choices, defaults);
            Template.Log.Info("Added four ExtraSkillSlots skill slots to Rey.");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void AddSlots(GameObject bodyPrefab, IList<RoR2.Skills.SkillDef> choices, IList<RoR2.Skills.SkillDef> defaults)
        {
            RoR2.GenericSkill[] slots = new RoR2.GenericSkill[4];
            for (int i = 0; i < 4; i++)
            {
                slots[i] = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "Extra" + (i + 1), "Extra" + (i + 1), false);
                // Defaults are cycled by slot index. With two defaults, the slots start with d0,
                // d1, d0, d1.
                RoR2.Skills.SkillDef first = defaults[i % defaults.Count];
                // Each family lists its default first, then every other choice. The default is
                // filtered out of the choices so it does not appear twice.
                Skills.AddSkillsToFamily(slots[i].skillFamily, new[] { first }.Concat(choices.Where(c => c != first)).ToArray());
            }
            // Reuses a locator already on the prefab, or adds one.
            var locator = bodyPrefab.GetComponent<ExtraSkillSlots.ExtraSkillLocator>() ?? bodyPrefab.AddComponent<ExtraSkillSlots.ExtraSkillLocator>();
            locator.extraFirst = slots[0];
            locator.extraSecond = slots[1];
            locator.extraThird = slots[2];
            locator.extraFourth = slots[3];
        }
    }

    // Force Dash: invincible while it lasts, with afterimages trailing behind.
    // Nearby enemies are flung outward and enemy projectiles turned back.
    internal sealed class ForceDashField
    {
        /// <summary>
        /// Each enemy is pushed once and each projectile deflected once for the life of this
        /// object. Nothing here clears these sets.
        /// </summary>
        readonly HashSet<HealthComponent> pushed = new HashSet<HealthComponent>();
        readonly HashSet<RoR2.Projectile.ProjectileController> deflected = new HashSet<RoR2.Projectile.ProjectileController>();
        const float AfterimageInterval = 0.035f;

        /// <summary>
        /// A single static buffer serves every field. Beyond 64 colliders in one sweep, the extra
        /// projectiles are ignored for that call.
        /// </summary>
        static readonly Collider[] overlap = new Collider[64];
        float nextAfterimage;
        bool shielded;

        internal void Begin(CharacterBody body)
        {
            // The shielded flag stops the invincibility buff from being added twice. End uses the
            // same flag to remove only a buff that Begin actually added.
            if (NetworkServer.active && body && !shielded)
            {
                body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                shielded = true;
            }
        }

        internal void End(CharacterBody body)
        {
            if (shielded && body && NetworkServer.active) body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
            shielded = false;
        }

        internal void Repel(CharacterBody body)
        {
            // Runs only on the server, for a living caster.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            float radius = Plugin.DashPushRadius.Value;
            Vector3 center = body.corePosition;
            // A caster without a team component is treated as Player team.
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;

            // The loop walks a copy, so changes to the live body list during the loop do not
            // affect it.
            foreach (var other in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && other.teamComponent.teamIndex == team) continue;
                Vector3 offset = other.corePosition - center;
                // The range check comes before the set add, so only bodies inside the radius are
                // recorded as pushed.
                if (offset.sqrMagnitude > radius * radius || !pushed.Add(other.healthComponent)) continue;

                Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
                // The push is horizontal outward with a 0.45 upward lift. An enemy straight above
                // or below the caster is thrown along the caster's forward direction instead.
                Vector3 direction = (flat.sqrMagnitude > 0.01f ? flat.normalized : body.transform.forward) + Vector3.up * 0.45f;
                // Strength falls from full at the center to half at the edge. With radius 8 and
                // speed 30, an enemy 4 m away gets 0.75 × 30 = 22.5, and a boss gets 22.5 × 0.35 =
                // 7.875.
                float strength = Mathf.Lerp(1f, 0.5f, offset.magnitude / radius) * Plugin.DashPushSpeed.Value * (other.isBoss ? Plugin.BossScale.Value : 1f);
                var motor = other.GetComponent<IPhysMotor>();
                if (motor != null && !other.healthComponent.IsImmuneToPhysicsForces())
                    other.healthComponent.TakeDamageForce((direction.normalized * strength - motor.velocity) * motor.mass, true, true);
            }

            // Collide includes trigger colliders on the projectile layer.
            int count = Physics.OverlapSphereNonAlloc(center, radius, overlap, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                // The controller may sit on a parent of the collider that was hit.
                var projectile = overlap[i] ? overlap[i].GetComponentInParent<RoR2.Projectile.ProjectileController>() : null;
                if (!projectile || deflected.Contains(projectile)) continue;
                var filter = projectile.teamFilter;
                if (!filter || filter.teamIndex == team) continue;
                // The projectile is recorded before Deflect runs, so later sweeps skip it.
                deflected.Add(projectile);
                Deflect(projectile, body, center);
            }
        }

        static void Deflect(RoR2.Projectile.ProjectileController projectile, CharacterBody body, Vector3 center)
        {
            // Sends the projectile straight away from the caster's center, falling back to the
            // caster's forward direction when the two overlap.
            Vector3 direction = projectile.transform.position - center;
            if (direction.sqrMagnitude < 0.01f) direction = body.transform.forward;
            direction.Normalize();

            // The projectile takes the caster's team and owner, and then counts as the caster's
            // own projectile.
            projectile.teamFilter.teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            projectile.owner = body.gameObject;
            projectile.transform.rotation = Util.QuaternionSafeLookRotation(direction);
            var rigidbody = projectile.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                // Speed is floored at 20: a projectile moving at 5 leaves at 20, while one moving
                // at 40 keeps 40.
                float speed = Mathf.Max(rigidbody.velocity.magnitude, 20f);
                rigidbody.velocity = direction * speed;
            }
            var simple = projectile.GetComponent<RoR2.Projectile.ProjectileSimple>();
            if (simple) simple.desiredForwardSpeed = Mathf.Max(simple.desiredForwardSpeed, 20f);
            var target = projectile.GetComponent<RoR2.Projectile.ProjectileTargetComponent>();
            // Drops its previous target.
            if (target) target.target = null;
        }

        internal void Blur(Transform model, float time)
        {
            // Allows at most one afterimage per 0.035 s, roughly 28 per second, timed against the
            // time the caller passes in.
            if (time < nextAfterimage || !model) return;
            nextAfterimage = time + AfterimageInterval;
            ReyAfterimage.Spawn(model);
        }
    }

    // A pale frozen copy of Rey's visible mesh that fades out quickly.
    internal sealed class ReyAfterimage : MonoBehaviour
    {
        const float Life = 0.28f;
        static readonly Color Gold = new Color(1f, 0.78f, 0.35f);
        static readonly Color Red = new Color(1f, 0.1f, 0.07f);
        /// <summary>
        /// One property block is shared by all ghosts. Fade reads each renderer's block into it
        /// before writing, so the reuse is harmless.
        /// </summary>
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// The material is built lazily on first use and shared by every ghost. The warned flag
        /// limits the missing-shader warning to one log line.
        /// </summary>
        static Material material;
        static bool warned;
        Color tint;
        Mesh mesh;
        MeshRenderer meshRenderer;
        float born;

        internal static void Spawn(Transform model)
        {
            if (!material)
            {
                var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                if (!shader)
                {
                    if (!warned) Template.Log.Warning("No shader for Force Dash afterimages.");
                    warned = true;
                    return;
                }
                material = new Material(shader) { name = "RayRiskAfterimage" };
            }
            var skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.name == "RayRiskBody");
            // Only the renderer named RayRiskBody is copied. Nothing is spawned while it is not
            // visible.
            if (!skinned || !skinned.isVisible) return;

            var mesh = new Mesh { name = "RayRiskAfterimage" };
            // BakeMesh freezes the current skinned pose into a new mesh, which this ghost owns and
            // frees in OnDestroy.
            skinned.BakeMesh(mesh);
            var copy = new GameObject("RayRiskAfterimage");
            copy.transform.SetPositionAndRotation(skinned.transform.position, skinned.transform.rotation);
            // The copy is a root object, so using lossyScale as its local scale keeps it the same
            // size in the world.
            copy.transform.localScale = skinned.transform.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var ghost = copy.AddComponent<ReyAfterimage>();
            var rey = model.GetComponentInChildren<ReyHenryModel>();
            ghost.tint = rey && rey.Dark ? Red : Gold;
            ghost.mesh = mesh;
            ghost.meshRenderer = renderer;
            ghost.born = Time.time;
            // Applying full opacity at once means the ghost's first frame is not drawn with unset
            // colors.
            ghost.Fade(1f);
        }

        void Fade(float amount)
        {
            // Both _TintColor and _Color are set, so the fade shows up under either the additive
            // particle shader or the Sprites/Default fallback.
            Color emission = tint * (0.55f * amount);
            emission.a = 0.5f * amount;
            meshRenderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", emission);
            block.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 0.45f * amount));
            meshRenderer.SetPropertyBlock(block);
        }

        void Update()
        {
            // The remaining life drops from 1 to 0 over 0.28 s and is squared before fading. At
            // 0.14 s, left is 0.5 and the opacity scale is 0.25.
            float left = 1f - (Time.time - born) / Life;
            if (left <= 0f) { Destroy(gameObject); return; }
            Fade(left * left);
        }

        /// <summary>
        /// Frees the baked mesh, which would otherwise outlive the ghost.
        /// </summary>
        void OnDestroy() { if (mesh) Destroy(mesh); }
    }
}
