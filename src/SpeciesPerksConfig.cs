/*
 * Holds the perk-related BepInEx config entries. Two global admin-only switches are bound at Init,
 * and per-player switches are bound lazily the first time a player name is queried or set.
 * Per-player entries live in a 'Perks.<name>' section and are cached by exact, case-sensitive
 * name. EffectivelyDisabled combines the admin switch with the player's own flag. Before Init
 * every getter returns false and every setter does nothing.
 */
using BepInEx.Configuration;
using System.Collections.Generic;

namespace BeastTribesFixesMod
{
    internal static class SpeciesPerksConfig
    {
        private const string AdminSection = "Perks.Admin";
        private const string AdminKey     = "AdminDisablePerks";

        /// <summary>
        /// Kept so that per-player entries can be bound on demand after Init.
        /// </summary>
        private static ConfigFile _config;

        private const string ServerSection = "ServerRules";

        /// <summary>
        /// Caches of per-player entries already bound; names that differ only in case get separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> _disablePerks =
            new Dictionary<string, ConfigEntry<bool>>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, ConfigEntry<bool>> _hideArmor =
            new Dictionary<string, ConfigEntry<bool>>(System.StringComparer.Ordinal);

        private static ConfigEntry<bool> _adminDisablePerks;
        private static ConfigEntry<bool> _allowSpeciesChange;

        public static void Init(ConfigFile config)
        {
            _config = config;

            // Descriptions are resolved through Loc.T at bind time; if Loc has no tables yet, the
            // raw token is stored as the description.
            _adminDisablePerks = config.Bind(AdminSection, AdminKey, false, new ConfigDescription(
                Loc.T("btfix_cfg_admin_disable"), null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _allowSpeciesChange = config.Bind(ServerSection, "AllowSpeciesChange", false, new ConfigDescription(
                Loc.T("btfix_cfg_allow_species_change"), null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Turning the admin switch on strips perk effects from the local player at once; the
            // menu refreshes either way so it shows the new state.
            _adminDisablePerks.SettingChanged += (_, _) =>
            {
                if (IsAdminDisablePerks() && Player.m_localPlayer != null)
                    SpeciesPerks.ClearAppliedEffects(Player.m_localPlayer);
                SpeciesMenu.RefreshIfOpen();
            };

            _allowSpeciesChange.SettingChanged += (_, _) => SpeciesMenu.RefreshIfOpen();

            Plugin.Log.LogInfo($"[SpeciesPerksConfig] Init — admin DisablePerks = {_adminDisablePerks.Value} " +
                $"(admin-only; server-synced).");
        }

        public static bool IsAdminDisablePerks()
        {
            return _adminDisablePerks != null && _adminDisablePerks.Value;
        }

        public static bool IsAllowSpeciesChange()
        {
            return _allowSpeciesChange != null && _allowSpeciesChange.Value;
        }

        public static void SetAllowSpeciesChange(bool value)
        {
            if (_allowSpeciesChange != null)
                _allowSpeciesChange.Value = value;
        }

        public static void SetAdminDisablePerks(bool value)
        {
            if (_adminDisablePerks == null) return;
            _adminDisablePerks.Value = value;
        }

        /// <summary>
        /// Reading a player's flag also binds the entry if it is new, creating it in the config
        /// with a default of false.
        /// </summary>
        public static bool IsDisablePerks(string playerName)
        {
            var e = GetOrBindDisable(playerName);
            return e != null && e.Value;
        }

        public static void SetDisablePerks(string playerName, bool value)
        {
            var e = GetOrBindDisable(playerName);
            if (e == null) return;
            e.Value = value;
        }

        public static bool IsHideArmor(string playerName)
        {
            var e = GetOrBindHide(playerName);
            return e != null && e.Value;
        }

        public static void SetHideArmor(string playerName, bool value)
        {
            var e = GetOrBindHide(playerName);
            if (e == null) return;
            e.Value = value;
        }

        public static bool EffectivelyDisabled(string playerName)
        {
            return IsAdminDisablePerks() || IsDisablePerks(playerName);
        }

        private static ConfigEntry<bool> GetOrBindDisable(string playerName)
        {
            // A null or empty name, or a missing config, returns null so callers treat the flag as
            // false.
            if (_config == null || string.IsNullOrEmpty(playerName)) return null;

            ConfigEntry<bool> entry;
            if (_disablePerks.TryGetValue(playerName, out entry)) return entry;

            string section = "Perks." + playerName;
            // The key repeats the player name even though the section already holds it: section
            // Perks.<name>, key <name>_DisablePerks.
            string key = playerName + "_" + "DisablePerks";
            entry = _config.Bind(section, key, false,
                Loc.F("btfix_cfg_disable_perks", playerName));
            _disablePerks[playerName] = entry;
            return entry;
        }

        private static ConfigEntry<bool> GetOrBindHide(string playerName)
        {
            if (_config == null || string.IsNullOrEmpty(playerName)) return null;

            ConfigEntry<bool> entry;
            if (_hideArmor.TryGetValue(playerName, out entry)) return entry;

            string section = "Perks." + playerName;
            string key = playerName + "_" + "HideArmor";
            entry = _config.Bind(section, key, false,
                Loc.F("btfix_cfg_hide_armor", playerName));
            _hideArmor[playerName] = entry;
            return entry;
        }
    }
}
