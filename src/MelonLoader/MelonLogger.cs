/*
 * Lets code written against MelonLoader's per-mod logger write to a BepInEx log source: each
 * Instance wraps one ManualLogSource and maps Msg, Warning and Error to its info, warning and
 * error levels.
 */
using BepInEx.Logging;

namespace MelonLoader
{
    // MelonLoader's logger, over the plugin's BepInEx log source.
    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly ManualLogSource _log;
            public Instance(ManualLogSource log) => _log = log;
            public void Msg(object message) => _log.LogInfo(message);
            public void Warning(object message) => _log.LogWarning(message);
            public void Error(object message) => _log.LogError(message);
        }
    }
}
