using System;
using System.Collections.Generic;

namespace AlteVex
{
    // A hook that throws on every tick or every mob in the world would flood
    // the log from inside the game's own loop.
    internal static class Guard
    {
        private static readonly HashSet<string> Failed = new HashSet<string>();

        public static void Fail(string hook, Exception ex)
        {
            // Only the first failure of each hook is logged.
            if (Failed.Add(hook))
            {
                Plugin.Log.LogError($"Hook {hook} failed and keeps running without reporting further " +
                                    "errors: " + ex);
            }
        }
    }
}
