/*
 * Builds event lines that start with a format version and an event name, and writes each finished
 * line to the plugin log.
 */
namespace AlteVex
{
    internal static class Events
    {
        public const int FormatVersion = 1;

        public static Json New(string name)
        {
            return new Json().Int("v", FormatVersion).Str("event", name);
        }

        public static void Emit(Json line)
        {
            Plugin.Log.LogInfo(line.ToString());
        }
    }
}
