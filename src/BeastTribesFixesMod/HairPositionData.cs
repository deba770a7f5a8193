/*
 * Stores hair offsets for each race and model as short text entries in a string dictionary, under
 * keys built from the escaped race, the model number and the escaped hair name. HairPosition
 * checks the three floats and converts them to and from text. HairPositionData builds the keys and
 * reads or writes entries, falling back to a given value when an entry is missing or unreadable.
 * HairPositionDraft holds unsaved edits, and Inject copies one race's edits into the dictionary
 * until the returned handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BeastTribesFixesMod
{
    internal readonly struct HairPosition
    {
        /// <summary>
        /// NaN, infinity or any coordinate larger in magnitude than this fails IsValid, so Write
        /// and Set throw and TryParse returns false.
        /// </summary>
        internal const float Limit = 10000f;
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;
        internal HairPosition(float x, float y, float z) => (X, Y, Z) = (x, y, z);
        internal bool IsValid => Valid(X) && Valid(Y) && Valid(Z);
        private static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= Limit;
        /// <summary>
        /// The format is "1|x|y|z", and TryParse requires the leading "1"; "R" with the invariant
        /// culture lets the floats read back exactly, so (0.5, -2, 3) becomes "1|0.5|-2|3".
        /// </summary>
        internal string Serialize() => string.Join("|", "1",
            X.ToString("R", CultureInfo.InvariantCulture), Y.ToString("R", CultureInfo.InvariantCulture), Z.ToString("R", CultureInfo.InvariantCulture));
        internal static bool TryParse(string text, out HairPosition value)
        {
            value = default(HairPosition); string[] p = text.Split('|');
            if (p.Length != 4 || p[0] != "1" || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) || !float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
            HairPosition parsed = new HairPosition(x, y, z); if (!parsed.IsValid) return false; value = parsed; return true;
        }
    }

    internal static class HairPositionData
    {
        /// <summary>
        /// Escaping keeps a "/" inside a name from acting as a separator, so a StartsWith check on
        /// one race's prefix cannot match another race's keys.
        /// </summary>
        internal static string RacePrefix(string race) => "VelvaVel.BeastTribesReimagined.Hair/" + Uri.EscapeDataString(race) + "/";
        internal static string Key(string race, int model, string hair) => RacePrefix(race) + model.ToString(CultureInfo.InvariantCulture) + "/" + Uri.EscapeDataString(hair);
        internal static HairPosition Read(IDictionary<string, string> data, string key, HairPosition fallback)
        {
            // A missing key, a null value, a wrong field count or out-of-range numbers all return
            // fallback instead of throwing.
            return data.TryGetValue(key, out string text) && text != null && HairPosition.TryParse(text, out HairPosition value) ? value : fallback;
        }
        internal static void Write(IDictionary<string, string> data, string key, HairPosition value)
        { if (!value.IsValid) throw new ArgumentOutOfRangeException(nameof(value)); data[key] = value.Serialize(); }
    }

    internal sealed class HairPositionDraft
    {
        private readonly Dictionary<string, HairPosition> _values = new Dictionary<string, HairPosition>();
        internal HairPosition Get(string key, HairPosition fallback) => _values.TryGetValue(key, out HairPosition value) ? value : fallback;
        internal void Set(string key, HairPosition value) { if (!value.IsValid) throw new ArgumentOutOfRangeException(nameof(value)); _values[key] = value; }
        internal void Clear() => _values.Clear();

        /// <summary>
        /// Only draft keys under this race's prefix are written, and disposing the handle restores
        /// what the dictionary held before.
        /// </summary>
        internal IDisposable Inject(IDictionary<string, string> data, string race)
        {
            TemporaryEntries entries = new TemporaryEntries(data);
            string prefix = HairPositionData.RacePrefix(race);
            foreach (KeyValuePair<string, HairPosition> pair in _values)
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal)) entries.Set(pair.Key, pair.Value.Serialize());
            return entries;
        }

        private sealed class TemporaryEntries : IDisposable
        {
            private readonly IDictionary<string, string> _data; private readonly Dictionary<string, string> _previous = new Dictionary<string, string>();
            internal TemporaryEntries(IDictionary<string, string> data) => _data = data;
            /// <summary>
            /// Null marks a key that did not exist, so Dispose removes it instead of writing it
            /// back.
            /// </summary>
            internal void Set(string key, string value) { _previous[key] = _data.TryGetValue(key, out string old) ? old : null; _data[key] = value; }
            public void Dispose()
            {
                foreach (KeyValuePair<string, string> pair in _previous) if (pair.Value == null) _data.Remove(pair.Key); else _data[pair.Key] = pair.Value;
                // Clearing makes a second Dispose call do nothing.
                _previous.Clear();
            }
        }
    }
}
