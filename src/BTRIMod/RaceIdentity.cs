/*
 * Stores and checks a character's race code in a string dictionary under one fixed key. Null,
 * empty and any casing of the human code all count as the human code. A race is written once; a
 * later commit succeeds only if it matches the stored value after normalization.
 */
using System;
using System.Collections.Generic;

namespace BeastTribesFixesMod
{
    internal static class RaceIdentity
    {
        internal const string Key = "VelvaVel.BeastTribesReimagined.Race";
        internal const string Human = "BTnone";

        /// <summary>
        /// Maps null, empty and any casing of the human code to the exact Human constant. Other
        /// codes pass through unchanged, so comparisons between them stay case-sensitive.
        /// </summary>
        internal static string Normalize(string code)
        {
            return string.IsNullOrEmpty(code) ||
                   string.Equals(code, Human, StringComparison.OrdinalIgnoreCase)
                ? Human
                : code;
        }

        internal static bool TryRead(IDictionary<string, string> data, out string race)
        {
            // A missing key still yields Human in race, so callers must use the return value to
            // tell an absent race from a human one.
            race = Normalize(data.TryGetValue(Key, out var value) ? value : null);
            return data.ContainsKey(Key);
        }

        internal static bool CanApply(IDictionary<string, string> data, string code)
        {
            return TryRead(data, out var race) &&
                   string.Equals(race, Normalize(code), StringComparison.Ordinal);
        }

        /// <summary>
        /// Never overwrites a stored race; a different code returns false and leaves data
        /// unchanged. For example, a stored "btnone" with code null returns true.
        /// </summary>
        internal static bool TryCommit(IDictionary<string, string> data, string code)
        {
            if (TryRead(data, out _))
                return CanApply(data, code);

            data[Key] = Normalize(code);
            return true;
        }
    }
}
