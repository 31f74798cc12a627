/*
 * Makes the game's station-in-range check also find stations elsewhere in the zone of the queried
 * point. Prepare grabs the game's static list of all crafting stations. A low-priority postfix
 * runs only when the search found nothing, and then picks the nearest station of the requested
 * name inside that zone for a player with chain access.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    // A crafting station anywhere in the zone counts as in range, for players with access to the
    // zone's chain. A station already found by the game or another patch is kept.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
    internal static class CraftingStation_HaveBuildStationInRange_Patch
    {
        private static List<CraftingStation> s_allStations;
        /// <summary>
        /// Set after the first exception and never cleared, so the zone search stays off from then
        /// on.
        /// </summary>
        private static bool s_failed;

        /// <summary>
        /// When the field is missing, Prepare returns false and Harmony leaves the method
        /// unpatched.
        /// </summary>
        private static bool Prepare()
        {
            s_allStations = AccessTools.Field(typeof(CraftingStation), "m_allStations")?.GetValue(null)
                as List<CraftingStation>;
            if (s_allStations == null) WardZonePlugin.Log?.LogWarning("CraftingStation.m_allStations not found: workbenches keep their own range");
            return s_allStations != null;
        }

        /// <summary>
        /// Low priority makes this postfix run after the others, so a station they found is seen
        /// and kept.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.Low)]
        private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
        {
            if (__result != null || s_failed
                || !WardZonePlugin.StationsFromZone.Value
                || Player.m_localPlayer == null || !WardApi.Ready) return;
            try { __result = Find(name, point); }
            catch (Exception e)
            {
                s_failed = true;
                WardZonePlugin.Log.LogError("Workbenches from the zone are disabled after an error: " + e);
            }
        }

        /// <summary>
        /// Returns null outside a zone or without chain access, which leaves __result null. Among
        /// in-zone stations whose m_name equals the requested name, the one with the smallest
        /// Ward.DistanceXZ to the point wins; a tie keeps the one listed first.
        /// </summary>
        private static CraftingStation Find(string name, Vector3 point)
        {
            Zone zone = ZoneMap.ZoneAt(point);
            if (zone == null || !zone.Chain.HasLocalAccess()) return null;

            CraftingStation best = null;
            float bestDistance = float.MaxValue;
            foreach (CraftingStation station in s_allStations)
            {
                if (station == null || station.m_name != name) continue;
                Vector3 at = station.transform.position;
                if (!zone.Contains(at)) continue;
                float d = Ward.DistanceXZ(at, point);
                if (d < bestDistance) { best = station; bestDistance = d; }
            }
            return best;
        }
    }
}
