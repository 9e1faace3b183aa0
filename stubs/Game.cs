// Stand-in for the game's own classes on a dedicated server, written from what the plug-in calls
// and what example/ needs to play the server: peers, the world's objects and keys, raids, game
// data and text. There is no network and no simulation: the host calls these methods for what
// happens. Each singleton's constructor makes it the instance. The methods that the plug-in
// patches are kept from being inlined, so that a patch is seen by every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public enum OnlineBackendType
{
    Steamworks,
    PlayFab,
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>
/// A connection, known by the host name it connected with, for example a Steam id.
/// </summary>
public sealed class NamedSocket : ISocket
{
    private readonly string _hostName;

    public NamedSocket(string hostName)
    {
        _hostName = hostName;
    }

    public string GetHostName()
    {
        return _hostName;
    }
}

/// <summary>
/// A peer's connection handle, which the server's RPCs arrive on.
/// </summary>
public sealed class ZRpc
{
}

public sealed class ZNetPeer
{
    public readonly ZRpc m_rpc = new ZRpc();
    public readonly ISocket m_socket;
    public readonly long m_uid;
    public readonly string m_playerName;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_uid = uid;
        m_playerName = playerName;
    }

    /// <summary>
    /// The stand-in has no handshake: a connected peer is ready.
    /// </summary>
    public bool IsReady()
    {
        return true;
    }
}

public class ZNet
{
    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    public Platform m_steamPlatform = new Platform("Steam");

    // The world's save: its name, its day and the raid that was running when it was saved.
    public string m_worldName = "";
    public int m_worldDay;
    public RandomEvent m_savedEvent;
    public Vector3 m_savedEventPosition;

    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private long _lastUid;

    public ZNet()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        EnvMan.instance.m_day = m_worldDay;
        if (m_savedEvent != null)
        {
            RandEventSystem.instance.SetRandomEvent(m_savedEvent, m_savedEventPosition);
        }
    }

    /// <summary>
    /// The world is generated; the stand-in has nothing more to set up before it opens to players.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGenerationFinished()
    {
    }

    public string GetWorldName()
    {
        return m_worldName;
    }

    /// <summary>
    /// A player connects: the peer gets the next uid.
    /// </summary>
    public ZNetPeer Connect(ISocket socket, string playerName)
    {
        var peer = new ZNetPeer(socket, ++_lastUid, playerName);
        _peers.Add(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null)
        {
            peer.m_characterID = characterID;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        _peers.Remove(peer);
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        return _peers.Find(p => p.m_rpc == rpc);
    }

    public ZNetPeer GetPeer(long uid)
    {
        return _peers.Find(p => p.m_uid == uid);
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        return _peers.Find(p => p.m_playerName == name);
    }

    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(_peers);
    }
}

public class EnvMan
{
    public static EnvMan instance;
    public int m_day;

    public EnvMan()
    {
        instance = this;
    }

    public int GetDay()
    {
        return m_day;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;

    public bool IsNone()
    {
        return this == None;
    }
}

public static class ZDOVars
{
    public static readonly string s_alert = "alert";
    public static readonly string s_attackers = "attacker_";
}

/// <summary>
/// A world object: its id, prefab, owning peer (0 for none), position and named bools.
/// </summary>
public sealed class ZDO
{
    public readonly ZDOID m_uid;
    private readonly int _prefab;
    private readonly Vector3 _position;
    private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
    private long _owner;

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        _prefab = prefab;
        _position = position;
    }

    public int GetPrefab()
    {
        return _prefab;
    }

    public Vector3 GetPosition()
    {
        return _position;
    }

    public long GetOwner()
    {
        return _owner;
    }

    public bool HasOwner()
    {
        return _owner != 0;
    }

    public void SetOwner(long uid)
    {
        _owner = uid;
    }

    public bool GetBool(string name)
    {
        return _bools.TryGetValue(name, out bool value) && value;
    }

    public void Set(string name, bool value)
    {
        _bools[name] = value;
    }
}

public class ZDOMan
{
    /// <summary>
    /// How far from a player's character, in metres on the ground, an object counts as near.
    /// </summary>
    public const float NearRange = 128f;

    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private uint _lastId;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(0, ++_lastId), prefab, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// One release pass: the objects near each ready peer's character.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS()
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            ZDO character = GetZDO(peer.m_characterID);
            if (peer.IsReady() && character != null)
            {
                ReleaseNearbyZDOS(character.GetPosition());
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition)
    {
        m_tempNearObjects.Clear();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (Utils.DistanceXZ(zdo.GetPosition(), refPosition) <= NearRange)
            {
                m_tempNearObjects.Add(zdo);
            }
        }
    }
}

public class ZRoutedRpc
{
    public sealed class RoutedRPCData
    {
        public long m_senderPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
    }

    public static ZRoutedRpc instance;

    public ZRoutedRpc()
    {
        instance = this;
    }

    /// <summary>
    /// A routed call reaches the server. The stand-in has no clients to hand it on to.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
    }
}

/// <summary>
/// The world's global keys; a key may carry an argument after a space.
/// </summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly List<string> _globalKeys = new List<string>();

    public ZoneSystem()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        string key = name.Trim();
        _globalKeys.RemoveAll(k => KeyName(k) == KeyName(key));
        _globalKeys.Add(key);
    }

    public bool GetGlobalKey(string name)
    {
        return _globalKeys.Exists(k => KeyName(k) == KeyName(name));
    }

    public List<string> GetGlobalKeys()
    {
        return new List<string>(_globalKeys);
    }

    private static string KeyName(string key)
    {
        string lower = key.Trim().ToLowerInvariant();
        int space = lower.IndexOf(' ');
        return space < 0 ? lower : lower.Substring(0, space);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene()
    {
        instance = this;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_boss;

    public bool IsBoss()
    {
        return m_boss;
    }
}

public class Localization
{
    public static Localization instance;

    /// <summary>
    /// English text by token.
    /// </summary>
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization()
    {
        instance = this;
    }

    /// <summary>
    /// The English text of a token, or the token in square brackets when none is known.
    /// </summary>
    public string Localize(string token)
    {
        return m_words.TryGetValue(token, out string text) ? text : "[" + token + "]";
    }
}

public class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public Vector3 m_pos;
}

public class RandEventSystem
{
    /// <summary>
    /// How far from where a raid takes place, in metres on the ground, its area reaches.
    /// </summary>
    public const float EventRadius = 96f;

    public static RandEventSystem instance;
    public RandomEvent m_randomEvent;

    public RandEventSystem()
    {
        instance = this;
    }

    /// <summary>
    /// Makes ev (null for none) the current event, taking place at pos.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null)
        {
            ev.m_pos = pos;
        }
        m_randomEvent = ev;
    }

    public bool IsInsideRandomEventArea(RandomEvent ev, Vector3 point)
    {
        return Utils.DistanceXZ(ev.m_pos, point) <= EventRadius;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text in every run (FNV-1a over the UTF-16 code units).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}
