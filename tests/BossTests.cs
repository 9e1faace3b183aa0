/*
 * Plays scripted servers through Server.Play and compares the boss event lines found in Events
 * with the expected JSON, exactly and in order. Each test starts from World and adds happenings to
 * it.
 */
using Xunit;

namespace Tests;

public class BossTests
{
    /// <summary>
    /// Eikthyr spawned at (10, 0) is 10 m from Alice and 20 m from Bob. Carl, at (500, 500), is
    /// about 700 m away, and no expected line names him.
    /// </summary>
    private const string World =
        "boss Eikthyr defeated_eikthyr $enemy_eikthyr\n" +
        "text $enemy_eikthyr Eikthyr\n" +
        "world Midgard 3\n" +
        "join Alice 76561198000000001 0 0\n" +
        "join Bob 76561198000000002 30 0\n" +
        "join Carl 76561198000000003 500 500\n";

    /// <summary>
    /// A fight that Alice starts and ends by setting the defeat key. Bob dies once inside it, and
    /// the wait of 2 seconds is expected back as its duration.
    /// </summary>
    private const string Kill =
        "spawn Eikthyr 10 0\n" +
        "alert Eikthyr Alice\n" +
        "tick\n" +
        "hit Alice Eikthyr\n" +
        "die Bob\n" +
        "wait 2\n" +
        "key Alice defeated_eikthyr\n";

    /// <summary>
    /// Line swaps "{0}" with Replace rather than string.Format, so the JSON braces need no
    /// escaping.
    /// </summary>
    private const string Head = "{\"v\":1,\"event\":\"{0}\",\"key\":\"defeated_eikthyr\",\"boss\":\"Eikthyr\"";
    private const string Alice = "{\"player\":\"Alice\",\"id\":\"Steam_76561198000000001\"";
    private const string Bob = "{\"player\":\"Bob\",\"id\":\"Steam_76561198000000002\"";
    private const string Players = "\"players\":[" + Alice + "}," + Bob + "}]}";
    /// <summary>
    /// The players are expected in a different order here than in Players, Bob first with his one
    /// death.
    /// </summary>
    private const string KillPlayers = "\"players\":[" + Bob + ",\"deaths\":1}," + Alice + ",\"deaths\":0}]}";

    private static string Line(string name, string rest)
    {
        return Head.Replace("{0}", name) + rest;
    }

    /// <summary>
    /// Three fights in a row: turning the alert off is expected to end as a wipe, despawning as
    /// gone, and Kill as a kill. Each start still says first, because the key is only set in the
    /// last fight.
    /// </summary>
    [Fact]
    public void FightStartsAndEndsAsWipeGoneOrKill()
    {
        Server server = Server.Play(World +
            "spawn Eikthyr 10 0\nalert Eikthyr Alice\ntick\nalert Eikthyr off\ntick\n" +
            "alert Eikthyr Alice\ntick\ndespawn Eikthyr\ntick\n" + Kill);

        string start = Line("boss_fight_start", ",\"first\":true,\"day\":3," + Players);
        string noDeaths = "\"players\":[" + Alice + ",\"deaths\":0}," + Bob + ",\"deaths\":0}]}";
        Assert.Equal(new[]
        {
            start,
            Line("boss_fight_end", ",\"first\":true,\"outcome\":\"wipe\",\"day\":3,\"duration\":0," + noDeaths),
            start,
            Line("boss_fight_end", ",\"first\":true,\"outcome\":\"gone\",\"day\":3,\"duration\":0," + noDeaths),
            start,
            Line("boss_fight_end", ",\"first\":true,\"outcome\":\"kill\",\"day\":3,\"duration\":2," + KillPlayers),
        }, server.Events.FindAll(l => l.Contains("boss_fight")));
    }

    /// <summary>
    /// Repeating defeated_eikthyr is expected to add no line. A key with an argument or none of the
    /// boss-key form is expected to add none until BossKeys lists it. A key with no boss carries no
    /// boss, duration or players.
    /// </summary>
    [Fact]
    public void FirstKillOfAKeyIsWrittenOnce()
    {
        Server server = Server.Play(World + Kill +
            "key Alice defeated_eikthyr\n" +
            "key Bob defeated_custom\n" +
            "key Bob killed_troll 1\n" +
            "key Bob nomap\n" +
            "set BossFirstKill BossKeys killed_ogre\n" +
            "key Bob killed_ogre 1\n");

        Assert.Equal(new[]
        {
            Line("boss_first_kill", ",\"day\":3,\"duration\":2,\"wipes\":0," + KillPlayers),
            "{\"v\":1,\"event\":\"boss_first_kill\",\"key\":\"defeated_custom\",\"day\":3,\"wipes\":0,\"players\":[]}",
            "{\"v\":1,\"event\":\"boss_first_kill\",\"key\":\"killed_ogre\",\"day\":3,\"wipes\":0,\"players\":[]}",
        }, server.Events.FindAll(l => l.Contains("first_kill")));
    }

    [Fact]
    public void WipesRadiusAndBeatenBossesFollowTheSettings()
    {
        Server server = Server.Play(World +
            // With no player within DeathRadius the alerted boss starts no fight.
            "set BossFirstKill DeathRadius 5\nspawn Eikthyr 10 0\nalert Eikthyr Alice\ntick\n" +
            "set BossFirstKill DeathRadius 100\nset BossFight StartEnabled false\nset BossFight EndEnabled false\ntick\n" +
            // A death far from every boss counts nowhere; the wipe counts in the next first kill.
            "die Carl\nalert Eikthyr off\ntick\nalert Eikthyr Alice\ntick\nkey Alice defeated_eikthyr\n" +
            // A beaten boss's fight is reported only once FirstOnly is off.
            "despawn Eikthyr\ntick\nset BossFight StartEnabled true\nspawn Eikthyr 10 0\nalert Eikthyr Alice\ntick\n" +
            "set BossFight FirstOnly false\ntick\n");

        // Carl's death is expected back as the one wipe in the first kill, with no players. The
        // only fight start comes after the key is set, so it is not first.
        Assert.Equal(new[]
        {
            Line("boss_first_kill", ",\"day\":3,\"duration\":0,\"wipes\":1,\"players\":[]}"),
            Line("boss_fight_start", ",\"first\":false,\"day\":3," + Players),
        }, server.Events.FindAll(l => l.Contains("\"boss_")));
    }
}
