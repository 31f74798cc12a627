using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    /// Adds the chests of the zone to the containers CraftFromContainers finds around a point.
    /// Its members are looked up by name; when GetNearbyContainers(Vector3) or its static
    /// containerList have another shape, nothing is patched.
    ///
    /// Every added chest passes the same checks CraftFromContainers makes: its allowed
    /// container types, CheckAccess, not in use by another player, an inventory, a piece, and
    /// the guard stone check.
    [HarmonyPatch]
    internal static class CfcBridge
    {
        public const string Guid = "aedenthorn.CraftFromContainers";

        private const string PluginType = "CraftFromContainers.BepInExPlugin";

        // Private members of CraftFromContainers, fetched by name in Prepare.
        private static FieldInfo s_containerList;
        private static FieldInfo s_lastPosition;
        private static FieldInfo s_pullByDistance;
        private static Func<Container, bool> s_allowType;
        private static Func<Container, long, bool> s_checkAccess;

        // The list already extended: CraftFromContainers hands out its cached list again
        // until the player moves, and it must not be extended twice.
        private static List<Container> s_lastExtended;

        // Set after an error; the postfix then stays off.
        private static bool s_failed;

        public static bool Attached { get; private set; }

        private static bool Prepare()
        {
            Type plugin = AccessTools.TypeByName(PluginType);
            if (plugin == null)
            {
                return false;
            }

            MethodInfo method = Target(plugin);
            s_containerList = AccessTools.Field(plugin, "containerList");
            s_lastPosition = AccessTools.Field(plugin, "lastPosition");
            s_pullByDistance = AccessTools.Field(plugin, "pullByDistance");
            // Optional; without it every container of the list passes.
            MethodInfo allow = AccessTools.Method(plugin, "AllowContainerType",
                new Type[] { typeof(Container) });
            MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
            if (method == null || method.ReturnType != typeof(List<Container>)
                || s_containerList == null || !s_containerList.IsStatic
                || !typeof(List<Container>).IsAssignableFrom(s_containerList.FieldType)
                || checkAccess == null)
            {
                WardZonePlugin.Log?.LogWarning(
                    "CraftFromContainers has no GetNearbyContainers(Vector3)/containerList of the known shape: chests stay within its range");
                return false;
            }

            // The cache is only reset when the field has the known shape.
            if (s_lastPosition != null
                && (!s_lastPosition.IsStatic || s_lastPosition.FieldType != typeof(Vector3)))
            {
                s_lastPosition = null;
            }

            // Sorting by distance is only done when the setting has the known shape.
            if (s_pullByDistance != null
                && (!s_pullByDistance.IsStatic || s_pullByDistance.FieldType != typeof(ConfigEntry<bool>)))
            {
                s_pullByDistance = null;
            }

            s_allowType = allow != null && allow.IsStatic && allow.ReturnType == typeof(bool)
                ? AccessTools.MethodDelegate<Func<Container, bool>>(allow) : (Container container) => true;
            s_checkAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(checkAccess);

            Attached = true;
            return true;
        }

        private static MethodBase TargetMethod()
        {
            return Target(AccessTools.TypeByName(PluginType));
        }

        private static MethodInfo Target(Type plugin)
        {
            return plugin == null ? null : AccessTools.Method(plugin, "GetNearbyContainers", new Type[] { typeof(Vector3) });
        }

        /// Drops the cache of CraftFromContainers; its next search starts over.
        public static void InvalidateCache()
        {
            if (!Attached)
            {
                return;
            }
            s_lastExtended = null;
            // A position that fails its distance check.
            s_lastPosition?.SetValue(null, Vector3.positiveInfinity);
        }

        private static void Postfix(Vector3 center, ref List<Container> __result)
        {
            if (s_failed || __result == null || ReferenceEquals(__result, s_lastExtended)
                || !WardZonePlugin.ContainersFromZone.Value)
            {
                return;
            }

            s_lastExtended = __result;
            try
            {
                Extend(center, __result);
            }
            catch (Exception e)
            {
                s_failed = true;
                WardZonePlugin.Log.LogError("Chests from the zone are disabled after an error: " + e);
            }
        }

        private static void Extend(Vector3 center, List<Container> result)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Zone zone = ZoneMap.ZoneAt(center);
            if (zone == null)
            {
                return;
            }

            // The chests of a zone are only for players with access to its chain.
            if (WardZonePlugin.ContainersNeedAccess.Value)
            {
                if (!WardApi.Ready || !zone.Chain.HasLocalAccess())
                {
                    return;
                }
            }

            List<Container> containers = s_containerList.GetValue(null) as List<Container>;
            if (containers == null)
            {
                return;
            }

            HashSet<Container> own = new HashSet<Container>(result);
            long playerId = player.GetPlayerID();
            int added = 0;
            for (int i = 0; i < containers.Count; i++)
            {
                Container container = containers[i];
                if (container == null || own.Contains(container))
                {
                    continue;
                }

                Vector3 position = container.transform.position;
                if (!zone.Contains(position) || !s_allowType(container))
                {
                    continue;
                }

                // The checks CraftFromContainers makes for the chests in its own range ...
                if (!s_checkAccess(container, playerId) || container.IsInUse() || container.GetInventory() == null
                    || container.GetComponentInParent<Piece>() == null)
                {
                    continue;
                }

                // ... and the guard stone check of a container that asks for it.
                if (container.m_checkGuardStone && !PrivateArea.CheckAccess(position, 0f, flash: false, wardCheck: false))
                {
                    continue;
                }

                result.Add(container);
                added++;
            }

            if (added > 0 && PullByDistance)
            {
                result.Sort((a, b) => Vector3.Distance(center, a.transform.position)
                    .CompareTo(Vector3.Distance(center, b.transform.position)));
            }
        }

        private static bool PullByDistance
        {
            get { return s_pullByDistance?.GetValue(null) is ConfigEntry<bool> entry && entry.Value; }
        }
    }
}
