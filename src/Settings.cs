/*
 * Declares the plugin's BepInEx settings in Join, Leave, BossFirstKill, BossFight, Raid and World
 * sections, and binds them all to one ConfigFile in Bind. Most entries are on/off switches for an
 * event line or for one field of that line. BossDeathRadius is a distance in metres and BossKeys
 * is a free-text list. Bind must run before any entry is read, because every ConfigEntry field
 * stays null until then. Bind also parses BossKeys into the lower-cased ExtraBossKeys set and
 * parses it again whenever that entry changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace AlteVex;

internal static class Settings
{
    /// <summary>
    /// The field names do not always match the section names in the file: Boss* fields live under
    /// BossFirstKill and Fight* fields under BossFight, so check Bind before renaming either.
    /// </summary>
    public static ConfigEntry<bool> JoinEnabled;
    public static ConfigEntry<bool> JoinIncludeId;
    public static ConfigEntry<bool> LeaveEnabled;
    public static ConfigEntry<bool> LeaveIncludeId;
    public static ConfigEntry<bool> BossEnabled;
    public static ConfigEntry<bool> BossIncludeName;
    public static ConfigEntry<bool> BossIncludeDay;
    public static ConfigEntry<bool> BossIncludePlayers;
    public static ConfigEntry<bool> BossIncludePlayerIds;
    public static ConfigEntry<bool> BossIncludeDeaths;
    public static ConfigEntry<bool> BossIncludeDuration;
    public static ConfigEntry<bool> BossIncludeWipes;
    public static ConfigEntry<bool> BossAnyDefeatedKey;
    public static ConfigEntry<string> BossKeys;
    /// <summary>
    /// Bound under BossFirstKill with key DeathRadius, but its description also makes it the range
    /// for counting a player as in a BossFight fight, because that group has no radius of its own.
    /// </summary>
    public static ConfigEntry<float> BossDeathRadius;
    public static ConfigEntry<bool> FightStartEnabled;
    public static ConfigEntry<bool> FightEndEnabled;
    public static ConfigEntry<bool> FightFirstOnly;
    public static ConfigEntry<bool> FightIncludeBossName;
    public static ConfigEntry<bool> FightIncludeFirst;
    public static ConfigEntry<bool> FightIncludeDay;
    public static ConfigEntry<bool> FightIncludeDuration;
    public static ConfigEntry<bool> FightIncludePlayers;
    public static ConfigEntry<bool> FightIncludePlayerIds;
    public static ConfigEntry<bool> FightIncludeDeaths;
    public static ConfigEntry<bool> RaidStartEnabled;
    public static ConfigEntry<bool> RaidEndEnabled;
    public static ConfigEntry<bool> RaidIncludeName;
    public static ConfigEntry<bool> RaidIncludePlayers;
    public static ConfigEntry<bool> RaidIncludePlayerIds;
    public static ConfigEntry<bool> WorldStartEnabled;
    public static ConfigEntry<bool> WorldIncludeDay;

    // Extra boss keys from BossKeys, lower-cased and trimmed.
    public static HashSet<string> ExtraBossKeys = new HashSet<string>();

    /// <summary>
    /// ConfigFile.Bind returns the value already saved in the file when the section and key exist,
    /// and the default otherwise. Renaming a section or key therefore leaves users' saved values
    /// behind.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Every switch defaults to true, so a fresh config reports every event with all of its
        // fields.
        JoinEnabled = config.Bind("Join", "Enabled", true,
            "Write a line when a player's character enters the world.");
        JoinIncludeId = config.Bind("Join", "IncludeId", true,
            "Add the platform id (id), for example Steam_76561198000000000.");

        LeaveEnabled = config.Bind("Leave", "Enabled", true,
            "Write a line when a player leaves: quit, lost connection, kick or ban.");
        LeaveIncludeId = config.Bind("Leave", "IncludeId", true,
            "Add the platform id (id).");

        BossEnabled = config.Bind("BossFirstKill", "Enabled", true,
            "Write a line the first time each boss is defeated in this world.");
        BossIncludeName = config.Bind("BossFirstKill", "IncludeBossName", true,
            "Add the boss name from the game's English text (boss). Left out when the game has no name for the key.");
        BossIncludeDay = config.Bind("BossFirstKill", "IncludeDay", true,
            "Add the in-game day of the kill (day).");
        BossIncludePlayers = config.Bind("BossFirstKill", "IncludePlayers", true,
            "Add the players in the fight (players): everyone who hit the boss and everyone who died near it.");
        BossIncludePlayerIds = config.Bind("BossFirstKill", "IncludePlayerIds", true,
            "Add each player's platform id (players[].id).");
        BossIncludeDeaths = config.Bind("BossFirstKill", "IncludeDeaths", true,
            "Add how many times each player died near the boss (players[].deaths).");
        BossIncludeDuration = config.Bind("BossFirstKill", "IncludeDuration", true,
            "Add how long the winning fight lasted, in seconds (duration). Left out when no fight was seen.");
        BossIncludeWipes = config.Bind("BossFirstKill", "IncludeWipes", true,
            "Add how many fights against this boss ended without a kill since the server started (wipes).");
        BossAnyDefeatedKey = config.Bind("BossFirstKill", "AnyDefeatedKey", true,
            "Treat any world key starting with defeated_ as a boss kill. Bosses the game defines are found automatically either way.");
        BossKeys = config.Bind("BossFirstKill", "BossKeys", "",
            "Extra world keys that count as a boss kill, separated by commas. For modded bosses whose key does not start with defeated_. Example: killed_mybossname, defeated_custom");
        BossDeathRadius = config.Bind("BossFirstKill", "DeathRadius", 100f,
            "A player death counts for a boss, and a player counts as in a boss fight, within this many metres of the boss. The default is the distance at which the game shows a boss health bar.");

        FightStartEnabled = config.Bind("BossFight", "StartEnabled", true,
            "Write a line when a boss notices players and a fight starts.");
        FightEndEnabled = config.Bind("BossFight", "EndEnabled", true,
            "Write a line when a boss fight ends, with how it ended (outcome): kill, wipe or gone.");
        FightFirstOnly = config.Bind("BossFight", "FirstOnly", true,
            "Report fights only against bosses not yet defeated in this world.");
        FightIncludeBossName = config.Bind("BossFight", "IncludeBossName", true,
            "Add the boss name from the game's English text (boss).");
        FightIncludeFirst = config.Bind("BossFight", "IncludeFirst", true,
            "Add whether the boss had never been defeated in this world when the fight started (first).");
        FightIncludeDay = config.Bind("BossFight", "IncludeDay", true,
            "Add the in-game day (day).");
        FightIncludeDuration = config.Bind("BossFight", "IncludeDuration", true,
            "Add how long the fight lasted, in seconds (duration), to the end line.");
        FightIncludePlayers = config.Bind("BossFight", "IncludePlayers", true,
            "Add the players in the fight (players): everyone within DeathRadius of the boss during it.");
        FightIncludePlayerIds = config.Bind("BossFight", "IncludePlayerIds", true,
            "Add each player's platform id (players[].id).");
        FightIncludeDeaths = config.Bind("BossFight", "IncludeDeaths", true,
            "Add how many times each player died in the fight (players[].deaths), to the end line.");

        RaidStartEnabled = config.Bind("Raid", "StartEnabled", true,
            "Write a line when a raid starts, with the game's raid name, for example army_eikthyr.");
        RaidEndEnabled = config.Bind("Raid", "EndEnabled", true,
            "Write a line when a raid ends.");
        RaidIncludeName = config.Bind("Raid", "IncludeName", true,
            "Add the message the game shows when the raid starts, in English (name), for example \"The ground is shaking\".");
        RaidIncludePlayers = config.Bind("Raid", "IncludePlayers", true,
            "Add the players inside the raid area (players).");
        RaidIncludePlayerIds = config.Bind("Raid", "IncludePlayerIds", true,
            "Add each player's platform id (players[].id).");

        WorldStartEnabled = config.Bind("World", "StartEnabled", true,
            "Write a line when the world has loaded and the server is about to open to players.");
        WorldIncludeDay = config.Bind("World", "IncludeDay", true,
            "Add the in-game day (day).");

        // Parsed once here so ExtraBossKeys matches the loaded value straight away. This call must
        // come after BossKeys is bound, because ParseBossKeys reads BossKeys.Value.
        ParseBossKeys();
        // Parses again on every change to the entry, so the set follows edits without a restart.
        // The two discards ignore the sender and the event arguments.
        BossKeys.SettingChanged += (_, __) => ParseBossKeys();
    }

    /// <summary>
    /// Turns the BossKeys text into a set of trimmed, lower-cased keys. For example, " Killed_X ,
    /// ;defeated_custom" splits into " Killed_X ", " " and "defeated_custom". The middle piece
    /// trims to empty and is skipped, which leaves {"killed_x", "defeated_custom"}. The empty
    /// default yields an empty set.
    /// </summary>
    private static void ParseBossKeys()
    {
        HashSet<string> parsed = new HashSet<string>();
        // Semicolons separate entries as well as commas. RemoveEmptyEntries drops the empty pieces
        // between adjacent separators, but it keeps pieces that hold only whitespace.
        foreach (string part in BossKeys.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Lower-cased with the invariant culture, so the result does not depend on the
            // server's locale.
            string key = part.Trim().ToLowerInvariant();
            // A whitespace-only piece survives the split but trims to an empty string, and this
            // check keeps it out of the set.
            if (key.Length > 0)
            {
                parsed.Add(key);
            }
        }
        // The whole set is replaced in one assignment instead of being cleared and refilled. Code
        // that holds the previous set never sees it half-built.
        ExtraBossKeys = parsed;
    }
}
