/*
 * Builds the map of player-owned ward zones from the game's list of private areas. Each rebuild
 * collects the live wards, stamping new ones with a creation time, floods touching wards into
 * groups, sorts each group oldest first into a Chain, and grows a capped Zone from it. The readers
 * Zones, Chains, ZoneAt and WardOf rebuild first when MarkDirty has been called, while Tick also
 * rebuilds every RebuildInterval seconds. Every rebuild replaces all Ward, Chain and Zone objects
 * and bumps Version.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    // Owns the maintained wards and their derived chains and zones, rebuilt from the game's
    // list of private areas.
    public static class ZoneMap
    {
        // Creation stamp stored on the ward ZDO, so every client agrees on the wards' age.
        static readonly int StampHash = "q8wz_t".GetStableHashCode();
        /// <summary>
        /// Reflected static list of the game's areas; if the field is not found this stays null and
        /// CollectWards returns no wards.
        /// </summary>
        static readonly FieldInfo s_allAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        static readonly AccessTools.FieldRef<PrivateArea, ZNetView> s_nview =
            AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
        /// <summary>
        /// Maps each area to its Ward from the latest rebuild; objects from earlier rebuilds are
        /// not in it.
        /// </summary>
        static readonly Dictionary<PrivateArea, Ward> s_byArea = new Dictionary<PrivateArea, Ward>();
        static readonly List<Chain> s_chains = new List<Chain>();
        static readonly List<Zone> s_zones = new List<Zone>();
        /// <summary>
        /// Starts true, so the first read builds the map.
        /// </summary>
        static bool s_dirty = true;

        const float RebuildInterval = 2f;
        static float s_nextRebuild;

        // Bumped on every rebuild.
        public static int Version { get; private set; }

        public static IReadOnlyList<Zone> Zones
        {
            get { if (s_dirty) Rebuild(); return s_zones; }
        }

        // One chain per group of touching owned wards.
        public static IReadOnlyList<Chain> Chains
        {
            get { if (s_dirty) Rebuild(); return s_chains; }
        }

        public static void MarkDirty() => s_dirty = true;

        public static void Tick()
        {
            // Rebuilds when dirty or when the timer set by the last Rebuild has passed, so
            // unmarked changes show up within about two seconds.
            if (s_dirty || Time.time >= s_nextRebuild)
            {
                Rebuild();
            }
        }

        public static Zone ZoneAt(Vector3 point)
        {
            if (s_dirty) Rebuild();
            // Returns the first zone in list order that covers the point; a ward the cap left out
            // of its zone covers nothing here, and a point in no zone gives null.
            for (int i = 0; i < s_zones.Count; i++)
            {
                if (s_zones[i].Contains(point))
                {
                    return s_zones[i];
                }
            }
            return null;
        }

        public static Ward WardOf(PrivateArea area)
        {
            if (s_dirty) Rebuild();
            // A null area, or one that is not a live player-owned ward, gives null.
            return area != null && s_byArea.TryGetValue(area, out var ward) ? ward : null;
        }

        public static void Rebuild()
        {
            s_dirty = false;
            // The timer restarts on every rebuild, including those forced by MarkDirty.
            s_nextRebuild = Time.time + RebuildInterval;
            s_chains.Clear();
            s_zones.Clear();
            s_byArea.Clear();
            Version++;
            List<Ward> wards = CollectWards();
            s_chains.AddRange(Build(wards, WardZonePlugin.MaxWards.Value));
            foreach (Chain chain in s_chains)
            {
                s_zones.Add(chain.Zone);
            }
            foreach (Ward ward in wards)
            {
                s_byArea[ward.Area] = ward;
            }
            CfcBridge.InvalidateCache();
        }

        // The pure half of Rebuild, with no Unity state: a touching group is one chain, sorted
        // oldest ward first, and its zone holds up to maxWards wards (0 for no cap). Every ward
        // lands in exactly one chain.
        public static List<Chain> Build(List<Ward> wards, int maxWards)
        {
            var chains = new List<Chain>();
            // Negative caps clamp to 0, which Grow reads as no cap.
            int cap = Math.Max(0, maxWards);
            foreach (List<Ward> group in Groups(wards))
            {
                // Oldest ward first.
                group.Sort(ByAge);
                var chain = new Chain();
                chain.Wards.AddRange(group);
                foreach (Ward ward in group)
                {
                    ward.Chain = chain;
                    // Wards the cap leaves out keep a null Zone, because only Join sets it.
                    ward.Zone = null;
                }
                chain.Zone = Grow(chain, cap);
                chains.Add(chain);
            }
            return chains;
        }

        // Live player-owned wards; stamp-less ones are stamped by their ZDO's owner.
        static List<Ward> CollectWards()
        {
            var wards = new List<Ward>();
            var all = s_allAreasField?.GetValue(null) as List<PrivateArea>;
            if (all == null) return wards;
            // Read at most once per pass, so all wards stamped in one pass share a stamp and ByAge
            // orders them by Id.
            long now = 0;
            foreach (PrivateArea area in all)
            {
                if (area == null || area.m_ownerFaction != Character.Faction.Players) continue;
                ZNetView view = s_nview(area);
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                long stamp = zdo.GetLong(StampHash, 0L);
                // Only the ZDO owner writes the stamp; other clients keep 0 for now, and ByAge
                // sorts that ward as the youngest.
                if (stamp == 0 && view.IsOwner())
                {
                    if (now == 0) now = Now();
                    stamp = now;
                    zdo.Set(StampHash, stamp);
                }
                wards.Add(new Ward
                {
                    Area = area,
                    View = view,
                    Pos = area.transform.position,
                    Radius = area.m_radius,
                    Stamp = stamp,
                    Id = zdo.m_uid
                });
            }
            return wards;
        }

        // The server's clock, which is what every client compares stamps against.
        static long Now()
        {
            double seconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Clamped to 1 because 0 means unstamped; with no ZNet the stamp becomes 1.
            return Math.Max(1L, (long)seconds);
        }

        // Flood fill over touching wards; every ward lands in exactly one group.
        static List<List<Ward>> Groups(List<Ward> wards)
        {
            var groups = new List<List<Ward>>();
            // Group index for each ward, with -1 for unvisited; a ward is labeled when enqueued,
            // so it is enqueued once.
            var label = new int[wards.Count];
            for (int i = 0; i < label.Length; i++)
            {
                label[i] = -1;
            }
            var queue = new Queue<int>();
            for (int start = 0; start < wards.Count; start++)
            {
                if (label[start] >= 0)
                {
                    continue;
                }
                var group = new List<Ward>();
                label[start] = groups.Count;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int i = queue.Dequeue();
                    group.Add(wards[i]);
                    for (int j = 0; j < wards.Count; j++)
                    {
                        // Touches is symmetric: two wards of radius 10 with centers 20 m apart
                        // touch, because 20 <= 10 + 10.
                        if (label[j] < 0 && wards[i].Touches(wards[j]))
                        {
                            label[j] = groups.Count;
                            queue.Enqueue(j);
                        }
                    }
                }
                groups.Add(group);
            }
            return groups;
        }

        // Starts from the oldest ward and keeps adding the oldest pending ward that touches the
        // zone, until the cap is reached or no pending ward touches it.
        static Zone Grow(Chain chain, int cap)
        {
            var zone = new Zone { Chain = chain };
            var pending = new List<Ward>(chain.Wards);
            // Groups never return an empty group, and the group was sorted, so pending[0] is the
            // chain's oldest ward.
            Join(zone, pending[0]);
            pending.RemoveAt(0);
            // With cap 3 and a chain of 5, the zone stops at 3 wards and the other 2 keep a null
            // Zone.
            while (pending.Count > 0 && (cap == 0 || zone.Wards.Count < cap))
            {
                int pick = -1;
                // Oldest pending ward that touches any zone ward wins. For wards A, B, C from
                // oldest to youngest, where C touches A and B touches only C, the zone takes A,
                // then C, then B.
                for (int i = 0; i < pending.Count && pick < 0; i++)
                {
                    foreach (Ward ward in zone.Wards)
                    {
                        if (pending[i].Touches(ward))
                        {
                            pick = i;
                            break;
                        }
                    }
                }
                if (pick < 0)
                {
                    break;
                }
                Join(zone, pending[pick]);
                pending.RemoveAt(pick);
            }
            return zone;
        }

        static void Join(Zone zone, Ward ward)
        {
            ward.Zone = zone;
            zone.Wards.Add(ward);
        }

        static int ByAge(Ward a, Ward b)
        {
            // Unstamped wards sort after all stamped ones, and equal stamps fall back to ZDOID
            // order, so every client sorts alike.
            long sa = a.Stamp == 0 ? long.MaxValue : a.Stamp;
            long sb = b.Stamp == 0 ? long.MaxValue : b.Stamp;
            int byStamp = sa.CompareTo(sb);
            return byStamp != 0 ? byStamp : a.Id.CompareTo(b.Id);
        }
    }
}
