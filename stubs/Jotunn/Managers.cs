// Stand-in for Jotunn (localisation, skills, prefab cache, synchronisation), not the real library.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }

        // The skill's number in the game: derived from the identifier so it is the same on every machine.
        public Skills.SkillType UniqueID => (Skills.SkillType)Math.Abs(Identifier.GetStableHashCode());
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _byLanguage =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // Adds (or overwrites) tokens for one language.
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language))
            {
                throw new ArgumentException("language must not be empty");
            }
            if (tokenValue == null)
            {
                throw new ArgumentNullException(nameof(tokenValue));
            }
            if (!_byLanguage.TryGetValue(language, out Dictionary<string, string> tokens))
            {
                _byLanguage[language] = tokens = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in tokenValue)
            {
                tokens[pair.Key] = pair.Value;
            }
        }

        public bool TryTranslate(string language, string token, out string text)
        {
            text = null;
            return _byLanguage.TryGetValue(language, out Dictionary<string, string> tokens) && tokens.TryGetValue(token, out text);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class SkillManager
    {
        private readonly Dictionary<string, SkillConfig> _skills = new Dictionary<string, SkillConfig>();

        public static SkillManager Instance { get; } = new SkillManager();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                throw new ArgumentException("A skill needs an Identifier.");
            }
            _skills[skillConfig.Identifier] = skillConfig;
            return skillConfig.UniqueID;
        }

        public SkillConfig GetSkill(string identifier) =>
            identifier != null && _skills.TryGetValue(identifier, out SkillConfig config) ? config : null;
    }

    public class PrefabManager
    {
        public static class Cache
        {
            // The first loaded object of type T with that name, or null.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (T found in Resources.FindObjectsOfTypeAll<T>())
                {
                    if (found.name == name)
                    {
                        return found;
                    }
                }
                return null;
            }
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // True on the server; on a client whatever the server last said about this client (sent at the handshake
        // and whenever the server's admin list changes).
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
    }
}
