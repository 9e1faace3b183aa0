/*
 * Reports raid starts and ends by watching the game's current random event change. A prefix on
 * SetRandomEvent saves the event in place before the call. The postfix compares it with the event
 * afterwards and writes an end line for the old event and a start line for the new one. Calls made
 * while the world is loading write nothing, and each line can carry the event's display name and
 * the players inside its area.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace AlteVex
{
    internal static class Raids
    {
        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
        private static class LoadHook
        {
            // Events set while the world loads are not reported.
            private static void Prefix()
            {
                _loading = true;
            }

            /// <summary>
            /// A finalizer runs even when loading throws, so the flag cannot stay set.
            /// </summary>
            private static void Finalizer()
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Set only while ServerLoadWorld is running.
        /// </summary>
        private static bool _loading;

        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static class SetHook
        {
            private static void Prefix(RandEventSystem __instance, out RandomEvent __state)
            {
                __state = __instance.m_randomEvent;
            }

            private static void Postfix(RandEventSystem __instance, RandomEvent __state)
            {
                try
                {
                    if (_loading)
                    {
                        return;
                    }
                    RandomEvent current = __instance.m_randomEvent;
                    // The transition is compared instead of the call being counted.
                    if (__state != null && __state != current && Settings.RaidEndEnabled.Value)
                    {
                        // Switching straight from one event to another writes the end of the old
                        // event before the start of the new one; setting the same event again
                        // writes nothing.
                        Emit(__instance, "raid_end", __state);
                    }
                    if (current != null && current != __state && Settings.RaidStartEnabled.Value)
                    {
                        Emit(__instance, "raid_start", current);
                    }
                }
                catch (Exception ex)
                {
                    Guard.Fail("raid", ex);
                }
            }
        }

        private static void Emit(RandEventSystem system, string name, RandomEvent raid)
        {
            // raid holds the event's internal name, and the display name comes from the text of
            // its start message.
            Json line = Events.New(name).Str("raid", raid.m_name);
            if (Settings.RaidIncludeName.Value)
            {
                string displayName = GameText.English(raid.m_startMessage);
                if (displayName != null)
                {
                    line.Str("name", displayName);
                }
            }
            if (Settings.RaidIncludePlayers.Value)
            {
                line.Array("players", Nearby(system, raid));
            }
            Events.Emit(line);
        }

        private static List<Json> Nearby(RandEventSystem system, RandomEvent raid)
        {
            var inside = new List<ZNetPeer>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Only peers that are ready and have a spawned character are checked.
                if (!peer.IsReady() || peer.m_characterID.IsNone())
                {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && system.IsInsideRandomEventArea(raid, zdo.GetPosition()))
                {
                    inside.Add(peer);
                }
            }
            // Sorted by name with ordinal comparison, so the list order does not depend on the
            // order of the peers.
            inside.Sort((a, b) => string.CompareOrdinal(a.m_playerName, b.m_playerName));
            var items = new List<Json>(inside.Count);
            foreach (ZNetPeer peer in inside)
            {
                Json item = new Json().Str("player", peer.m_playerName);
                if (Settings.RaidIncludePlayerIds.Value)
                {
                    item.Str("id", Players.PlatformId(peer));
                }
                items.Add(item);
            }
            return items;
        }
    }
}
