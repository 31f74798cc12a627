/*
 * Tells the builder of a new ward whether it joined a zone, and builds the zone texts shown on
 * wards. Placement.OnWardAwake, called from the ward Awake postfix, picks out a freshly built
 * player ward this client owns and starts a coroutine on the plugin. One frame later the coroutine
 * looks the ward up and shows ZoneText.Placed. ZoneText turns zone counts and areas into localized
 * strings, with its own plural choice, rounding and digit grouping.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    internal static class Placement
    {
        /// <summary>
        /// Only a client that owns the ward's valid network view announces it.
        /// </summary>
        public static void OnWardAwake(PrivateArea area)
        {
            if (!WardZonePlugin.PlacementMessage.Value
                || area.m_ownerFaction != Character.Faction.Players) return;
            var view = area.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (view.GetZDO().GetLong(ZDOVars.s_creator, 0) != 0) return;   // spawned or loaded, not built

            // A static class cannot run a coroutine, so the plugin's MonoBehaviour runs it.
            WardZonePlugin.Instance.StartCoroutine(Announce(area));
        }

        // Waits a frame so that the zones include the new ward; the ward may be gone by then.
        private static IEnumerator Announce(PrivateArea area)
        {
            yield return null;
            if (area == null || Player.m_localPlayer == null) yield break;
            // The map is marked dirty again just before the lookup, so the new ward is counted.
            ZoneMap.MarkDirty();
            Ward ward = ZoneMap.WardOf(area);
            if (ward != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ZoneText.Placed(ward));
        }
    }

    internal static class ZoneText
    {
        // The zone's line in the ward's hover text.
        public static string Hover(Ward ward)
        {
            // A cap of 0 means no limit.
            var cap = WardZonePlugin.MaxWards.Value;
            // No zone means this ward was left out because its chain's zone reached the cap; with
            // cap 8 the text gives the limit as 8 wards.
            if (ward.Zone == null)
                return "<color=orange>" + Format("$mivaren_outside", cap, Wards(cap)) + "</color>";

            var count = ward.Zone.Wards.Count;
            // With cap 8 and 3 wards this reads "3 of 8"; with no cap it reads "3 wards".
            string placed = cap > 0 ? count + " " + L("$mivaren_of") + " " + cap : count + " " + Wards(count);
            var text = "<color=#8fd3ff>" + L("$mivaren_zone") + ": " + placed
                + " · " + L("$mivaren_coverage") + " ~" + Thousands(RoundArea(ward.Zone.AreaM2)) + " " + L("") + "</color>";

            // Chests count here only when the bridge is attached and both chest options are on,
            // since only then do they need access.
            bool chests = CfcBridge.Attached && WardZonePlugin.ContainersFromZone.Value && WardZonePlugin.ContainersNeedAccess.Value;
            bool stations = WardZonePlugin.StationsFromZone.Value;
            if ((chests || stations) && WardApi.Ready && !ward.Chain.HasLocalAccess())
            {
                // The token names the features the player is locked out of.
                string token = chests && stations ? "$mivaren_noaccess_both" : stations ? "$mivaren_noaccess_stations" : "$mivaren_noaccess";
                text += "\n<color=orange>" + L(token) + "</color>";
            }
            return text;
        }

        /// <summary>
        /// Nothing is shown when there is no local player; count fills {0}.
        /// </summary>
        public static void Message(string token, int count)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Format(token, count));
        }

        /// <summary>
        /// With a cap the message gives the count out of the cap; without one it gives the count
        /// and the plural word.
        /// </summary>
        public static string Placed(Ward ward)
        {
            var cap = WardZonePlugin.MaxWards.Value;
            if (ward.Zone == null) return Format("$mivaren_full", cap, Wards(cap));
            var count = ward.Zone.Wards.Count;
            return cap > 0 ? Format("$mivaren_joined", count, L("$mivaren_of"), cap) : Format("$mivaren_joined_count", count, Wards(count));
        }

        private static string L(string token) => Localization.instance.Localize(token);
        /// <summary>
        /// The localized text is the format string, so its placeholders take args in order.
        /// </summary>
        private static string Format(string token, params object[] args) => string.Format(L(token), args);

        // Russian plural forms: 1 (not 11), 2-4 (not 12-14), the rest; English: 1 and the rest.
        private static string Wards(int count)
        {
            // Any language but Russian uses the two-form rule.
            var russian = Localization.instance.GetSelectedLanguage() == "Russian";
            // n is the last digit and h the last two: 21 gives ward_1, 11 and 13 give ward_5, 23
            // gives ward_2.
            int n = count % 10, h = count % 100;
            if (russian)
            {
                if (n == 1 && h != 11) return L("$mivaren_ward_1");
                if (n >= 2 && n <= 4 && (h < 12 || h > 14)) return L("$mivaren_ward_2");
                return L("$mivaren_ward_5");
            }
            return L(count == 1 ? "$mivaren_ward_1" : "$mivaren_ward_2");
        }

        // To tens below 1000 m², to hundreds above.
        private static int RoundArea(double area)
        {
            // 1234 becomes 1200 and 456 becomes 460.
            var grain = area >= 1000 ? 100 : 10;
            return (int)System.Math.Round(area / grain) * grain;
        }

        // Groups of three digits separated by spaces, in every language.
        private static string Thousands(int value)
        {
            var digits = value.ToString();
            if (digits.Length <= 3) return digits;
            var groups = new System.Text.StringBuilder();
            // first is the length of a short leading group: 12345 gives "12" then " 345", while
            // 123456 has first 0 and the loop starts with "123".
            int first = digits.Length % 3;
            if (first > 0) groups.Append(digits, 0, first);
            for (int i = first; i < digits.Length; i += 3)
            {
                // The separator is written only between groups, never in front.
                if (groups.Length > 0) groups.Append(' ');
                groups.Append(digits, i, 3);
            }
            return groups.ToString();
        }
    }
}
