// Stand-in for Quick Stack - Store - Sort - Trash - Restock, another mod: the chests that Quick Stack
// and Restock reach from a point.
using System.Collections.Generic;
using UnityEngine;

namespace QuickStackStore
{
    public static class ContainerFinder
    {
        public static List<Container> AllContainers = new List<Container>();

        // The chests within range that the local player may open and nobody is using.
        public static List<Container> FindContainersInRange(Vector3 point, float range)
        {
            AllContainers.Clear();
            AllContainers.AddRange(Object.FindObjectsOfType<Container>());
            List<Container> found = new List<Container>();
            foreach (Container container in AllContainers)
            {
                if (Vector3.Distance(point, container.transform.position) <= range
                    && container.CheckAccess(Player.m_localPlayer.GetPlayerID()) && !container.IsInUse())
                {
                    found.Add(container);
                }
            }
            return found;
        }
    }
}
