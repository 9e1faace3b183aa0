/*
 * Finds bosses in the game's prefab data and reports each boss's first kill on the server.
 * EnsurePrefabs builds a table, once, that maps a boss prefab hash to its lowercased defeat key
 * and a key to its name token, and every lookup here depends on that table. Two Harmony prefixes
 * drive the rest. Deaths from the routed death RPC go to BossFights and, when near a boss, to a
 * per-key tally in Fights. A request to set a boss key closes the tracked fight and, when the key
 * is not set yet, writes a boss_first_kill line with optional name, day, duration, wipes and
 * players.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlteVex
{
    // Bosses have keys too, but their events are about killing them. The game's
    // "first kill" messages are gated on the local copy of the key being missing,
    // which fails on a headless server: the key is still the authority, we just
    // have to listen to the RPCs that move it and do not resend them on our own.
    internal static class Bosses
    {
        /// <summary>
        /// Id starts empty, and an empty Id is what callers test before filling it.
        /// </summary>
        internal sealed class Fighter
        {
            public int Deaths;
            public string Id = "";
        }

        /// <summary>
        /// Null until EnsurePrefabs succeeds; until then TryGetKey returns false and FindKilledBoss
        /// returns null.
        /// </summary>
        private static Dictionary<int, string> _keyByPrefab;
        private static Dictionary<string, string> _nameTokenByKey;

        internal static bool EnsurePrefabs()
        {
            // The table is built once; later calls only confirm that it exists.
            if (_keyByPrefab != null)
            {
                return true;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                // The scene is not loaded yet, so a later call tries again.
                return false;
            }
            var keys = new Dictionary<int, string>();
            var names = new Dictionary<string, string>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Character character = prefab.GetComponent<Character>();
                if (character == null || !character.IsBoss() || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                {
                    continue;
                }
                // Lowercased so the key matches what KeyName produces.
                string key = character.m_defeatSetGlobalKey.ToLowerInvariant();
                keys[prefab.name.GetStableHashCode()] = key;
                // When several prefabs share a key, the first one found supplies the name.
                if (!names.ContainsKey(key))
                {
                    names[key] = character.m_name;
                }
            }
            _keyByPrefab = keys;
            _nameTokenByKey = names;
            Plugin.Log.LogInfo("Bosses found in game data: " + string.Join(", ", names.Keys));
            LogDefeated();
            return true;
        }

        private static void LogDefeated()
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }
            var killed = new List<string>();
            foreach (string global in ZoneSystem.instance.GetGlobalKeys())
            {
                string key = KeyName(global);
                // Repeated keys are listed once, and the list is sorted so the log order is
                // stable.
                if (IsBossKey(key) && !killed.Contains(key))
                {
                    killed.Add(key);
                }
            }
            killed.Sort(StringComparer.Ordinal);
            string summary = killed.Count == 0 ? "none" : string.Join(", ", killed);
            Plugin.Log.LogInfo("Bosses already defeated in this world: " + summary);
        }

        internal static bool TryGetKey(int prefab, out string key)
        {
            key = null;
            return _keyByPrefab != null && _keyByPrefab.TryGetValue(prefab, out key);
        }

        private static bool IsBossKey(string key)
        {
            // A key counts as a boss key when it is in the table, when the any-defeated setting is
            // on and the key has that prefix, or when it is in the configured extra keys.
            if ((_nameTokenByKey != null && _nameTokenByKey.ContainsKey(key)) ||
                (Settings.BossAnyDefeatedKey.Value && key.StartsWith("defeated_", StringComparison.Ordinal)))
            {
                return true;
            }
            return Settings.ExtraBossKeys.Contains(key);
        }

        // Keys can arrive with trailing arguments.
        private static string KeyName(string name)
        {
            // Only the first word is kept, lowercased and trimmed, so "  Foo_Bar 3" becomes
            // "foo_bar".
            string lower = name.Trim().ToLowerInvariant();
            int space = lower.IndexOf(' ');
            return space < 0 ? lower : lower.Substring(0, space);
        }

        /// <summary>
        /// Needs _keyByPrefab to be built. A boss owned by owner beats any boss that is not, and
        /// among equals the nearest on the ground plane wins; owner 0 turns off the ownership
        /// preference and a null key accepts every boss. For an owned boss 80 away and another boss
        /// 10 away, the owned one is returned.
        /// </summary>
        private static ZDO FindBoss(Vector3 near, string key, long owner, out string foundKey, out float distance)
        {
            ZDO found = null;
            bool foundMine = false;
            foundKey = null;
            distance = float.MaxValue;
            // Every object the server holds is scanned.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (!_keyByPrefab.TryGetValue(zdo.GetPrefab(), out string k) || (key != null && k != key))
                {
                    continue;
                }
                bool mine = owner != 0 && zdo.GetOwner() == owner;
                float d = Utils.DistanceXZ(zdo.GetPosition(), near);
                if (found == null || (mine && !foundMine) || (mine == foundMine && d < distance))
                {
                    found = zdo;
                    foundMine = mine;
                    foundKey = k;
                    distance = d;
                }
            }
            return found;
        }

        // Peers are matched by name for the rest of the fight.
        internal static Fighter GetFighter(Dictionary<string, Fighter> fighters, string player)
        {
            // Returns the existing entry, or creates and stores a new one.
            if (!fighters.TryGetValue(player, out Fighter fighter))
            {
                fighter = new Fighter();
                fighters[player] = fighter;
            }
            return fighter;
        }

        private static void OnPlayerDeath(long sender, ZDOID character)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Only deaths of the sender's current character are counted.
            if (peer == null || peer.m_characterID != character)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(character);
            if (zdo == null)
            {
                return;
            }
            // Fight tracking gets the death even when the first-kill line is off.
            BossFights.OnDeath(peer, zdo.GetPosition());
            if (!Settings.BossEnabled.Value || !EnsurePrefabs() || _keyByPrefab.Count == 0)
            {
                return;
            }
            // The nearest boss of any key is used, and deaths farther away than the radius are
            // ignored.
            if (FindBoss(zdo.GetPosition(), null, 0, out string key, out float distance) == null ||
                distance > Settings.BossDeathRadius.Value)
            {
                return;
            }
            // The tally for a key is created the first time a death happens near that boss.
            if (!Fights.TryGetValue(key, out var fighters))
            {
                fighters = new Dictionary<string, Fighter>();
                Fights[key] = fighters;
            }
            Fighter fighter = GetFighter(fighters, peer.m_playerName);
            // The id is refreshed on each death.
            fighter.Id = Players.PlatformId(peer);
            fighter.Deaths++;
        }

        private static void OnKeyRequest(ZoneSystem zones, long sender, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // The result is not needed: IsBossKey can still match through settings before the
            // table exists.
            EnsurePrefabs();
            string key = KeyName(name);
            if (!IsBossKey(key))
            {
                return;
            }
            // Read before the game applies the key, because this hook runs as a prefix.
            bool first = !zones.GetGlobalKey(key);
            // Called for every boss key, repeat kills included, so the tracked fight ends and the
            // wipe count resets.
            BossFights.Fight detail = BossFights.OnDefeat(key, sender, out int wipes);
            if (!Fights.TryGetValue(key, out var fighters))
            {
                fighters = new Dictionary<string, Fighter>();
            }
            // Death tallies for the key are reset on every kill, first or not.
            Fights.Remove(key);
            if (!first || !Settings.BossEnabled.Value)
            {
                return;
            }
            Json line = Events.New("boss_first_kill").Str("key", key);
            if (Settings.BossIncludeName.Value)
            {
                string displayName = BossName(key);
                if (displayName != null)
                {
                    line.Str("boss", displayName);
                }
            }
            if (Settings.BossIncludeDay.Value && EnvMan.instance != null)
            {
                line.Int("day", EnvMan.instance.GetDay());
            }
            // Duration is only known when a tracked fight matched.
            if (Settings.BossIncludeDuration.Value && detail != null)
            {
                line.Int("duration", detail.Duration);
            }
            if (Settings.BossIncludeWipes.Value)
            {
                line.Int("wipes", wipes);
            }
            if (Settings.BossIncludePlayers.Value)
            {
                // Players who hit the boss without dying near it are added before the list is
                // built.
                AddAttackers(fighters, key, sender);
                line.Array("players", PlayerItems(fighters, Settings.BossIncludePlayerIds.Value,
                    Settings.BossIncludeDeaths.Value));
            }
            Events.Emit(line);
        }

        /// <summary>
        /// The candidates are the names already tallied plus every connected peer's name. A name is
        /// kept when the killed boss object holds that name's attacker flag, and a new entry takes
        /// its id from the peer with that name, or stays empty when no such peer is found.
        /// </summary>
        private static void AddAttackers(Dictionary<string, Fighter> fighters, string key, long sender)
        {
            ZDO zdo = FindKilledBoss(key, sender);
            if (zdo == null)
            {
                return;
            }
            var candidates = new HashSet<string>(fighters.Keys);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!string.IsNullOrEmpty(peer.m_playerName))
                {
                    candidates.Add(peer.m_playerName);
                }
            }
            foreach (string name in candidates)
            {
                if (zdo.GetBool(ZDOVars.s_attackers + name))
                {
                    Fighter fighter = GetFighter(fighters, name);
                    if (fighter.Id.Length == 0)
                    {
                        fighter.Id = Players.PlatformId(ZNet.instance.GetPeerByPlayerName(name));
                    }
                }
            }
        }

        /// <summary>
        /// The search starts from the sender's character, or from the world origin when the sender
        /// or its character is unknown, and prefers a boss the sender owns.
        /// </summary>
        internal static ZDO FindKilledBoss(string key, long sender)
        {
            if (_keyByPrefab == null || _keyByPrefab.Count == 0)
            {
                return null;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            Vector3 near = Vector3.zero;
            if (peer != null)
            {
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null)
                {
                    near = character.GetPosition();
                }
            }
            return FindBoss(near, key, sender, out _, out _);
        }

        /// <summary>
        /// Sorted by deaths, highest first, then by name with ordinal comparison, so deaths a:0,
        /// b:2, c:2 give b, c, a.
        /// </summary>
        internal static List<Json> PlayerItems(Dictionary<string, Fighter> fighters, bool includeIds,
            bool includeDeaths)
        {
            var names = new List<string>(fighters.Keys);
            names.Sort((a, b) =>
            {
                int byDeaths = fighters[b].Deaths.CompareTo(fighters[a].Deaths);
                return byDeaths != 0 ? byDeaths : string.CompareOrdinal(a, b);
            });
            var items = new List<Json>(names.Count);
            foreach (string name in names)
            {
                Json entry = new Json().Str("player", name);
                if (includeIds)
                {
                    entry.Str("id", fighters[name].Id);
                }
                if (includeDeaths)
                {
                    entry.Int("deaths", fighters[name].Deaths);
                }
                items.Add(entry);
            }
            return items;
        }

        internal static string BossName(string key)
        {
            // Null when the table is not built, the key is unknown or the token does not resolve.
            return _nameTokenByKey != null && _nameTokenByKey.TryGetValue(key, out string token)
                ? GameText.English(token)
                : null;
        }

        /// <summary>
        /// Per boss key, the deaths of each player near that boss since its last kill, keyed by
        /// player name.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Fighter>> Fights =
            new Dictionary<string, Dictionary<string, Fighter>>();

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static class DeathHook
        {
            private static readonly int OnDeathHash = "OnDeath".GetStableHashCode();

            /// <summary>
            /// Runs before every routed RPC, so anything that is not the death method returns at
            /// once; a failure is reported once through Guard and does not stop the game's handler.
            /// </summary>
            private static void Prefix(ZRoutedRpc.RoutedRPCData data)
            {
                if (data == null || data.m_methodHash != OnDeathHash)
                {
                    return;
                }
                try
                {
                    OnPlayerDeath(data.m_senderPeerID, data.m_targetZDO);
                }
                catch (Exception ex)
                {
                    Guard.Fail("death", ex);
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        private static class KeyHook
        {
            /// <summary>
            /// Runs before the game stores the key, so the first-kill check still sees the old
            /// state.
            /// </summary>
            private static void Prefix(ZoneSystem __instance, long sender, string name)
            {
                try
                {
                    OnKeyRequest(__instance, sender, name);
                }
                catch (Exception ex)
                {
                    Guard.Fail("boss key", ex);
                }
            }
        }
    }
}
