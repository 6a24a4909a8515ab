// The example host: it does the host's part on the stand-ins, and no more. As the loader it reads
// the plug-in's .cfg from a config folder and creates Plugin; as the game it loads the content
// packs and runs a stage from commands (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using Shadow.RayRisk;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Keeps what a script has spawned (Rey's master, the enemy list, the HUD and the menu) so that
    /// later commands can refer to it. Execute splits one command line and dispatches to the spawn,
    /// input, time and report methods. Several of those advance Engine time before they return, so
    /// what they started has taken effect when the text is read.
    /// </summary>
    public sealed class Host
    {
        public Plugin Plugin;
        public CharacterMaster ReyMaster;
        /// <summary>
        /// A body's position in this list is the number the "fire" and "hud" commands take.
        /// SpawnEnemy and SpawnAi add to it. A destroyed body keeps its place, and Show reports it
        /// as gone.
        /// </summary>
        public readonly List<CharacterBody> Enemies = new List<CharacterBody>();
        public HUD Hud;
        public CharacterSelectController Menu;
        /// <summary>
        /// Read from the master each time, so after a respawn this is the new body; null when there
        /// is no master or the master has no body.
        /// </summary>
        public CharacterBody Rey => ReyMaster ? ReyMaster.GetBody() : null;
        /// <summary>
        /// The order matches the locator's primary to special fields and the skill1 to skill4
        /// buttons, so one index serves both.
        /// </summary>
        static readonly string[] Slots = { "primary", "secondary", "utility", "special" };

        // As the loader: the config folder, the plug-ins listed as loaded, then Plugin.Awake.
        public Host(string configFolder, bool extraSkillSlots)
        {
            // The config path is set before the plug-in starts, so the plug-in's config file is
            // read from and written to this folder.
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            // Only the key matters here: with an entry under the extra skill slots plug-in's GUID,
            // that plug-in counts as loaded for anything that checks the loaded list.
            if (extraSkillSlots) Chainloader.PluginInfos["com.KingEnderBrine.ExtraSkillSlots"] = new PluginInfo();
            StartPlugin();
        }

        /// <summary>
        /// Each call adds a new component on a new object; a previous Plugin is replaced but not
        /// destroyed.
        /// </summary>
        public void StartPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        /// <summary>
        /// Destroyed at once, not at the end of the frame, so the "stop" command can check the HUD
        /// subscription right after.
        /// </summary>
        public void StopPlugin() => Object.DestroyImmediate(Plugin.gameObject);

        // As the game: the content pack providers' three steps, then the catalogs.
        public List<ContentPack> LoadContent() => ContentManager.LoadContent();

        // Removes every body, projectile, effect and menu, and forgets what was recorded.
        public void ClearStage()
        {
            // The plug-in's object survives a clear. Once the plug-in has been destroyed, Plugin
            // tests false and every scene object goes.
            foreach (var go in Engine.SceneObjects) if (!Plugin || go != Plugin.gameObject) Object.DestroyImmediate(go);
            Enemies.Clear();
            ReyMaster = null;
            Hud = null;
            Menu = null;
            // The records Show reports on are emptied, so a report after a clear lists only what
            // happened since.
            ProjectileManager.fired.Clear();
            EffectManager.spawned.Clear();
            OrbManager.sent.Clear();
            Util.playedSounds.Clear();
            Engine.Errors.Clear();
        }

        public CharacterBody SpawnEnemy(string name, Vector3 at, bool boss = false)
        {
            // "Beetle" and "BeetleBody" both look up "BeetleBody".
            var body = GameBodies.SpawnEnemy(name.EndsWith("Body") ? name : name + "Body", at, boss);
            if (!body) throw new ArgumentException("No enemy body " + name);
            Enemies.Add(body);
            return body;
        }

        // Rey on a player master: each slot's variant (by number or skill name) and the skin.
        public CharacterBody SpawnRey(IDictionary<string, string> loadout, Vector3 at)
        {
            // Rey's body prefab supplies the skill components whose order the variants array
            // follows.
            var prefab = BodyCatalog.FindBodyPrefab("RayRiskBody");
            var skills = prefab.GetComponents<GenericSkill>();
            var locator = prefab.GetComponent<SkillLocator>();
            // Slots the loadout does not name keep variant 0.
            var variants = new int[skills.Length];
            foreach (var pair in loadout.Where(p => p.Key != "skin"))
            {
                // A key is one of the four slot names, or else any skill component's skillName,
                // compared without case, which reaches slots beyond the four.
                var slot = Slots.Contains(pair.Key) ? new[] { locator.primary, locator.secondary, locator.utility, locator.special }[Array.IndexOf(Slots, pair.Key)]
                    : skills.FirstOrDefault(s => string.Equals(s.skillName, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (!slot) throw new ArgumentException("No skill slot " + pair.Key);
                var choices = slot.skillFamily.variants.Select(v => v.skillDef.skillName).ToList();
                // A number is taken as the index itself. Otherwise the value matches a variant's
                // skill name with or without the "RayRisk" prefix, so "Foo" finds "RayRiskFoo".
                int index = int.TryParse(pair.Value, out int number) ? number
                    : choices.FindIndex(n => string.Equals(n, pair.Value, StringComparison.OrdinalIgnoreCase) || string.Equals(n, "RayRisk" + pair.Value, StringComparison.OrdinalIgnoreCase));
                // This covers both a number out of range and FindIndex's -1 for no match; the
                // message lists the choices.
                if (index < 0 || index >= choices.Count) throw new ArgumentException("No variant " + pair.Value + " in " + pair.Key + ": " + string.Join(", ", choices));
                // The variant is stored at the slot's position among the body's skill components,
                // the order SpawnMaster receives.
                variants[Array.IndexOf(skills, slot)] = index;
            }
            // The player master prefab is used with Rey's body. A missing "skin" gives skin 0, and
            // a non-numeric one throws FormatException.
            ReyMaster = GameBodies.SpawnMaster(MasterCatalog.FindMasterPrefab("CommandoMaster"), prefab, at, variants, loadout.TryGetValue("skin", out var skin) ? uint.Parse(skin) : 0u);
            // The spawn state runs out before Rey takes input.
            Engine.Advance(0.6f);
            return Rey;
        }

        // Rey's AI master from the content pack, spawning its own body.
        public CharacterBody SpawnAi(Vector3 at)
        {
            // With no body prefab given, the master spawns the body it carries itself.
            var body = GameBodies.SpawnMaster(MasterCatalog.FindMasterPrefab("RayRiskMonsterMaster"), null, at).GetBody();
            Enemies.Add(body);
            return body;
        }

        /// <summary>
        /// The direction runs from the aim origin to the point and is left unnormalised.
        /// </summary>
        public void Aim(Vector3 point) => Rey.inputBank.aimDirection = point - Rey.inputBank.aimOrigin;

        // Enemy N fires the game's spirit punch projectile at a point, as an enemy attack.
        public GameObject Fire(CharacterBody enemy, Vector3 point)
        {
            // The projectile carries the enemy's own damage stat and a force of 100.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = GameAssets.Find("RoR2/DLC2/Seeker/SpiritPunchProjectile.prefab") as GameObject, owner = enemy.gameObject,
                position = enemy.corePosition, rotation = Util.QuaternionSafeLookRotation(point - enemy.corePosition), damage = enemy.damage, force = 100f });
            // The projectile just fired is taken as the last one recorded in the fired list.
            return ProjectileManager.fired[ProjectileManager.fired.Count - 1];
        }

        /// <summary>
        /// Returns a reference to the input bank's own field, so setting down in Hold and Release
        /// changes the bank's state.
        /// </summary>
        ref InputBankTest.ButtonState Button(string slot)
        {
            var input = Rey.inputBank;
            // A name that is not a slot gives -1, which matches no case and reaches the throw.
            switch (Array.IndexOf(Slots, slot))
            {
                case 0: return ref input.skill1;
                case 1: return ref input.skill2;
                case 2: return ref input.skill3;
                case 3: return ref input.skill4;
            }
            throw new ArgumentException("No skill button " + slot);
        }

        // A press is held for one fixed step; hold keeps the button down until release.
        public void Press(string slot) { Hold(slot); Engine.Advance(Time.fixedDeltaTime); Release(slot); }
        public void Hold(string slot) => Button(slot).down = true;
        public void Release(string slot) => Button(slot).down = false;

        public void TargetHud(CharacterBody body)
        {
            // The HUD is opened on first use and reused after that.
            if (!Hud) Hud = HUD.Open();
            // A null body clears the target.
            Hud.targetBodyObject = body ? body.gameObject : null;
        }

        public void OpenMenu(string survivor)
        {
            // "menu off" only deactivates the menu, so a menu opened earlier is reused and
            // switched back on.
            if (!Menu) Menu = CharacterSelectController.Open();
            Menu.gameObject.SetActive(true);
            if (!Menu.Select(survivor)) throw new ArgumentException("No survivor " + survivor);
            // One fixed step lets the selection take effect before MenuColours reads the colours.
            Engine.Advance(Time.fixedDeltaTime);
        }

        public string Execute(string line)
        {
            // With null separators Split breaks on any whitespace, so runs of spaces or tabs act
            // as one. Blank lines and lines starting with '#' do nothing.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return "";
            // Invariant culture makes "1.5" parse the same on any system locale. A missing word
            // throws IndexOutOfRangeException and a bad number FormatException; Program reports
            // both.
            Func<int, float> number = i => float.Parse(words[i], CultureInfo.InvariantCulture);
            // Takes three consecutive words starting at i as x, y and z.
            Func<int, Vector3> point = i => new Vector3(number(i), number(i + 1), number(i + 2));
            switch (words[0])
            {
                // "boss" may stand anywhere after the name.
                case "enemy": SpawnEnemy(words[1], point(2), words.Contains("boss")); return "";
                case "rey":
                    // Every key=value word except "at=" goes into the loadout. "rey primary=1
                    // skin=2 at=0,1,0" gives primary 1 and skin 2 at (0, 1, 0). A repeated key
                    // makes ToDictionary throw ArgumentException.
                    var loadout = words.Skip(1).Where(w => w.Contains('=') && !w.StartsWith("at=")).ToDictionary(w => w.Split('=')[0], w => w.Split('=')[1]);
                    // Null when no "at=" word is given, and Rey then spawns at the origin.
                    var at = words.FirstOrDefault(w => w.StartsWith("at="))?.Substring(3).Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    SpawnRey(loadout, at == null ? Vector3.zero : new Vector3(at[0], at[1], at[2]));
                    return "";
                case "ai": return "AI body: " + Describe(SpawnAi(point(1)));
                // The new body appears where the current one stands, or at the origin when there
                // is none, and 0.6 seconds pass as in SpawnRey.
                case "respawn": ReyMaster.Respawn(Rey ? Rey.transform.position : Vector3.zero, Quaternion.identity); Engine.Advance(0.6f); return "";
                case "aim": Aim(point(1)); return "";
                // The number is a position in Enemies.
                case "fire": Fire(Enemies[int.Parse(words[1])], point(2)); return "";
                case "press": Press(words[1]); return "";
                case "hold": Hold(words[1]); return "";
                case "release": Release(words[1]); return "";
                case "wait": Engine.Advance(number(1)); return "";
                // One step lets the HUD pick up its new target before the text is read.
                case "hud": TargetHud(words[1] == "rey" ? Rey : Enemies[int.Parse(words[1])]); Engine.Advance(Time.fixedDeltaTime); return HudText();
                case "menu":
                    if (words[1] == "off") Menu.gameObject.SetActive(false); else OpenMenu(words[1]);
                    return MenuColours();
                case "content": return Content();
                // After destruction, this reports whether a handler declared on ForceGrowth is
                // still subscribed to the HUD's static target event.
                case "stop": StopPlugin(); return "Plug-in destroyed; HUD handler subscribed: " + HudSubscribed();
                case "show": return Show();
                // "model" describes Rey's model, "model display" the survivor display with skin 0,
                // and "model display N" the display with skin N.
                case "model": return Model(words.Length > 1 && words[1] == "display" ? Display(words.Length > 2 ? int.Parse(words[2]) : 0) : Rey.modelLocator.modelTransform);
            }
            // Reached only when no case returned.
            throw new ArgumentException("Unknown command " + words[0]);
        }

        /// <summary>
        /// Reads the private static event field by reflection. A missing field or no subscribers
        /// gives false, and any handler whose method is declared on ForceGrowth gives true.
        /// </summary>
        public static bool HudSubscribed() => typeof(HUD).GetField("onHudTargetChangedGlobal", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null) is Delegate d
            && d.GetInvocationList().Any(h => h.Method.DeclaringType == typeof(ForceGrowth));

        /// <summary>
        /// At most two decimals, with a dot as separator on any locale.
        /// </summary>
        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
        static string Q(Quaternion q) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", q.x, q.y, q.z, q.w);

        /// <summary>
        /// Goes through every buff index and lists those the body holds, as "name xN".
        /// </summary>
        static string Buffs(CharacterBody body) => string.Join(", ", Enumerable.Range(0, BuffCatalog.buffCount)
            .Where(i => body.GetBuffCount((BuffIndex)i) > 0).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name + " x" + body.GetBuffCount((BuffIndex)i)));

        static string Describe(CharacterBody body)
        {
            // A body without a motor is shown with zero velocity.
            var motor = body.GetComponent<IPhysMotor>();
            return string.Format(CultureInfo.InvariantCulture, "{0} hp {1:0.#}/{2:0.#} at {3} velocity {4} buffs [{5}]",
                body.name, body.healthComponent.health, body.healthComponent.fullHealth, V(body.transform.position), V(motor != null ? motor.velocity : Vector3.zero), Buffs(body));
        }

        public string Show()
        {
            var text = new StringBuilder();
            var rey = Rey;
            // Without Rey the report starts at the enemies.
            if (rey)
            {
                text.AppendLine("Rey: " + Describe(rey));
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  stats: maxHealth {0:0.#} damage {1:0.##} armor {2:0.#} regen {3:0.##} attackSpeed {4:0.##}",
                    rey.maxHealth, rey.damage, rey.armor, rey.regen, rey.attackSpeed));
                foreach (var skill in rey.GetComponents<GenericSkill>())
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  skill {0}: {1} stock {2} cooldown {3:0.##}", skill.skillName, skill.skillDef ? skill.skillDef.skillName : "-", skill.stock, skill.cooldownRemaining));
                foreach (var machine in rey.GetComponents<EntityStateMachine>())
                    text.AppendLine("  machine " + machine.customName + ": " + (machine.state != null ? machine.state.GetType().Name : "-"));
                var model = rey.modelLocator.modelTransform;
                var animator = model.GetComponentInChildren<Animator>();
                // Listed only when the animator has recorded any states.
                if (animator && animator.states.Count > 0) text.AppendLine("  animations: " + string.Join(", ", animator.states.Values));
                text.AppendLine("  pose: " + Pose(model.GetComponentInChildren<ReyHenryModel>()) + "; turned from idle: " + Turned(model));
                // Inactive parts are included, so a weapon switched off is still found and
                // reported by its scale.
                var parts = model.GetComponentsInChildren<Transform>(true);
                var sword = parts.FirstOrDefault(t => t.name == "SwordModel");
                var gun = parts.FirstOrDefault(t => t.name == "GunModel");
                var glow = model.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "RayRiskSaberGlow");
                text.AppendLine("  weapons: sword " + Shown(sword) + ", saber glow " + (glow && glow.enabled ? "on " + glow.color : "off") + ", gun " + Shown(gun));
            }
            for (int i = 0; i < Enemies.Count; i++)
                text.AppendLine("Enemy " + i + ": " + (Enemies[i] ? Describe(Enemies[i]) : "gone"));
            // Projectiles destroyed since firing test false and are skipped.
            foreach (var projectile in ProjectileManager.fired.Where(p => p))
            {
                var damage = projectile.GetComponent<ProjectileDamage>();
                var owner = projectile.GetComponent<ProjectileController>().owner;
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "Projectile {0} at {1} owner {2} damage {3:0.#} force {4:0}", projectile.name, V(projectile.transform.position), owner ? owner.name : "-", damage.damage, damage.force));
            }
            // Orbs that are not lightning orbs are not listed.
            foreach (var orb in OrbManager.sent.OfType<LightningOrb>())
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "Orb {0} from {1} to {2} damage {3:0.#}", orb.lightningType, V(orb.origin), orb.target ? orb.target.healthComponent.name : "-", orb.damageValue));
            foreach (var effect in EffectManager.spawned)
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "Effect {0} at {1} scale {2:0.##}", effect.name, V(effect.origin), effect.scale));
            // Only meshes whose names start with "RayRisk" are listed, searched under every scene
            // object.
            foreach (var filter in Engine.SceneObjects.SelectMany(o => o.GetComponentsInChildren<MeshFilter>()).Where(f => f.sharedMesh && f.sharedMesh.name.StartsWith("RayRisk")))
                text.AppendLine("Mesh " + filter.sharedMesh.name + " vertices " + filter.sharedMesh.vertices.Length + Tint(filter));
            // Distinct lists each sound once, in the order first played.
            if (Util.playedSounds.Count > 0) text.AppendLine("Sounds: " + string.Join(", ", Util.playedSounds.Distinct()));
            if (Hud) text.AppendLine("HUD: " + HudText());
            // TrimEnd drops the newline after the last line.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// A zero scale counts as hidden; any other scale counts as shown.
        /// </summary>
        static string Shown(Transform part) => !part ? "missing" : part.localScale == Vector3.zero ? "hidden" : "shown";

        // The pose playing on Rey's model, read from its ReyPoses.
        static string Pose(ReyHenryModel model)
        {
            if (!model) return "-";
            // Both private and public fields are searched, so the lookup works whichever way the
            // fields are declared.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            // The ReyPoses value is read from the model's poses field, and its cast and channel
            // fields each carry an active flag and a pose.
            var poses = typeof(ReyHenryModel).GetField("poses", flags).GetValue(model);
            var names = new List<string>();
            foreach (var motion in new[] { "cast", "channel" })
            {
                var value = poses.GetType().GetField(motion, flags).GetValue(poses);
                // Only active motions are named, with their pose, as in "cast X".
                if ((bool)value.GetType().GetField("active", flags).GetValue(value)) names.Add(motion + " " + value.GetType().GetField("pose", flags).GetValue(value));
            }
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }

        // The colour a trail's newest tip vertex or an afterimage's renderer is drawn in.
        static string Tint(MeshFilter filter)
        {
            // Vertex colours win: the last vertex's colour is shown. Without them, a non-empty
            // property block's _Color is shown, and otherwise nothing is added.
            var colors = filter.sharedMesh.colors;
            var block = new MaterialPropertyBlock();
            filter.GetComponent<Renderer>().GetPropertyBlock(block);
            return colors.Length > 0 ? " tint " + colors[colors.Length - 1] : !block.isEmpty ? " tint " + block.GetColor("_Color") : "";
        }

        // The skeleton's bones that stand turned away from the animator's idle pose, in degrees.
        static string Turned(Transform model)
        {
            var animator = model.GetComponentInChildren<Animator>();
            // Bone i is compared with idle rotation i, so the two lists must share an order. Only
            // bones more than 1 degree away are listed, rounded to whole degrees.
            var turned = animator && animator.bones != null ? animator.bones.Select((b, i) => (b.name, angle: Quaternion.Angle(b.localRotation, animator.idle[i]))).Where(t => t.angle > 1f).ToList() : null;
            return turned == null || turned.Count == 0 ? "none" : string.Join(", ", turned.Select(t => t.name + " " + t.angle.ToString("0", CultureInfo.InvariantCulture)));
        }

        // Rey's survivor display as the character select shows it: put in the scene, then skinned.
        public Transform Display(int skin)
        {
            // A fresh copy of the display prefab of the survivor cached as "RayRisk" is put in the
            // scene; each call adds another.
            var model = Object.Instantiate(ContentManager.survivorDefs.First(s => s.cachedName == "RayRisk").displayPrefab).GetComponentInChildren<CharacterModel>();
            // The skin is applied to the copy after it is created.
            model.GetComponent<ModelSkinController>().ApplySkin(skin);
            return model.transform;
        }

        // A model's renderers (where, drawn or hidden, mesh, material, texture, bones), its renderer
        // list, the hand markers and where the sword and gun sit in the hands.
        public static string Model(Transform model)
        {
            var text = new StringBuilder();
            // Inactive renderers are included.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var skinned = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                // A skinned renderer carries its own mesh; any other renderer's mesh comes from a
                // MeshFilter on the same object.
                var mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                var material = r.sharedMaterial;
                text.AppendLine(string.Format("Renderer {0} under {1}: {2}, mesh {3}, material {4}, texture {5}{6}", r.name, r.transform.parent.name, r.forceRenderingOff ? "hidden" : "drawn",
                    mesh ? mesh.name + " (" + mesh.vertexCount + " vertices)" : "none", material ? material.name : "-", material && material.mainTexture ? material.mainTexture.name : "-",
                    skinned ? ", bones " + string.Join(" ", skinned.bones.Select(b => b.name)) : ""));
            }
            // The renderer list is the one the CharacterModel itself holds.
            var list = model.GetComponent<CharacterModel>().baseRendererInfos;
            text.AppendLine("Renderer list: " + string.Join(", ", list.Select(i => i.renderer.name + " (" + i.defaultMaterial.name + ")")));
            var locator = model.GetComponent<ChildLocator>();
            foreach (var marker in new[] { "ReyHandL", "ReyHandR" })
                text.AppendLine("Marker " + marker + ": " + (locator.FindChild(marker) ? locator.FindChild(marker).name : "-"));
            var parts = model.GetComponentsInChildren<Transform>(true);
            // The sword is looked for in the right hand bone's space and the gun in the left.
            foreach (var (weapon, hand) in new[] { ("SwordModel", "hand.r"), ("GunModel", "hand.l") })
            {
                var w = parts.First(t => t.name == weapon);
                var h = parts.First(t => t.name == hand);
                // The weapon's position is given in the hand's local space, and its rotation
                // relative to the hand's.
                text.AppendLine(weapon + " in " + hand + " at " + V(h.InverseTransformPoint(w.position)) + " turned " + Q(Quaternion.Inverse(h.rotation) * w.rotation));
            }
            return text.ToString().TrimEnd();
        }

        public string HudText()
        {
            // Shows the label's text only when there is a HUD with a ForceGrowth component and an
            // active label named "Force Growth" under its main container.
            var growth = Hud ? Hud.GetComponent<ForceGrowth>() : null;
            var label = Hud ? Hud.mainContainer.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "Force Growth") : null;
            return !growth || !label || !label.gameObject.activeSelf ? "(Force Growth hidden)" : label.text;
        }

        /// <summary>
        /// Every Graphic under the menu, inactive ones too, gives one line with its colour.
        /// </summary>
        public string MenuColours() => string.Join(Environment.NewLine, Menu.GetComponentsInChildren<Graphic>(true)
            .Select(g => string.Format(CultureInfo.InvariantCulture, "  {0}: {1}", g.name, g.color)));

        public static string Content()
        {
            var text = new StringBuilder();
            foreach (var pack in ContentManager.loadedPacks)
            {
                text.AppendLine("Content pack " + pack.identifier);
                // Every public ContentPack field whose type name starts with NamedAssetCollection
                // is listed.
                foreach (var field in typeof(ContentPack).GetFields().Where(f => f.FieldType.Name.StartsWith("NamedAssetCollection")))
                {
                    // Types show by their short name, effect defs by prefab name, and anything
                    // else by ToString.
                    var items = ((System.Collections.IEnumerable)field.GetValue(pack)).Cast<object>().Select(o => o is Type t ? t.Name : o is EffectDef e ? e.prefabName : o.ToString());
                    text.AppendLine("  " + field.Name + ": " + string.Join(", ", items));
                }
                foreach (var family in pack.skillFamilies)
                    text.AppendLine("  family " + family.name + ": " + string.Join(", ", family.variants.Select(v => v.skillDef.skillName)));
                foreach (var master in pack.masterPrefabs)
                    text.AppendLine("  master " + master.name + ": body " + master.GetComponent<CharacterMaster>().bodyPrefab.name);
                foreach (var survivor in pack.survivorDefs)
                    text.AppendLine("  survivor " + survivor.cachedName + ": " + Language.GetString(survivor.displayNameToken) + " - " + Language.GetString(survivor.descriptionToken));
                foreach (var skill in pack.skillDefs)
                    text.AppendLine("  skill " + skill.skillName + ": " + Language.GetString(skill.skillNameToken) + " - " + Language.GetString(skill.skillDescriptionToken));
                foreach (var body in pack.bodyPrefabs)
                {
                    var passive = body.GetComponent<SkillLocator>().passiveSkill;
                    // The passive appears only when it is enabled on the body's locator.
                    if (passive.enabled) text.AppendLine("  passive: " + Language.GetString(passive.skillNameToken) + " - " + Language.GetString(passive.skillDescriptionToken));
                    var skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
                    // The skin names are shown in the current language.
                    if (skins) text.AppendLine("  skins: " + string.Join(", ", skins.skins.Select(s => Language.GetString(s.nameToken))));
                }
            }
            // Reports whether an assembly named ExtraSkillSlots is loaded in the process.
            text.AppendLine("ExtraSkillSlots assembly loaded: " + AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "ExtraSkillSlots"));
            return text.ToString().TrimEnd();
        }
    }
}
