/*
 * Hooks the optional CraftFromContainers plugin and the game's ward, hover and comfort code so
 * that a ward zone acts as one area. CfcBridge finds that plugin's members by reflection in
 * Prepare. A postfix on the plugin's nearby-container query then appends each qualifying chest
 * inside the zone of the query point. The ward Awake and OnDestroy postfixes mark the zone map
 * dirty, and the hover postfix shows the zone's circles and line. The comfort prefix replaces the
 * game's radius search with one that also takes every comfort piece inside the zone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    // Adds the chests of the zone to the list CraftFromContainers builds around the player.
    [HarmonyPatch]
    internal static class CfcBridge
    {
        public const string Guid = "aedenthorn.CraftFromContainers";
        private const string PluginType = "CraftFromContainers.BepInExPlugin";

        /// <summary>
        /// Reflection handles into the other plugin, filled by Prepare; s_lastPosition and
        /// s_pullByDistance are set to null when missing or of another shape, and the code reading
        /// them does without them.
        /// </summary>
        private static FieldInfo s_containerList;
        private static FieldInfo s_lastPosition;
        private static FieldInfo s_pullByDistance;
        private static Func<Container, bool> s_allowType;
        private static Func<Container, long, bool> s_checkAccess;
        /// <summary>
        /// The list object extended most recently; if the plugin returns it again, it already
        /// carries the zone's chests.
        /// </summary>
        private static List<Container> s_lastExtended;
        /// <summary>
        /// Set after the first exception in Extend and never cleared, which turns the extension off
        /// for the rest of the session.
        /// </summary>
        private static bool s_failed;

        /// <summary>
        /// True only after Prepare has found every required member.
        /// </summary>
        public static bool Attached { get; private set; }

        /// <summary>
        /// Harmony calls Prepare before patching and skips the whole class when it returns false,
        /// so a missing or reshaped plugin leaves chests at its own range.
        /// </summary>
        private static bool Prepare()
        {
            Type plugin = AccessTools.TypeByName(PluginType);
            if (plugin == null) return false; // the plugin is not loaded: the optional dependency is absent

            MethodInfo target = Target(plugin);
            s_containerList = AccessTools.Field(plugin, "containerList");
            s_lastPosition = AccessTools.Field(plugin, "lastPosition");
            s_pullByDistance = AccessTools.Field(plugin, "pullByDistance");
            MethodInfo allow = AccessTools.Method(plugin, "AllowContainerType", new[] { typeof(Container) });
            MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

            if (target == null || target.ReturnType != typeof(List<Container>)
                || s_containerList == null || !s_containerList.IsStatic || !typeof(List<Container>).IsAssignableFrom(s_containerList.FieldType)
                || checkAccess == null)
            {
                WardZonePlugin.Log?.LogWarning("CraftFromContainers has no GetNearbyContainers(Vector3)/containerList of the known shape: chests stay within its range");
                return false;
            }
            // Optional fields of an unexpected shape are dropped instead of failing the bridge.
            if (s_lastPosition != null && (!s_lastPosition.IsStatic || s_lastPosition.FieldType != typeof(Vector3))) s_lastPosition = null;
            if (s_pullByDistance != null && (!s_pullByDistance.IsStatic || s_pullByDistance.FieldType != typeof(BepInEx.Configuration.ConfigEntry<bool>))) s_pullByDistance = null;

            // Without a usable AllowContainerType, every container type is allowed.
            s_allowType = allow != null && allow.IsStatic && allow.ReturnType == typeof(bool)
                ? AccessTools.MethodDelegate<Func<Container, bool>>(allow)
                : _ => true;
            s_checkAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(checkAccess);
            Attached = true;
            return true;
        }

        /// <summary>
        /// Harmony asks this for the method to patch once Prepare has returned true.
        /// </summary>
        private static MethodBase TargetMethod() => Target(AccessTools.TypeByName(PluginType));

        private static MethodInfo Target(Type plugin)
            => plugin == null ? null : AccessTools.Method(plugin, "GetNearbyContainers", new[] { typeof(Vector3) });

        // Forgets the last extended list and makes CraftFromContainers rebuild its own.
        public static void InvalidateCache()
        {
            if (!Attached) return;
            // Clearing s_lastExtended lets Postfix extend the next result even if it is the same
            // list object as before.
            s_lastExtended = null;
            s_lastPosition?.SetValue(null, Vector3.positiveInfinity);
        }

        // Extends the list CraftFromContainers returned; a list already extended is left alone.
        private static void Postfix(Vector3 center, ref List<Container> __result)
        {
            // Nothing is done after an earlier failure, for a null list, for the list object
            // extended last time, or with the option off.
            if (s_failed
                || __result == null
                || ReferenceEquals(__result, s_lastExtended)
                || !WardZonePlugin.ContainersFromZone.Value) return;

            // Recorded before extending, so the same object coming back on a later call is left
            // alone.
            s_lastExtended = __result;
            try { Extend(center, __result); }
            catch (Exception e)
            {
                s_failed = true;
                WardZonePlugin.Log.LogError("Chests from the zone are disabled after an error: " + e);
            }
        }

        private static void Extend(Vector3 center, List<Container> result)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Zone zone = ZoneMap.ZoneAt(center);
            if (zone == null) return;
            // When the PrivateArea API is missing the access check cannot run, and the chests are
            // offered without it.
            if (WardZonePlugin.ContainersNeedAccess.Value && WardApi.Ready && !zone.Chain.HasLocalAccess()) return;

            // The other plugin's static list of containers is the source, read again on each call.
            var all = s_containerList.GetValue(null) as List<Container>;
            if (all == null) return;

            // Containers already in the result are kept out, so none is listed twice.
            var listed = new HashSet<Container>(result);
            long playerId = player.GetPlayerID();
            var took = 0;
            for (var i = 0; i < all.Count; i++)
            {
                Container container = all[i];
                if (container == null || listed.Contains(container)) continue;
                Vector3 position = container.transform.position;
                // A chest qualifies only if it lies inside the zone, its type is allowed, the
                // player passes its access check, it is not in use, it has an inventory and it
                // belongs to a placed piece.
                if (!zone.Contains(position)
                    || !s_allowType(container)
                    || !s_checkAccess(container, playerId)
                    || container.IsInUse()
                    || container.GetInventory() == null
                    || container.GetComponentInParent<Piece>() == null) continue;
                // Containers flagged to check wards also need ward access at their own position.
                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(position, 0, false, false)) continue;

                result.Add(container);
                took++;
            }

            // Nearest chests first when CraftFromContainers pulls by distance.
            if (took > 0 && PullByDistance) result.Sort((a, b) => Vector3.Distance(center, a.transform.position)
                .CompareTo(Vector3.Distance(center, b.transform.position)));
        }

        // CraftFromContainers' "pull by distance" option; false when it is not found.
        private static bool PullByDistance => s_pullByDistance?.GetValue(null) is BepInEx.Configuration.ConfigEntry<bool> e && e.Value;
    }

    /// <summary>
    /// Each ward that wakes marks the zone map for rebuilding and may announce its placement.
    /// </summary>
    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class PrivateArea_Awake_Patch
    {
        private static void Postfix(PrivateArea __instance)
        {
            ZoneMap.MarkDirty();
            Placement.OnWardAwake(__instance);
        }
    }

    /// <summary>
    /// Removing a ward also marks the zone map for rebuilding.
    /// </summary>
    [HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
    internal static class PrivateArea_OnDestroy_Patch
    {
        private static void Postfix() => ZoneMap.MarkDirty();
    }

    // Appends the zone's line to the ward's hover text.
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
    internal static class PrivateArea_GetHoverText_Patch
    {
        /// <summary>
        /// Empty hover text and non-player wards are left unchanged; a ward the zone map does not
        /// know gets no additions.
        /// </summary>
        private static void Postfix(PrivateArea __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || __instance.m_ownerFaction != Character.Faction.Players) return;
            Ward ward = ZoneMap.WardOf(__instance);
            if (ward == null) return;

            // The other wards of the zone show their circles too.
            if (ward.Zone != null && WardZonePlugin.ShowZoneOnHover.Value)
                foreach (Ward other in ward.Zone.Wards)
                    if (other != ward && other.Area != null) other.Area.ShowAreaMarker();

            // The zone line goes after a line break, below the game's own text.
            if (WardZonePlugin.HoverText.Value) __result += "\n" + ZoneText.Hover(ward);
        }
    }

    // What GetAllComfortPieces() iterates (Player.UpdateEnvStatusEffect, comfort tooltip):
    // the pieces of the ward's zone, wherever they lie.
    [HarmonyPatch(typeof(Piece), nameof(Piece.GetAllComfortPiecesInRadius))]
    internal static class Piece_GetAllComfortPiecesInRadius_Patch
    {
        /// <summary>
        /// Cached on the first successful lookup; while it is missing, the lookup is tried again on
        /// each call.
        /// </summary>
        private static HashSet<Piece> s_allComfortPieces;

        /// <summary>
        /// Returning false skips the game's own search, so this prefix fills pieces itself; outside
        /// any zone or with the option off it returns true and the game searches as usual.
        /// </summary>
        private static bool Prefix(Vector3 p, float radius, List<Piece> pieces)
        {
            if (!WardZonePlugin.ComfortFromZone.Value) return true;

            Zone zone = ZoneMap.ZoneAt(p);
            if (zone == null) return true;

            if (s_allComfortPieces == null)
            {
                s_allComfortPieces = AccessTools.Field(typeof(Piece), "s_allComfortPieces")?.GetValue(null)
                    as HashSet<Piece>;
                if (s_allComfortPieces == null)
                {
                    WardZonePlugin.Log.LogWarning("Piece.s_allComfortPieces not found: comfort stays within 10 m");
                    return true;
                }
            }
            // Placement ghosts are skipped.
            if (s_ghostLayer < 0) s_ghostLayer = LayerMask.NameToLayer("ghost");

            foreach (Piece piece in s_allComfortPieces)
            {
                // If the ghost layer does not exist the cached value stays -1, and no piece's
                // layer matches it.
                if (piece == null || piece.gameObject.layer == s_ghostLayer) continue;
                Vector3 at = piece.transform.position;
                // A piece counts if it is within the game's own radius or anywhere in the zone, so
                // nothing the game would have found is lost; a stove 30 m from p with radius 10 is
                // still added when it lies in the zone.
                if (Vector3.Distance(p, at) < radius || zone.Contains(at)) pieces.Add(piece);
            }
            return false;
        }

        private static int s_ghostLayer = -1;
    }
}
