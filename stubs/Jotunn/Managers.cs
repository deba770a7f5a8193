// Stand-in for Jotunn (localisation, skills, prefab cache, admin status and admin-only config sync), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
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
        private const string ConfigRpc = "JotunnConfigSync";
        private readonly HashSet<ConfigFile> _watched = new HashSet<ConfigFile>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // Jotunn starts with the game, before the plug-ins that use it connect anywhere.
        [ModuleInitializer]
        internal static void Init() => ZNet.PeerReady += Instance.OnPeerReady;

        // True on the server; on a client whatever the server last said about this client (sent at the handshake
        // and whenever the server's admin list changes).
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        // The loaded plug-ins' config files, and their admin-only entries.
        private static IEnumerable<ConfigFile> Configs() => Resources.FindObjectsOfTypeAll<BaseUnityPlugin>().Select(p => p.Config);
        private static IEnumerable<ConfigEntryBase> AdminOnlyEntries() => Configs().SelectMany(c => c.GetConfigEntries()).Where(IsAdminOnly);

        // An entry whose description carries a ConfigurationManagerAttributes (the plug-in's own class) with IsAdminOnly true.
        private static bool IsAdminOnly(ConfigEntryBase entry) => entry.Description.Tags.Any(tag =>
            tag?.GetType().Name == "ConfigurationManagerAttributes" && tag.GetType().GetField("IsAdminOnly")?.GetValue(tag) is true);

        private static ZPackage Package(IEnumerable<ConfigEntryBase> entries)
        {
            var pkg = new ZPackage();
            ConfigEntryBase[] list = entries.ToArray();
            pkg.Write(list.Length);
            foreach (ConfigEntryBase entry in list)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            return pkg;
        }

        // A client takes the server's values; the server sends them all to the new client and watches for changes.
        private void OnPeerReady(ZNetPeer peer)
        {
            if (!ZNet.instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(ConfigRpc, RPC_Config);
                return;
            }
            foreach (ConfigFile config in Configs())
                if (_watched.Add(config)) config.SettingChanged += OnSettingChanged;
            peer.m_rpc.Invoke(ConfigRpc, Package(AdminOnlyEntries()));
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsAdminOnly(args.ChangedSetting)) return;
            ZPackage pkg = Package(new[] { args.ChangedSetting });
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) peer.m_rpc.Invoke(ConfigRpc, pkg);
        }

        private static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                ConfigEntryBase entry = AdminOnlyEntries().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null && entry.SetSerializedValue(value))
                    System.Console.WriteLine($"[SynchronizationManager] From the server: {section}.{key} = {value}");
            }
        }
    }
}
