/*
 * Turns a game text token into localized text, returning null for an empty token, an unresolved
 * result or a failure, so callers can leave the field out.
 */
using System;

namespace AlteVex
{
    internal static class GameText
    {
        public static string English(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            try
            {
                string s = Localization.instance.Localize(token);
                // Results that start with these characters are treated as unresolved.
                if (string.IsNullOrEmpty(s) || s[0] == '[' || s[0] == '$')
                {
                    return null;
                }
                return s;
            }
            catch (Exception ex)
            {
                Guard.Fail("game text", ex);
                return null;
            }
        }
    }
}
