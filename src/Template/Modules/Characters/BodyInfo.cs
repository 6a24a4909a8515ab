using UnityEngine;

namespace Shadow.RayRisk.Template.Modules.Characters
{
    /// <summary>
    /// What a survivor's body is made with. With autoCalculateLevelStats on, the growth values are
    /// ignored and each level adds 30% of base health and 20% of base regen and damage.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName = "";
        public string bodyNameToken = "";
        public string subtitleNameToken = "";

        public Texture characterPortrait;
        public Color bodyColor = Color.white;
        public float sortPosition = 100f;

        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor;
        public float damage = 12f;
        public float attackSpeed = 1f;
        public float crit = 1f;
        public float moveSpeed = 7f;
        public int jumpCount = 1;

        public bool autoCalculateLevelStats = true;
        public float healthGrowth;
        public float regenGrowth;
        public float damageGrowth;
    }

    /// <summary>
    /// A renderer of the model, named by its ChildLocator entry.
    /// </summary>
    public class CustomRendererInfo
    {
        public string childName;
    }
}
