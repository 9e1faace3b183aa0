/*
 * Drives boss tracking from two Harmony postfixes on ZDOMan that share one flag. The
 * ReleaseNearbyZDOS postfix sets the flag and passes the manager's nearby-object list to
 * BossFights.Seen. The ReleaseZDOS postfix runs BossFights.Tick only while the flag is set, then
 * clears it.
 */
using HarmonyLib;

namespace AlteVex;

// Boss tracking runs once per release pass: the nearby objects are handed over first, then the tick
// runs after ReleaseZDOS.
internal static class Ticks
{
    private static bool _passed;

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static class NearHook
    {
        private static void Postfix(ZDOMan __instance)
        {
            _passed = true;
            try
            {
                BossFights.Seen(__instance.m_tempNearObjects);
            }
            catch (System.Exception e)
            {
                Guard.Fail("boss scan", e);
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseZDOS))]
    private static class PassHook
    {
        private static void Postfix()
        {
            // Without this check, a ReleaseZDOS call that had no nearby scan since the last tick
            // would still run Tick.
            if (!_passed)
            {
                return;
            }
            _passed = false;
            try
            {
                BossFights.Tick();
            }
            catch (System.Exception e)
            {
                Guard.Fail("boss fight", e);
            }
        }
    }
}
