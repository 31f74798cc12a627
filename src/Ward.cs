using UnityEngine;

namespace WardZone
{
    // One owned ward: a circle area read from the game's private area and its ZDO.
    public sealed class Ward
    {
        public PrivateArea Area;
        public ZNetView View;
        public Vector3 Pos;
        public float Radius;
        // Creation stamp, in server-time seconds; 0 means the ward is not stamped yet.
        public long Stamp;
        public ZDOID Id;
        // Transient, rebuilt by ZoneMap: the group of touching wards it belongs to, and the
        // capped zone grown from that chain (null when the cap left it out).
        public Chain Chain;
        public Zone Zone;

        // Wards in this ward's chain, this one included; 1 when no chain is set.
        public int ChainSize => Chain == null ? 1 : Chain.Wards.Count;

        /// <summary>
        /// Strict less-than, so a point exactly on the rim is not covered, while Touches counts rim
        /// contact as touching.
        /// </summary>
        public bool Covers(Vector3 point) => DistanceXZ(Pos, point) < Radius;

        /// <summary>
        /// Inclusive, so two wards whose rims meet at one point still join the same chain.
        /// </summary>
        public bool Touches(Ward other) =>
            DistanceXZ(Pos, other.Pos) <= Radius + other.Radius;

        // Radial XZ distance, ignoring height.
        public static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }
    }

    // A group of touching wards, oldest first, and the zone grown from it.
    public sealed class Chain
    {
        public Zone Zone;

        /// <summary>
        /// Cached result of the last access check; meaningful only after HasLocalAccess has run
        /// once.
        /// </summary>
        bool m_access;

        // Whether the local player has access to any ward of the chain, rechecked at most
        // every half second.
        public bool HasLocalAccess()
        {
            // The first call always rechecks, because m_accessCheckedAt starts at float.MinValue;
            // after that a change in access can show up to half a second late.
            float now = Time.time;
            if (now - m_accessCheckedAt < AccessCheckInterval)
            {
                return m_access;
            }
            m_accessCheckedAt = now;
            // Reset before the scan so a chain whose wards all lost their area reports no access.
            m_access = false;
            foreach (Ward ward in Wards)
            {
                if (ward.Area != null && WardApi.HaveLocalAccess(ward.Area))
                {
                    m_access = true;
                    break;
                }
            }
            return m_access;
        }

        public readonly System.Collections.Generic.List<Ward> Wards = new System.Collections.Generic.List<Ward>();

        float m_accessCheckedAt = float.MinValue;

        const float AccessCheckInterval = 0.5f;
    }

    // One maintained region: the wards grown from a Chain, up to the ward cap.
    public sealed class Zone
    {
        public Chain Chain;

        // Wards in this zone's chain; the zone's own ward count whenever no chain is set.
        public int ChainSize => Chain == null ? Wards.Count : Chain.Wards.Count;

        public readonly System.Collections.Generic.List<Ward> Wards = new System.Collections.Generic.List<Ward>();

        public bool Contains(Vector3 point)
        {
            for (int i = 0; i < Wards.Count; i++)
            {
                if (Wards[i].Covers(point))
                {
                    return true;
                }
            }
            return false;
        }

        // Covered area in m2, estimated once on a 2 m grid and cached.
        double m_area = -1;

        public double AreaM2
        {
            get
            {
                // Negative marks "not yet estimated"; a zone that covers nothing caches 0 and is
                // not recomputed.
                if (m_area < 0)
                {
                    m_area = EstimateArea();
                }
                return m_area;
            }
        }

        // Counts the grid cells whose centers lie in the zone, over the wards' bounding box.
        double EstimateArea()
        {
            // With no wards the bounds stay inverted, the cell counts come out zero or negative,
            // the loops never run and the area is 0.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Ward w in Wards)
            {
                minX = Mathf.Min(minX, w.Pos.x - w.Radius);
                maxX = Mathf.Max(maxX, w.Pos.x + w.Radius);
                minZ = Mathf.Min(minZ, w.Pos.z - w.Radius);
                maxZ = Mathf.Max(maxZ, w.Pos.z + w.Radius);
            }
            // Two meters per cell; a 10 m radius ward spans 20 m, giving 10 cells per axis and 100
            // cells to test.
            int sizeX = Mathf.CeilToInt((maxX - minX) / CellSize);
            int sizeZ = Mathf.CeilToInt((maxZ - minZ) / CellSize);
            int cells = 0;
            for (int x = 0; x < sizeX; x++)
            {
                float cellX = minX + (x + 0.5f) * CellSize;
                for (int z = 0; z < sizeZ; z++)
                {
                    if (Contains(new Vector3(cellX, 0f, minZ + (z + 0.5f) * CellSize)))
                    {
                        cells++;
                    }
                }
            }
            // Each hit counts as one 2 m by 2 m cell, so 80 hits give 320 m2 against the true 314
            // m2 for a 10 m circle.
            return cells * CellSize * CellSize;
        }

        // Grid cell edge in meters.
        const float CellSize = 2f;
    }
}
