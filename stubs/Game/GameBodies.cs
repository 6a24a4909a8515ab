// Stand-in for the game's own bodies and masters (Risk of Rain 2 is not available here): Commando
// (the survivor body the template copies), enemies (Lemurian, Beetle, Golem), Seeker (for its
// primary's icon), the Merc AI master and the Commando player master, built as prefabs by one
// shared builder; plus the host's spawning entry points.
using System;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;
using static RoR2.GameAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static class GameBodies
    {
        const string Bodies = "Prefabs/CharacterBodies/", Masters = "Prefabs/CharacterMasters/";

        internal static void Register()
        {
            GameAssets.Register(Bodies + "CommandoBody", () => Body("CommandoBody", "mdlCommandoDualies", TeamIndex.Player, 110f, 1f, 0f, 12f, 7f, 100f, 1.82f, true));
            GameAssets.Register(Bodies + "LemurianBody", () => Body("LemurianBody", "mdlLemurian", TeamIndex.Monster, 80f, 0f, 0f, 11f, 6f, 100f, 1.8f));
            GameAssets.Register(Bodies + "BeetleBody", () => Body("BeetleBody", "mdlBeetle", TeamIndex.Monster, 80f, 0f, 0f, 12f, 6f, 100f, 1.4f));
            GameAssets.Register(Bodies + "GolemBody", () => Body("GolemBody", "mdlGolem", TeamIndex.Monster, 480f, 0f, 20f, 15f, 6f, 300f, 4f));
            GameAssets.Register("RoR2/DLC2/Seeker/SeekerBody.prefab", Seeker);
            GameAssets.Register(Masters + "MercMonsterMaster", () => Master("MercMonsterMaster", Body("MercBody", "mdlMerc", TeamIndex.Monster, 110f, 1f, 20f, 12f, 7f, 100f, 1.82f), TeamIndex.Monster));
            GameAssets.Register(Masters + "CommandoMaster", () => Master("CommandoMaster", (GameObject)GameAssets.Find(Bodies + "CommandoBody"), TeamIndex.Player));
        }

        // A body: stats, health, team, motor, input, skills, the model (under ModelBase, at the feet)
        // with a capsule hurt box on entityPrecise, and the "Body" and "Weapon" state machines.
        static GameObject Body(string name, string modelName, TeamIndex team, float health, float regen, float armor, float damage, float speed, float mass, float height, bool survivor = false)
        {
            var root = Prefab(name);
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseRegen = regen;
            body.baseArmor = armor;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>().teamIndex = team;
            root.AddComponent<KinematicCharacterMotor>().CapsuleHeight = height;
            root.AddComponent<CharacterMotor>().mass = mass;
            var direction = root.AddComponent<CharacterDirection>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<SkillLocator>();
            body.aimOriginTransform = Child(root, "AimOrigin", Vector3.up * (height * 0.3f)).transform;

            var modelBase = Child(root, "ModelBase", Vector3.down * (height / 2f));
            var model = Child(modelBase, modelName);
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ChildLocator>();
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtObject = Child(model, "HurtBox", Vector3.up * (height / 2f));
            hurtObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtObject.AddComponent<CapsuleCollider>();
            capsule.height = height;
            capsule.radius = Mathf.Min(0.5f * height / 1.82f, height / 2f);
            var hurtBox = hurtObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = root.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            var locator = root.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase.transform;
            direction.targetTransform = modelBase.transform;

            var main = Machine(root, "Body", typeof(GenericCharacterMain), survivor ? typeof(SpawnTeleporterState) : typeof(GenericCharacterMain));
            var weapon = Machine(root, "Weapon", typeof(Idle), typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon };
            var hurt = root.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = main;
            hurt.idleStateMachine = new[] { weapon };
            var death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.idleStateMachine = new[] { weapon };
            return root;
        }

        static EntityStateMachine Machine(GameObject root, string name, Type main, Type initial)
        {
            var machine = root.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = new SerializableEntityStateType(initial);
            return machine;
        }

        // Seeker: a survivor whose primary's default skill def carries the Spirit Punch icon.
        static Object Seeker()
        {
            var root = Body("SeekerBody", "mdlSeeker", TeamIndex.Player, 110f, 1f, 0f, 12f, 7f, 100f, 1.82f, true);
            var icon = new Texture2D(16, 16) { name = "texSeekerSpiritPunchIcon" };
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = "SeekerBodySpiritPunch";
            def.skillNameToken = "SEEKER_PRIMARY_NAME";
            def.icon = Sprite.Create(icon, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            def.icon.name = icon.name;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "SeekerBodyPrimaryFamily";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            var skill = root.AddComponent<GenericSkill>();
            skill.skillName = "Primary";
            skill._skillFamily = family;
            root.GetComponent<SkillLocator>().primary = skill;
            return root;
        }

        static GameObject Master(string name, GameObject bodyPrefab, TeamIndex team)
        {
            var root = Prefab(name);
            var master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            return root;
        }

        // Where a body's root goes to stand at a ground point: its capsule centre.
        static Vector3 Standing(GameObject bodyPrefab, Vector3 footPosition)
        {
            var motor = bodyPrefab ? bodyPrefab.GetComponent<KinematicCharacterMotor>() : null;
            return footPosition + Vector3.up * (motor ? motor.CapsuleHeight / 2f : 0f);
        }

        // Host entry: an enemy body (a game body such as "LemurianBody", or a loaded one) standing at
        // the point, on the monster team, a boss or not.
        internal static CharacterBody SpawnEnemy(string bodyName, Vector3 footPosition, bool boss)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return null;
            var body = Object.Instantiate(prefab, Standing(prefab, footPosition), Quaternion.identity).GetComponent<CharacterBody>();
            if (body.teamComponent) body.teamComponent.teamIndex = TeamIndex.Monster;
            body.isBoss = boss;
            return body;
        }

        // Host entry: a master (e.g. "CommandoMaster" with Rey's body, or "RayRiskMonsterMaster") put
        // in the scene with a loadout (a variant index per skill slot) and skin, its body spawned
        // standing at the point.
        internal static CharacterMaster SpawnMaster(GameObject masterPrefab, GameObject bodyPrefab, Vector3 footPosition, int[] skillVariants = null, uint skinIndex = 0)
        {
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            if (bodyPrefab) master.bodyPrefab = bodyPrefab;
            master.skillVariants = skillVariants;
            master.skinIndex = skinIndex;
            master.SpawnBody(Standing(master.bodyPrefab, footPosition), Quaternion.identity);
            return master;
        }
    }
}
