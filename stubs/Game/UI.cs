// Stand-in for Risk of Rain 2's menus and HUD (RoR2.UI; the game is not available here): the
// character select menu with its header navigation and survivor icons, and the HUD with its target
// event. Internal builders make them in the scene for the host, as the game opens them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RoR2.ContentManagement;

namespace RoR2.UI
{
    public class HGButton : Button
    {
    }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public class Header
        {
            public HGButton headerButton;
        }

        public List<Header> headers = new List<Header>();
        public int currentHeaderIndex;
        public GameObject headerHighlightObject;
    }

    public class SurvivorIconController : MonoBehaviour
    {
        public SurvivorDef survivorDef;
        public HGButton hgButton;
        public GameObject survivorIsSelectedEffect;
    }

    public class CharacterSelectController : MonoBehaviour
    {
        private SurvivorDef currentSurvivorDef;
        private GameObject loadoutHeaderButton;

        // Shows the selected effect on the current survivor's icon only. Harmony patches this.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (var icon in GetComponentsInChildren<SurvivorIconController>(true))
                if (icon.survivorIsSelectedEffect) icon.survivorIsSelectedEffect.SetActive(icon.survivorDef == currentSurvivorDef);
        }

        // Shows the survivor of this name (SurvivorDef.cachedName), as a click on its icon does.
        internal bool Select(string survivorName)
        {
            var icon = GetComponentsInChildren<SurvivorIconController>(true).FirstOrDefault(i => i.survivorDef && i.survivorDef.cachedName == survivorName);
            if (!icon) return false;
            currentSurvivorDef = icon.survivorDef;
            return true;
        }

        // Opens the menu in the scene: three headers (Overview, Skills, Loadout) under a header
        // navigation controller with a highlight, and one icon per loaded survivor plus Commando.
        internal static CharacterSelectController Open()
        {
            var menu = Node("CharacterSelectUI", null).AddComponent<CharacterSelectController>();
            var navigation = Node("HeaderNavigation", menu.gameObject).AddComponent<HGHeaderNavigationController>();
            string[] names = { "Overview", "Skills", "Loadout" };
            for (int i = 0; i < names.Length; i++)
            {
                HGButton button = Button(names[i] + "Header", navigation.gameObject, new Color(0.2f, 0.25f, 0.3f, 1f - 0.2f * i));
                var label = Node("Text", button.gameObject).AddComponent<TextMeshProUGUI>();
                label.text = names[i];
                label.color = new Color(0.9f, 0.9f, 0.9f, 0.6f + 0.2f * i);
                navigation.headers.Add(new HGHeaderNavigationController.Header { headerButton = button });
            }
            navigation.headerHighlightObject = Node("Highlight", navigation.gameObject);
            Image(navigation.headerHighlightObject, new Color(1f, 1f, 1f, 0.5f));
            Image(Node("Underline", navigation.headerHighlightObject), new Color(0.8f, 0.8f, 1f, 0.25f));
            menu.loadoutHeaderButton = navigation.headers[2].headerButton.gameObject;

            var commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.cachedName = "Commando";
            commando.bodyPrefab = GameAssets.Find("Prefabs/CharacterBodies/CommandoBody") as GameObject;
            GameObject grid = Node("SurvivorGrid", menu.gameObject);
            foreach (SurvivorDef survivor in new[] { commando }.Concat(ContentManager.survivorDefs))
            {
                var icon = Node("SurvivorIcon " + survivor.cachedName, grid).AddComponent<SurvivorIconController>();
                icon.survivorDef = survivor;
                icon.hgButton = Button("Button", icon.gameObject, new Color(0.5f, 0.5f, 0.5f, 0.9f));
                icon.survivorIsSelectedEffect = Node("SelectedEffect", icon.gameObject);
                Image(icon.survivorIsSelectedEffect, new Color(0.3f, 0.7f, 1f, 0.8f));
                Image(Node("Glow", icon.survivorIsSelectedEffect), new Color(0.6f, 0.9f, 1f, 0.35f));
            }
            return menu;
        }

        static GameObject Node(string name, GameObject parent)
        {
            var node = new GameObject(name, typeof(RectTransform));
            if (parent) node.transform.SetParent(parent.transform, false);
            return node;
        }

        static Image Image(GameObject node, Color color)
        {
            var image = node.AddComponent<Image>();
            image.color = color;
            return image;
        }

        static HGButton Button(string name, GameObject parent, Color color)
        {
            GameObject node = Node(name, parent);
            var button = node.AddComponent<HGButton>();
            button.targetGraphic = Image(node, color);
            return button;
        }
    }

    public class LevelText : MonoBehaviour
    {
        public TextMeshProUGUI targetText;
    }

    public class HUD : MonoBehaviour
    {
        public static event Action<HUD> onHudTargetChangedGlobal;
        public GameObject mainContainer;
        public LevelText levelText;
        GameObject target;

        // Setting another target raises onHudTargetChangedGlobal, as the game does when the HUD's
        // target changes.
        public GameObject targetBodyObject
        {
            get => target;
            set
            {
                if (target == value) return;
                target = value;
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }

        // Makes a HUD in the scene: the main container and the level text with its font.
        internal static HUD Open()
        {
            var hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<HUD>();
            hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            hud.mainContainer.transform.SetParent(hud.transform, false);
            var level = new GameObject("LevelText", typeof(RectTransform));
            level.transform.SetParent(hud.mainContainer.transform, false);
            hud.levelText = level.AddComponent<LevelText>();
            hud.levelText.targetText = level.AddComponent<TextMeshProUGUI>();
            hud.levelText.targetText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            return hud;
        }
    }
}
