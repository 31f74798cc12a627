using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    /// Adds the chests of the zone to the containers Quick Stack - Store - Sort - Trash -
    /// Restock finds in range of a point, so that Quick Stack (P) and Restock reach the whole
    /// zone. Its members are looked up by name; when ContainerFinder.FindContainersInRange or
    /// its static AllContainers have another shape, nothing is patched.
    [HarmonyPatch]
    internal static class QuickStackBridge
    {
        public const string Guid = "goldenrevolver.quick_stack_store";
        private const string FinderType = "QuickStackStore.ContainerFinder";

        private static readonly AccessTools.FieldRef<Container, ZNetView> s_nview
            = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        // The static container list of its ContainerFinder.
        private static FieldInfo s_allContainers;

        // Set after an error; the postfix then stays off.
        private static bool s_failed;

        public static bool Attached { get; private set; }

        private static bool Prepare()
        {
            Type finder = AccessTools.TypeByName(FinderType);
            if (finder == null)
            {
                return false;
            }

            MethodInfo method = Target(finder);
            s_allContainers = AccessTools.Field(finder, "AllContainers");
            if (method == null || method.ReturnType != typeof(List<Container>)
                || s_allContainers == null || !s_allContainers.IsStatic
                || !typeof(List<Container>).IsAssignableFrom(s_allContainers.FieldType))
            {
                WardZonePlugin.Log?.LogWarning(
                    "Quick Stack has no ContainerFinder.FindContainersInRange(Vector3, float)/AllContainers of the known shape: its range stays as is");
                return false;
            }

            Attached = true;
            return true;
        }

        private static MethodBase TargetMethod()
        {
            return Target(AccessTools.TypeByName(FinderType));
        }

        private static MethodInfo Target(Type finder)
        {
            return finder == null ? null : AccessTools.Method(finder, "FindContainersInRange",
                new Type[] { typeof(Vector3), typeof(float) });
        }

        private static void Postfix(Vector3 point, List<Container> __result)
        {
            if (s_failed || __result == null || !WardZonePlugin.QuickStackFromZone.Value)
            {
                return;
            }

            try
            {
                Extend(point, __result);
            }
            catch (Exception e)
            {
                s_failed = true;
                WardZonePlugin.Log.LogError("Quick Stack to the zone is disabled after an error: " + e);
            }
        }

        private static void Extend(Vector3 point, List<Container> result)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            Zone zone = ZoneMap.ZoneAt(point);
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

            List<Container> all = s_allContainers.GetValue(null) as List<Container>;
            if (all == null)
            {
                return;
            }

            HashSet<Container> own = new HashSet<Container>(result);
            foreach (Container container in all)
            {
                if (container == null || container.transform == null || own.Contains(container))
                {
                    continue;
                }
                ZNetView view = s_nview(container);
                if (view != null && view.HasOwner() && zone.Contains(container.transform.position))
                {
                    result.Add(container);
                    own.Add(container);
                }
            }
        }
    }
}
