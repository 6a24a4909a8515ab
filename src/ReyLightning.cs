using Shadow.RayRisk.Template;
using Shadow.RayRisk.Template.Modules;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Linq;

namespace Shadow.RayRisk
{
    // Shared pieces for the lightning side: the sword slash, the hand spark and
    // tracer of the gun, and the sky strike. The sky strike's impact is vanilla
    // lightning cloned and recolored red.
    internal static partial class ReyLightning
    {
        internal static GameObject SwingEffect;
        internal static GameObject SlashImpact;
        internal static GameObject StrikeImpact;
        internal static GameObject HandSpark;
        internal static GameObject Tracer;
        internal static NetworkSoundEventDef SwordImpactSound;
        private static Texture2D redRamp;

        internal static void Load(AssetBundle bundle)
        {
            SwingEffect = Asset.LoadEffect(bundle, "HenrySwordSwingEffect", true);
            SlashImpact = Asset.LoadEffect(bundle, "ImpactHenrySlash", "", false);
            SwordImpactSound = Content.CreateAndAddNetworkSoundEventDef("Play_merc_sword_impact");

            // The strike impact is a vanilla lightning effect cloned and recolored
            // red. Cloned to its own name so the shared original is never modified.
            GameObject vanillaStrike = LoadVanilla("Prefabs/Effects/ImpactEffects/LightningStrikeImpact");
            // Any failure while recoloring falls back to the original blue effect rather than
            // leaving the strike with none.
            try
            {
                StrikeImpact = Redden(vanillaStrike, "RayRiskRedLightningStrike");
            }
            catch (System.Exception e)
            {
                Log.Warning("Could not make the red Lightning Strike effect; using the blue one. " + e.Message);
                StrikeImpact = vanillaStrike;
            }
            HandSpark = LoadVanilla("Prefabs/Effects/MuzzleFlashes/MuzzleflashMageLightning");
            Tracer = LoadVanilla("Prefabs/Effects/Tracers/TracerGoldGat");
        }

        // Clones a vanilla lightning effect and retints every particle, line, trail,
        // light and material from blue hues into red. The original asset is never
        // touched.
        private static GameObject Redden(GameObject source, string name)
        {
            // A missing source gives null, not an exception. StrikeImpact is then null and strikes
            // spawn no effect.
            if (!source) return null;
            GameObject copy = source.InstantiateClone(name, false);
            Color red = new Color(1f, 0.08f, 0.05f);

            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                main.startColor = Tint(main.startColor, red);
                var col = p.colorOverLifetime;
                // A disabled color-over-lifetime module is left alone.
                if (col.enabled) col.color = Tint(col.color, red);
            }
            foreach (LineRenderer lr in copy.GetComponentsInChildren<LineRenderer>(true))
            {
                lr.startColor = Recolor(lr.startColor, red);
                lr.endColor = Recolor(lr.endColor, red);
            }
            foreach (TrailRenderer tr in copy.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.startColor = Recolor(tr.startColor, red);
                tr.endColor = Recolor(tr.endColor, red);
            }
            foreach (Light l in copy.GetComponentsInChildren<Light>(true)) l.color = red;

