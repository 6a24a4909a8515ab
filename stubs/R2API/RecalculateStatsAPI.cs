// Small working replacement of R2API's RecalculateStatsAPI (R2API not available here): after a body recalculates its stats, the handlers' armor, regen and damage shares are applied.
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            public float armorAdd;
            public float baseRegenAdd;
            public float damageMultAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        // The game's hook is joined once, on first use of this class.
        static RecalculateStatsAPI() => On.RoR2.CharacterBody.RecalculateStats += RecalculateStats;

        static void RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            var handlers = GetStatCoefficients;
            if (handlers == null) return;
            var args = new StatHookEventArgs();
            handlers(self, args);
            self.armor += args.armorAdd;
            self.regen += args.baseRegenAdd;
            self.damage *= 1f + args.damageMultAdd;
        }
    }
}
