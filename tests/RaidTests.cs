/*
 * Checks raid_start and raid_end events, which list only the players near the raid and take the
 * raid's display name from a "text" line. FindAll keeps only raid lines, so world and join events
 * do not affect the comparison.
 */
using Xunit;

namespace Tests;

public class RaidTests
{
    /// <summary>
    /// Maps the raid's text key to the name that the raid events show as "name".
    /// </summary>
    private const string Text = "text $event_eikthyr_start The ground is shaking\n";
    private const string Players = "\"players\":[{\"player\":\"Alice\",\"id\":\"Steam_76561198000000001\"}]}";
    private const string Eikthyr = "\"raid\":\"army_eikthyr\",\"name\":\"The ground is shaking\"," + Players;

    [Fact]
    public void RaidStartsAndEndsWithThePlayersInside()
    {
        // Carl, at 500,500, is expected to be left out of the player list. The second raid line
        // closes the first raid and opens another, which gives start, end, start, end.
        Server server = Server.Play(Text +
            "world Midgard 3\n" +
            "join Alice 76561198000000001 0 0\n" +
            "join Carl 76561198000000003 500 500\n" +
            "raid army_eikthyr $event_eikthyr_start 10 10\n" +
            "raid army_eikthyr $event_eikthyr_start 20 20\n" +
            "raid none\n");

        string start = "{\"v\":1,\"event\":\"raid_start\"," + Eikthyr;
        string end = "{\"v\":1,\"event\":\"raid_end\"," + Eikthyr;
        Assert.Equal(new[] { start, end, start, end }, server.Events.FindAll(l => l.Contains("\"raid_")));
    }

    [Fact]
    public void RaidLoadedWithTheWorldOnlyEndsAndUnknownTextIsLeftOut()
    {
        // A raid that arrives with the world line gets only a raid_end and no start. The army_bats
        // key has no text line, so its start has no "name".
        Server server = Server.Play(Text +
            "world Midgard 3 army_eikthyr $event_eikthyr_start 0 0\n" +
            "join Alice 76561198000000001 0 0\n" +
            "raid none\n" +
            "raid army_bats $event_bats_start 0 0\n");

        Assert.Equal(new[]
        {
            "{\"v\":1,\"event\":\"raid_end\"," + Eikthyr,
            "{\"v\":1,\"event\":\"raid_start\",\"raid\":\"army_bats\"," + Players,
        }, server.Events.FindAll(l => l.Contains("\"raid_")));
    }
}
