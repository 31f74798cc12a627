/*
 * Mirrors a player's click on one ward onto the other wards of its chain. A Harmony prefix on
 * PrivateArea.Interact hands the call to ChainSync.OnInteract, which runs before the game acts, so
 * the state it reads is the clicked ward's state before the click. A click by the ward's creator
 * starts the enable sync. A click by anyone else on a disabled ward starts the permission sync.
 * Each other ward is changed only after its network view is owned locally, and one message then
 * reports the chain's size.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact))]
    internal static class PrivateArea_Interact_Patch
    {
        private static void Prefix(PrivateArea __instance, Humanoid human, bool hold)
        {
            // Any exception is logged and swallowed, so the game's own Interact still runs
            // afterwards.
            try { ChainSync.OnInteract(__instance, human, hold); }
            catch (Exception e) { WardZonePlugin.Log.LogError("Chain sync failed: " + e); }
        }
    }

    // Switching a ward on or off is repeated over every ward of its chain that the player built
    // or is written into; writing oneself into a ward is repeated over the disabled wards of the
    // chain, writing oneself out of it over all of them.
    internal static class ChainSync
    {
        public static void OnInteract(PrivateArea area, Humanoid human, bool hold)
        {
            // Held interactions, wards of other factions and a missing PrivateArea API are
            // ignored; only a plain click on a player ward is mirrored.
            if (hold
                || area.m_ownerFaction != Character.Faction.Players
                || !WardApi.Ready) return;
            // Only the local player's own interaction is mirrored.
            if (!(human is Player player) || player != Player.m_localPlayer) return;

            ZNetView view = WardApi.View(area);
            if (view == null || !view.IsValid()) return;

            Ward ward = ZoneMap.WardOf(area);
            // A chain of one ward has nothing to mirror onto.
            if (ward == null || ward.Chain == null || ward.Chain.Wards.Count < 2) return;

            Piece piece = WardApi.PieceOf(area);
            // The prefix runs before the game toggles the ward, so the negated current value is
            // the state the clicked ward is about to take: clicking an enabled ward gives enabled
            // = false for the rest of the chain, and a non-creator clicking a disabled ward gets
            // add = true when not yet permitted.
            if (piece != null && piece.IsCreator()) SyncEnabled(ward, !WardApi.IsEnabled(area));
            else if (!WardApi.IsEnabled(area)) SyncPermitted(ward, player, !WardApi.IsPermitted(area, player.GetPlayerID()));
        }

        /// <summary>
        /// Sets each other chain ward that is not yet in the target state, if the local player may
        /// switch it and can own its network view; wards whose PrivateArea is gone are skipped.
        /// </summary>
        private static void SyncEnabled(Ward ward, bool enabled)
        {
            if (!WardZonePlugin.SyncEnabled.Value) return;
            var changed = 0;
            foreach (Ward other in ward.Chain.Wards)
            {
                if (other == ward || other.Area == null || WardApi.IsEnabled(other.Area) == enabled) continue;
                if (!MaySwitch(other)) continue;
                if (!Claim(other)) continue;
                WardApi.SetEnabled(other.Area, enabled);
                changed++;
            }
            // Shows the chain's total ward count, not the number changed, and only when at least
            // one other ward changed.
            if (changed > 0) ZoneText.Message(enabled ? "$mivaren_chain_on" : "$mivaren_chain_off", ward.Chain.Wards.Count);
        }

        /// <summary>
        /// Adds or removes the local player's ID on the other chain wards; adding also stores the
        /// player's name.
        /// </summary>
        private static void SyncPermitted(Ward ward, Player player, bool add)
        {
            if (!WardZonePlugin.SyncPermitted.Value) return;
            long playerId = player.GetPlayerID();
            var changed = 0;
            foreach (Ward other in ward.Chain.Wards)
            {
                if (other == ward || other.Area == null || WardApi.IsPermitted(other.Area, playerId) == add) continue;
                if (add && WardApi.IsEnabled(other.Area)) continue;   // as in the game: only a disabled ward takes new players
                if (!Claim(other)) continue;
                if (add) WardApi.AddPermitted(other.Area, playerId, player.GetPlayerName());
                else WardApi.RemovePermitted(other.Area, playerId);
                changed++;
            }
            if (changed > 0) ZoneText.Message(add ? "$mivaren_chain_added" : "$mivaren_chain_removed", ward.Chain.Wards.Count);
            // This runs even when changed is 0.
            ZoneMap.MarkDirty();   // the zone's players changed
        }

        /// <summary>
        /// A ward may be switched by its creator or by a player whose ID it permits; with no local
        /// player only the creator case can pass.
        /// </summary>
        private static bool MaySwitch(Ward other)
        {
            Piece piece = WardApi.PieceOf(other.Area);
            if (piece != null && piece.IsCreator()) return true;
            Player player = Player.m_localPlayer;
            return player != null && WardApi.IsPermitted(other.Area, player.GetPlayerID());
        }

        /// <summary>
        /// Ownership of the ward's network view is claimed before the ward is changed, and IsOwner
        /// is checked again after the claim rather than assumed; false makes the caller skip that
        /// ward without counting it.
        /// </summary>
        private static bool Claim(Ward other)
        {
            ZNetView view = other.View;
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            return view.IsOwner();
        }
    }
}
