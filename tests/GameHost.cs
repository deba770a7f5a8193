/*
 * Shared in-process host for the tests. Start runs once per process: it points the game's save
 * folder and the BepInEx config path at a fresh temporary directory, collects every log event into
 * Log, and loads the plug-in. Enter and Leave take a character through the main menu into the
 * world and back out, and Frames advances the engine between steps. Parallel test runs are
 * disabled for the assembly because all of this is static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeastTribesFixesMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeastTribesFixesMod.Tests
{
    /// <summary>Does the host's part in this process: loads the plug-in once, then enters and leaves the world per test.</summary>
    internal static class GameHost
    {
        internal static readonly List<string> Log = new List<string>();
        internal static string Save;
        private static bool _started;

        internal static void Start()
        {
            if (_started) return;
            _started = true;
            Save = Path.Combine(Path.GetTempPath(), "bt-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Save);
            PlayerProfile.SaveFolder = Save;
            BepInEx.Paths.ConfigPath = Save;
            // Log is locked here and in Logged, and tests that read it directly take the same
            // lock.
            BepInEx.Logging.ManualLogSource.LogEvent += (_, e) => { lock (Log) Log.Add(e.Data?.ToString() ?? ""); };
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        internal static bool Logged(string text)
        {
            lock (Log) return Log.Any(l => l.Contains(text));
        }

        /// <summary>Selects (or creates) the character on the main menu, starts it and enters the world.</summary>
        internal static Player Enter(string name)
        {
            Start();
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            int index = menu.m_profiles.FindIndex(p => p.GetName() == name);
            // A name missing from the profiles goes through the creation screen; otherwise that
            // profile is selected.
            if (index < 0)
            {
                menu.OnCharacterNew();
                menu.m_newCharacterName = name;
                menu.OnNewCharacterDone();
            }
            else menu.SelectCharacter(index);
            Frames(15);
            menu.OnCharacterStart();
            Frames(1);
            Game.StartWorld(FejdStartup.StartedProfile);
            Frames(15);
            return Player.m_localPlayer;
        }

        internal static void Leave()
        {
            Game.Logout();
            Frames(1);
        }

        internal static void Frames(int count)
        {
            // Each frame advances the engine by a fixed 0.02 seconds, so 15 frames are 0.3 seconds
            // of game time.
            for (int i = 0; i < count; i++) Engine.Frame(0.02f);
        }
    }
}
