using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using Shadow.RayRisk.Template.Modules.Characters;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules
{
    internal static class Prefabs
    {
        /// <summary>
        /// A copy of the game's Commando body with its model swapped for an instance of the given
        /// model prefab, and with BodyInfo's name, tokens, looks and stats. Commando's other parts
        /// (motor, health, input, camera) are kept as they are.
        /// </summary>
        internal static GameObject CreateBodyPrefab(GameObject modelPrefab, BodyInfo bodyInfo)
        {
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            GameObject bodyPrefab = PrefabAPI.InstantiateClone(source, bodyInfo.bodyName, true);

            // The new model goes where Commando's was, under the model base.
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            Transform modelBase = modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : bodyPrefab.transform;
            if (modelLocator.modelTransform) UnityEngine.Object.DestroyImmediate(modelLocator.modelTransform.gameObject);
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase);
            model.name = modelPrefab.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            modelLocator.modelTransform = model.transform;

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = bodyInfo.bodyNameToken;
            body.subtitleNameToken = bodyInfo.subtitleNameToken;
            body.portraitIcon = bodyInfo.characterPortrait;
            body.bodyColor = bodyInfo.bodyColor;
            body._defaultCrosshairPrefab = bodyInfo.crosshair;
            body.preferredPodPrefab = bodyInfo.podPrefab;

            body.baseMaxHealth = bodyInfo.maxHealth;
            body.baseRegen = bodyInfo.healthRegen;
            body.baseArmor = bodyInfo.armor;
            body.baseDamage = bodyInfo.damage;
            body.baseAttackSpeed = bodyInfo.attackSpeed;
            body.baseCrit = bodyInfo.crit;
            body.baseMoveSpeed = bodyInfo.moveSpeed;
            body.baseJumpCount = bodyInfo.jumpCount;
            // Automatic growth is the game's usual share per level: 30% of health and 20% of
            // regen and damage.
            body.levelMaxHealth = bodyInfo.autoCalculateLevelStats ? Mathf.Round(bodyInfo.maxHealth * 0.3f) : bodyInfo.healthGrowth;
            body.levelRegen = bodyInfo.autoCalculateLevelStats ? bodyInfo.healthRegen * 0.2f : bodyInfo.regenGrowth;
            body.levelDamage = bodyInfo.autoCalculateLevelStats ? bodyInfo.damage * 0.2f : bodyInfo.damageGrowth;

            SetupHurtBox(model, body);
            return bodyPrefab;
        }

        /// <summary>
        /// The model's "MainHurtbox" child becomes the body's only hurt box, on the layer that
        /// attacks search.
        /// </summary>
        private static void SetupHurtBox(GameObject model, CharacterBody body)
        {
            Transform child = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "MainHurtbox");
            if (!child)
            {
                Log.Warning(model.name + " has no MainHurtbox child, so " + body.name + " cannot be hit.");
                return;
            }
            child.gameObject.layer = LayerIndex.entityPrecise.intVal;

            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            if (!group) group = model.AddComponent<HurtBoxGroup>();
            HurtBox hurtBox = child.GetComponent<HurtBox>();
            if (!hurtBox) hurtBox = child.gameObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
        }

        /// <summary>
        /// The model's CharacterModel (added if it has none) tied to the body, with one renderer
        /// info per custom renderer info, found by its ChildLocator name.
        /// </summary>
        internal static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body, CustomRendererInfo[] customRendererInfos)
        {
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;

            ChildLocator locator = model.GetComponentInChildren<ChildLocator>(true);
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (CustomRendererInfo info in customRendererInfos)
            {
                Transform child = locator ? locator.FindChild(info.childName) : null;
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer)
                {
                    Log.Warning(model.name + " has no renderer at child " + info.childName);
                    continue;
                }
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return characterModel;
        }

        /// <summary>
        /// The character-select model: a copy of the bundle's display model with its renderers
        /// listed like the body's. It has no body, so it is not networked.
        /// </summary>
        internal static GameObject CreateDisplayPrefab(GameObject displayModel, string displayName, CustomRendererInfo[] customRendererInfos)
        {
            GameObject display = PrefabAPI.InstantiateClone(displayModel, displayName, false);
            CharacterModel characterModel = display.GetComponentInChildren<CharacterModel>(true);
            SetupCharacterModel(characterModel ? characterModel.gameObject : display, null, customRendererInfos);
            return display;
        }

        /// <summary>
        /// A HitBox on each named child and one HitBoxGroup on the model holding them, which melee
        /// states find by its group name.
        /// </summary>
        internal static void SetupHitBoxGroup(GameObject model, string hitBoxGroupName, params string[] hitboxChildNames)
        {
            ChildLocator locator = model.GetComponent<ChildLocator>();
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (string childName in hitboxChildNames)
            {
                Transform child = locator ? locator.FindChild(childName) : null;
                if (!child)
                {
                    Log.Warning(model.name + " has no hitbox child " + childName);
                    continue;
                }
                HitBox hitBox = child.GetComponent<HitBox>();
                if (!hitBox) hitBox = child.gameObject.AddComponent<HitBox>();
                hitBoxes.Add(hitBox);
            }

            HitBoxGroup group = model.AddComponent<HitBoxGroup>();
            group.groupName = hitBoxGroupName;
            group.hitBoxes = hitBoxes.ToArray();
        }

        /// <summary>
        /// Removes the body's state machines and every reference the death and hurt handlers and
        /// the network state machine kept to them.
        /// </summary>
        internal static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(machine);

            NetworkStateMachine network = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (network) network.stateMachines = new EntityStateMachine[0];

            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                death.deathStateMachine = null;
                death.idleStateMachine = new EntityStateMachine[0];
            }

            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                hurt.targetStateMachine = null;
                hurt.idleStateMachine = new EntityStateMachine[0];
            }
        }

        /// <summary>
        /// The body's own machine: the one that dies and is stunned, and that runs the main state
        /// (movement) once its initial state ends.
        /// </summary>
        internal static EntityStateMachine AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType, initialStateType);

            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathStateMachine = machine;
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.targetStateMachine = machine;
            return machine;
        }

        /// <summary>
        /// A machine that idles between skills. It is set back to idle when the body dies or is
        /// stunned.
        /// </summary>
        internal static EntityStateMachine AddEntityStateMachine(GameObject bodyPrefab, string machineName)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, typeof(Idle), typeof(Idle));

            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death) death.idleStateMachine = Append(death.idleStateMachine, machine);
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.idleStateMachine = Append(hurt.idleStateMachine, machine);
            return machine;
        }

        private static EntityStateMachine AddMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType);
            machine.initialStateType = new SerializableEntityStateType(initialStateType);

            NetworkStateMachine network = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (network) network.stateMachines = Append(network.stateMachines, machine);
            return machine;
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            return (machines ?? new EntityStateMachine[0]).Concat(new[] { machine }).ToArray();
        }

        /// <summary>
        /// A copy of the game's AI master for the named survivor ("Merc" gives MercMonsterMaster),
        /// under the given name, that spawns the given body. Null when the game lacks it.
        /// </summary>
        internal static GameObject CloneDopplegangerMaster(GameObject bodyPrefab, string masterName, string masterToCopy)
        {
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterToCopy + "MonsterMaster");
            if (!source)
            {
                Log.Warning("Missing the " + masterToCopy + " master; " + masterName + " is not made.");
                return null;
            }
            GameObject master = PrefabAPI.InstantiateClone(source, masterName, true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            Content.AddMasterPrefab(master);
            return master;
        }
    }
}
