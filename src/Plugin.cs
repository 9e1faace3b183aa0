/*
 * Entry point that loads only in the dedicated server process. It sets up logging and settings,
 * then installs every Harmony patch class in the assembly.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace AlteVex
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim_server")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "io.cyvorio.eye";
        public const string Name = "AlteVex";
        public const string Version = "0.2.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Log and settings are set up before any patch is installed, because the hooks use
            // both.
            Log = Logger;
            Settings.Bind(Config);
            _harmony = new Harmony(Guid);
            // Each hook is patched on its own so one that cannot be installed
            // does not take the others with it.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                // Only classes that carry a HarmonyPatch attribute are patched.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                {
                    continue;
                }
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError($"Hook {type.Name} could not be installed: " + ex.Message);
                }
            }
        }

        private void OnDestroy()
        {
            // Removes every patch made under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }
    }
}
