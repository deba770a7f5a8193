/*
 * Splits console arguments with quote support, maps race aliases to species codes, and provides
 * the single-use expiring ticket the server checks before accepting a forwarded receipt.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BeastTribesFixesMod
{
    internal static class RaceAdminInput
    {
        /// <summary>
        /// Quotes toggle grouping and are dropped; whitespace outside quotes ends a word. '"Red
        /// Fox" wolf' gives ["Red Fox", "wolf"], and a bare "" yields one empty word.
        /// </summary>
        internal static List<string> Parse(string text)
        {
            var words = new List<string>(); var current = new StringBuilder();
            var inQuote = false; var started = false;
            foreach (var ch in text)
            {
                if (ch == '"') { inQuote = !inQuote; started = true; }
                else if (char.IsWhiteSpace(ch) && !inQuote) { if (started) { words.Add(current.ToString()); current.Clear(); started = false; } }
                else { current.Append(ch); started = true; }
            }
            // An unbalanced quote throws FormatException, which Run reports as a quoting error.
            if (inQuote) throw new FormatException("Unclosed quote.");
            if (started) words.Add(current.ToString());
            return words;
        }

        internal static string ResolveRace(string text)
        {
            // Spaces, hyphens and underscores are removed and case folded, so "Snow-Leopard"
            // becomes "snowleopard" and resolves to BTleopard03.
            var key = text.Trim().Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
            switch (key)
            {
                case "fox": case "btfox01": return "BTfox01";
                case "btfox02": case "greyfox": case "grayfox": return "BTfox02";
                case "wolf": case "btwolf01": return "BTwolf01";
                case "leopard": case "btleopard01": return "BTleopard01";
                case "panther": case "btleopard02": return "BTleopard02";
                case "snowleopard": case "btleopard03": return "BTleopard03";
                case "lynx": case "btlynx01": return "BTlynx01";
                case "lizard": case "btlizard01": return "BTlizard01";
                case "dragon": case "btdragon01": return "dragon";
                case "viking": case "btnone": case "human": return "BTnone";
                // Unknown aliases return empty, which callers treat as an invalid race.
                default: return "";
            }
        }
    }

    /// <summary>
    /// Binds one forwarded action to a connection and character for 15 seconds.
    /// </summary>
    internal sealed class RaceAdminTicket
    {
        readonly object _connection;
        readonly string _character;
        internal readonly DateTime Expires;
        bool _consumed;

        internal RaceAdminTicket(object connection, string character, DateTime now)
        {
            _connection = connection; _character = character; Expires = now.AddSeconds(15);
        }

        internal bool TryAccept(object connection, string character, DateTime now)
        {
            // Connection is compared by reference; after one success the ticket refuses every
            // later receipt.
            if (_consumed || now > Expires || connection != _connection || character != _character) return false;
            _consumed = true;
            return true;
        }
    }
}
