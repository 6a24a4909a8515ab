/*
 * Covers start-up and game rules: the config file is written on the first start and read on the
 * next, the content pack and its tokens are checked, Force level grows from dealt damage, stun
 * marking adds bonus damage, extra slots appear only with their flag, and the AI master brings up
 * a Rey body. World.Run runs a text script with command-line arguments and returns its printed
 * output. The tests that change the static Plugin.DamagePerForceLevel put its old value back in
 * finally, so later tests see the configured cost.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using RoR2;
using RoR2.ContentManagement;
using Shadow.RayRisk;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// A loadout that sets a single slot.
        /// </summary>
        static Dictionary<string, string> Loadout(string slot, string skill) => new Dictionary<string, string> { [slot] = skill };

        // (section, key) -> (value, the comment lines above it)
        static Dictionary<(string, string), (string value, string notes)> ReadConfig(string file)
        {
            var entries = new Dictionary<(string, string), (string, string)>();
            string section = "", notes = "";
            foreach (var line in File.ReadAllLines(file))
            {
                // Comment lines collect until the next entry takes them and resets them. Blank or
                // other lines are skipped without clearing them, and a repeated key keeps the last
                // value.
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("#")) notes += line + "\n";
                else if (line.Contains(" = ")) { entries[(section, line.Split(" = ")[0])] = (line.Split(" = ")[1], notes); notes = ""; }
            }
            return entries;
        }

        [Fact]
        public void StartWritesEveryEntryAndReadsAnEditedValueOnTheNextStart()
        {
            var host = World.Fresh();
            // The HUD handler is subscribed, and the menu tint applies to Rey and goes away when
            // another survivor is shown.
            Assert.True(Host.HudSubscribed());
            host.OpenMenu("RayRisk");
            string tinted = host.MenuColours();
            host.OpenMenu("Commando");
            Assert.NotEqual(tinted, host.MenuColours());

            string folder = Path.Combine(World.Folder, "start-config"), file = Path.Combine(folder, Plugin.MODUID + ".cfg");
            // Deleting the folder makes the first run write every default.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The script spawns a Lemurian 5 m away, gives Rey ForceChoke, presses it, waits one
            // second, prints the state and stops.
            const string script = "enemy Lemurian 5 0 0\nrey special=ForceChoke\npress special\nwait 1\nshow\nstop\n";
            string first = World.Run(script, "--config", folder);
            // Stopping destroys the plug-in, which must unsubscribe the HUD handler.
            Assert.Contains("Plug-in destroyed; HUD handler subscribed: False", first);
            // With the default settings the choke must hurt the Lemurian, so it is not at full 80
            // hp.
            Assert.DoesNotMatch(@"Enemy 0: \S+ hp 80/80", first);

            var written = ReadConfig(file);
            // Every static non-public ConfigEntryBase on Plugin must match one entry in the file,
            // so the counts are equal.
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
            Assert.Equal(written.Count, entries.Count);
            foreach (var entry in entries)
            {
                // Defaults are formatted with the invariant culture, so floats compare with a '.'
                // decimal separator.
                string value = System.Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture);
                var (text, notes) = written[(entry.Definition.Section, entry.Definition.Key)];
                Assert.Equal(value, text);
                Assert.Contains("## " + entry.Description.Description + "\n", notes);
                Assert.Contains("# Default value: " + value + "\n", notes);
            }

            // Setting MaxTargets from 12 to 0 makes the second run leave the Lemurian untouched,
            // and the file must keep the edited 0.
            File.WriteAllText(file, File.ReadAllText(file).Replace("MaxTargets = 12", "MaxTargets = 0"));
            string second = World.Run(script, "--config", folder);
            Assert.Matches(@"Enemy 0: \S+ hp 80/80", second);
            Assert.Equal("0", ReadConfig(file)[("Force", "MaxTargets")].value);
        }

        [Fact]
        public void ContentPackHoldsReyAndHerTokensResolve()
        {
            World.Fresh();
            var pack = ContentManager.loadedPacks.Single(p => p.identifier == Plugin.MODUID);
            // Names are sorted so the comparisons ignore the order of the pack's arrays.
            System.Func<IEnumerable<Object>, string[]> names = assets => assets.Select(a => a.name).OrderBy(n => n).ToArray();
            var body = pack.bodyPrefabs.Single();
            Assert.Equal("RayRiskBody", body.name);
            Assert.Equal(body, pack.masterPrefabs.Single(m => m.name == "RayRiskMonsterMaster").GetComponent<CharacterMaster>().bodyPrefab);
            var survivor = pack.survivorDefs.Single();
            Assert.Equal(body, survivor.bodyPrefab);
            Assert.Equal("Rey Skywalker", Language.GetString(survivor.displayNameToken));
            Assert.Equal(new[] { "RayRiskWhiteSpiritPunchFinisherProjectile", "RayRiskWhiteSpiritPunchProjectile" }, names(pack.projectilePrefabs));
            Assert.Equal(new[] { "RayRiskAscendant", "RayRiskForceLevel", "RayRiskForceStunned" }, names(pack.buffDefs));
            Assert.Equal("Play_merc_sword_impact", pack.networkSoundEventDefs.Single().eventName);
            Assert.Equal(8, pack.effectDefs.Count(e => e.prefab.GetComponent<EffectComponent>()));

            // Every skill def is a variant of one of Rey's families, with its state registered and its tokens known.
            var locator = body.GetComponent<SkillLocator>();
            var families = body.GetComponents<GenericSkill>().Select(s => s.skillFamily).ToArray();
            Assert.Equal(names(families), names(pack.skillFamilies));
            // The pack's skill defs must equal all variants across Rey's families, so no def is
            // loose or missing.
            Assert.Equal(names(pack.skillDefs), names(families.SelectMany(f => f.variants.Select(v => v.skillDef)).Distinct()));
            foreach (var skill in pack.skillDefs)
            {
                Assert.Contains(skill.activationState.stateType, pack.entityStateTypes);
                // A token that resolves to itself has no language string.
                Assert.NotEqual(skill.skillNameToken, Language.GetString(skill.skillNameToken));
                Assert.NotEqual(skill.skillDescriptionToken, Language.GetString(skill.skillDescriptionToken));
            }
            Assert.Equal("Force Growth", Language.GetString(locator.passiveSkill.skillNameToken));
            var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
            Assert.Equal(new[] { "Default", "Dark Rey" }, skins.Select(s => Language.GetString(s.nameToken)));
        }

        [Fact]
        public void DamageRaisesForceLevelWithItsBonusesAndKeepsItOnRespawn()
        {
            var host = World.Fresh();
            float cost = Plugin.DamagePerForceLevel.Value;
            try
            {
                // A cost of 10 per level makes one secondary hit on the golems enough to gain
                // levels.
                Plugin.DamagePerForceLevel.Value = 10f;
                host.SpawnEnemy("Golem", new Vector3(5, 0, 0));
                host.SpawnEnemy("Golem", new Vector3(-5, 0, 3));
                var rey = host.SpawnRey(Loadout("secondary", "Skill1"), Vector3.zero);
                host.TargetHud(rey);
                host.Press("secondary");
                Engine.Advance(0.2f);
                int level = rey.GetBuffCount(ForceGrowth.LevelBuff);
                Assert.True(level > 0);
                // Base armor 10 plus 25 per level, so level 2 gives 60.
                Assert.Equal(10f + 25f * level, rey.armor);
                Assert.Contains($"Force Lv. {level}", host.HudText());
                Assert.Contains($"Damage +{50 * level}%   Armor +{25 * level}   Regen +{15 * level} HP/s", host.HudText());

                host.TargetHud(host.Enemies[0]);
                Engine.Advance(Time.fixedDeltaTime);
                // Pointing the HUD at an enemy hides the Force readout.
                Assert.Equal("(Force Growth hidden)", host.HudText());

                host.Execute("respawn");
                Assert.NotEqual(rey, host.Rey);
                // The respawned body is a new object but carries the same level.
                Assert.Equal(level, host.Rey.GetBuffCount(ForceGrowth.LevelBuff));
            }
            finally { Plugin.DamagePerForceLevel.Value = cost; }
            Assert.Empty(Engine.Errors);
        }

        // With 100 a level, level n costs 100 * n(n+1)/2 in total; below 1 a level counts as 1.
        [Theory]
        [InlineData(100f, 99f, 0, 99)]
        [InlineData(100f, 100f, 1, 0)]
        [InlineData(100f, 650f, 3, 12)]
        [InlineData(100f, 5500f, 10, 0)]
        [InlineData(0f, 20f, 5, 83)]
        public void ForceLevelAndPercentFollowTheTriangularCost(float perLevel, float damage, int level, int percent)
        {
            var host = World.Fresh();
            float cost = Plugin.DamagePerForceLevel.Value;
            try
            {
                // With 100 a level, 650 damage is past level 3 (600) and 50 of the 400 toward
                // level 4, 12.5%, shown as 12. With a cost of 0, treated as 1, 20 damage passes
                // level 5 (15) and is 5 of 6 toward the next, 83%.
                Plugin.DamagePerForceLevel.Value = perLevel;
                var enemy = host.SpawnEnemy("Lemurian", new Vector3(5, 0, 0));
                var rey = host.SpawnRey(Loadout("primary", "0"), Vector3.zero);
                host.TargetHud(rey);
                // Damage is dealt directly with Rey as attacker, so only the amount decides the
                // level.
                enemy.healthComponent.TakeDamage(new DamageInfo { attacker = rey.gameObject, damage = damage, position = enemy.transform.position });
                Engine.Advance(Time.fixedDeltaTime);
                Assert.Equal(level, rey.GetBuffCount(ForceGrowth.LevelBuff));
                Assert.Contains($"Force Lv. {level}  <color=#BBBBBB>({percent}% to next)", host.HudText());
            }
            finally { Plugin.DamagePerForceLevel.Value = cost; }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void SelfHitsTeamHitsAndOthersHitsAddNoForce()
        {
            var host = World.Fresh();
            float cost = Plugin.DamagePerForceLevel.Value;
            try
            {
                // At 1 per level, 20 counted damage would reach level 5, so any counted hit would
                // show.
                Plugin.DamagePerForceLevel.Value = 1f;
                var enemy = host.SpawnEnemy("Golem", new Vector3(5, 0, 0));
                var ally = host.SpawnEnemy("Golem", new Vector3(-5, 0, 0));
                ally.teamComponent.teamIndex = TeamIndex.Player;
                var rey = host.SpawnRey(Loadout("primary", "0"), Vector3.zero);
                // The four hits are Rey on herself, Rey on a player-team ally, an enemy on Rey and
                // the ally on an enemy; none of them may add Force.
                foreach (var (attacker, victim) in new[] { (rey, rey), (rey, ally), (enemy, rey), (ally, enemy) })
                    victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 20f, position = victim.transform.position });
                Engine.Advance(Time.fixedDeltaTime);
                Assert.Equal(0, rey.GetBuffCount(ForceGrowth.LevelBuff));
            }
            finally { Plugin.DamagePerForceLevel.Value = cost; }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LightningStrikeMarksAnEnemyForOneSecondAfterItsLastHit()
        {
            var host = World.Fresh();
            var golem = host.SpawnEnemy("Golem", new Vector3(10, 0, 0));
            host.SpawnRey(Loadout("special", "LightningStrike"), Vector3.zero);
            // Aimed beside the golem: the blast's rim hits all five bolts without killing it.
            host.Aim(new Vector3(10, 0, 7));
            host.Press("special");
            // The mark is on after the first bolts, still on at 1.7 s, and gone by 2.4 s, one
            // second past the last bolt.
            Engine.Advance(0.4f);
            Assert.True(golem.HasBuff(ForceStun.Stunned));
            // Bolts land until 1.1 s, so the mark outlasts the first bolt's second.
            Engine.Advance(1.3f);
            Assert.True(golem.HasBuff(ForceStun.Stunned));
            Engine.Advance(0.7f);
            Assert.False(golem.HasBuff(ForceStun.Stunned));
            Assert.True(golem.healthComponent.alive);
            Assert.Empty(Engine.Errors);
        }

        // A Stun1s hit of 10, then a plain hit of 10: only Rey's hit on a stunnable enemy marks it, and only the marked enemy takes +50% on the next hit.
        [Theory]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        public void OnlyReysStunHitsMarkAndMarkedEnemiesTakeTheBonus(bool byRey, bool stunnable, bool marked)
        {
            var host = World.Fresh();
            var enemy = host.SpawnEnemy("Lemurian", new Vector3(5, 0, 0));
            var other = host.SpawnEnemy("Golem", new Vector3(-5, 0, 0));
            var rey = host.SpawnRey(Loadout("primary", "0"), Vector3.zero);
            enemy.GetComponent<SetStateOnHurt>().canBeStunned = stunnable;
            var health = enemy.healthComponent;
            health.TakeDamage(new DamageInfo { attacker = (byRey ? rey : other).gameObject, damage = 10f, damageType = DamageType.Stun1s });
            // A Lemurian starts at 80 hp, so the first hit leaves 70.
            Assert.Equal(70f, health.health, 3);
            Assert.Equal(marked, enemy.HasBuff(ForceStun.Stunned));
            health.TakeDamage(new DamageInfo { attacker = rey.gameObject, damage = 10f });
            // A marked enemy takes 15 from the plain hit (55 left), and an unmarked one takes 10
            // (60 left).
            Assert.Equal(marked ? 55f : 60f, health.health, 3);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void ExtraSlotsComeOnlyWithTheModAndListTheirDefaultsFirst()
        {
            World.Fresh();
            const string script = "rey\nshow\ncontent\n";
            string with = World.Run(script, "--extra-slots"), without = World.Run(script);
            string[] defaults = { "RayRiskForceLightning", "RayRiskLightningStrike", "RayRiskForceChoke", "RayRiskForceStorm" };
            for (int i = 0; i < 4; i++)
            {
                Assert.Contains($"skill Extra{i + 1}: {defaults[i]} stock", with);
                // Takes the comma-separated variant list after each extra family's name. Its first
                // entry must be that slot's default, and it must hold ten distinct variants.
                var variants = Regex.Match(with, $"family RayRiskBodyExtra{i + 1}Family: (.*)").Groups[1].Value.Trim().Split(", ");
                Assert.Equal(defaults[i], variants[0]);
                Assert.Equal(10, variants.Distinct().Count());
            }
            Assert.EndsWith("ExtraSkillSlots assembly loaded: True", with.TrimEnd());
            // Without the flag no extra slot appears and the extra-slot assembly is reported as
            // not loaded.
            Assert.DoesNotContain("Extra1", without);
            Assert.EndsWith("ExtraSkillSlots assembly loaded: False", without.TrimEnd());
        }

        [Fact]
        public void AiMasterBringsUpAReyBody()
        {
            var host = World.Fresh();
            // The AI-spawned body must use Rey's name token, come from RayRiskMonsterMaster, and
            // use the RayRiskBody prefab from the catalog.
            var body = host.SpawnAi(new Vector3(5, 0, 0));
            Assert.Equal(Plugin.ReyNameToken, body.baseNameToken);
            Assert.Equal("RayRiskMonsterMaster(Clone)", body.master.name);
            Assert.Equal(BodyCatalog.FindBodyPrefab("RayRiskBody"), body.master.bodyPrefab);
            Assert.Empty(Engine.Errors);
        }
    }
}
