// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks: it hands on to Lib.Harmony's UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes only the patches that this Harmony instance's id made.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
