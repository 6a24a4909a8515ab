// Stand-in for the game's MonoMod hook events under On.RoR2 (the game and its hook generator are not
// available here): each event wraps the game's own method; the hook added last runs first.
namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;

        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage game)
        {
            orig_TakeDamage call = game;
            if (TakeDamage != null)
                foreach (hook_TakeDamage hook in TakeDamage.GetInvocationList())
                {
                    orig_TakeDamage inner = call;
                    call = (s, d) => hook(inner, s, d);
                }
            call(self, damageInfo);
        }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;

        internal static void Run(global::RoR2.CharacterBody self, orig_RecalculateStats game)
        {
            orig_RecalculateStats call = game;
            if (RecalculateStats != null)
                foreach (hook_RecalculateStats hook in RecalculateStats.GetInvocationList())
                {
                    orig_RecalculateStats inner = call;
                    call = s => hook(inner, s);
                }
            call(self);
        }
    }
}
