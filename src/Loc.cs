/*
 * Loads per-language UI strings from JSON files in a Translations folder beside the plugin
 * assembly, keeps them in memory, and also registers them with Jotunn's localization. Init runs
 * once before any lookups. Until then, or for a language whose file is missing or unparseable, T
 * falls back to the English table and finally to the key itself. The files are read by a small
 * parser that accepts only one flat object mapping string keys to string values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace BeastTribesFixesMod
{
    internal static class Loc
    {
        /// <summary>
        /// Only these names are tried; each is read from &lt;name&gt;.json, and the same name is
        /// the language passed to Jotunn.
        /// </summary>
        private static readonly string[] _shippedLanguages = {
            "English",
            "Russian",
            "German",
            "Portuguese_Brazilian",
            "French",
        };

        /// <summary>
        /// Language lookups ignore case, so a stored preference of 'english' still finds 'English'.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _byLanguage
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private static bool _initialised;

        /// <summary>
        /// Stays 'English' if Init returns early; otherwise it is read once from PlayerPrefs at the
        /// end of Init and never refreshed.
        /// </summary>
        private static string _currentLanguage = "English";

        public static string CurrentLanguage => _currentLanguage;

        public static void Init()
        {
            if (_initialised)
            {
                Plugin.Log.LogWarning("[Loc] Init called twice — ignoring.");
                return;
            }
            // Set before any loading, so a second call is ignored even if the first one found no
            // Translations folder.
            _initialised = true;

            string pluginDir = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "",
                "Translations");

            if (!Directory.Exists(pluginDir))
            {
                Plugin.Log.LogError($"[Loc] Translations directory not found at '{pluginDir}'. " +
                    "UI strings will fall back to raw token names.  Check that build_and_deploy.bat " +
                    "copied the Translations/ folder next to the DLL.");
                return;
            }

            var jotunnLoc = LocalizationManager.Instance.GetLocalization();
            int loaded = 0;

            foreach (string code in _shippedLanguages)
            {
                // Copied to a local because AddTranslation takes the language by ref.
                string lang = code;
                string file = Path.Combine(pluginDir, lang + ".json");
                if (!File.Exists(file))
                {
                    Plugin.Log.LogWarning($"[Loc] Missing translation file: {Path.GetFileName(file)} — " +
                        $"strings for '{lang}' will fall back to English.");
                    continue;
                }

                Dictionary<string, string> entries;
                try
                {
                    string json = File.ReadAllText(file, Encoding.UTF8);
                    entries = ParseFlatJson(json);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[Loc] Failed to parse '{Path.GetFileName(file)}': {e.Message}");
                    continue;
                }

                // The table is stored before the Jotunn call, so T still serves it if
                // AddTranslation throws.
                _byLanguage[lang] = entries;
                try
                {
                    jotunnLoc.AddTranslation(ref lang, entries);
                    loaded++;
                    Plugin.Log.LogInfo($"[Loc] Loaded '{lang}' ({entries.Count} entries) → Jotunn + in-memory.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[Loc] Jotunn AddTranslation('{lang}') threw: {e.Message}");
                }
            }

            _currentLanguage = PlayerPrefs.GetString("language", "English");
            if (string.IsNullOrEmpty(_currentLanguage)) _currentLanguage = "English";

            Plugin.Log.LogInfo($"[Loc] Init complete — {loaded}/{_shippedLanguages.Length} language file(s) loaded, " +
                $"current language = '{_currentLanguage}'.");
        }

        public static string T(string key)
        {
            // A null key returns an empty string, and an empty key returns itself.
            if (string.IsNullOrEmpty(key)) return key ?? "";

            Dictionary<string, string> active;
            // Lookup order is current language, then English, then the key. Empty values count as
            // missing, so an entry of "" in the current language falls through to English.
            if (_byLanguage.TryGetValue(_currentLanguage, out active) &&
                active.TryGetValue(key, out var val) && !string.IsNullOrEmpty(val))
                return val;

            Dictionary<string, string> english;
            if (_byLanguage.TryGetValue("English", out english) &&
                english.TryGetValue(key, out var enVal) && !string.IsNullOrEmpty(enVal))
                return enVal;
            return key;
        }

        public static string F(string key, params object[] args)
        {
            string fmt = T(key);
            if (args == null || args.Length == 0) return fmt;
            // If the text has placeholders the arguments cannot fill, such as '{2}' with two
            // arguments, the unformatted text is returned instead of throwing.
            try { return string.Format(fmt, args); }
            catch { return fmt; }
        }

        /// <summary>
        /// A later duplicate key overwrites an earlier one. Numbers, booleans, nested objects or
        /// arrays as values throw FormatException, which Init catches per file. Text after the
        /// closing brace is not read.
        /// </summary>
        private static Dictionary<string, string> ParseFlatJson(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            int i = 0;
            SkipWs(json, ref i);
            Expect(json, ref i, '{');
            SkipWs(json, ref i);

            // An empty object '{}' gives an empty table.
            if (i < json.Length && json[i] == '}') return result;

            while (true)
            {
                SkipWs(json, ref i);
                string key = ReadString(json, ref i);
                SkipWs(json, ref i);
                Expect(json, ref i, ':');
                SkipWs(json, ref i);
                string value = ReadString(json, ref i);
                result[key] = value;
                SkipWs(json, ref i);

                if (i >= json.Length) throw new FormatException("Unexpected end of JSON.");
                if (json[i] == ',') { i++; continue; }
                if (json[i] == '}') { i++; break; }
                throw new FormatException($"Expected ',' or '}}' at position {i}, got '{json[i]}'.");
            }

            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Consumes exactly one required character, or throws with the position and the character
        /// actually found.
        /// </summary>
        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
                throw new FormatException($"Expected '{c}' at position {i}, got '" +
                    (i < s.Length ? s[i].ToString() : "<EOF>") + "'.");
            i++;
        }

        /// <summary>
        /// Expects i on an opening quote, returns the unescaped contents and leaves i just past the
        /// closing quote.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"')
                throw new FormatException($"Expected string at position {i}, got '" +
                    (i < s.Length ? s[i].ToString() : "<EOF>") + "'.");
            i++;
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    if (i + 1 >= s.Length)
                        throw new FormatException($"Truncated escape at position {i}.");
                    char e = s[i + 1];
                    switch (e)
                    {
                        case '"':  sb.Append('"');  i += 2; break;
                        case '\\': sb.Append('\\'); i += 2; break;
                        case '/':  sb.Append('/');  i += 2; break;
                        case 'b':  sb.Append('\b'); i += 2; break;
                        case 'f':  sb.Append('\f'); i += 2; break;
                        case 'n':  sb.Append('\n'); i += 2; break;
                        case 'r':  sb.Append('\r'); i += 2; break;
                        case 't':  sb.Append('\t'); i += 2; break;
                        case 'u':
                            // Checks that the last of the four hex digits exists: for a backslash
                            // at i=10 the digits sit at 12 to 15, so the string must be at least
                            // 16 long.
                            if (i + 5 >= s.Length)
                                throw new FormatException($"Truncated \\u escape at position {i}.");
                            string h = s.Substring(i + 2, 4);
                            if (!ushort.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort code))
                                throw new FormatException($"Bad \\u escape '\\u{h}' at position {i}.");
                            sb.Append((char)code);
                            i += 6;
                            break;
                        default:
                            throw new FormatException($"Unknown escape '\\{e}' at position {i}.");
                    }
                }
                else
                {
                    sb.Append(s[i]);
                    i++;
                }
            }
            // Reaching the end without a closing quote is an error rather than a truncated value.
            if (i >= s.Length) throw new FormatException("Unterminated string in JSON.");
            i++;
            return sb.ToString();
        }
    }
}
