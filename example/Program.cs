/*
 * Starts the game's singletons, each constructor making itself the instance, and adds the plug-in
 * to a game object, which runs its Awake. Then it reads standard input one line at a time: Main
 * splits each line into words and Play acts on the first word by calling the game's methods for
 * that happening. Spawned lets later lines reach an object by the name it was spawned with. A line
 * that cannot be read is reported and skipped, and end of input destroys the loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using AlteVex;
using UnityEngine;

namespace Example;

// The host's part: makes the game's singletons, loads the plug-in as BepInEx does, then plays the
// dedicated server from standard input, one happening a line (see the README).
internal static class Program
{
    /// <summary>
    /// Name to object. Spawning a name again replaces its entry, and the earlier object stays in
    /// ZDOMan with no name to reach it.
    /// </summary>
    private static readonly Dictionary<string, ZDO> Spawned = new Dictionary<string, ZDO>();

    /// <summary>
    /// The singletons come before AddComponent, so each instance field is already set when the
    /// plug-in's Awake runs.
    /// </summary>
    private static void Main()
    {
        new ZNet();
        new ZDOMan();
        new ZNetScene();
        new ZoneSystem();
        new ZRoutedRpc();
        new EnvMan();
        new RandEventSystem();
        new Localization();
        var loader = new GameObject("BepInEx_Manager");
        Plugin plugin = loader.AddComponent<Plugin>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Repeated spaces make no empty words, and a blank line is skipped.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            try
            {
                // Only unreadable numbers, missing words and unknown names are caught; any other
                // exception ends the program. Steps taken before the throw stay done, so "world
                // Midgard x" has already set the world's name.
                Play(plugin, words, line);
            }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or KeyNotFoundException)
            {
                Console.WriteLine($"Cannot read \"{line}\": {ex.Message}");
            }
        }
        // End of input: the server shuts down and the plug-in's object goes with it.
        UnityEngine.Object.Destroy(loader);
    }

    private static void Play(Plugin plugin, string[] words, string line)
    {
        switch (words[0])
        {
            case "world":
                // Words are name, day, then optionally an event name, its message, x and z. The
                // fields are set first because ServerLoadWorld reads them to set the day and
                // restart the saved raid.
                ZNet.instance.m_worldName = words[1];
                ZNet.instance.m_worldDay = int.Parse(words[2], CultureInfo.InvariantCulture);
                ZNet.instance.m_savedEvent = words.Length > 3
                    ? new RandomEvent { m_name = words[3], m_startMessage = words[4] }
                    : null;
                ZNet.instance.m_savedEventPosition = words.Length > 3 ? Position(words, 5) : Vector3.zero;
                ZNet.instance.ServerLoadWorld();
                ZNet.instance.OnGenerationFinished();
                break;
            case "join":
                // A player already connected gets a new character, as after a death; without x and z
                // the peer connects and its character is not in the world yet.
                ZNetPeer peer = ZNet.instance.GetPeerByPlayerName(words[1]) ??
                    ZNet.instance.Connect(new NamedSocket(words[2]), words[1]);
                // With x and z, a "Player" object owned by the peer is made, and RPC_CharacterID
                // records it as the peer's character, so a tick looks around it. For example,
                // "join Alice 76561198000000001 0 0" places Alice's character at (0, 0, 0).
                if (words.Length > 3)
                {
                    ZDO character = ZDOMan.instance.CreateNewZDO(Position(words, 3), "Player".GetStableHashCode());
                    character.SetOwner(peer.m_uid);
                    ZNet.instance.RPC_CharacterID(peer.m_rpc, character.m_uid);
                }
                break;
            case "leave":
                // The peer's character object stays in ZDOMan.
                ZNet.instance.Disconnect(Peer(words[1]));
                break;
            case "set":
                // The value is the rest of the line. An unbound setting or a value that does not
                // convert to the entry's type is reported by Main.
                plugin.Config.SetFromText(words[1], words[2], Rest(line, 3));
                break;
            case "boss":
                // The prefab is found by its name's stable hash, so a later "spawn" must use the
                // same name as words[1].
                var prefab = new GameObject(words[1]);
                Character boss = prefab.AddComponent<Character>();
                boss.m_defeatSetGlobalKey = words[2];
                boss.m_name = words[3];
                boss.m_boss = true;
                ZNetScene.instance.m_prefabs.Add(prefab);
                break;
            case "text":
                Localization.instance.m_words[words[1]] = Rest(line, 2);
                break;
            case "spawn":
                // The object has no owner until an "alert" names a player.
                Spawned[words[1]] = ZDOMan.instance.CreateNewZDO(Position(words, 2), words[1].GetStableHashCode());
                break;
            case "despawn":
                ZDOMan.instance.DestroyZDO(Spawned[words[1]]);
                Spawned.Remove(words[1]);
                break;
            case "alert":
                // Peer runs before Set, so an unknown player leaves the object unchanged. "off"
                // clears the alert and keeps the last owner.
                ZDO alerted = Spawned[words[1]];
                if (words[2] != "off")
                {
                    alerted.SetOwner(Peer(words[2]).m_uid);
                }
                alerted.Set(ZDOVars.s_alert, words[2] != "off");
                break;
            case "hit":
                // The first word is the attacker and the second is the object, so "hit Alice
                // Eikthyr" sets "attacker_Alice" on Eikthyr.
                Spawned[words[2]].Set(ZDOVars.s_attackers + words[1], true);
                break;
            case "die":
                // The target is the peer's character id, which is ZDOID.None if the peer never
                // joined with a position.
                ZNetPeer dying = Peer(words[1]);
                ZRoutedRpc.instance.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData
                {
                    m_methodHash = "OnDeath".GetStableHashCode(),
                    m_senderPeerID = dying.m_uid,
                    m_targetZDO = dying.m_characterID,
                });
                break;
            case "key":
                // The whole rest is the key, so "key Bob killed_troll 1" keeps its argument.
                ZoneSystem.instance.RPC_SetGlobalKey(Peer(words[1]).m_uid, Rest(line, 2));
                break;
            case "tick":
                ZDOMan.instance.ReleaseZDOS();
                break;
            case "wait":
                // Real time passes, and that is the clock Time.realtimeSinceStartup reads.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                break;
            case "raid":
                RandomEvent raid = words[1] == "none" ? null : new RandomEvent { m_name = words[1], m_startMessage = words[2] };
                RandEventSystem.instance.SetRandomEvent(raid, raid == null ? Vector3.zero : Position(words, 3));
                break;
            default:
                // Main reports it like any other unreadable line.
                throw new FormatException("unknown happening " + words[0]);
        }
    }

    private static ZNetPeer Peer(string name)
    {
        return ZNet.instance.GetPeerByPlayerName(name) ?? throw new KeyNotFoundException("no player " + name);
    }

    // x and z on the ground, from two words.
    private static Vector3 Position(string[] words, int at)
    {
        // y is always 0. The invariant culture reads "10.5" the same on every machine. With words
        // "spawn Eikthyr 10 0" and at 2, the result is (10, 0, 0).
        return new Vector3(float.Parse(words[at], CultureInfo.InvariantCulture), 0,
            float.Parse(words[at + 1], CultureInfo.InvariantCulture));
    }

    // The words from the given one to the end of the line, as typed.
    private static string Rest(string line, int word)
    {
        // The count of word + 1 leaves everything after the earlier words in the last part. For
        // "key Bob killed_troll 1" and word 2, the parts are "key", "Bob" and "killed_troll 1".
        // Too few words throws IndexOutOfRangeException.
        string[] parts = line.Trim().Split(' ', word + 1, StringSplitOptions.RemoveEmptyEntries);
        return parts[word];
    }
}
