using HarmonyLib;

namespace WardZone
{
    /// Enabling or disabling a ward does the same to every ward of its chain that the player built
    /// or is written into; only the ward's builder switches it.
    ///
    /// Writing oneself into a ward, or out of it, does the same in every ward of the chain.
    /// As in the game, this happens on a disabled ward, and only disabled wards take new players.
    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    internal static class PrivateArea_Interact_Patch
    {
        private static void Prefix(PrivateArea __instance, Humanoid human, bool hold)
        {
            try
            {
                ChainSync.OnInteract(__instance, human, hold);
            }
            catch (System.Exception e)
            {
                WardZonePlugin.Log.LogError("Chain sync failed: " + e);
            }
        }
    }

    internal static class ChainSync
    {
        public static void OnInteract(PrivateArea area, Humanoid human, bool hold)
        {
            if (hold || area.m_ownerFaction != Character.Faction.Players || !WardApi.Ready)
            {
                return;
            }

            Player player = human as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ZNetView view = WardApi.View(area);
            if (view == null || !view.IsValid())
            {
                return;
            }

            Ward ward = ZoneMap.WardOf(area);
            if (ward == null || ward.Chain == null || ward.Chain.Wards.Count < 2)
            {
                return;
            }

            // The builder switches the ward: the chain follows its new state.
            Piece piece = WardApi.PieceOf(area);
            if (piece != null && piece.IsCreator())
            {
                SyncEnabled(ward, !WardApi.IsEnabled(area));
                return;
            }

            // Anyone else writes himself in or out, which the game allows on a disabled ward.
            if (!WardApi.IsEnabled(area))
            {
                SyncPermitted(ward, player, !WardApi.IsPermitted(area, player.GetPlayerID()));
            }
        }

        private static void SyncEnabled(Ward ward, bool enabled)
        {
            if (!WardZonePlugin.SyncEnabled.Value)
            {
                return;
            }

            int synced = 0;
            foreach (Ward other in ward.Chain.Wards)
            {
                if (ReferenceEquals(other, ward) || other.Area == null || WardApi.IsEnabled(other.Area) == enabled
                    || !WardApi.HaveLocalAccess(other.Area) || !Claim(other))
                {
                    continue;
                }
                WardApi.SetEnabled(other.Area, enabled);
                synced++;
            }

            if (synced > 0)
            {
                ZoneText.Message(enabled ? "$q8wz_chain_on" : "$q8wz_chain_off", ward.Chain.Wards.Count);
            }
        }

        private static void SyncPermitted(Ward ward, Player player, bool add)
        {
            if (!WardZonePlugin.SyncPermitted.Value)
            {
                return;
            }

            long id = player.GetPlayerID();
            int synced = 0;
            foreach (Ward other in ward.Chain.Wards)
            {
                if (ReferenceEquals(other, ward) || other.Area == null || WardApi.IsPermitted(other.Area, id) == add
                    || add && WardApi.IsEnabled(other.Area) || !Claim(other))
                {
                    continue;
                }

                if (add)
                {
                    WardApi.AddPermitted(other.Area, id, player.GetPlayerName());
                }
                else
                {
                    WardApi.RemovePermitted(other.Area, id);
                }
                synced++;
            }

            if (synced > 0)
            {
                ZoneText.Message(add ? "$q8wz_chain_added" : "$q8wz_chain_removed", ward.Chain.Wards.Count);
            }

            // Access to the chain has changed.
            ZoneMap.MarkDirty();
        }

        /// Takes ownership of the ward so that its data can be written.
        private static bool Claim(Ward other)
        {
            ZNetView view = other.View;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            return view.IsOwner();
        }
    }
}
