/*
 * Registers the beast skills with Jotunn's SkillManager and maps short codes to the SkillType
 * values it returns, so other code can read and raise skills by code. Init also builds a lookup
 * from the ids of legacy Bt12 identifiers to the new types, which LegacySkillMigration queries
 * during a skill load. Before Init, or for a code whose registration failed, Get returns null,
 * GetLevel returns 0 and Raise does nothing.
 */
using Jotunn.Configs;
using Jotunn.Managers;
using static Skills;
using System;
using System.Collections.Generic;

namespace BeastTribesFixesMod
{
    internal static class SkillsManager
    {
        /// <summary>
        /// Each registered identifier is this prefix followed by a code from _skills.
        /// </summary>
        private const string IdentifierPrefix = "org.RalviVo_DraroTra_BradeTec_Obratra_BeastTribes_Originals.skills.";
        private const string Bt12IdentifierPrefix = "org.RalviVo_DraroTra_BeastTribes.skills.";

        /// <summary>
        /// Preset raise amounts, each a tenth of the one above.
        /// </summary>
        public const float IncreaseOneShot          = 1.0f;
        public const float IncreaseIntermittent     = 0.1f;
        public const float IncreaseFrequent         = 0.01f;

        /// <summary>
        /// Code is the lookup key and the suffix of the identifier and localization tokens; Display
        /// only appears in log output.
        /// </summary>
        private static readonly (string Code, string Display)[] _skills = new[]
        {
            ("BTfox01",   "Fox Jumping"),
            ("BTfox02",   "Greyfox Jumping"),
            ("BTlynx01",  "Lynx Stealth"),
            ("BTleopard01", "Leopard Sprinting"),
            ("BTleopard02", "Panther Sprinting"),
            ("BTleopard03", "Snow Leopard Stealth"),
            ("BTwolf01",  "Wolf Strength"),
            ("BTlizard01", "Lizard Diving"),
            ("dragon",    "Dragon Flight"),
        };

        private static readonly Dictionary<string, SkillType> _byCode =
            new Dictionary<string, SkillType>(StringComparer.Ordinal);

        /// <summary>
        /// Pairs a legacy code with the code of the skill it carries over to; 'dragon' is the same
        /// on both sides.
        /// </summary>
        private static readonly (string Bt12Code, string Code)[] _bt12Skills = new[]
        {
            ("fox",            "BTfox01"),
            ("greyfox",        "BTfox02"),
            ("lynx",           "BTlynx01"),
            ("panther_yellow", "BTleopard01"),
            ("panther",        "BTleopard02"),
            ("snowleopard",    "BTleopard03"),
            ("wolf",           "BTwolf01"),
            ("lizard",         "BTlizard01"),
            ("dragon",         "dragon"),
        };

        /// <summary>
        /// Filled only for legacy entries whose target skill registered successfully.
        /// </summary>
        private static readonly Dictionary<SkillType, (SkillType Target, string Bt12Code)> _bt12ByType =
            new Dictionary<SkillType, (SkillType, string)>();

        private static bool _initialised;

        public static void Init()
        {
            if (_initialised)
            {
                Plugin.Log.LogWarning("[SkillsManager] Init called twice — ignoring.");
                return;
            }
            _initialised = true;

            Plugin.Log.LogInfo("[SkillsManager] Init — registering beast skills with Jotunn…");

            int ok = 0, fail = 0;
            foreach (var (code, display) in _skills)
            {
                // A failing skill is logged and skipped, and the rest still register.
                try
                {
                    // Name and Description are $-prefixed localization tokens, e.g. code BTwolf01
                    // gives $btfix_skill_BTwolf01.
                    var cfg = new SkillConfig
                    {
                        Identifier  = IdentifierPrefix + code,
                        Name        = "$btfix_skill_" + code,
                        Description = "$btfix_skilldesc_" + code,
                        Icon        = SpeciesManager.GetIcon(code),
                    };
                    var s = SkillManager.Instance.AddSkill(cfg);
                    _byCode[code] = s;
                    ok++;
                    Plugin.Log.LogInfo($"[SkillsManager] Registered '{code}' → '{display}' " +
                        $"(SkillType={(int)s}, icon={(cfg.Icon == null ? "none" : cfg.Icon.name)}).");
                }
                catch (Exception e)
                {
                    fail++;
                    Plugin.Log.LogError($"[SkillsManager] AddSkill failed for '{code}': {e.Message}");
                }
            }

            Plugin.Log.LogInfo($"[SkillsManager] Init complete — registered {ok}/{_skills.Length} skills " +
                $"({fail} failure(s)).");

            foreach (var (bt12Code, code) in _bt12Skills)
            {
                if (!_byCode.TryGetValue(code, out var target)) continue;
                // The legacy id is the absolute value of the stable string hash of the full legacy
                // identifier; if two identifiers gave the same id, the later one would overwrite
                // the earlier.
                var derived = (SkillType)Math.Abs((Bt12IdentifierPrefix + bt12Code).GetStableHashCode());
                _bt12ByType[derived] = (target, bt12Code);
            }
        }

        /// <summary>
        /// On a miss, target is default and bt12Code is empty, so callers must check the return
        /// value.
        /// </summary>
        internal static bool TryMapBt12Skill(SkillType type, out SkillType target, out string bt12Code)
        {
            if (_bt12ByType.TryGetValue(type, out var m))
            {
                target = m.Target;
                bt12Code = m.Bt12Code;
                return true;
            }
            target = default;
            bt12Code = "";
            return false;
        }

        /// <summary>
        /// False before Init or when no target skill registered, which lets the load prefix skip
        /// scanning entirely.
        /// </summary>
        internal static bool HasBt12Mappings { get { return _bt12ByType.Count > 0; } }

        public static SkillType? Get(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            return _byCode.TryGetValue(code, out var t) ? (SkillType?)t : null;
        }

        public static float GetLevel(Player player, string code)
        {
            if (player == null) return 0f;
            var t = Get(code);
            if (t == null) return 0f;
            return player.GetSkillLevel(t.Value);
        }

        public static void Raise(Character character, string code, float delta)
        {
            if (character == null) return;
            var t = Get(code);
            if (t == null) return;
            character.RaiseSkill(t.Value, delta);
        }

        public static bool IsBeastSkill(string code)
        {
            return !string.IsNullOrEmpty(code) && _byCode.ContainsKey(code);
        }
    }
}
