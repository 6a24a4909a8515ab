/*
 * Adds a custom survivor whose selected survivor's cachedName is "RayRisk", along with its
 * character-select tinting and its in-run weapon display. ReySelection runs as a Harmony postfix
 * after CharacterSelectController.Update. While RayRisk is selected, it recolors the header tabs
 * and survivor icons gold and ochre, and it remembers each graphic's first colour so it can put it
 * back later. ReySurvivor builds the body's state machines, skills, skins and master inside
 * InitializeCharacter, and stores the saber and gun skill defs in static fields. ReyWeaponLoadout
 * reads those statics every frame to decide which weapon models the body shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using EntityStates;
using Shadow.RayRisk.Template;
using Shadow.RayRisk.Template.Modules;
using Shadow.RayRisk.Template.Modules.Characters;
using KinematicCharacterController;

namespace Shadow.RayRisk
{
    /// <summary>
    /// The class holds the static Harmony postfix and is also a MonoBehaviour. One instance is
    /// attached per select controller and keeps the colours it has overwritten, so tinting and
    /// restoring share state across frames.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSelectController), "Update")]
    internal sealed class ReySelection : MonoBehaviour
    {
        /// <summary>
        /// Tint for the selected header tab, the header highlight, icon selection effects, and
        /// unselected tab text.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.79f, 0.12f);
        /// <summary>
        /// Darker tint for unselected header tabs and every survivor icon button.
        /// </summary>
        private static readonly Color Ochre = new Color(0.52f, 0.38f, 0.065f);
        /// <summary>
        /// The colour each graphic had before its first Paint call. Restore uses it to undo the
        /// tint.
        /// </summary>
        private readonly Dictionary<Graphic, Color> originals = new Dictionary<Graphic, Color>();

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the controller's private fields of
        /// those names. The postfix therefore runs once per Update frame, with the current survivor
        /// and the loadout header button.
        /// </summary>
        private static void Postfix(CharacterSelectController __instance, SurvivorDef ___currentSurvivorDef, GameObject ___loadoutHeaderButton)
        {
            var controller = __instance.GetComponent<ReySelection>();
            // If no survivor is selected, or it is a different one, the tint is undone but the
            // component stays attached for a later RayRisk selection.
            if (!___currentSurvivorDef || ___currentSurvivorDef.cachedName != "RayRisk")
            {
                if (controller) controller.Restore();
                return;
            }
            // The component is created lazily on the first frame RayRisk is selected. After that
            // the same instance and its originals map are reused.
            if (!controller) controller = __instance.gameObject.AddComponent<ReySelection>();
            // Without a loadout header button nothing is painted that frame, including the
            // survivor icons further down.
            if (!___loadoutHeaderButton) return;

            // The header controller is looked up above the button first. If that finds nothing, it
            // searches the select controller's children, inactive ones included.
            var header = ___loadoutHeaderButton.GetComponentInParent<HGHeaderNavigationController>();
            if (!header) header = __instance.GetComponentInChildren<HGHeaderNavigationController>(true);
            if (header)
            {
                for (int i = 0; i < header.headers.Count; i++)
                {
                    // The tab at currentHeaderIndex gets Gold with cream text, and every other tab
                    // gets Ochre with Gold text. Because this runs every frame, switching tabs
                    // moves the highlight on the next Update.
                    var selected = i == header.currentHeaderIndex;
                    var button = header.headers[i].headerButton;
                    if (!button) continue;
                    controller.Paint(button.targetGraphic, selected ? Gold : Ochre);
                    foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
                        controller.Paint(text, selected ? new Color(1f, 1f, 0.82f) : Gold);
                }
                // Every Image under the highlight object is tinted gold, whether or not it is
                // active.
                if (header.headerHighlightObject)
                    foreach (var image in header.headerHighlightObject.GetComponentsInChildren<Image>(true))
                        controller.Paint(image, Gold);
            }

            // Icons for all survivors in the grid are tinted, not only RayRisk's.
            foreach (var icon in __instance.GetComponentsInChildren<SurvivorIconController>(true))
            {
                // The as-cast gives null when the target graphic is not an Image, and Paint
                // ignores null.
                if (icon.hgButton) controller.Paint(icon.hgButton.targetGraphic as Image, Ochre);
                if (icon.survivorIsSelectedEffect)
                    foreach (var image in icon.survivorIsSelectedEffect.GetComponentsInChildren<Image>(true))
                        controller.Paint(image, Gold);
            }
        }

        /// <summary>
        /// Tints one graphic but keeps its original alpha, so faded or hidden elements stay that
        /// way. For example, an original of (0.2, 0.2, 0.2, 0.5) painted Gold becomes (1, 0.79,
        /// 0.12, 0.5).
        /// </summary>
        private void Paint(Graphic graphic, Color tint)
        {
            if (!graphic) return;
            // Only the first colour seen is stored. Later frames see the already-tinted colour, so
            // overwriting the entry would lose the real original.
            if (!originals.ContainsKey(graphic)) originals.Add(graphic, graphic.color);
            tint.a = originals[graphic].a;
            // The colour is assigned only when it differs, so a graphic that already holds the
            // tint is not rewritten every frame.
            if (graphic.color != tint) graphic.color = tint;
        }

        private void Restore()
        {
            // Graphics destroyed since they were painted fail Unity's null check and are skipped.
            foreach (var pair in originals)
                if (pair.Key) pair.Key.color = pair.Value;
            // Clearing lets the next RayRisk selection record fresh originals.
            originals.Clear();
        }

        /// <summary>
        /// Disabling or destroying the component also puts every stored colour back.
        /// </summary>
        private void OnDisable() { Restore(); }
    }

    /// <summary>
    /// Describes the RayRisk survivor to its base class through the overridden names, stats and
    /// renderer list, then registers its skills, skins and master.
    /// </summary>
    public sealed class ReySurvivor : SurvivorBase<ReySurvivor>
    {
        /// <summary>
        /// Used as survivorTokenPrefix and as the prefix of both skin name tokens.
        /// </summary>
        internal const string Prefix = "RAYRISK_REY_";
        /// <summary>
        /// Name of the fourth entity state machine. Channelled specials run on it, separate from
        /// Body, Weapon and Weapon2.
        /// </summary>
        internal const string ChannelMachine = "RayRiskForceChannel";
        /// <summary>
        /// Set in InitializeSkills. ReyWeaponLoadout compares the equipped primary against it to
        /// decide whether the saber shows.
        /// </summary>
        internal static SkillDef SaberSkill;
        /// <summary>
        /// Set in InitializeSkills. ReyWeaponLoadout compares the equipped secondary against it to
        /// decide whether the gun shows.
        /// </summary>
        internal static SkillDef GunSkill;

        public override string assetBundleName => "rayriskrig";
        public override string bodyName => "RayRiskBody";
        public override string masterName => "RayRiskMonsterMaster";
        public override string modelPrefabName => "mdlHenry";
        public override string displayPrefabName => "HenryDisplay";
        public override string survivorTokenPrefix => Prefix;
        public override UnlockableDef characterUnlockableDef => null;
        /// <summary>
        /// A new BodyInfo is built on every read. With autoCalculateLevelStats off, the per-level
        /// health, regen and damage gains come from the three growth values below.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = Plugin.ReyNameToken,
            subtitleNameToken = "RAYRISK_REY_SUBTITLE",
            characterPortrait = ReyHenryAssets.LoadTexture("portrait"),
            bodyColor = new Color(1f, 0.78f, 0.08f),
            sortPosition = 23f,
            crosshair = Asset.LoadCrosshair("Standard"),
            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),
            maxHealth = 120f,
            healthRegen = 1f,
            armor = 10f,
            damage = 12f,
            moveSpeed = 7f,
            jumpCount = 2,
            autoCalculateLevelStats = false,
            healthGrowth = 36f,
            regenGrowth = 0.2f,
            damageGrowth = 2.4f
        };

        /// <summary>
        /// Child names on the model whose renderers are registered for the character.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos => new[]
        {
            new CustomRendererInfo { childName = "SwordModel" },
            new CustomRendererInfo { childName = "GunModel" },
            new CustomRendererInfo { childName = "Model" }
        };

        public override AssetBundle assetBundle { get; protected set; }
        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// These steps read assetBundle, characterModelObject, bodyPrefab and displayPrefab, none
        /// of which this class assigns, so they run after the base call. Skins come after Attach,
        /// and the weapon loadout component after skill setup.
        /// </summary>
        public override void InitializeCharacter()
        {
            AddTokens();
            // Both Init calls and token registration run before the base initialization.
            ForceGrowth.Init();
            ForceStun.Init();
            base.InitializeCharacter();
            ReyLightning.Load(assetBundle);
            Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", "SwordHitbox");
            InitializeEntityStateMachines();
            InitializeSkills();
            ReyHenryAssets.Attach(characterModelObject);
            ReyHenryAssets.Attach(displayPrefab);
            InitializeSkins();
            InitializeCharacterMaster();
            // Toggles weapon models each frame from the equipped skills. It depends on SaberSkill
            // and GunSkill, which InitializeSkills has already set.
            bodyPrefab.AddComponent<ReyWeaponLoadout>();
            // Registered on its own because no skill def in this file uses it as an activation
            // state.
            Content.AddEntityState(typeof(ForceDashSlide));
        }

        private static void AddTokens()
        {
            LanguageAPI.Add(Plugin.ReyNameToken, "Rey Skywalker");
            LanguageAPI.Add("RAYRISK_REY_SUBTITLE", "The Force Adept");
            LanguageAPI.Add("RAYRISK_REY_DESCRIPTION", "Rey uses the Force to pull enemies close, push them away, or suspend them in midair. Force hits stun susceptible enemies.");
            LanguageAPI.Add("RAYRISK_REY_OUTRO_FLAVOR", "The Force carried her beyond the storm.");
            LanguageAPI.Add("RAYRISK_REY_OUTRO_FAILURE", "The Force fell silent.");
            LanguageAPI.Add("RAYRISK_REY_DEFAULT_SKIN", "Default");
            LanguageAPI.Add("RAYRISK_REY_DARK_SKIN", "Dark Rey");
            LanguageAPI.Add("RAYRISK_GROWTH", "Force Growth");
            LanguageAPI.Add("RAYRISK_GROWTH_DESC", "Dealing damage raises Rey's Force level, with no limit and separate from her survivor level. Each Force level grants +50% damage, +25 armor, and +15 health regeneration per second.");
        }

        /// <summary>
        /// Existing machines are cleared first. Because each machine runs its own state, a Weapon2
        /// skill such as the pistol can run alongside a Weapon skill, and channelled specials run
        /// alongside both.
        /// </summary>
        public override void InitializeEntityStateMachines()
        {
            Prefabs.ClearEntityStateMachines(bodyPrefab);
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2");
            Prefabs.AddEntityStateMachine(bodyPrefab, ChannelMachine);
        }

        /// <summary>
        /// Creates four empty skill families, builds every skill def, then fills the families. The
        /// first def passed to each Add call is that slot's default.
        /// </summary>
        public override void InitializeSkills()
        {
            Skills.ClearGenericSkills(bodyPrefab);
            var locator = bodyPrefab.GetComponent<SkillLocator>();
            // The portrait sprite, used whenever a named icon lookup yields null.
            var fallback = ReyHenryAssets.LoadIcon("portrait");
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "RAYRISK_GROWTH";
            locator.passiveSkill.skillDescriptionToken = "RAYRISK_GROWTH_DESC";
            locator.passiveSkill.keywordToken = string.Empty;
            locator.passiveSkill.icon = ReyHenryAssets.LoadIcon("RayRiskForceGrowth") ?? fallback;
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary, false);
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary, false);
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility, false);
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special, false);

            var punch = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo("RayRiskSpiritPunch", "RAYRISK_REY_PUNCH_NAME", "RAYRISK_REY_PUNCH_DESCRIPTION", ReyHenryAssets.LoadIcon("RayRiskSpiritPunch") ?? ReyPunch.Icon ?? fallback,
                new SerializableEntityStateType(typeof(ForcePunch)), "Weapon", true));
            // Three combo steps. If the next press comes more than 0.5 seconds after a step ends,
            // the combo restarts at step one.
            punch.stepCount = 3;
            punch.stepGraceDuration = 0.5f;
            Describe(punch, "Spirit Punch", "Punch twice, then strike with both palms. Each hit launches a white spirit bolt; the third explodes.");
            Content.AddEntityState(typeof(ForcePunch));

            var saber = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo("RayRiskSaber", "RAYRISK_SABER", "RAYRISK_SABER_DESC", ReyHenryAssets.LoadIcon("RayRiskSaber") ?? BundleIcon("texPrimaryIcon") ?? fallback,
                new SerializableEntityStateType(typeof(SaberSlash)), "Weapon", true));
            SaberSkill = saber;
            // A two-swing combo with the same 0.5 second grace as the punch.
            saber.stepCount = 2;
            saber.stepGraceDuration = 0.5f;
            Describe(saber, "Saber", "Slash with Rey's lightsaber in a two-swing combo.");
            Content.AddEntityState(typeof(SaberSlash));

            // One second cooldown on Weapon2. With mustKeyPress turned off, holding the key keeps
            // firing whenever a stock is ready.
            var shot = Force("LightningGun", "RAYRISK_LIGHTNINGGUN", "RAYRISK_LIGHTNINGGUN_DESC", typeof(LightningShot), "Weapon2", 1f, "Lightning Pistol", "Fire a lightning bolt at the enemy nearest the crosshair. It jumps to a second enemy.");
            shot.icon = shot.icon ?? BundleIcon("texSecondaryIcon") ?? fallback;
            shot.interruptPriority = InterruptPriority.Skill;
            shot.mustKeyPress = false;
            GunSkill = shot;

            // The secondary version runs on Weapon2 with a 4 second cooldown. The special version
            // uses the channel machine with a 6 second cooldown.
            var secondaryLightning = Force("ForceLightningSecondary", "RAYRISK_FORCELIGHTNING2", "RAYRISK_FORCELIGHTNING2_DESC", typeof(ForceLightningSecondary), "Weapon2", 4f, "Force Lightning", "Hold to pour lightning from both hands into enemies near the crosshair for up to 4 seconds. Every enemy near the crosshair is struck by its own bolt.");
            secondaryLightning.icon = secondaryLightning.icon ?? BundleIcon("texSpecialIcon") ?? fallback;
            var forceLightning = Force("ForceLightning", "RAYRISK_FORCELIGHTNING", "RAYRISK_FORCELIGHTNING_DESC", typeof(ForceLightning), ChannelMachine, 6f, "Force Lightning", "Hold to pour lightning from both hands into enemies near the crosshair for up to 8 seconds. Every enemy near the crosshair is struck by its own bolt.");
            forceLightning.icon = forceLightning.icon ?? BundleIcon("texSpecialIcon") ?? fallback;
            // The 8 second cooldown on the channel machine means it cannot run while another
            // channelled special holds that machine.
            var strike = Force("LightningStrike", "RAYRISK_LIGHTNINGSTRIKE", "RAYRISK_LIGHTNINGSTRIKE_DESC", typeof(LightningStrike), ChannelMachine, 8f, "Lightning Strike", "Call five bolts down from the sky onto the crosshair spot. Each one blasts everything around it.");
            strike.icon = strike.icon ?? ReyHenryAssets.LoadIcon("RayRiskForceStorm") ?? fallback;
            var push = Force("ForcePushPrimary", "RAYRISK_PUSH_PRIMARY", "RAYRISK_PUSH_PRIMARY_DESC", typeof(ForcePush), "Weapon", 0f, "Force Push", "Blast enemies outward in all directions. Nearby enemies receive stronger knockback.");
            push.icon = push.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill1") ?? fallback;
            var pull = Force("ForcePullSecondary", "RAYRISK_PULL_SECONDARY", "RAYRISK_PULL_SECONDARY_DESC", typeof(ForcePull), "Weapon", 0f, "Force Pull", "Damage visible enemies within 6 degrees of the crosshair and pull them toward you. Bosses resist the pull.");
            pull.icon = pull.icon ?? ReyHenryAssets.LoadIcon("RayRiskSkill0") ?? fallback;
            // Force Pull appears twice: once as the index-0 def here, and again as the separate
            // "ForcePullSecondary" def in the secondary family. Each has its own tokens and skill
            // name.
            Skills.AddPrimarySkills(bodyPrefab, punch, Force(0, typeof(ForcePull), "Weapon", 0f, "Force Pull", "Damage visible enemies within 6 degrees of the crosshair and pull them toward you. Bosses resist the pull."), push, saber);
            var secondaryPush = Force(1, typeof(ForcePush), "Weapon", 0f, "Force Push", "Blast enemies outward in all directions. Nearby enemies receive stronger knockback.");
            Skills.AddSecondarySkills(bodyPrefab, secondaryPush, pull, shot, secondaryLightning);
            // With cooldown 0 the dash needs no stock and its cooldown is hidden, so it can be
            // used back to back. It runs on the Body machine.
            var dash = Force(2, typeof(ForceDash), "Body", 0f, "Force Dash", "Burst a short way in the direction you aim, or hold to keep dashing where you aim for up to 3 seconds. No cooldown. While dashing Rey is a blur: she takes no damage, throws nearby enemies away, and turns enemy projectiles back on their owners.");
            Skills.AddUtilitySkills(bodyPrefab, dash);
            var meditate = Force(3, typeof(ForceMeditation), ChannelMachine, 3f, "Force Meditation", "Float in meditation, lift nearby enemies into the air, and damage them while they hover.");
            // Uses the string-id overload, which picks the STORM token prefix only for
            // "ForceStorm".
            var forceStorm = Force("ForceStorm", typeof(ForceStorm), ChannelMachine, 20f, "Force Storm", "Lift and damage enemies across a wide area for five seconds.");
            var choke = Force("ForceChoke", typeof(ForceChoke), ChannelMachine, 3f, "Force Choke", "Suspend enemies within double your base Force range and deal rapid chip damage for 2.4 seconds.");
            Skills.AddSpecialSkills(bodyPrefab, meditate, forceStorm, choke, forceLightning, strike);

            // Receives ten of the built defs, plus a second list holding four channelled specials.
            ReyExtraSlots.Add(bodyPrefab, new[] { forceLightning, strike, choke, forceStorm, meditate, secondaryPush, pull, shot, secondaryLightning, dash }, new[] { forceLightning, strike, choke, forceStorm });
        }

        /// <summary>
        /// Returns null and logs a warning when the bundle is not loaded or has no sprite of that
        /// name, so callers can fall through to the portrait.
        /// </summary>
        private Sprite BundleIcon(string name)
        {
            var icon = assetBundle ? assetBundle.LoadAsset<Sprite>(name) : null;
            if (!icon) Log.Warning("Henry icon " + name + " is missing from the bundle.");
            return icon;
        }

        /// <summary>
        /// Registers the English name and description under the def's own tokens.
        /// </summary>
        private static void Describe(RoR2.Skills.SkillDef def, string name, string description)
        {
            LanguageAPI.Add(def.skillNameToken, name);
            LanguageAPI.Add(def.skillDescriptionToken, description);
        }

        /// <summary>
        /// Builds ids and tokens from the index. For example, index 2 gives id "Skill2", skill name
        /// "RayRiskSkill2", icon "RayRiskSkill2", and tokens RAYRISK_S2 and RAYRISK_D2.
        /// </summary>
        private static RoR2.Skills.SkillDef Force(int index, Type state, string machine, float cooldown, string name, string description)
        {
            return Force("Skill" + index, "RAYRISK_S" + index, "RAYRISK_D" + index, state, machine, cooldown, name, description);
        }

        private static RoR2.Skills.SkillDef Force(string id, Type state, string machine, float cooldown, string name, string description)
        {
            // Any id other than "ForceStorm" gets the RAYRISK_CHOKE tokens.
            var prefix = id == "ForceStorm" ? "RAYRISK_STORM" : "RAYRISK_CHOKE";
            return Force(id, prefix, prefix + "_DESC", state, machine, cooldown, name, description);
        }

        /// <summary>
        /// All Force-built skills have one stock, need a fresh key press, and keep working while
        /// sprinting. A cooldown of 3 requires and spends one stock that refills after 3 seconds. A
        /// cooldown of 0 requires and spends nothing.
        /// </summary>
        private static RoR2.Skills.SkillDef Force(string id, string nameToken, string descriptionToken, Type state, string machine, float cooldown, string name, string description)
        {
            var def = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "RayRisk" + id,
                skillNameToken = nameToken,
                skillDescriptionToken = descriptionToken,
                skillIcon = ReyHenryAssets.LoadIcon("RayRisk" + id),
                activationState = new SerializableEntityStateType(state),
                activationStateMachineName = machine,
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = cooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = cooldown > 0f ? 1 : 0,
                stockToConsume = cooldown > 0f ? 1 : 0,
                mustKeyPress = true,
                cancelSprintingOnActivation = false,
                canceledFromSprinting = false
            });
            // Zero-cooldown skills never spend stock, so their cooldown display is hidden.
            def.hideCooldown = cooldown <= 0f;
            Describe(def, name, description);
            // Every activation state is registered as content.
            Content.AddEntityState(state);
            return def;
        }

        public override void InitializeSkins()
        {
            // Builds two skins on the model. Dark reuses the base renderers but swaps the
            // materials on the body and saber blade renderers, matched by name.
            var modelSkinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            var defaultSkin = Skins.CreateSkinDef(ReySurvivor.Prefix + "DEFAULT_SKIN", ReyHenryAssets.LoadIcon("portrait"),
                prefabCharacterModel.baseRendererInfos, prefabCharacterModel.gameObject, "RayRiskDefault");
            var darkRenderers = prefabCharacterModel.baseRendererInfos.Select(info =>
            {
                if (info.renderer && info.renderer.name == "RayRiskBody") info.defaultMaterial = ReyLooks.DarkBody(info.defaultMaterial);
                if (info.renderer && info.renderer.name == "RayRiskSaberBlade") info.defaultMaterial = ReyLooks.RedBlade(info.defaultMaterial);
                return info;
            }).ToArray();
            var darkSkin = Skins.CreateSkinDef(ReySurvivor.Prefix + "DARK_SKIN", ReyLooks.DarkIcon(), darkRenderers, prefabCharacterModel.gameObject, "RayRiskDark");
            modelSkinController.skins = new[] { defaultSkin, darkSkin };
            // The display model gets the same skin array, but only if it has no skin controller of
            // its own.
            var display = displayPrefab ? displayPrefab.GetComponentInChildren<CharacterModel>(true) : null;
            if (display && !display.GetComponent<ModelSkinController>())
                display.gameObject.AddComponent<ModelSkinController>().skins = modelSkinController.skins;
        }

        public override void InitializeCharacterMaster()
        {
            // The AI master is cloned from the "Merc" doppelganger master under masterName.
            Prefabs.CloneDopplegangerMaster(bodyPrefab, masterName, "Merc");
        }
    }

    /// <summary>
    /// Each frame, shows the saber when the saber is the primary and the gun when the pistol is the
    /// secondary.
    /// </summary>
    public sealed class ReyWeaponLoadout : MonoBehaviour
    {
        private SkillLocator skills;
        private ModelLocator modelLocator;
        private ReyHenryModel model;

        private void Awake()
        {
            skills = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
        }

        private void Update()
        {
            // The model is not looked up in Awake. It is retried each frame until a ReyHenryModel
            // turns up under the model transform, and then cached.
            if (!model)
            {
                var modelTransform = modelLocator ? modelLocator.modelTransform : null;
                model = modelTransform ? modelTransform.GetComponentInChildren<ReyHenryModel>() : null;
                if (!model) return;
            }
            // baseSkill is compared, so only the loadout choice counts here. If the locator or a
            // slot is missing, the result is false.
            var melee = skills && skills.primary && skills.primary.baseSkill == ReySurvivor.SaberSkill;
            var projectile = skills && skills.secondary && skills.secondary.baseSkill == ReySurvivor.GunSkill;
            model.ShowWeapons(melee, projectile);
        }
    }
}