            // Each material is copied: a color ramp held in _RemapTex is swapped for a
            // red one, and the direct color properties are tinted red.
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array, and edits to it only take effect once it is
                // assigned back below.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty material slots stay as they are.
                    if (!mats[i]) continue;
                    // Each slot gets a new Material, so the vanilla material shared by other
                    // effects keeps its blue.
                    Material mat = new Material(mats[i]);
                    mat.name = mats[i].name + "Red";
                    // Every recolored material shares the one ramp texture.
                    if (mat.HasProperty("_RemapTex")) mat.SetTexture("_RemapTex", RedRamp());
                    if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", Recolor(mat.GetColor("_TintColor"), red));
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", Recolor(mat.GetColor("_Color"), red));
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Recolor(mat.GetColor("_EmissionColor"), red));
                    mats[i] = mat;
                }
                r.sharedMaterials = mats;
            }

            // Registered as an effect def so EffectManager can spawn it by prefab.
            Content.CreateAndAddEffectDef(copy);
            return copy;
        }

        // Blue/white lightning to red while preserving brightness, with the hot
        // white core faded toward a red flare.
        private static Color Recolor(Color c, Color red)
        {
            // Brightness is kept as the highest channel. The Max with 0.0001 below stops black
            // from dividing by zero, and black stays black.
            float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Saturation test: the ratio of lowest to highest channel is near 1 only for whitish
            // colors. mix is 0 below a ratio of 0.75 and caps at 0.5 when it reaches 1, so the
            // blend toward the pale flare never exceeds 0.3. Example: pure white gives (1, 0.22,
            // 0.19), while (0.5, 0.7, 1) gives plain red (1, 0.08, 0.05).
            float mix = Mathf.Clamp01(((Mathf.Min(c.r, Mathf.Min(c.g, c.b)) / Mathf.Max(v, 0.0001f)) - 0.75f) * 2f);
            Color o = Color.Lerp(red * v, new Color(v, v * 0.55f, v * 0.5f), mix * 0.6f);
            // Alpha passes through, so fades are unchanged.
            o.a = c.a;
            return o;
        }

        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, Color red)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Recolor(g.color, red));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Recolor(g.colorMin, red), Recolor(g.colorMax, red));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(g.gradient, red));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin, red), Tint(g.gradientMax, red));
            }
            // Any other gradient mode is returned unchanged.
            return g;
        }

        private static Gradient Tint(Gradient g, Color red)
        {
            if (g == null) return null;
            var copy = new Gradient();
            // Only the color keys are recolored; the alpha keys are reused so the fade shape stays
            // the same. A new Gradient is built, leaving the original untouched.
            copy.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Recolor(k.color, red), k.time)).ToArray(), g.alphaKeys);
            copy.mode = g.mode;
            return copy;
        }

        // A 1px-tall red ramp for the lightning particles, built once: a transparent
        // base, a deep-red core and a hot red tip.
        private static Texture2D RedRamp()
        {
            if (redRamp) return redRamp;
            const int N = 256;
            var tex = new Texture2D(N, 1, TextureFormat.RGBA32, false);
            tex.name = "RayRiskRedRamp";
            // Clamped so sampling at either end does not wrap to the other.
            tex.wrapMode = TextureWrapMode.Clamp;
            redRamp = tex;
            var px = new Color[N];
            for (int i = 0; i < N; i++)
            {
                // t runs from 0 to 1 across the 256 pixels. Below 0.5 it rises from transparent to
                // deep red, up to 0.85 it brightens to hot red, and the last pixel is pale (1,
                // 0.75, 0.7).
                float t = i / (float)(N - 1);
                Color c;
                if (t < 0.5f) c = Color.Lerp(new Color(0f, 0f, 0f, 0f), new Color(0.7f, 0.02f, 0.02f, 1f), t / 0.5f);
                else if (t < 0.85f) c = Color.Lerp(new Color(0.7f, 0.02f, 0.02f, 1f), new Color(1f, 0.15f, 0.1f, 1f), (t - 0.5f) / 0.35f);
                else c = Color.Lerp(new Color(1f, 0.15f, 0.1f, 1f), new Color(1f, 0.75f, 0.7f, 1f), (t - 0.85f) / 0.15f);
                px[i] = c;
            }
            tex.SetPixels(px);
            // Apply uploads the pixels; without it the texture would render unfilled.
            tex.Apply();
            return redRamp;
        }

        private static GameObject LoadVanilla(string path)
        {
            GameObject e = LegacyResourcesAPI.Load<GameObject>(path);
            if (!e) Log.Warning("Missing vanilla effect " + path + "; that lightning effect will be skipped.");
            return e;
        }

        // A muzzle spark at a hand; `child` names a locator on the owner's model.
        internal static void Spark(GameObject owner, string child)
        {
            if (HandSpark)
                EffectManager.SimpleMuzzleFlash(HandSpark, owner, child, false);
        }

        // Gathers up to `count` living enemies ahead of the caster, nearest first,
        // skipping any already hit so one sweep never strikes the same body twice.
        internal static List<HurtBox> FindEnemies(CharacterBody body, Vector3 origin, Vector3 direction, float range, float angle, int count, ICollection<HealthComponent> exclude = null)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = origin,
                searchDirection = direction,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
            };
            // A body without a team component searches as the Player team.
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player);
            // Narrow cones rank by angle as well as distance; wide ones rank by distance alone.
            search.sortMode = angle < 90f ? BullseyeSearch.SortMode.DistanceAndAngle : BullseyeSearch.SortMode.Distance;
            search.filterByLoS = true;
            // One hurtbox per body, so a target cannot be counted twice in one search.
            search.filterByDistinctEntity = true;
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            // Dead foes and excluded bodies are filtered out before Take, so they never use up the
            // count. A count of 0 returns an empty list.
            return search.GetResults().Where(h => h && h.healthComponent && h.healthComponent.alive && (exclude == null || !exclude.Contains(h.healthComponent))).Take(count).ToList();
        }

        // A point on my model, found through the body's ModelLocator; the body's
        // core when the child is missing.
        internal static Vector3 ChildPosition(EntityState state, string child)
        {
            ModelLocator locator = state.outer ? state.outer.GetComponent<ModelLocator>() : null;
            Transform model = locator ? locator.modelTransform : null;
            ChildLocator children = model ? model.GetComponent<ChildLocator>() : null;
            Transform target = children ? children.FindChild(child) : null;
            CharacterBody body = state.outer ? state.outer.GetComponent<CharacterBody>() : null;
            // With neither a child nor a body, the world origin is returned.
            return target ? target.position : (body ? body.corePosition : Vector3.zero);
        }
    }

    // Melee: the swing swaps between the left and right slash on each click,
    // with a saber trail over the swing.
    public sealed class SaberSlash : Shadow.RayRisk.Template.Modules.BaseStates.BaseMeleeAttack
    {
        private ReyHenryModel rig;

        public override void OnEnter()
        {
            hitboxGroupName = "SwordGroup";
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
            damageCoefficient = Plugin.SaberDamage.Value;
            procCoefficient = 1f;
            pushForce = 300f;
            bonusForce = Vector3.zero;
            baseDuration = 1f;
            attackStartPercentTime = 0.2f;
            attackEndPercentTime = 0.4f;
            earlyExitPercentTime = 0.6f;
            hitStopDuration = 0.012f;
            attackRecoil = 0.5f;
            hitHopVelocity = 4f;
            swingSoundString = "Play_merc_sword_swing";
            // Alternate which hand the slash comes from.
            muzzleString = (swingIndex % 2 == 0) ? "SwingLeft" : "SwingRight";
            playbackRateParam = "Slash.playbackRate";
            // No swing effect: the saber trail does the selling instead.
            swingEffectPrefab = null;
            hitEffectPrefab = ReyLightning.SlashImpact;
            impactSound = ReyLightning.SwordImpactSound
                ? ReyLightning.SwordImpactSound.index
                : NetworkSoundEventIndex.Invalid;
            base.OnEnter();
        }

        // Two slashes to choose from, alternating on each swing.
        protected override void PlayAttackAnimation()
        {
            // Even swings play Slash1 and odd swings Slash2, crossfading over a tenth of the
            // duration.
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex % 2), playbackRateParam, duration, 0.1f * duration);
        }

        protected override void PlaySwingEffect()
        {
            // no swing effect; the saber trail does the swinging
        }

        private ReyHenryModel Rig()
        {
            if (!rig)
            {
                Transform model = GetModelTransform();
                rig = model ? model.GetComponentInChildren<ReyHenryModel>() : null;
            }
            return rig;
        }

        // The saber trail: switched on as the blade makes its arc and off when the
        // attack ends.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The trail shows from 10% to 50% of the duration, bracketing the 20 to 40% hit
            // window. At a duration of 1s that is 0.1 to 0.5s.
            if (Rig()) rig.SetSaberTrail(stopwatch >= duration * 0.1f && stopwatch <= duration * 0.5f);
        }

        public override void OnExit()
        {
            // Switched off here as well, so an interrupted swing never leaves the trail on.
            if (Rig()) rig.SetSaberTrail(false);
            base.OnExit();
        }
    }

    // Fires the pistol and arcs lightning into the first foe in line, bouncing once.
    public sealed class LightningShot : BaseSkillState
    {
        private const float BaseDuration = 0.6f;
        private const float Range = 256f;

        private float duration;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.1, so duration never exceeds 6s. An attack speed of 2
            // gives 0.3s.
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            characterBody.SetAimTimer(2f);

            PlayAnimation("LeftArm, Override", "ShootGun", "ShootGun.playbackRate", 1.8f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fires on the first tick only.
            if (!fired) Fire();
            // Only the authority ends the state.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            fired = true;
            characterBody.AddSpreadBloom(1.5f);
            EffectManager.SimpleMuzzleFlash(FirePistol2.muzzleEffectPrefab, gameObject, "Muzzle", false);
            ReyLightning.Spark(gameObject, "Muzzle");
            RoR2.Util.PlaySound("Play_commando_M1", gameObject);
            RoR2.Util.PlaySound("Play_mage_m1_cast_lightning", gameObject);
            if (isAuthority) AddRecoil(-3f, -6f, -1.5f, 1.5f);

            // Everything above plays on every peer; the damage and the tracer are server-only.
            if (!NetworkServer.active) return;
            Ray aim = GetAimRay();
            Vector3 muzzle = ReyLightning.ChildPosition(this, "Muzzle");
            bool crit = RollCrit();

            // A 4 degree cone and one target. A hit sends the arc and skips the tracer.
            HurtBox first = ReyLightning.FindEnemies(characterBody, aim.origin, aim.direction, Range, 4f, 1).FirstOrDefault();
            if (first)
            {
                ReyLightning.Arc(characterBody, muzzle, first, damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.GunDamage.Value, crit, 1, Plugin.GunChainRange.Value, LightningOrb.LightningType.Ukulele, 1f, DamageColorIndex.Default);
                return;
            }

            // Nothing ahead: a tracer out to the sky or the first wall.
            Vector3 end = Physics.Raycast(aim, out RaycastHit hit, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(Range);
            if (ReyLightning.Tracer)
                EffectManager.SpawnEffect(ReyLightning.Tracer, new EffectData { origin = end, start = muzzle }, true);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Lightning from alternating hands into the foes in the aim cone -- hold the
    // key and it keeps going, let go after a moment and it ends.
    public class ForceLightning : ForceState
    {
        protected virtual float MaxDuration { get { return Plugin.ForceLightningHold.Value; } }
        private const float MinDuration = 0.35f;
        private const float TickInterval = 0.1f;
        private int ticks;

        public override void OnEnter()
        {
            base.OnEnter();
            // Aim mode outlasts the longest hold by 0.5s.
            StartAimMode(GetAimRay(), MaxDuration + 0.5f, false);
            PlayPose(ForcePose.Lightning, GetAimRay().direction, 0f);
            RoR2.Util.PlaySound("Play_mage_m1_cast_lightning", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody) characterBody.SetAimTimer(0.5f);

            // Ticks are counted from fixedAge rather than per frame, so a long frame fires every
            // tick it skipped. Example: fixedAge 0.35 gives due 3, so ticks 1 to 3 all fire. Tick
            // 1 is the right hand, at 0.1s.
            int due = Mathf.FloorToInt(fixedAge / TickInterval);
            while (ticks < due) { ticks++; Tick(ticks % 2 == 0 ? "ReyHandL" : "ReyHandR"); }

            // Only the authority decides when the hold ends. Other peers keep ticking sparks until
            // the state exits.
            if (!isAuthority) return;
            // A tap still holds for MinDuration, 0.35s. After that, releasing the key ends it, and
            // MaxDuration ends it regardless.
            if (fixedAge >= MaxDuration || (fixedAge >= MinDuration && !IsKeyDownAuthority()))
                Finish();
        }

        private void Tick(string hand)
        {
            ReyLightning.Spark(gameObject, hand);
            // The cast sound plays on every fourth tick, so it repeats every 0.4s.
            if (ticks % 4 == 0) RoR2.Util.PlaySound("Play_mage_m1_cast_lightning", gameObject);
            if (!CanAffectEnemies) return; // spark and sound only
            Ray aim = GetAimRay();
            Vector3 origin = ReyLightning.ChildPosition(this, hand);
            float damage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.ForceLightningDamage.Value;
            // Each target rolls crit separately.
            foreach (HurtBox h in ReyLightning.FindEnemies(characterBody, aim.origin, aim.direction, ForceRange, 25f, Plugin.ForceLightningTargets.Value))
                ReyLightning.Arc(characterBody, origin, h, damage * BossMultiplier(h.healthComponent.body), RollCrit(), 0, 0f, LightningOrb.LightningType.Tesla, 0.4f, DamageColorIndex.CritHeal);
        }

        public override void OnExit()
        {
            ReleasePose(ForcePose.Lightning);
            base.OnExit();
        }
    }

    // The same lightning with its own hold time.
    public sealed class ForceLightningSecondary : ForceLightning
    {
        protected override float MaxDuration { get { return Plugin.ForceLightningSecondaryHold.Value; } }
    }

    // Special: bolts of red lightning crack down onto the aim point after a
    // short charge. An area-of-denial key; the damage is a blast.
    public sealed class LightningStrike : AimedForceState
    {
        private const float PoseDuration = 0.6f;
        private const float StrikeTime = 0.3f;
        private const float BoltInterval = 0.2f;
        private const int BoltCount = 5;
        /// <summary>
        /// 0.3 + 0.2 × 4 + 0.2 = 1.3s. Bolts land at 0.3, 0.5, 0.7, 0.9 and 1.1s, with 0.2s after
        /// the last.
        /// </summary>
        private const float Duration = StrikeTime + BoltInterval * (BoltCount - 1) + 0.2f;
        private const float MaxRange = 250f;
        private int bolts;
        private Vector3 point;

        public override void OnEnter()
        {
            base.OnEnter();
            // Commit the aim so the strike lands where the hand points.
            StartAimMode(Aim, Duration + 0.5f);
            PlayPose(ForcePose.Strike, Aim.direction, PoseDuration);
            ReyLightning.Spark(gameObject, "ReyHandR");
            RoR2.Util.PlaySound("Play_mage_m1_cast_lightning", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // A while rather than an if, so a long frame still lands every bolt that came due.
            while (bolts < BoltCount && fixedAge >= StrikeTime + bolts * BoltInterval)
            {
                // The target is fixed at the first bolt. All five land on that spot even if the
                // aim moves afterward.
                if (bolts == 0 && CanAffectEnemies) point = FindPoint();
                bolts++;
                if (CanAffectEnemies) Strike();
            }
            if (fixedAge >= Duration) Finish();
        }

        // Where on the ground the aim falls: the aim's first hit on the world or a
        // body (or the far end of the aim), then one cast down from just above it
        // onto the world. The aim point is the last resort.
        private Vector3 FindPoint()
        {
            Ray aim = Aim;
            // Bodies count as well as the world, so aiming at an enemy targets the ground beneath
            // it once the next cast runs.
            Vector3 start = Physics.Raycast(aim, out RaycastHit hit, MaxRange, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(MaxRange);
            Vector3 high = start + Vector3.up;
            // The cast starts 1 unit above the point, so a hit lying on the ground is still found,
            // and reaches up to 60 units down. With no ground in reach, the strike lands at the
            // first point, even in midair.
            if (Physics.Raycast(high, Vector3.down, out hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                start = hit.point;
            return start;
        }

        private void Strike()
        {
            float radius = Plugin.StrikeRadius.Value;
            float damage = damageStat * ForceGrowth.AbilityMultiplier(characterBody) * Plugin.StrikeDamage.Value;
            bool crit = RollCrit();
            if (ReyLightning.StrikeImpact)
                EffectManager.SpawnEffect(ReyLightning.StrikeImpact, new EffectData { origin = point, scale = radius }, true);
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = point,
                radius = radius,
                baseDamage = damage,
                baseForce = 1200f,
                bonusForce = Vector3.up * 600f,
                crit = crit,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                damageColorIndex = DamageColorIndex.CritHeal,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            RoR2.Util.PlaySound("Play_mage_m1_cast_lightning", gameObject);
        }
    }
}
