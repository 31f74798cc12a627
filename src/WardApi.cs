/*
 * Wraps PrivateArea's private methods and fields in typed delegates, built once when the class is
 * first used, so other code can read and change a ward's state. Ready reports whether all six
 * method delegates were found. Most wrappers call their delegate without a check, so callers must
 * test Ready first; HaveLocalAccess does its own check.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WardZone
{
    // PrivateArea's methods are resolved by name; if any of them is missing, Ready is false
    // and the features that need it stay off.
    internal static class WardApi
    {
        /// <summary>
        /// Each delegate is null when PrivateArea has no method of that name.
        /// </summary>
        private static readonly Func<PrivateArea, bool> s_isEnabled = Method<Func<PrivateArea, bool>>("IsEnabled");
        private static readonly Action<PrivateArea, bool> s_setEnabled = Method<Action<PrivateArea, bool>>("SetEnabled");
        private static readonly Func<PrivateArea, long, bool> s_isPermitted = Method<Func<PrivateArea, long, bool>>("IsPermitted");
        private static readonly Action<PrivateArea, long, string> s_addPermitted = Method<Action<PrivateArea, long, string>>("AddPermitted");
        private static readonly Action<PrivateArea, long> s_removePermitted = Method<Action<PrivateArea, long>>("RemovePermitted");
        private static readonly Func<PrivateArea, bool> s_haveLocalAccess = Method<Func<PrivateArea, bool>>("HaveLocalAccess");

        /// <summary>
        /// Field accessors for the ward's network view and its piece; they are unaffected by Ready.
        /// </summary>
        private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> s_nview =
            AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<PrivateArea, Piece> s_piece =
            AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");

        public static bool Ready => s_isEnabled != null
            && s_setEnabled != null
            && s_isPermitted != null
            && s_addPermitted != null
            && s_removePermitted != null
            && s_haveLocalAccess != null;

        public static bool IsEnabled(PrivateArea area) => s_isEnabled(area);
        public static void SetEnabled(PrivateArea area, bool enabled) => s_setEnabled(area, enabled);

        public static bool IsPermitted(PrivateArea area, long playerId) => s_isPermitted(area, playerId);
        public static void AddPermitted(PrivateArea area, long playerId, string name) => s_addPermitted(area, playerId, name);
        public static void RemovePermitted(PrivateArea area, long playerId) => s_removePermitted(area, playerId);

        public static ZNetView View(PrivateArea area) => s_nview(area);
        public static Piece PieceOf(PrivateArea area) => s_piece(area);

        /// <summary>
        /// Returns false when the method is missing or there is no local player.
        /// </summary>
        public static bool HaveLocalAccess(PrivateArea area)
            => s_haveLocalAccess != null && Player.m_localPlayer != null && s_haveLocalAccess(area);

        /// <summary>
        /// The resolved instance method becomes an open delegate whose first parameter is the ward;
        /// a missing method gives null instead of an exception.
        /// </summary>
        private static T Method<T>(string name) where T : Delegate
        {
            MethodInfo m = AccessTools.Method(typeof(PrivateArea), name);
            return m != null ? AccessTools.MethodDelegate<T>(m) : null;
        }
    }
}
