using RoR2;
using UnityEngine;

namespace Shadow.RayRisk.Template.Modules.Characters
{
    /// <summary>
    /// One survivor: its bundle, body, model, display and survivor def. A subclass names them and
    /// builds its state machines, skills, skins and AI master itself.
    /// </summary>
    public abstract class SurvivorBase<T> where T : SurvivorBase<T>, new()
    {
        public static T instance { get; private set; }

        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }
        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }

        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }
        public abstract GameObject displayPrefab { get; protected set; }

        public virtual void Initialize()
        {
            instance = this as T;
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            InitializeCharacter();
        }

        /// <summary>
        /// Builds the body with its model and CharacterModel, the display, and the survivor def,
        /// and registers the body and the survivor in the content pack.
        /// </summary>
        public virtual void InitializeCharacter()
        {
            // The info is built once here, because the property makes a new one on every read.
            BodyInfo info = bodyInfo;
            bodyPrefab = Prefabs.CreateBodyPrefab(assetBundle.LoadAsset<GameObject>(modelPrefabName), info);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            characterModelObject = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            prefabCharacterModel = Prefabs.SetupCharacterModel(characterModelObject, prefabCharacterBody, customRendererInfos);
            displayPrefab = Prefabs.CreateDisplayPrefab(assetBundle.LoadAsset<GameObject>(displayPrefabName), SurvivorName + "Display", customRendererInfos);
            Content.AddCharacterBodyPrefab(bodyPrefab);
            InitializeSurvivor(info);
        }

        /// <summary>
        /// The body name without its "Body" ending: "RayRiskBody" gives "RayRisk".
        /// </summary>
        private string SurvivorName => bodyName.EndsWith("Body") ? bodyName.Substring(0, bodyName.Length - 4) : bodyName;

        /// <summary>
        /// The survivor def is known to the game by its cached name, and its texts come from the
        /// token prefix: NAME, DESCRIPTION, OUTRO_FLAVOR and OUTRO_FAILURE.
        /// </summary>
        private void InitializeSurvivor(BodyInfo info)
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = SurvivorName;
            survivorDef.cachedName = SurvivorName;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = info.bodyColor;
            survivorDef.displayNameToken = survivorTokenPrefix + "NAME";
            survivorDef.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = info.sortPosition;
            survivorDef.unlockableDef = characterUnlockableDef;
            survivorDef.hidden = false;
            if (characterUnlockableDef) Content.AddUnlockableDef(characterUnlockableDef);
            Content.AddSurvivorDef(survivorDef);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();
    }
}
