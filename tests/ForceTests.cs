/*
 * Drives the force skills of the player body end to end. Each test starts a fresh world, spawns
 * enemies at fixed spots, maps one skill slot to a variant, aims, presses or holds that slot and
 * advances engine time. Results are read back from health, motor velocity, positions, buffs, state
 * machines, generated meshes and static hit counters. Shared Plugin settings and the static damage
 * event are restored in finally blocks. The network tests carry a ForcePull cast through
 * NetworkWriter and NetworkReader into a state run without authority.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using RoR2;
using Shadow.RayRisk;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class ForceTests
    {
        /// <summary>
        /// Spawns the player body at the origin with the given slot mapped to the given variant, so
        /// a press of that slot fires the skill under test.
        /// </summary>
        static CharacterBody Rey(Host host, string slot, string variant) => host.SpawnRey(new Dictionary<string, string> { [slot] = variant }, Vector3.zero);
        static CharacterBody Enemy(Host host, float x, float z, string name = "Lemurian", bool boss = false) => host.SpawnEnemy(name, new Vector3(x, 0, z), boss);

        static bool Hurt(CharacterBody body) => body.healthComponent.health < body.healthComponent.fullHealth;

        /// <summary>
        /// Requires no damage and an exactly zero velocity, so even a slight push counts as a
        /// touch.
        /// </summary>
        static void Untouched(CharacterBody body)
        {
            Assert.False(Hurt(body));
            Assert.Equal(Vector3.zero, body.characterMotor.velocity);
        }

        /// <summary>
        /// True when any scene object has, somewhere in its children, a mesh with this name and at
        /// least one vertex; an empty mesh of the right name fails.
        /// </summary>
        static bool MeshMade(string name) => Engine.SceneObjects.SelectMany(o => o.GetComponentsInChildren<MeshFilter>())
            .Any(f => f.sharedMesh && f.sharedMesh.name == name && f.sharedMesh.vertices.Length > 0);

        static EntityStateMachine Machine(CharacterBody body, string name) => EntityStateMachine.FindByCustomName(body.gameObject, name);

        // Force Pull and Force Push

        [Theory]
        [InlineData("primary", "Skill0")]
        [InlineData("secondary", "ForcePullSecondary")]
        public void PullDrawsTheAimedEnemyInAndDamagesIt(string slot, string variant)
        {
            var host = World.Fresh();
            CharacterBody aimed = Enemy(host, 0, 10), behind = Enemy(host, 0, -10);
            var rey = Rey(host, slot, variant);
            host.Aim(aimed.corePosition);
            host.Press(slot);
            // A positive dot product with the line from the enemy to the body means the velocity
            // points back toward the caster, as a pull must.
            Assert.True(Vector3.Dot(aimed.characterMotor.velocity, rey.corePosition - aimed.corePosition) > 0f);
            Assert.True(Hurt(aimed));
            Untouched(behind);
            Assert.True(MeshMade("RayRiskWind"));
            // Each test ends with this check, so anything Engine.Errors gathered during the run
            // fails the test even when the behaviour checks pass.
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PullTakesOnlyEnemiesWithinSixDegreesOfTheCrosshair()
        {
            var host = World.Fresh();
            // Seen along +z from the origin, 0.8 at distance 10 sits about 4.6 degrees off the
            // crosshair and -1.3 about 7.4, one on each side of the six-degree limit.
            CharacterBody inside = Enemy(host, 0.8f, 10), outside = Enemy(host, -1.3f, 10);
            Rey(host, "primary", "Skill0");
            host.Aim(new Vector3(0, inside.corePosition.y, 10));
            host.Press("primary");
            Assert.True(Hurt(inside));
            Untouched(outside);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PullSpeedGrowsWithDistanceAndBossesGetBossScale()
        {
            var host = World.Fresh();
            // All four stand on the aim line; the boss shares middle's spot, so the expected
            // speeds 14, 28 and 42 at distances 6, 10 and 30 apply to the others, and any
            // difference between boss and middle comes from BossScale alone.
            CharacterBody near = Enemy(host, 0, 6), middle = Enemy(host, 0, 10), boss = Enemy(host, 0, 10, "Lemurian", true), far = Enemy(host, 0, 30);
            Rey(host, "primary", "Skill0");
            host.Aim(middle.corePosition);
            host.Press("primary");
            float scale = Plugin.BossScale.Value;
            Assert.InRange(near.characterMotor.velocity.magnitude, 13.8f, 14.2f);
            Assert.InRange(middle.characterMotor.velocity.magnitude, 27.8f, 28.2f);
            Assert.InRange(far.characterMotor.velocity.magnitude, 41.8f, 42.2f);
            Assert.InRange(boss.characterMotor.velocity.magnitude, 28f * scale - 0.2f, 28f * scale + 0.2f);
            float lost = middle.healthComponent.fullHealth - middle.healthComponent.health;
            Assert.InRange(boss.healthComponent.fullHealth - boss.healthComponent.health, lost * scale - 0.01f, lost * scale + 0.01f);
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData("primary", "ForcePushPrimary")]
        [InlineData("secondary", "Skill1")]
        public void PushThrowsEveryEnemyOutwardWithOnHitEffects(string slot, string variant)
        {
            var host = World.Fresh();
            // The far enemy is about 36 away, behind and off to the side, and no aim is set, so a
            // push must reach in every direction.
            CharacterBody near = Enemy(host, 4, 0), far = Enemy(host, -20, -30);
            var rey = Rey(host, slot, variant);
            // The counters are static and keep counting across tests, so they are read as a
            // baseline; a rise of exactly 2 means each of the two enemies was hit once.
            int enemyHits = GlobalEventManager.onHitEnemyCount, allHits = GlobalEventManager.onHitAllCount;
            host.Press(slot);
            foreach (var enemy in new[] { near, far })
            {
                Assert.True(Hurt(enemy));
                Assert.True(Vector3.Dot(enemy.characterMotor.velocity, enemy.corePosition - rey.corePosition) > 0f);
                Assert.True(enemy.characterMotor.velocity.y > 0f);
            }
            Assert.Equal(enemyHits + 2, GlobalEventManager.onHitEnemyCount);
            Assert.Equal(allHits + 2, GlobalEventManager.onHitAllCount);
            Assert.True(MeshMade("RayRiskWind"));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PushSpeedFallsFrom36NearToNear14AtTheEdgeOfRange()
        {
            var host = World.Fresh();
            var enemies = new[] { 2f, 40f, 79f, 81f }.Select(x => Enemy(host, x, 0)).ToArray();
            Rey(host, "secondary", "Skill1");
            host.Press("secondary");
            // The expected speeds fit a straight fall from 36 at distance 0 to 14 at 80: 36 −
            // 22·2/80 = 35.45, 36 − 22·40/80 = 25, 36 − 22·79/80 ≈ 14.28; the enemy at 81 lies
            // past range.
            var expected = new[] { 35.45f, 25f, 14.28f };
            for (int i = 0; i < 3; i++)
            {
                var velocity = enemies[i].characterMotor.velocity;
                Assert.InRange(velocity.magnitude, expected[i] - 0.2f, expected[i] + 0.2f);
                // An upward share of about 0.33 of the speed is a launch angle near 19 degrees,
                // the same at every distance.
                Assert.InRange(velocity.y / velocity.magnitude, 0.32f, 0.34f);
            }
            Untouched(enemies[3]);
            Assert.Empty(Engine.Errors);
        }

        // The cast as another peer receives it: the authority's direction and camera, or that peer's own aim.

        [Fact]
        public void PullOnAnotherPeerUsesTheDirectionAndCameraTheAuthoritySent()
        {
            var host = World.Fresh();
            var rey = Rey(host, "primary", "Skill0");
            host.Aim(new Vector3(0, rey.corePosition.y, 10));
            host.Press("primary");
            var writer = new NetworkWriter();
            // Serialized right after the press, before any enemy exists and before the aim is
            // turned around, so the bytes hold only the forward aim.
            Machine(rey, "Weapon").state.OnSerialize(writer);
            CharacterBody ahead = Enemy(host, 0, 10), behind = Enemy(host, 0, -10);
            host.Aim(behind.corePosition);
            Receive(rey, writer);
            Assert.True(Hurt(ahead));
            Untouched(behind);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void PullOnAnotherPeerFallsBackToItsOwnAimForABadDirection()
        {
            var host = World.Fresh();
            var ahead = Enemy(host, 0, 10);
            var rey = Rey(host, "primary", "Skill0");
            host.Aim(ahead.corePosition);
            var writer = new NetworkWriter();
            // Three vectors written by hand in place of a serialized cast, one of them zero and
            // the last the peer's own aim; the enemy ahead must still be hit.
            writer.Write(new Vector3(-50, 0, 0));
            writer.Write(Vector3.zero);
            writer.Write(rey.inputBank.aimDirection);
            Receive(rey, writer);
            Assert.True(Hurt(ahead));
            Assert.Empty(Engine.Errors);
        }

        static void Receive(CharacterBody rey, NetworkWriter writer)
        {
            var machine = Machine(rey, "Weapon");
            var state = new ForcePull();
            // Reading the bytes into a fresh state and clearing hasAuthority before SetState
            // starts the cast as on a peer without authority, with the received values already in
            // place.
            state.OnDeserialize(new NetworkReader(writer.ToArray()));
            machine.hasAuthority = false;
            machine.SetState(state);
        }

        // Force Dash

        [Fact]
        public void DashBurstsInvincibleThrowingEnemiesTurningProjectilesAndCarriesMomentum()
        {
            var host = World.Fresh();
            CharacterBody shooter = Enemy(host, 0, 40), beside = Enemy(host, 4, 3);
            var rey = Rey(host, "utility", "Skill2");
            host.Aim(new Vector3(0, rey.aimOrigin.y, 10));
            // DashMaxHold is a shared static setting, so it is saved and put back in finally; a
            // one-second hold fixes when the dash must end.
            float hold = Plugin.DashMaxHold.Value;
            Plugin.DashMaxHold.Value = 1f;
            try
            {
                // The shooter fires at the body before the dash starts, so a projectile is in
                // flight for the dash to turn; the shooter being hurt later is the sign of that.
                host.Fire(shooter, rey.corePosition);
                host.Hold("utility");
                Engine.Advance(0.8f);
                Assert.True(rey.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
                Assert.True(rey.corePosition.z > 8f && Mathf.Abs(rey.corePosition.x) < 0.01f);
                Assert.True(beside.characterMotor.velocity.x > 0f);
                Assert.True(Hurt(shooter));
                Assert.True(MeshMade("RayRiskAfterimage"));
                var body = Machine(rey, "Body");
                Engine.Advance(0.16f);
                Assert.IsType<ForceDash>(body.state);
                // 0.8 + 0.16 = 0.96 s keeps the dash inside the one-second hold; up to five more
                // fixed steps must then end it, leaving 12 to 14.1 of forward speed as carried
                // momentum.
                for (int i = 0; i < 5 && body.state is ForceDash; i++) Engine.Advance(Time.fixedDeltaTime);
                Assert.IsNotType<ForceDash>(body.state);
                Assert.False(rey.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
                Assert.InRange(rey.characterMotor.velocity.z, 12f, 14.1f);
            }
            finally { Plugin.DashMaxHold.Value = hold; }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DashThrowsEachEnemyOnlyOnce()
        {
            var host = World.Fresh();
            var enemy = Enemy(host, 3, 0);
            var rey = Rey(host, "utility", "Skill2");
            host.Aim(new Vector3(0, rey.aimOrigin.y, 10));
            host.Hold("utility");
            Engine.Advance(2 * Time.fixedDeltaTime);
            Assert.True(enemy.characterMotor.velocity.x > 10f);
            for (int i = 0; i < 10; i++)
            {
                // Each step puts the enemy back 3 to the side with no velocity, so any horizontal
                // speed it gains would be a second throw; ProjectOnPlane drops the vertical part
                // so falling does not count.
                enemy.transform.position = rey.transform.position + new Vector3(3, 0, 0);
                enemy.characterMotor.velocity = Vector3.zero;
                Engine.Advance(Time.fixedDeltaTime);
                Assert.True(Vector3.ProjectOnPlane(enemy.characterMotor.velocity, Vector3.up).magnitude < 1f);
            }
            Assert.Empty(Engine.Errors);
        }

        // Force Meditation, Storm and Choke

        [Fact]
        public void MeditationHoversAndDamagesEnemiesWithinOneAndAThirdRange()
        {
            var host = World.Fresh();
            CharacterBody inside = Enemy(host, 0, 100), outside = Enemy(host, 0, 115);
            Rey(host, "special", "Skill3");
            float ground = inside.corePosition.y;
            host.Press("special");
            Engine.Advance(3.2f);
            Assert.True(Hurt(inside));
            Assert.InRange(inside.corePosition.y, ground + 2.5f, ground + 3.5f);
            Untouched(outside);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void StormLiftsAndDamagesEnemiesAcrossAscendantRange()
        {
            var host = World.Fresh();
            CharacterBody inside = Enemy(host, 0, 1000, "Golem"), outside = Enemy(host, 0, 1250, "Golem");
            Rey(host, "special", "ForceStorm");
            float ground = inside.corePosition.y;
            host.Press("special");
            Engine.Advance(5f);
            Assert.True(Hurt(inside));
            Assert.True(inside.corePosition.y > ground + 1f);
            Untouched(outside);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ChokeChipsEnemiesInDoubleRangeAndLiftsEveryTenthPulse()
        {
            var host = World.Fresh();
            CharacterBody inside = Enemy(host, 0, 150), outside = Enemy(host, 0, 170);
            Rey(host, "special", "ForceChoke");
            host.Press("special");
            // At 120 pulses in 2.4 s, one comes every 0.02 s; after 0.16 s the enemy is chipped
            // but not yet lifted, and the lift shows one fixed step later, on the pulse the test
            // name calls the tenth.
            Engine.Advance(0.16f);
            Assert.True(Hurt(inside));
            Assert.Equal(0f, inside.characterMotor.velocity.y);
            Engine.Advance(Time.fixedDeltaTime);
            Assert.True(inside.characterMotor.velocity.y > 0f);
            Untouched(outside);
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData("Skill3", 3.2f, 32)]
        [InlineData("ForceStorm", 5f, 20)]
        [InlineData("ForceChoke", 2.4f, 120)]
        public void ChannelPulsesFollowElapsedTime(string variant, float duration, int pulses)
        {
            var host = World.Fresh();
            var enemy = Enemy(host, 0, 10, "Golem");
            var rey = Rey(host, "special", variant);
            int hits = 0;
            // Counts only damage from this body to this enemy; the event is static, so the handler
            // is removed in finally to keep it from counting in later tests.
            System.Action<DamageReport> count = report => { if (report.attacker == rey.gameObject && report.victimBody == enemy) hits++; };
            GlobalEventManager.onServerDamageDealt += count;
            try
            {
                host.Press("special");
                // Stopping one fixed step short of half the duration keeps a pulse due exactly at
                // the half mark out of the count; Skill3 pulses 32 times in 3.2 s, so 16 by then.
                Engine.Advance(duration / 2f - Time.fixedDeltaTime);
                Assert.Equal(pulses / 2, hits);
                // A whole further duration runs well past the channel's end, so an exact total
                // shows no pulses come after it.
                Engine.Advance(duration);
                Assert.Equal(pulses, hits);
            }
            finally { GlobalEventManager.onServerDamageDealt -= count; }
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(0, 0)]
        public void MaxTargetsCapsTheChannelTargetsAndZeroDisablesThem(int maxTargets, int hurt)
        {
            var host = World.Fresh();
            // Three enemies in a row at 5, 10 and 15, all well inside Choke's reach, so only
            // MaxTargets limits how many are hurt.
            var enemies = new[] { 5f, 10f, 15f }.Select(z => Enemy(host, 0, z)).ToArray();
            Rey(host, "special", "ForceChoke");
            int saved = Plugin.MaxTargets.Value;
            Plugin.MaxTargets.Value = maxTargets;
            try
            {
                host.Press("special");
                Engine.Advance(0.5f);
            }
            finally { Plugin.MaxTargets.Value = saved; }
            Assert.Equal(hurt, enemies.Count(Hurt));
            Assert.Empty(Engine.Errors);
        }
    }
}
