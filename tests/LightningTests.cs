/*
 * Exercises Rey's punch, saber, pistol and lightning skills in a simulated world and checks what
 * each one produces: projectiles, lightning orbs, effects, poses and the health lost by spawned
 * enemies. Each test calls World.Fresh, places enemies, gives Rey one skill through the Rey
 * helper, presses, holds or releases a slot, and advances the engine by chosen times. It then
 * reads the shared records ProjectileManager.fired, OrbManager.sent, EffectManager.spawned and
 * Engine.Errors. The wait lengths carry each skill's timing, so changing a skill's windows means
 * changing these waits. Every test ends by requiring an empty error list.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using Example;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using Shadow.RayRisk;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LightningTests
    {
        /// <summary>
        /// Spawns Rey at the origin with only the given slot set, then aims her at the given world
        /// point, so every test starts from a known facing.
        /// </summary>
        static CharacterBody Rey(Host host, string slot, string skill, Vector3 aim)
        {
            var rey = host.SpawnRey(new Dictionary<string, string> { [slot] = skill }, Vector3.zero);
            // No crits, so each hit deals its stated damage whatever the tests before drew.
            rey.baseCrit = 0f;
            // Stats are recalculated after baseCrit changes so that the zero reaches the derived
            // crit value the attacks use.
            rey.RecalculateStats();
            host.Aim(aim);
            return rey;
        }

        /// <summary>
        /// Returns the current state of the entity state machine with that custom name on Rey's
        /// object; tests use it to see whether a skill is still running.
        /// </summary>
        static EntityState State(CharacterBody rey, string machine) => EntityStateMachine.FindByCustomName(rey.gameObject, machine).state;
        /// <summary>
        /// Damage taken so far, as full health minus current health; zero means the body was never
        /// hit.
        /// </summary>
        static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;
        /// <summary>
        /// Takes the first line of the host's status text that contains "pose:", keeps the part
        /// before the first ';' and trims it, so "pose: cast PunchLeft; …" becomes "pose: cast
        /// PunchLeft".
        /// </summary>
        static string Pose(Host host) => host.Show().Split('\n').First(l => l.Contains("pose:")).Split(';')[0].Trim();
        /// <summary>
        /// Effects are matched by exact name, so a renamed effect prefab drops out of every count.
        /// </summary>
        static List<EffectManager.Spawned> Effects(string name) => EffectManager.spawned.Where(e => e.name == name).ToList();

        [Fact]
        public void SpiritPunchThrowsLeftRightThenTheFinisher()
        {
            var host = World.Fresh();
            var enemy = host.SpawnEnemy("Golem", new Vector3(0, 0, 12));
            var rey = Rey(host, "primary", "SpiritPunch", new Vector3(0, 2, 12));
            var poses = new List<string>();
            var shots = new List<(string name, float damage, float force, GameObject owner)>();
            // Each round presses, samples the pose and the newest projectile 0.2 s later, then
            // waits 0.4 s more, so presses fall 0.6 s apart and stay inside the combo window.
            for (int i = 0; i < 3; i++)
            {
                host.Press("primary");
                Engine.Advance(0.2f);
                poses.Add(Pose(host));
                var shot = ProjectileManager.fired.Last();
                var damage = shot.GetComponent<ProjectileDamage>();
                shots.Add((shot.name, damage.damage, damage.force, shot.GetComponent<ProjectileController>().owner));
                Engine.Advance(0.4f);
            }
            Engine.Advance(1f);
            Assert.Equal(new[] { "pose: cast PunchLeft", "pose: cast PunchRight", "pose: cast PunchBoth" }, poses);
            Assert.Equal(3, ProjectileManager.fired.Count);
            // Spawned projectiles carry Unity's "(Clone)" suffix, which is stripped before
            // comparing with the prefab names.
            Assert.Equal(new[] { ReyPunch.Shot.name, ReyPunch.Shot.name, ReyPunch.Finisher.name }, shots.Select(s => s.name.Replace("(Clone)", "")));
            // The finisher deals 1.5 times a plain punch (54 against 36) and pushes three times as
            // hard (600 against 200).
            Assert.Equal(new[] { 36f, 36f, 54f }, shots.Select(s => s.damage));
            Assert.Equal(new[] { 200f, 200f, 600f }, shots.Select(s => s.force));
            Assert.All(shots, s => Assert.Equal(rey.gameObject, s.owner));
            // The flash plays at the punching hand: left, right, then the right of both palms.
            var flashes = Effects(ReyPunch.Muzzle.name);
            // Rey faces +z from the origin, so a flash with negative x comes from her left hand.
            Assert.Equal(new[] { true, false, false }, flashes.Select(f => f.origin.x < 0f));
            var explosion = Assert.Single(Effects("RayRiskWhiteSoulSearchExplosionVFX"));
            // The explosion's scale must be 0.7 times the scale in its effect data, to three
            // decimals.
            Assert.Equal(0.7f * explosion.dataScale, explosion.scale, 3);
            Assert.True(Lost(enemy) > 0f);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SpiritPunchStartsOverAfterThePauseRunsOut()
        {
            var host = World.Fresh();
            Rey(host, "primary", "SpiritPunch", new Vector3(0, 2, 12));
            host.Press("primary");
            // Waiting 1.2 s after the first punch lets the combo lapse, so the next press begins
            // again with the left punch.
            Engine.Advance(1.2f);
            host.Press("primary");
            Engine.Advance(0.2f);
            Assert.Equal("pose: cast PunchLeft", Pose(host));
            // Every projectile is the plain shot, so no finisher was fired after the reset.
            Assert.All(ProjectileManager.fired, p => Assert.Equal(ReyPunch.Shot.name + "(Clone)", p.name));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SaberSwingsAlternateAndHitOncePerSwingWithHitStop()
        {
            var host = World.Fresh();
            var near = host.SpawnEnemy("Lemurian", new Vector3(0, 0, 2));
            var far = host.SpawnEnemy("Lemurian", new Vector3(0, 0, 8));
            var rey = Rey(host, "primary", "Saber", new Vector3(0, 1, 10));
            // Searches every scene object's mesh filters for the first mesh named
            // RayRiskSaberTrail; it throws if no trail exists.
            Mesh Trail() => Engine.SceneObjects.SelectMany(o => o.GetComponentsInChildren<MeshFilter>()).First(f => f.sharedMesh && f.sharedMesh.name == "RayRiskSaberTrail").sharedMesh;
            var animator = rey.modelLocator.modelTransform.GetComponentInChildren<Animator>();
            // Presses once and counts fixed ticks while the Weapon machine stays in SaberSlash.
            // The trail must have vertices at tick 15 and must be empty once the swing ends. It
            // returns the swing's length in ticks.
            int Swing()
            {
                host.Press("primary");
                int steps = 1;
                for (; State(rey, "Weapon") is SaberSlash; steps++)
                {
                    Engine.Advance(Time.fixedDeltaTime);
                    if (steps == 15) Assert.NotEmpty(Trail().vertices);
                }
                Assert.Empty(Trail().vertices);
                return steps;
            }
            int first = Swing();
            Assert.Contains("Slash1", animator.states.Values);
            // The near enemy lost exactly one hit's damage, so a swing strikes a body once, and
            // the enemy 8 m away is out of reach.
            Assert.Equal(rey.damage * Plugin.SaberDamage.Value, Lost(near), 3);
            Assert.Equal(0f, Lost(far));
            Assert.Contains("Play_merc_sword_impact", Util.playedSounds);
            // Moving the near enemy 30 m away makes the second swing hit nothing.
            near.transform.position = new Vector3(0, 0.9f, 30);
            // The miss runs one tick shorter than the first swing, so the hit's hit stop added one
            // tick.
            Assert.Equal(first - 1, Swing());
            Assert.Contains("Slash2", animator.states.Values);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LightningPistolStrikesTheEnemyAheadAndJumpsOnce()
        {
            var host = World.Fresh();
            var ahead = host.SpawnEnemy("Lemurian", new Vector3(0, 0, 20));
            var beyond = host.SpawnEnemy("Lemurian", new Vector3(0, 0, 60));
            var left = host.SpawnEnemy("Lemurian", new Vector3(-8, 0, 20));
            var right = host.SpawnEnemy("Lemurian", new Vector3(8, 0, 21));
            var rey = Rey(host, "secondary", "LightningGun", new Vector3(0, 0.9f, 20));
            host.Press("secondary");
            Engine.Advance(0.5f);
            float damage = rey.damage * Plugin.GunDamage.Value;
            // The bolt strikes the enemy on the aim line, and its single jump goes to the nearer
            // neighbour: left is 8 m from it and right about 8.06 m. The enemy 60 m out and the
            // right one take nothing.
            Assert.Equal(new[] { damage, 0f, damage, 0f }, new[] { ahead, beyond, left, right }.Select(Lost));
            var orbs = OrbManager.sent.Cast<LightningOrb>().ToList();
            Assert.Equal(2, orbs.Count);
            Assert.Equal(rey.gameObject, orbs[0].attacker);
            // The second orb starts at the first target, so it is the jump and not a second shot
            // from Rey.
            Assert.Equal(ahead.transform.position, orbs[1].origin);
            // A shot that hits an enemy draws no tracer.
            Assert.Empty(Effects("TracerGoldGat"));
            Assert.Empty(Engine.Errors);
        }

        // With nobody in the 4 degree cone, a tracer runs to the ground the aim meets, or 256 m out.
        [Theory]
        [InlineData(0f, 0f, 30f)]
        [InlineData(0f, 40f, 30f)]
        public void LightningPistolWithNobodyAheadDrawsATracer(float x, float y, float z)
        {
            var host = World.Fresh();
            var aside = host.SpawnEnemy("Lemurian", new Vector3(10, 0, 20));
            var target = new Vector3(x, y, z);
            var rey = Rey(host, "secondary", "LightningGun", target);
            var origin = rey.inputBank.aimOrigin;
            host.Press("secondary");
            Engine.Advance(0.5f);
            var tracer = Assert.Single(Effects("TracerGoldGat"));
            // Aiming at (0,0,30) meets the ground, so the tracer ends at that point. Aiming at
            // (0,40,30) meets nothing, so it ends 256 m along the aim from Rey's aim origin.
            var expected = y == 0f ? target : origin + (target - origin).normalized * 256f;
            Assert.True(Vector3.Distance(expected, tracer.origin) < 0.05f, tracer.origin.ToString());
            Assert.Empty(OrbManager.sent);
            // The bystander at (10,0,20) sits about 27 degrees off the aim line and is left alone.
            Assert.Equal(0f, Lost(aside));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ForceLightningStrikesTheNearestEnemiesEveryTenthFromAlternatingHands()
        {
            var host = World.Fresh();
            // Enemy i stands at x = i−2 and z = 10+i, so its distance grows with i and enemy 4 is
            // the farthest.
            var enemies = Enumerable.Range(0, 5).Select(i => host.SpawnEnemy("Lemurian", new Vector3(i - 2, 0, 10 + i))).ToList();
            var rey = Rey(host, "special", "ForceLightning", new Vector3(0, 1, 12));
            host.Hold("special");
            // Holding for 0.61 s covers six tenth-second ticks, and 0.2 s after release the
            // channel must have ended.
            Engine.Advance(0.61f);
            Assert.IsType<ForceLightning>(State(rey, "RayRiskForceChannel"));
            host.Release("special");
            Engine.Advance(0.2f);
            Assert.IsNotType<ForceLightning>(State(rey, "RayRiskForceChannel"));
            var orbs = OrbManager.sent.Cast<LightningOrb>().ToList();
            int targets = Plugin.ForceLightningTargets.Value;
            // Each of the six ticks sends one orb per configured target.
            Assert.Equal(6 * targets, orbs.Count);
            Assert.All(orbs, o => Assert.Equal(rey.damage * Plugin.ForceLightningDamage.Value, o.damageValue, 3));
            // Tick 1 comes from the right hand, tick 2 from the left, and so on.
            Assert.Equal(new[] { true, false, true, false, true, false }, Enumerable.Range(0, 6).Select(t => orbs[t * targets].origin.x > 0f));
            // Targets are picked nearest first, so the farthest enemy is the one left untouched.
            Assert.Equal(0f, Lost(enemies[4]));
            Assert.All(enemies.Take(4), e => Assert.True(Lost(e) > 0f));
            Assert.Empty(Engine.Errors);
        }

        // A tap lasts 0.35 s; a hold ends at the slot's limit.
        [Theory]
        [InlineData("secondary", "ForceLightningSecondary", false, 0.35f)]
        [InlineData("secondary", "ForceLightningSecondary", true, 4f)]
        [InlineData("special", "ForceLightning", true, 8f)]
        public void ForceLightningLastsATapOrUpToTheHoldLimit(string slot, string skill, bool hold, float end)
        {
            var host = World.Fresh();
            var rey = Rey(host, slot, skill, new Vector3(0, 1, 12));
            // The special variant runs on its own RayRiskForceChannel machine, and the secondary
            // variant runs on Weapon2.
            var machine = slot == "special" ? "RayRiskForceChannel" : "Weapon2";
            if (hold) host.Hold(slot); else host.Press(slot);
            // The state is checked 0.06 s before the expected end and again 0.04 s after it. The
            // release only comes afterwards, so a hold is ended by the limit and not by the
            // release.
            Engine.Advance(end - 0.06f);
            // Assignable checks accept ForceLightning or any state derived from it.
            Assert.IsAssignableFrom<ForceLightning>(State(rey, machine));
            Engine.Advance(0.1f);
            Assert.IsNotAssignableFrom<ForceLightning>(State(rey, machine));
            host.Release(slot);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LightningStrikeDropsFiveRedStunningBoltsOnTheEnemyAimedAt()
        {
            var host = World.Fresh();
            var aimed = host.SpawnEnemy("Golem", new Vector3(0, 0, 20));
            var near = host.SpawnEnemy("Golem", new Vector3(6, 0, 20));
            var far = host.SpawnEnemy("Golem", new Vector3(20, 0, 20));
            Rey(host, "special", "LightningStrike", new Vector3(0, 2, 20));
            host.Press("special");
            var bolts = new List<int>();
            // The cumulative waits reach 0.26, 0.38, 0.58, 0.98 and 1.58 s. The counts 0, 1, 2, 4,
            // 5 place the first bolt after 0.26 s and the last by 1.58 s.
            foreach (float wait in new[] { 0.26f, 0.12f, 0.2f, 0.4f, 0.6f })
            {
                Engine.Advance(wait);
                bolts.Add(Effects(ReyLightning.StrikeImpact.name).Count);
            }
            Assert.Equal(new[] { 0, 1, 2, 4, 5 }, bolts);
            Assert.Equal("RayRiskRedLightningStrike", ReyLightning.StrikeImpact.name);
            var light = ReyLightning.StrikeImpact.GetComponentInChildren<Light>();
            // The impact light must be mostly red with little blue.
            Assert.True(light.color.r > 0.9f && light.color.b < 0.2f);
            Assert.All(Effects(ReyLightning.StrikeImpact.name), e => Assert.Equal(Plugin.StrikeRadius.Value, e.scale));
            // The golem 6 m from the target is hit and stunned as well, while the one 20 m away is
            // untouched, so the blast reaches the first but not the second.
            Assert.All(new[] { aimed, near }, e => Assert.True(Lost(e) > 0f && e.HasBuff(ForceStun.Stunned)));
            Assert.Equal(0f, Lost(far));
            Assert.Empty(Engine.Errors);
        }

        // The bolts land on the ground under the enemy aimed at, on the ground aimed at, or in midair 250 m out.
        [Theory]
        [InlineData(true, 0f, 2f, 20f)]
        [InlineData(false, 5f, 0f, 15f)]
        [InlineData(false, 0f, 300f, 10f)]
        public void LightningStrikeLandsUnderTheCrosshair(bool enemy, float x, float y, float z)
        {
            var host = World.Fresh();
            if (enemy) host.SpawnEnemy("Golem", new Vector3(x, 0, z));
            var rey = Rey(host, "special", "LightningStrike", new Vector3(x, y, z));
            // The aim ray is recorded before the press so the midair case can compute the 250 m
            // point.
            var aim = new Ray(rey.inputBank.aimOrigin, new Vector3(x, y, z) - rey.inputBank.aimOrigin);
            host.Press("special");
            // Re-aiming right after the press must not move the bolts, so the target is fixed when
            // the skill starts.
            host.Aim(new Vector3(30, 0, 0));
            Engine.Advance(1.5f);
            var points = Effects(ReyLightning.StrikeImpact.name).Select(e => e.origin).ToList();
            Assert.Equal(5, points.Count);
            // All five bolts must share one landing point.
            var point = Assert.Single(points.Distinct());
            if (y > 100f) Assert.True(Vector3.Distance(aim.GetPoint(250f), point) < 0.05f, point.ToString());
            else
            {
                Assert.Equal(0f, point.y, 3);
                // On the ground, the point keeps the aimed x and may fall up to 1.5 m short of the
                // aimed z, but never beyond it.
                Assert.True(Mathf.Abs(point.x - x) < 0.05f && point.z <= z + 0.05f && point.z > z - 1.5f, point.ToString());
            }
            Assert.Empty(Engine.Errors);
        }
    }
}
