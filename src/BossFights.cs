/*
 * Tracks boss fights on the server and writes a start line and an end line for each one. Seen
 * collects the ids of boss objects from a list of objects. Tick then opens a fight for each seen
 * boss that is alerted, owned and has a player in range, and ends fights whose boss vanished, lost
 * its alert flag or lost its owner. OnDefeat, called from the boss key hook in Bosses, closes the
 * matching fight as a kill and hands its duration and wipe count to the first-kill line. OnDeath
 * adds player deaths to the nearest open fight, and all of this state is static and shared between
 * the calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlteVex
{
    // Started and ended as two lines with a duration on the end rather than one
    // line on the kill.
    internal static class BossFights
    {
        /// <summary>
        /// Start is realtime seconds since startup, so Duration counts real time even while the
        /// game is paused or lagging. Start 100.4 with now 163.0 gives 63.
        /// </summary>
        internal sealed class Fight
        {
            /// <summary>
            /// Lowercased boss defeat key from Bosses; it also keys the shared wipe count.
            /// </summary>
            public string Key;
            /// <summary>
            /// True when the world had not yet set the key at the moment the fight opened.
            /// </summary>
            public bool First;
            public float Start;
            /// <summary>
            /// Keyed by player name; players are added while they are near the boss and nothing
            /// removes them before the fight ends.
            /// </summary>
            public readonly Dictionary<string, Bosses.Fighter> Players =
                new Dictionary<string, Bosses.Fighter>();

            public int Duration => Mathf.RoundToInt(Time.realtimeSinceStartup - Start);
        }

        /// <summary>
        /// Boss ids seen since the last Tick; it is emptied at the end of every Tick, so a boss
        /// must be seen again before a later tick can open a fight for it.
        /// </summary>
        private static readonly HashSet<ZDOID> Near = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, Fight> Active = new Dictionary<ZDOID, Fight>();

        /// <summary>
        /// Killed bosses, so Tick does not open a new fight while the dead boss object still
        /// exists; ids are dropped once the object is gone.
        /// </summary>
        private static readonly HashSet<ZDOID> Defeated = new HashSet<ZDOID>();

        /// <summary>
        /// Failed attempts per boss key since the last kill of that key; OnDefeat reads and resets
        /// it, so two wipes followed by a kill report wipes 2.
        /// </summary>
        private static readonly Dictionary<string, int> Wipes = new Dictionary<string, int>();

        private static bool LinesWanted =>
            Settings.FightStartEnabled.Value || Settings.FightEndEnabled.Value;

        /// <summary>
        /// Fights are also tracked when only the first-kill line is on but asks for duration or
        /// wipes, since both come from a tracked fight.
        /// </summary>
        private static bool Wanted =>
            LinesWanted || (Settings.BossEnabled.Value &&
                (Settings.BossIncludeDuration.Value || Settings.BossIncludeWipes.Value));

        public static void Seen(List<ZDO> objects)
        {
            // Skipped until the boss prefab table can be built.
            if (!Wanted || !Bosses.EnsurePrefabs())
            {
                return;
            }
            foreach (ZDO zdo in objects)
            {
                if (Bosses.TryGetKey(zdo.GetPrefab(), out _))
                {
                    Near.Add(zdo.m_uid);
                }
            }
        }

        public static void Tick()
        {
            if (!Wanted)
            {
                // Nothing is tracked, but Near is still emptied so it cannot keep growing.
                Near.Clear();
                return;
            }
            ZDOMan zdos = ZDOMan.instance;
            // Ended fights are collected and removed after the loop, because Active cannot change
            // while it is being enumerated.
            List<ZDOID> done = null;
            foreach (KeyValuePair<ZDOID, Fight> pair in Active)
            {
                ZDO zdo = zdos.GetZDO(pair.Key);
                string outcome = null;
                if (zdo == null)
                {
                    outcome = "gone";
                }
                else if (!zdo.GetBool(ZDOVars.s_alert) || !zdo.HasOwner())
                {
                    // A boss that dropped its alert flag or has no owner is counted as a wipe.
                    outcome = "wipe";
                }
                else
                {
                    // Players who come into range after the start join the fight.
                    AddNearby(pair.Value, zdo.GetPosition());
                }
                if (outcome != null)
                {
                    (done ?? (done = new List<ZDOID>())).Add(pair.Key);
                    if (outcome == "wipe")
                    {
                        // The count starts at 1 for a key with no earlier wipes.
                        Wipes[pair.Value.Key] = Wipes.TryGetValue(pair.Value.Key, out int n) ? n + 1 : 1;
                    }
                    EmitEnd(pair.Value, outcome);
                }
            }
            if (done != null)
            {
                foreach (ZDOID id in done)
                {
                    Active.Remove(id);
                }
            }
            foreach (ZDOID id in Near)
            {
                if (Active.ContainsKey(id) || Defeated.Contains(id))
                {
                    continue;
                }
                ZDO zdo = zdos.GetZDO(id);
                if (zdo == null || !zdo.GetBool(ZDOVars.s_alert) || !zdo.HasOwner() ||
                    !Bosses.TryGetKey(zdo.GetPrefab(), out string key))
                {
                    continue;
                }
                // Read before a kill sets the key, so every fight against a boss that has not been
                // killed yet is marked first, even the ones that wipe.
                bool first = !ZoneSystem.instance.GetGlobalKey(key);
                // A repeat fight is only kept when start or end lines are on and not limited to
                // first fights, because the first-kill line, the other user of a fight, never
                // fires for a repeat kill.
                if (!first && (Settings.FightFirstOnly.Value || !LinesWanted))
                {
                    continue;
                }
                var fight = new Fight { Key = key, First = first, Start = Time.realtimeSinceStartup };
                AddNearby(fight, zdo.GetPosition());
                if (fight.Players.Count == 0)
                {
                    // An alerted boss with no player in range is not a fight; it is checked again
                    // the next time it is seen.
                    continue;
                }
                Active[id] = fight;
                if (Settings.FightStartEnabled.Value)
                {
                    EmitStart(fight);
                }
            }
            Near.Clear();
            // An id stays in Defeated only while its object exists.
            Defeated.RemoveWhere(id => zdos.GetZDO(id) == null);
        }

        // A fight whose boss is owned by the sender is preferred.
        public static Fight OnDefeat(string key, long sender, out int wipes)
        {
            // The count is taken and cleared even when no tracked fight matches the key.
            Wipes.TryGetValue(key, out wipes);
            Wipes.Remove(key);
            ZDOID found = ZDOID.None;
            Fight fight = null;
            bool foundMine = false;
            foreach (KeyValuePair<ZDOID, Fight> pair in Active)
            {
                if (pair.Value.Key != key)
                {
                    continue;
                }
                ZDO z = ZDOMan.instance.GetZDO(pair.Key);
                bool mine = z?.GetOwner() == sender;
                // The first matching fight is taken, then replaced once by a fight whose boss the
                // sender owns; a boss object that no longer exists never counts as the sender's.
                if (fight == null || (mine && !foundMine))
                {
                    found = pair.Key;
                    fight = pair.Value;
                    foundMine = mine;
                }
            }
            if (fight == null)
            {
                // With no tracked fight, the killed boss is still marked so that Tick does not
                // open a fight for its lingering object.
                if (Wanted)
                {
                    ZDO z = Bosses.FindKilledBoss(key, sender);
                    if (z != null)
                    {
                        Defeated.Add(z.m_uid);
                    }
                }
                return null;
            }
            Active.Remove(found);
            Defeated.Add(found);
            EmitEnd(fight, "kill");
            return fight;
        }

        public static void OnDeath(ZNetPeer peer, Vector3 position)
        {
            Fight best = null;
            // Starting at the radius means only fights whose boss is at or inside it can match,
            // and the nearest one wins.
            float bestDistance = Settings.BossDeathRadius.Value;
            foreach (KeyValuePair<ZDOID, Fight> pair in Active)
            {
                ZDO z = ZDOMan.instance.GetZDO(pair.Key);
                if (z == null)
                {
                    continue;
                }
                float d = Utils.DistanceXZ(z.GetPosition(), position);
                if (d <= bestDistance)
                {
                    best = pair.Value;
                    bestDistance = d;
                }
            }
            if (best == null)
            {
                return;
            }
            Bosses.Fighter fighter = Bosses.GetFighter(best.Players, peer.m_playerName);
            // The id is only filled in while it is still unknown.
            if (fighter.Id.Length == 0)
            {
                fighter.Id = Players.PlatformId(peer);
            }
            fighter.Deaths++;
        }

        private static void AddNearby(Fight fight, Vector3 boss)
        {
            // Distances are measured on the ground plane, ignoring height.
            float radius = Settings.BossDeathRadius.Value;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers without a spawned character or without a name are not counted.
                if (peer.m_characterID.IsNone() || string.IsNullOrEmpty(peer.m_playerName))
                {
                    continue;
                }
                ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character == null || Utils.DistanceXZ(character.GetPosition(), boss) > radius)
                {
                    continue;
                }
                Bosses.Fighter fighter = Bosses.GetFighter(fight.Players, peer.m_playerName);
                if (fighter.Id.Length == 0)
                {
                    fighter.Id = Players.PlatformId(peer);
                }
            }
        }

        /// <summary>
        /// Shared head of the start and end lines; the boss field is left out when the name cannot
        /// be resolved.
        /// </summary>
        private static Json NewLine(string name, Fight fight)
        {
            Json line = Events.New(name).Str("key", fight.Key);
            if (Settings.FightIncludeBossName.Value)
            {
                string displayName = Bosses.BossName(fight.Key);
                if (displayName != null)
                {
                    line.Str("boss", displayName);
                }
            }
            if (Settings.FightIncludeFirst.Value)
            {
                line.Bool("first", fight.First);
            }
            return line;
        }

        private static void AddDay(Json line)
        {
            if (Settings.FightIncludeDay.Value && EnvMan.instance != null)
            {
                line.Int("day", EnvMan.instance.GetDay());
            }
        }

        private static void EmitStart(Fight fight)
        {
            Json line = NewLine("boss_fight_start", fight);
            AddDay(line);
            if (Settings.FightIncludePlayers.Value)
            {
                // Deaths are left out of the start line.
                line.Array("players", Bosses.PlayerItems(fight.Players,
                    Settings.FightIncludePlayerIds.Value, false));
            }
            Events.Emit(line);
        }

        private static void EmitEnd(Fight fight, string outcome)
        {
            // The setting is checked here, so callers end fights and count wipes whether or not
            // the line is written.
            if (!Settings.FightEndEnabled.Value)
            {
                return;
            }
            // outcome is one of "gone", "wipe" or "kill".
            Json line = NewLine("boss_fight_end", fight).Str("outcome", outcome);
            AddDay(line);
            if (Settings.FightIncludeDuration.Value)
            {
                line.Int("duration", fight.Duration);
            }
            if (Settings.FightIncludePlayers.Value)
            {
                line.Array("players", Bosses.PlayerItems(fight.Players,
                    Settings.FightIncludePlayerIds.Value, Settings.FightIncludeDeaths.Value));
            }
            Events.Emit(line);
        }
    }
}
