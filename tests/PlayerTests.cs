/*
 * Checks the join, leave, world-start and settings behaviour of the example server against its
 * event output. Each test passes input lines to Server.Play, which runs the program in its own
 * process and temporary folder, then compares the returned JSON event lines in order. Settings can
 * come from a file written before start or from "set" lines in the input, and they affect only the
 * lines that follow them.
 */
using System.IO;
using Xunit;

namespace Tests;

public class PlayerTests
{
    /// <summary>
    /// The join line Alice gets with default settings; it is shared by the join and leave tests.
    /// </summary>
    private const string AliceJoin = "{\"v\":1,\"event\":\"join\",\"player\":\"Alice\",\"id\":\"Steam_76561198000000001\"}";

    [Fact]
    public void StartWritesAllSettingsAndTakesEditedAndSetValues()
    {
        // The settings file written before start turns Join off, so Alice's join is dropped; the
        // later set line turns it back on, so only Bob's join is expected.
        Server server = Server.Play(
            "join Alice 76561198000000001 0 0\n" +
            "set Join Enabled true\n" +
            "join Bob 76561198000000002 0 0\n",
            "[Join]\nEnabled = false\n");

        Assert.DoesNotContain("[Error", server.Output);
        string settings = File.ReadAllText(server.SettingsPath);
        // Only [Join] was supplied, yet the written file must hold every section, so missing
        // sections are filled in.
        foreach (string section in new[] { "Join", "Leave", "BossFirstKill", "BossFight", "Raid", "World" })
        {
            Assert.Contains($"[{section}]", settings);
        }
        Assert.Equal(new[] { "{\"v\":1,\"event\":\"join\",\"player\":\"Bob\",\"id\":\"Steam_76561198000000002\"}" },
            server.Events);
    }

    [Fact]
    public void WorldStartGivesNameAndDayUnlessDayIsOff()
    {
        Server server = Server.Play("world Midgard 12\nset World IncludeDay false\nworld Asgard 5\n");

        Assert.Equal(new[]
        {
            "{\"v\":1,\"event\":\"world_start\",\"world\":\"Midgard\",\"day\":12}",
            "{\"v\":1,\"event\":\"world_start\",\"world\":\"Asgard\"}",
        }, server.Events);
    }

    [Fact]
    public void JoinIsWrittenOncePerPeerWithIdUnlessIdIsOff()
    {
        // Alice's second join, at new coordinates, must not produce a second event, and Bob's line
        // loses its id once IncludeId is off.
        Server server = Server.Play(
            "join Alice 76561198000000001 0 0\n" +
            "join Alice 76561198000000001 5 5\n" +
            "set Join IncludeId false\n" +
            "join Bob 76561198000000002 0 0\n");

        Assert.Equal(new[] { AliceJoin, "{\"v\":1,\"event\":\"join\",\"player\":\"Bob\"}" }, server.Events);
    }

    [Fact]
    public void LeaveIsWrittenOnlyForAnnouncedPeers()
    {
        // Dan's join carries no coordinates, and the test expects neither a join nor a leave line
        // for him.
        Server server = Server.Play(
            "join Alice 76561198000000001 0 0\n" +
            "join Dan 76561198000000004\n" +
            "leave Dan\n" +
            "leave Alice\n");

        Assert.Equal(new[]
        {
            AliceJoin,
            "{\"v\":1,\"event\":\"leave\",\"player\":\"Alice\",\"id\":\"Steam_76561198000000001\"}",
        }, server.Events);
    }

    [Fact]
    public void QuotesAndBackslashesInNamesAreEscaped()
    {
        // The C# literal is the name Al"i\ce, and the expected JSON escapes each quote and
        // backslash once.
        Server server = Server.Play("join Al\"i\\ce 76561198000000001 0 0\n");

        Assert.Equal(new[] { "{\"v\":1,\"event\":\"join\",\"player\":\"Al\\\"i\\\\ce\",\"id\":\"Steam_76561198000000001\"}" },
            server.Events);
    }
}
