using BepInEx.Logging;

namespace Shadow.RayRisk.Template
{
    // The plug-in's log, written through the loader's log source once Plugin.Awake hands it over.
    internal static class Log
    {
        private static ManualLogSource logSource;

        internal static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        // Before Init there is no source yet, and the message is dropped.
        internal static void Info(object data) => logSource?.LogInfo(data);

        internal static void Warning(object data) => logSource?.LogWarning(data);
    }
}
