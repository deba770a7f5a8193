/*
 * Captures the raw player-data bytes as Player.Load reads them at the start screen, records where
 * Skills.Load stopped reading, and keeps that capture per player. WithRace uses the capture to
 * produce save bytes with a race entry. For version 26 and later it splices the race into the
 * original bytes at the recorded offset; for older saves it reserializes the player, but only if
 * loading consumed every byte. The Load prefix and finalizer pass the in-progress capture through
 * Harmony state, so a nested Load does not lose the outer one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace BeastTribesFixesMod
{
    internal static class RaceSaveCapture
    {
        /// <summary>
        /// Weak keys let a capture disappear together with its Player object.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Capture> _captures =
            new ConditionalWeakTable<Player, Capture>();
        /// <summary>
        /// Capture for the Load call currently running, or null.
        /// </summary>
        private static Capture _loading;

        private sealed class Capture
        {
            internal Player Player;
            internal ZPackage Package;
            internal byte[] Original;
            internal int Version;
            /// <summary>
            /// Stays -1 unless Skills.Load ran on the same package; Insert then rejects it because
            /// it is below 4.
            /// </summary>
            internal int Offset = -1;
            internal bool FullyConsumed;
        }

        internal static byte[] WithRace(Player player, PlayerProfile profile, string race)
        {
            // The profile's current bytes must equal the captured ones, so stale offsets are never
            // applied to different data.
            if (!_captures.TryGetValue(player, out var capture) ||
                !capture.Original.SequenceEqual(profile.m_playerData))
                throw new InvalidDataException("No matching original player-data capture.");

            if (capture.Version >= 26)
                return RaceSaveData.Insert(capture.Original, capture.Offset, race);

            // Reserializing is allowed only when loading read the whole buffer, so no unread bytes
            // are silently dropped.
            if (!capture.FullyConsumed)
                throw new InvalidDataException("Unrecognized data in an old character save.");

            ZPackage package = new ZPackage();
            player.Save(package);
            return package.GetArray();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class LoadPatch
        {
            private static void Prefix(Player __instance, ZPackage pkg, out Capture __state)
            {
                // Saves any outer capture in __state and clears _loading. Outside the start
                // screen, or with a buffer too short for the version int, nothing is captured.
                __state = _loading;
                _loading = null;
                if (!FejdStartup.instance)
                    return;

                byte[] bytes = pkg.GetArray();
                if (bytes.Length < 4)
                    return;

                // Drops the previous capture so that a failed reload leaves none for WithRace.
                _captures.Remove(__instance);
                _loading = new Capture
                {
                    Player = __instance,
                    Package = pkg,
                    Original = bytes,
                    Version = BitConverter.ToInt32(bytes, 0)
                };
            }

            private static void Finalizer(Player __instance, Exception __exception, Capture __state)
            {
                // Only a load of the same player that threw no exception is stored. FullyConsumed
                // compares the package read position with the buffer length.
                if (_loading != null && ReferenceEquals(_loading.Player, __instance) && __exception == null)
                {
                    _loading.FullyConsumed = _loading.Package.GetPos() == _loading.Original.Length;
                    _captures.Remove(__instance);
                    _captures.Add(__instance, _loading);
                }
                // Restores the outer capture from the prefix, whether or not this one was stored.
                _loading = __state;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static class SkillsLoadedPatch
        {
            /// <summary>
            /// Runs after other postfixes and records the position just past the skills data, only
            /// for the package being captured.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZPackage pkg)
            {
                if (_loading != null && ReferenceEquals(pkg, _loading.Package))
                    _loading.Offset = pkg.GetPos();
            }
        }
    }
}
