// The start: does the host's part for the mod, as BepInEx and Valheim would.
// Usage: BeastTribes.Example --save DIR --name NAME [--server | --connect HOST:PORT --id ID] [--port PORT] [--language NAME]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BeastTribesFixesMod;
using UnityEngine;

internal static class Program
{
    private const float Step = 0.02f;

    private static int Main(string[] args)
    {
        string save = Arg(args, "--save", "save");
        string name = Arg(args, "--name", "Viking");
        Directory.CreateDirectory(save);
        PlayerProfile.SaveFolder = save;
        BepInEx.Paths.ConfigPath = save;
        PlayerPrefs.SetString("language", Arg(args, "--language", "English"));

        // BepInEx: load the plug-in.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // Valheim's main menu: select the character, creating it through the creation screen when it is missing.
        var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        int index = menu.m_profiles.FindIndex(p => string.Equals(p.GetName(), name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            menu.OnCharacterNew();
            Engine.Frame(Step);
            menu.m_newCharacterName = name;
            menu.OnNewCharacterDone();
            if (menu.m_newCharacterError.Length != 0) return 1;
            System.Console.WriteLine($"[Example] Created character '{name}'.");
        }
        else
        {
            menu.SelectCharacter(index);
            System.Console.WriteLine($"[Example] Selected character '{menu.m_profiles[index].GetName()}'.");
        }
        for (int i = 0; i < 15; i++) Engine.Frame(Step);
        menu.OnCharacterStart();
        Engine.Frame(Step);
        PlayerProfile profile = FejdStartup.StartedProfile;
        if (profile == null) return 1;

        // The world: a listen server with the local player, or a client of one.
        string connect = Arg(args, "--connect", null);
        int port = int.Parse(Arg(args, "--port", "2456"));
        if (connect == null) ZNet.SetServer(port);
        else ZNet.SetServerHost(connect.Split(':')[0], int.Parse(connect.Split(':')[1]), Arg(args, "--id", name));
        Game.StartWorld(profile);
        if (!ZNet.instance.enabled) return 1;
        System.Console.WriteLine($"[Example] '{profile.GetName()}' entered the world.");

        var lines = new ConcurrentQueue<string>();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.In.ReadLine()) != null) lines.Enqueue(line);
            ended = true;
        }) { IsBackground = true }.Start();

        while (true)
        {
            bool last = ended;
            Engine.Frame(Step);
            while (lines.TryDequeue(out string line))
            {
                Console.instance.TryRunCommand(line);
                Engine.Frame(Step);
            }
            if (last && lines.IsEmpty) break;
            Thread.Sleep(TimeSpan.FromSeconds(Step));
        }

        // End of input: log out, which saves the character.
        Game.Logout();
        Engine.Frame(Step);
        System.Console.WriteLine($"[Example] '{profile.GetName()}' logged out and was saved.");
        return 0;
    }

    private static string Arg(string[] args, string flag, string fallback)
    {
        int i = Array.IndexOf(args, flag);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }
}
