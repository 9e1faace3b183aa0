/*
 * Writes join and leave lines for players and supplies the platform id used in every player entry.
 * A peer is announced once, the first time it reports a character, and a leave line is only
 * written for a peer that was announced, so each leave matches an earlier join.
 */
using System.Collections.Generic;
using HarmonyLib;
using Splatform;

namespace AlteVex
{
    internal static class Players
    {
        /// <summary>
        /// Peer ids that have been announced; an id is removed again when that peer disconnects.
        /// </summary>
        private static readonly HashSet<long> Announced = new HashSet<long>();

        // The join RPC can run more than once while loading and while a character
        // is created, so each peer is announced once.
        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        private static class JoinHook
        {
            private static void Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
            {
                try
                {
                    if (characterID.IsNone())
                    {
                        return;
                    }
                    ZNetPeer peer = __instance.GetPeer(rpc);
                    // The peer is recorded even when join lines are off, so whether a leave line
                    // is written depends only on the leave setting.
                    if (peer == null || !Announced.Add(peer.m_uid))
                    {
                        return;
                    }
                    if (!Settings.JoinEnabled.Value)
                    {
                        return;
                    }
                    Json line = Events.New("join").Str("player", peer.m_playerName);
                    if (Settings.JoinIncludeId.Value)
                    {
                        line.Str("id", PlatformId(peer));
                    }
                    Events.Emit(line);
                }
                catch (System.Exception ex)
                {
                    Guard.Fail("join", ex);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class LeaveHook
        {
            /// <summary>
            /// Runs before the game's own disconnect handling.
            /// </summary>
            private static void Prefix(ZNetPeer peer)
            {
                try
                {
                    if (peer == null || !Announced.Remove(peer.m_uid))
                    {
                        return;
                    }
                    if (!Settings.LeaveEnabled.Value)
                    {
                        return;
                    }
                    Json line = Events.New("leave").Str("player", peer.m_playerName);
                    if (Settings.LeaveIncludeId.Value)
                    {
                        line.Str("id", PlatformId(peer));
                    }
                    Events.Emit(line);
                }
                catch (System.Exception ex)
                {
                    Guard.Fail("leave", ex);
                }
            }
        }

        /// <summary>
        /// Empty when there is no peer, socket or host name, or when the online backend is neither
        /// of the two handled here.
        /// </summary>
        public static string PlatformId(ZNetPeer peer)
        {
            string host = peer?.m_socket?.GetHostName();
            if (string.IsNullOrEmpty(host))
            {
                return "";
            }
            switch (ZNet.m_onlineBackend)
            {
                case OnlineBackendType.Steamworks:
                    return new PlatformUserID(ZNet.instance.m_steamPlatform, host).ToString();
                case OnlineBackendType.PlayFab:
                    return new PlatformUserID(host).ToString();
                default:
                    return "";
            }
        }
    }
}
