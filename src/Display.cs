/*
 * Keeps the ward zone map current, reshapes hover text and comfort around zones, and builds every
 * player-facing zone string. Harmony postfixes on ward Awake and OnDestroy mark the map dirty.
 * Awake also hands each new ward to Placement, which waits one frame and then reports whether the
 * ward joined a zone. The hover postfix shows the markers of the whole zone and appends a line
 * from ZoneText. The comfort prefix takes over the game's search inside a zone, using the game's
 * comfort set, which it fetches once by reflection and caches together with the ghost layer.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    /// Keeps the zone map up to date as wards appear and disappear, and shows the circles of
    /// the whole zone when a ward of it is looked at.
    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class PrivateArea_Awake_Patch
    {
        /// <summary>
        /// Runs for every ward that wakes, including wards loaded with the world; Placement itself
        /// filters out wards that should not be announced.
        /// </summary>
        private static void Postfix(PrivateArea __instance)
        {
            ZoneMap.MarkDirty();
            Placement.OnWardAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
    internal static class PrivateArea_OnDestroy_Patch
    {
        /// <summary>
        /// Losing a ward can split or shrink a chain, so the map has to be recomputed.
        /// </summary>
        private static void Postfix()
        {
            ZoneMap.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
    internal static class PrivateArea_GetHoverText_Patch
    {
        private static void Postfix(PrivateArea __instance, ref string __result)
        {
            // An empty result means the game shows nothing for this ward, so nothing is appended;
            // wards of other factions are left alone.
            if (string.IsNullOrEmpty(__result) || __instance.m_ownerFaction != Character.Faction.Players)
            {
                return;
            }

            Ward ward = ZoneMap.WardOf(__instance);
            if (ward == null)
            {
                return;
            }

            // A ward outside any zone shows no extra markers but still gets the hover line, which
            // then reports the zone limit.
            if (ward.Zone != null && WardZonePlugin.ShowZoneOnHover.Value)
            {
                foreach (Ward other in ward.Zone.Wards)
                {
                    if (!ReferenceEquals(other, ward) && other.Area != null)
                    {
                        other.Area.ShowAreaMarker();
                    }
                }
            }

            if (WardZonePlugin.HoverText.Value)
            {
                __result += "\n" + ZoneText.Hover(ward);
            }
        }
    }

    /// Inside a zone the comfort search counts every comfort piece of the zone, besides those
    /// within the game's radius. Outside a zone the game's own search runs.
    [HarmonyPatch(typeof(Piece), "GetAllComfortPiecesInRadius")]
    internal static class Piece_GetAllComfortPiecesInRadius_Patch
    {
        /// <summary>
        /// Stays null while the private field is missing, so the reflection lookup is retried on
        /// each call and the game's search runs instead.
        /// </summary>
        private static System.Collections.Generic.HashSet<Piece> s_allComfortPieces;
        /// <summary>
        /// -1 means not looked up yet; if the layer name is unknown, NameToLayer returns -1 again
        /// and no piece is skipped, since a layer is never -1.
        /// </summary>
        private static int s_ghostLayer = -1;

        /// <summary>
        /// Returning false skips the game's method, so inside a zone this prefix fills pieces
        /// itself and appends to whatever the list already holds.
        /// </summary>
        private static bool Prefix(Vector3 p, float radius, System.Collections.Generic.List<Piece> pieces)
        {
            if (!WardZonePlugin.ComfortFromZone.Value)
            {
                return true;
            }

            Zone zone = ZoneMap.ZoneAt(p);
            if (zone == null)
            {
                return true;
            }

            if (s_allComfortPieces == null)
            {
                s_allComfortPieces = AccessTools.Field(typeof(Piece), "s_allComfortPieces")
                    ?.GetValue(null) as System.Collections.Generic.HashSet<Piece>;
                if (s_allComfortPieces == null)
                {
                    WardZonePlugin.Log.LogWarning(
                        "Piece.s_allComfortPieces not found: comfort stays within 10 m");
                    return true;
                }
            }

            // Ghost pieces do not count.
            if (s_ghostLayer < 0)
            {
                s_ghostLayer = LayerMask.NameToLayer("ghost");
            }

            foreach (Piece piece in s_allComfortPieces)
            {
                if (piece == null || piece.gameObject.layer == s_ghostLayer)
                {
                    continue;
                }

                Vector3 position = piece.transform.position;
                // The two tests are joined: with radius 10, a piece 5 m away but outside the zone
                // counts, and so does a piece 40 m away inside the zone.
                if (Vector3.Distance(p, position) < radius || zone.Contains(position))
                {
                    pieces.Add(piece);
                }
            }

            return false;
        }
    }

    /// Tells the player who has just placed a ward whether it joined a zone or the zone is
    /// already full and it stays outside.
    internal static class Placement
    {
        public static void OnWardAwake(PrivateArea area)
        {
            if (!WardZonePlugin.PlacementMessage.Value || area.m_ownerFaction != Character.Faction.Players)
            {
                return;
            }

            ZNetView view = area.GetComponent<ZNetView>();
            // Only a ward that this client owns and whose ZDO has no creator recorded passes, so
            // wards that are loaded with a creator are not announced.
            if (view == null || !view.IsValid() || !view.IsOwner()
                || view.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L)
            {
                return;
            }

            // The static class cannot run coroutines, so the plugin's MonoBehaviour runs this one.
            WardZonePlugin.Instance.StartCoroutine(Announce(area));
        }

        private static System.Collections.IEnumerator Announce(PrivateArea area)
        {
            // One frame later, when the ward is set up.
            yield return null;
            // A ward destroyed during the frame compares equal to null through Unity's overloaded
            // equality.
            if (area == null || Player.m_localPlayer == null)
            {
                yield break;
            }
            ZoneMap.MarkDirty();

            Ward ward = ZoneMap.WardOf(area);
            if (ward != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ZoneText.Placed(ward));
            }
        }
    }

    internal static class ZoneText
    {
        /// <summary>
        /// A ward with no zone gets an orange line stating the limit, and a zoned ward gets its
        /// size and rounded coverage.
        /// </summary>
        public static string Hover(Ward ward)
        {
            int max = WardZonePlugin.MaxWards.Value;
            if (ward.Zone == null)
            {
                return "<color=orange>" + Format("$q8wz_outside", max, Wards(max)) + "</color>";
            }

            int count = ward.Zone.Wards.Count;
            // With 3 wards and MaxWards 8 this reads "3 of 8"; with MaxWards 0 (no limit) it reads
            // "3 wards".
            string size = max > 0 ? count + " " + L("$q8wz_of") + " " + max : count + " " + Wards(count);
            // Coverage 1234.5 m² rounds to 1200 and prints "~1 200 m²".
            string line = "<color=#8fd3ff>" + L("$q8wz_zone") + ": " + size
                + " · " + L("$q8wz_coverage") + " ~" + Thousands(RoundArea(ward.Zone.AreaM2)) + " " + L("$q8wz_m2")
                + "</color>";

            // A player without access to the chain is told that the zone's chests or stations
            // do not reach for him.
            bool chests = WardZonePlugin.ContainersNeedAccess.Value
                && (CfcBridge.Attached && WardZonePlugin.ContainersFromZone.Value
                    || QuickStackBridge.Attached && WardZonePlugin.QuickStackFromZone.Value);
            bool stations = WardZonePlugin.StationsFromZone.Value;
            // stations is counted whether or not ContainersNeedAccess is on, while chests are
            // counted only with it on and with a bridge that is attached and enabled.
            if ((chests || stations) && WardApi.Ready && !ward.Chain.HasLocalAccess())
            {
                // Both features present give the combined token, stations alone give the stations
                // token, and chests alone give the plain one.
                string token = chests && stations ? "$q8wz_noaccess_both"
                    : stations ? "$q8wz_noaccess_stations" : "$q8wz_noaccess";
                line += "\n<color=orange>" + L(token) + "</color>";
            }
            return line;
        }

        public static void Message(string token, int count)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Format(token, count));
            }
        }

        /// <summary>
        /// A null zone here means the zone was full: with MaxWards 8 this gives "The zone is full
        /// (8 wards)"; with no limit the count form is used instead of "n of max".
        /// </summary>
        public static string Placed(Ward ward)
        {
            int max = WardZonePlugin.MaxWards.Value;
            if (ward.Zone == null)
            {
                return Format("$q8wz_full", max, Wards(max));
            }
            int count = ward.Zone.Wards.Count;
            return max <= 0 ? Format("$q8wz_joined_count", count, Wards(count)) : Format("$q8wz_joined", count, L("$q8wz_of"), max);
        }

        private static string L(string token)
        {
            return Localization.instance.Localize(token);
        }

        private static string Format(string token, params object[] args)
        {
            // The localized template must hold as many placeholders as the arguments given, or
            // string.Format throws.
            return string.Format(L(token), args);
        }

        /// The form of "ward" by the last two digits.
        private static string Wards(int count)
        {
            // Other languages use form 1 for exactly one and form 2 otherwise.
            bool russian = Localization.instance.GetSelectedLanguage() == "Russian";
            int mod10 = count % 10;
            int mod100 = count % 100;
            if (russian)
            {
                // 1, 21 and 101 take form 1; 11 does not, because mod100 is 11.
                if (mod10 == 1 && mod100 != 11)
                {
                    return L("$q8wz_ward_1");
                }
                // 2–4 and 22–24 take form 2; 12–14 fall through to form 5, as do 0, 5–20 and 25.
                if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14))
                {
                    return L("$q8wz_ward_2");
                }
                return L("$q8wz_ward_5");
            }
            return count == 1 ? L("$q8wz_ward_1") : L("$q8wz_ward_2");
        }

        /// Coverage rounded to 10 m², and on a large one to 100 m².
        private static int RoundArea(double area)
        {
            // 1234 → step 100 → Math.Round(12.34) = 12 → 1200; 987 → step 10 → 98.7 → 99 → 990.
            // Math.Round rounds halves to even, so 1250 gives 1200.
            int step = area >= 1000 ? 100 : 10;
            return (int)Math.Round(area / step) * step;
        }

        private static string Thousands(int value)
        {
            string digits = value.ToString();
            if (digits.Length <= 3)
            {
                return digits;
            }
            StringBuilder s = new StringBuilder();
            // 1234567 has head 1, giving "1 234 567"; 123456 has head 0, so its first group is
            // added without a leading space because the builder is still empty.
            int head = digits.Length % 3;
            if (head > 0)
            {
                s.Append(digits, 0, head);
            }
            for (int i = head; i < digits.Length; i += 3)
            {
                if (s.Length > 0)
                {
                    s.Append(' ');
                }
                s.Append(digits, i, 3);
            }
            return s.ToString();
        }
    }
}
