/*
 * Checks how Rey's meshes, saber and weapons are placed on Henry's rig for both the playable body
 * and the menu display. It also checks how loadout and skin change what is shown, how the
 * character menu is tinted and then restored, and that skills pose bones only while they play.
 * Reference data comes from a fresh mdlHenry loaded from the rayriskrig bundle beside the plug-in
 * assembly. One test replaces Body.mesh on disk and empties the private ReyHenryAssets.Parts cache
 * through reflection, and its finally block puts back both the file and the cache. The bone tests
 * record local rotations and report any bone turned by more than 2 degrees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using RoR2;
using RoR2.UI;
using Shadow.RayRisk;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The folder holding the plug-in assembly; the bundle and the Assets folder are found
        /// relative to it.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        /// <summary>
        /// These are the bones whose local rotation the pose tests record and compare.
        /// </summary>
        static readonly string[] Posed = { "chest", "upper_arm.l", "lower_arm.l", "upper_arm.r", "lower_arm.r", "thigh.l", "calf.l", "thigh.r", "calf.r" };

        /// <summary>
        /// Turns "slot=skill" strings into a loadout. With no arguments the loadout is empty, and
        /// repeating a slot makes ToDictionary throw.
        /// </summary>
        static CharacterBody Spawn(Host host, params string[] loadout) =>
            host.SpawnRey(loadout.ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]), Vector3.zero);

        /// <summary>
        /// Includes inactive children and returns the first transform with that name; it throws if
        /// none has it.
        /// </summary>
        static Transform Part(Transform model, string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        static Renderer Renderer(Transform model, string name) => model.GetComponentsInChildren<Renderer>(true).First(r => r.name == name);
        /// <summary>
        /// Each call loads mdlHenry afresh, giving untouched grip offsets to compare against.
        /// </summary>
        static GameObject FreshHenry() => AssetBundle.LoadFromFile(Path.Combine(Dir, "rayriskrig")).LoadAsset<GameObject>("mdlHenry");

        [Fact]
        public void AttachPutsReysMeshesSaberAndWeaponsOnHenrysRigOfBodyAndDisplay()
        {
            var host = World.Fresh();
            var henry = FreshHenry().transform;
            // The same checks run on the spawned body's model and on display 0.
            foreach (var model in new[] { Spawn(host).modelLocator.modelTransform, host.Display(0) })
            {
                // A clip that turns the hands: the weapons keep Henry's grip.
                var animator = model.GetComponentInChildren<Animator>();
                // One tick passes before the idle pose is edited and one after, so the turned
                // hands are applied before anything is measured.
                Engine.Advance(Time.fixedDeltaTime);
                for (int i = 0; i < animator.bones.Length; i++)
                    if (animator.bones[i].name.StartsWith("hand.")) animator.idle[i] = Quaternion.AngleAxis(40f, Vector3.right) * animator.idle[i];
                Engine.Advance(Time.fixedDeltaTime);
                var source = (SkinnedMeshRenderer)Renderer(model, "HenryMesh");
                // Henry's own mesh is hidden and also emptied, so it cannot show through Rey's.
                Assert.True(source.forceRenderingOff && !source.sharedMesh);
                Assert.True(Renderer(model, "SwordModel").forceRenderingOff && !Part(model, "SwordModel").GetComponent<MeshFilter>().sharedMesh);
                foreach (var name in new[] { "RayRiskBody", "RayRiskTeeth" })
                {
                    var rey = (SkinnedMeshRenderer)Renderer(model, name);
                    Assert.True(rey.sharedMesh.vertexCount > 0 && rey.isVisible);
                    // Rey's skinned meshes may only use bones from Henry's skeleton, so they
                    // follow his animations.
                    Assert.All(rey.bones, b => Assert.Contains(b, source.bones));
                }
                Assert.Equal("RayRiskBody", Renderer(model, "RayRiskBody").sharedMaterial.mainTexture.name);
                foreach (var name in new[] { "RayRiskSaberHilt", "RayRiskSaberBlade", "RayRiskSaberGlow" })
                    Assert.Equal("SwordBase", Part(model, name).parent.name);
                foreach (var (weapon, hand) in new[] { ("SwordModel", "hand.r"), ("GunModel", "hand.l") })
                {
                    // The weapon's offset in hand space on the untouched Henry is the grip that
                    // must be kept.
                    Vector3 grip = Part(henry, hand).InverseTransformPoint(Part(henry, weapon).position);
                    // Rey's rig moves the hand, yet the next checks require the weapon to keep
                    // Henry's offset within 1e-4 and his relative rotation within 0.1 degrees.
                    Assert.NotEqual(Part(henry, hand).localPosition, Part(model, hand).localPosition);
                    Assert.True(Vector3.Distance(grip, Part(model, hand).InverseTransformPoint(Part(model, weapon).position)) < 1e-4f);
                    Quaternion turn = Quaternion.Inverse(Part(henry, hand).rotation) * Part(henry, weapon).rotation;
                    Assert.True(Quaternion.Angle(turn, Quaternion.Inverse(Part(model, hand).rotation) * Part(model, weapon).rotation) < 0.1f);
                }
                var locator = model.GetComponent<ChildLocator>();
                Assert.Same(Part(model, "hand.l"), locator.FindChild("ReyHandL"));
                Assert.Same(Part(model, "hand.r"), locator.FindChild("ReyHandR"));
                var list = model.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer.name).ToList();
                // The order of renderer infos is checked too; HenryMesh and SwordModel are absent
                // from the list.
                Assert.Equal(new[] { "GunModel", "RayRiskBody", "RayRiskTeeth", "RayRiskSaberHilt", "RayRiskSaberBlade" }, list);
            }
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 })]
        public void ABrokenOrMissingBodyMeshIsRefusedLeavingHenryWhole(byte[] content)
        {
            World.Fresh();
            string file = Path.Combine(Dir, "Assets", "Body.mesh");
            // The original bytes and the cache contents are kept so that finally can put both back
            // whatever the test does.
            byte[] kept = File.ReadAllBytes(file);
            var parts = (System.Collections.IDictionary)typeof(Plugin).Assembly.GetType("Shadow.RayRisk.ReyHenryAssets")
                .GetField("Parts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var cached = parts.Keys.Cast<object>().ToDictionary(k => k, k => parts[k]);
            try
            {
                if (content == null) File.Delete(file); else File.WriteAllBytes(file, content);
                // Emptying the cache forces Attach to read the replaced or deleted file.
                parts.Clear();
                var henry = FreshHenry();
                var error = Assert.ThrowsAny<Exception>(() => ReyHenryAssets.Attach(henry));
                // A missing file names Body.mesh, and unreadable bytes give the header message.
                Assert.Contains(content == null ? "Body.mesh" : "Bad mesh header in Body", error.Message);
                var source = (SkinnedMeshRenderer)Renderer(henry.transform, "HenryMesh");
                // A failed Attach must leave Henry unchanged: his mesh still renders, the sword
                // mesh remains, no RayRisk objects appear and no ReyHenryModel is added.
                Assert.True(!source.forceRenderingOff && source.sharedMesh && Part(henry.transform, "SwordModel").GetComponent<MeshFilter>().sharedMesh);
                Assert.DoesNotContain(henry.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("RayRisk"));
                Assert.Null(henry.GetComponent<ReyHenryModel>());
            }
            finally
            {
                File.WriteAllBytes(file, kept);
                parts.Clear();
                foreach (var pair in cached) parts[pair.Key] = pair.Value;
            }
        }

        [Fact]
        public void SwordAndGlowShowOnlyWithSaberAndGunOnlyWithPistol()
        {
            var host = World.Fresh();
            // The saber loadout shows sword and glow but no gun, and the punch-and-pistol loadout
            // shows the reverse.
            foreach (var (primary, secondary, sword, gun) in new[] { ("Saber", "Skill1", true, false), ("SpiritPunch", "LightningGun", false, true) })
            {
                var model = Spawn(host, "primary=" + primary, "secondary=" + secondary).modelLocator.modelTransform;
                // A hidden weapon has its scale set to zero instead of being removed.
                Assert.Equal(sword, Part(model, "SwordModel").localScale != Vector3.zero);
                Assert.Equal(sword, model.GetComponentsInChildren<Light>(true).Single(l => l.name == "RayRiskSaberGlow").enabled);
                Assert.Equal(gun, Part(model, "GunModel").localScale != Vector3.zero);
                // The stage is cleared before the next loadout spawns.
                host.ClearStage();
            }
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void DarkReySkinDarkensBodyReddensBladeGlowTrailAndAfterimagesOnBodyAndDisplay()
        {
            var host = World.Fresh();
            var rey = Spawn(host, "primary=Saber", "skin=1");
            var model = rey.modelLocator.modelTransform;
            var skins = model.GetComponent<ModelSkinController>().skins;
            Assert.Equal(new[] { "Default", "Dark Rey" }, skins.Select(s => Language.GetString(s.nameToken)));
            Assert.Equal("RayRiskDarkIcon", skins[1].icon.texture.name);
            // The body uses skin 1 and display 1 picks the dark skin, while display 0 keeps the
            // default.
            foreach (var (m, dark) in new[] { (model, true), (host.Display(1), true), (host.Display(0), false) })
            {
                Assert.Equal(skins, m.GetComponent<ModelSkinController>().skins);
                var body = Renderer(m, "RayRiskBody").sharedMaterial;
                Assert.Equal(dark ? "RayRiskDarkBody" : "RayRiskBody", body.mainTexture.name);
                Assert.Equal(dark ? "RayRiskSaberBladeRed" : "RayRiskSaberBlade", Renderer(m, "RayRiskSaberBlade").sharedMaterial.name);
            }
            var plain = ReyHenryAssets.LoadTexture("Body");
            var darkTexture = (Texture2D)Renderer(model, "RayRiskBody").sharedMaterial.mainTexture;
            Func<Texture2D, int> brightness = t => t.pixels.Sum(c => c.r + c.g + c.b);
            // The dark texture keeps the plain size and is darker overall, summed over all
            // channels.
            Assert.True(darkTexture.width == plain.width && brightness(darkTexture) < brightness(plain));
            // Row 0 is the bottom, v = 0: the chest patch and the marker region keep their colours.
            for (int y = 0; y < plain.height; y++)
                for (int x = 0; x < plain.width; x++)
                {
                    // Pixel coordinates are mapped to a 1024-unit grid, so on a 2048-wide texture
                    // x = 1000 gives u = 500.
                    float u = x * 1024f / plain.width, v = y * 1024f / plain.height;
                    if ((u > 400 && u < 530 && v > 635 && v < 770) || (u > 485 && v > 640))
                        Assert.Equal(plain.pixels[y * plain.width + x], darkTexture.pixels[y * plain.width + x]);
                }

            Assert.Equal(ReyLooks.RedGlow, model.GetComponentsInChildren<Light>(true).Single(l => l.name == "RayRiskSaberGlow").color);
            host.Press("primary");
            Engine.Advance(0.2f);
            // A swing 0.2 s into the attack must have laid down trail colours, all with green
            // below 0.6.
            var trail = Engine.SceneObjects.Single(o => o.name == "RayRiskSaberTrail").GetComponent<MeshFilter>().sharedMesh.colors;
            Assert.NotEmpty(trail);
            Assert.All(trail, c => Assert.True(c.g < 0.6f));
            // Holding utility spawns afterimages, whose tint is read back through a material
            // property block.
            host.Hold("utility");
            Engine.Advance(0.2f);
            var block = new MaterialPropertyBlock();
            var ghosts = Engine.SceneObjects.Where(o => o.name == "RayRiskAfterimage").ToList();
            Assert.NotEmpty(ghosts);
            foreach (var ghost in ghosts)
            {
                ghost.GetComponent<MeshRenderer>().GetPropertyBlock(block);
                Assert.True(block.GetColor("_Color").g < 0.2f);
            }
            host.Release("utility");
            Assert.Empty(Engine.Errors);
        }

        /// <summary>
        /// Pairs each graphic in the menu, inactive ones included, with the colour it has at the
        /// moment of the call.
        /// </summary>
        static List<(Graphic graphic, Color color)> Colours(Host host) =>
            host.Menu.GetComponentsInChildren<Graphic>(true).Select(g => (g, g.color)).ToList();

        [Fact]
        public void MenuShowingReyIsPaintedGoldAndOchreKeepingAlpha()
        {
            var host = World.Fresh();
            host.OpenMenu("Commando");
            var before = Colours(host);
            host.OpenMenu("RayRisk");
            Engine.Advance(0.1f);
            // Every graphic must end as one of these three colours, in RGB within float tolerance,
            // with its alpha unchanged.
            Color[] tints = { new Color(1f, 0.79f, 0.12f), new Color(0.52f, 0.38f, 0.065f), new Color(1f, 1f, 0.82f) };
            foreach (var (graphic, original) in before)
            {
                Color now = graphic.color;
                Assert.Equal(original.a, now.a);
                Assert.Contains(tints, t => Mathf.Approximately(t.r, now.r) && Mathf.Approximately(t.g, now.g) && Mathf.Approximately(t.b, now.b));
            }
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData("Commando")]
        [InlineData("off")]
        public void AnotherSurvivorOrDisablingTheMenuPutsEveryColourBack(string then)
        {
            var host = World.Fresh();
            host.OpenMenu("Commando");
            var before = Colours(host);
            // Two rounds check that tinting and restoring can repeat without drifting away from
            // the original colours.
            for (int round = 0; round < 2; round++)
            {
                host.OpenMenu("RayRisk");
                Engine.Advance(0.1f);
                if (then == "off") host.Menu.gameObject.SetActive(false); else host.OpenMenu(then);
                // Tuples compare both the graphic and its colour, so every element must be back to
                // its exact starting colour.
                Assert.Equal(before, Colours(host));
            }
            Assert.Empty(Engine.Errors);
        }

        /// <summary>
        /// Only active transforms are included, since GetComponentsInChildren is called without the
        /// inactive flag.
        /// </summary>
        static Dictionary<Transform, Quaternion> Bones(CharacterBody rey) =>
            rey.modelLocator.modelTransform.GetComponentsInChildren<Transform>().Where(t => Posed.Contains(t.name)).ToDictionary(t => t, t => t.localRotation);

        /// <summary>
        /// Names every recorded bone whose current local rotation differs from its rest rotation by
        /// more than 2 degrees.
        /// </summary>
        static IEnumerable<string> Turned(Dictionary<Transform, Quaternion> rest) =>
            rest.Where(p => Quaternion.Angle(p.Key.localRotation, p.Value) > 2f).Select(p => p.Key.name);

        [Theory]
        [InlineData("primary", "Skill0", 1, "upper_arm.r lower_arm.r")]
        [InlineData("secondary", "Skill1", 1, "chest upper_arm.l upper_arm.r")]
        [InlineData("primary", "SpiritPunch", 3, "chest upper_arm.l upper_arm.r")]
        [InlineData("utility", "Skill2", 1, "chest upper_arm.l thigh.l calf.r")]
        [InlineData("special", "Skill3", 1, "chest upper_arm.r thigh.l thigh.r")]
        [InlineData("special", "ForceStorm", 1, "chest upper_arm.l upper_arm.r")]
        [InlineData("special", "ForceChoke", 1, "upper_arm.r upper_arm.l")]
        [InlineData("special", "ForceLightning", 1, "upper_arm.l upper_arm.r")]
        [InlineData("secondary", "ForceLightningSecondary", 1, "upper_arm.l upper_arm.r")]
        [InlineData("special", "LightningStrike", 1, "chest upper_arm.r upper_arm.l")]
        public void EachForceSkillPosesReysBonesWhileItPlaysAndLetsGoAfter(string slot, string skill, int presses, string bones)
        {
            var host = World.Fresh();
            var rey = Spawn(host, slot + "=" + skill);
            var rest = Bones(rey);
            // SpiritPunch needs three presses to run through its combo; every other skill uses
            // one.
            for (int i = 0; i < presses; i++)
            {
                host.Press(slot);
                Engine.Advance(0.1f);
                // The turned bones must fall within the listed set, but not every listed bone has
                // to be turned at 0.1 s.
                Assert.Subset(Turned(rest).ToHashSet(), bones.Split(' ').ToHashSet());
                Engine.Advance(0.5f);
            }
            // After 6 s with no input, every bone must be back at rest.
            Engine.Advance(6f);
            Assert.Empty(Turned(rest));
            Assert.Empty(Engine.Errors);
        }

        [Theory]
        [InlineData("utility", "Skill2")]
        [InlineData("special", "ForceLightning")]
        public void AHeldPoseLetsGoSoonAfterRelease(string slot, string skill)
        {
            var host = World.Fresh();
            var rey = Spawn(host, slot + "=" + skill);
            var rest = Bones(rey);
            host.Hold(slot);
            Engine.Advance(1f);
            Assert.NotEmpty(Turned(rest));
            host.Release(slot);
            // Release must free the held pose within 0.3 s.
            Engine.Advance(0.3f);
            Assert.Empty(Turned(rest));
            Assert.Empty(Engine.Errors);
        }
    }
}
