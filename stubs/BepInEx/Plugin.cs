// Stand-in for BepInEx (plug-in base, attributes, paths), not the real library.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is kept here as the string it was given, whereas BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    // Folders the host chooses; the config folder defaults to the current directory.
    public static class Paths
    {
        private static string _configPath;

        public static string ConfigPath
        {
            // With no folder set, this stub uses the current directory; BepInEx instead uses the
            // config folder inside its own BepInEx folder, and callers cannot set it there.
            get => _configPath ?? Directory.GetCurrentDirectory();
            set => _configPath = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;

        // Set up on first use: the derived plug-in's Awake may run before anything else here.
        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Metadata.Name);

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);

        private BepInPlugin Metadata
        {
            get
            {
                object[] found = GetType().GetCustomAttributes(typeof(BepInPlugin), true);
                if (found.Length == 0)
                {
                    throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
                }
                return (BepInPlugin)found[0];
            }
        }
    }
}
