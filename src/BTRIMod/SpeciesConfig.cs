/*
 * Binds and caches one string config entry per player name holding that player's species code,
 * with the human code as default. Init must run first to supply the config file; each name is
 * bound lazily on its first lookup and reused afterwards.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace BeastTribesFixesMod
{
    internal static class SpeciesConfig
    {
        public const string DefaultSpecies = "BTnone";

        private static ConfigFile _config;
        /// <summary>
        /// Ordinal keys, so names differing only in case get separate entries.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> _entries =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);

        public static void Init(ConfigFile config)
        {
            _config = config;
            // Legacy ActiveBeast keys are temporary input for the save importer.
            // They are deliberately no longer selected, rewritten, or treated as active race state.
            Plugin.Log.LogInfo("[SpeciesConfig] Init — legacy race import ready.");
        }

        public static string GetSelectedSpecies(string playerName)
        {
            // Null or empty names return the default without touching the config, so they work
            // even before Init.
            return string.IsNullOrEmpty(playerName) ? DefaultSpecies : GetOrBind(playerName).Value;
        }

        private static ConfigEntry<string> GetOrBind(string playerName)
        {
            if (_entries.TryGetValue(playerName, out var entry))
                return entry;

            if (_config == null)
                throw new InvalidOperationException(
                    "[SpeciesConfig] Init() must be called before GetSelectedSpecies.");

            // Each player gets their own section; for example, name "P" binds section "Species.P"
            // with key "P_ActiveBeast".
            var section = "Species." + playerName;
            var key = playerName + "_ActiveBeast";
            var description = Loc.F("btfix_cfg_active_beast", playerName);

            // Bind returns the value already in the file if one exists, otherwise the default.
            ConfigEntry<string> newEntry = _config.Bind(section, key, DefaultSpecies, description);

            _entries[playerName] = newEntry;
            return newEntry;
        }
    }
}
