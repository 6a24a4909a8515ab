// Stand-in shim for the member of the loader's Harmony build that Lib.Harmony lacks (compiled into the plug-in): Harmony.CreateAndPatchAll, which hands the patch class to Lib.Harmony.
extern alias LibHarmony;

namespace HarmonyLib
{
    internal static class Harmony
    {
        public static LibHarmony::HarmonyLib.Harmony CreateAndPatchAll(System.Type type, string harmonyInstanceId = null)
        {
            var harmony = new LibHarmony::HarmonyLib.Harmony(harmonyInstanceId ?? type.FullName);
            harmony.CreateClassProcessor(type).Patch();
            return harmony;
        }
    }
}
