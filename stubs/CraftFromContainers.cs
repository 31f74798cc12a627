// Stand-in for CraftFromContainers, another mod: the chests within its range that pass its checks,
// handed out again as the same list while the searched point stays where it was.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "3.5.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public static List<Container> containerList = new List<Container>();
        public static Vector3 lastPosition = Vector3.positiveInfinity;
        public static ConfigEntry<bool> pullByDistance;
        public static ConfigEntry<float> containerRange;

        private static List<Container> s_cachedContainers;

        private void Awake()
        {
            pullByDistance = Config.Bind("General", "PullByDistance", true, "Pull from the nearest chests first.");
            containerRange = Config.Bind("General", "ContainerRange", 10f, "How far chests are reached, in meters.");
        }

        // Built chests only, not the holds of carts and ships.
        public static bool AllowContainerType(Container container) => container.GetComponent<Piece>() != null;

        public static List<Container> GetNearbyContainers(Vector3 center)
        {
            if (s_cachedContainers != null && Vector3.Distance(center, lastPosition) < 1f)
            {
                return s_cachedContainers;
            }
            lastPosition = center;
            containerList.Clear();
            containerList.AddRange(Object.FindObjectsOfType<Container>());
            List<Container> nearby = new List<Container>();
            foreach (Container container in containerList)
            {
                Vector3 position = container.transform.position;
                if (Vector3.Distance(center, position) <= containerRange.Value && AllowContainerType(container)
                    && container.CheckAccess(Player.m_localPlayer.GetPlayerID()) && !container.IsInUse()
                    && container.GetInventory() != null
                    && (!container.m_checkGuardStone || PrivateArea.CheckAccess(position, 0f, false, false)))
                {
                    nearby.Add(container);
                }
            }
            if (pullByDistance.Value)
            {
                nearby.Sort((a, b) => Vector3.Distance(center, a.transform.position).CompareTo(Vector3.Distance(center, b.transform.position)));
            }
            s_cachedContainers = nearby;
            return nearby;
        }
    }
}
