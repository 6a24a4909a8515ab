// Stand-in for the game's buffs (Risk of Rain 2 is not available here): BuffDef, the buff catalog
// that gives each def its index when it is registered, and the game's own HiddenInvincibility buff.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static int buffCount => buffDefs.Count;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Count ? buffDefs[(int)buffIndex] : null;

        internal static void Register(IEnumerable<BuffDef> defs)
        {
            foreach (var def in defs)
                if (def && def.buffIndex == BuffIndex.None)
                {
                    def.buffIndex = (BuffIndex)buffDefs.Count;
                    buffDefs.Add(def);
                }
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", true);

            static BuffDef Make(string name, bool canStack)
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = canStack;
                BuffCatalog.Register(new[] { def });
                return def;
            }
        }
    }
}
