/*
 * Adds a postfix to ZNet.OnGenerationFinished. When WorldStartEnabled is on, it emits a
 * world_start event with the world name, plus the in-game day when that is enabled and
 * EnvMan.instance exists.
 */
using HarmonyLib;

namespace AlteVex;

// World start, reported when OnGenerationFinished fires.
internal static class World
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnGenerationFinished))]
    private static class StartHook
    {
        private static void Postfix(ZNet __instance)
        {
            // Any exception is caught and passed to Guard.Fail, so it does not leave the patched
            // game method.
            try
            {
                if (!Settings.WorldStartEnabled.Value)
                {
                    return;
                }

                Json json = Events.New("world_start").Str("world", __instance.GetWorldName());
                if (Settings.WorldIncludeDay.Value && EnvMan.instance != null)
                {
                    json.Int("day", EnvMan.instance.GetDay());
                }
                Events.Emit(json);
            }
            catch (System.Exception e)
            {
                Guard.Fail("world start", e);
            }
        }
    }
}
