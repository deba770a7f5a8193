// Stand-in for Valheim (Terminal and Console: typed commands and their output), not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string ArgsAll;
        public string FullLine;
        public Terminal Context;
        public ConsoleCommand Commmand;   // (sic) as the game spells it
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        private readonly ConsoleEvent m_action;

        // Creating a command registers it under its name (case-insensitive); a later one replaces it.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public RectTransform m_chatWindow;
    public readonly List<string> m_chatBuffer = new List<string>();   // every line printed, for the host and tests

    // Prints the line to stdout and keeps it.
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    // Runs a typed line: the first word names the command, the rest is its arguments.
    public void TryRunCommand(string text, bool silentFail = false)
    {
        string line = (text ?? "").Trim();
        if (line.Length == 0) return;
        int space = line.IndexOfAny(new[] { ' ', '\t' });
        string name = space < 0 ? line : line.Substring(0, space);
        if (!commands.TryGetValue(name.ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + name);
            return;
        }
        var args = new ConsoleEventArgs
        {
            FullLine = line,
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries),
            ArgsAll = space < 0 ? "" : line.Substring(space + 1).Trim(),
            Context = this,
            Commmand = command
        };
        try
        {
            command.RunAction(args);
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine("[Terminal] " + name + " failed: " + ex);
        }
    }
}

public class Console : Terminal
{
    private static Console s_instance;

    // Created on first use (or by the host through Create()).
    public static Console instance => s_instance != null ? s_instance : Create();

    public static Console Create()
    {
        if (s_instance != null) return s_instance;
        var go = new GameObject("Console");
        var console = go.AddComponent<Console>();
        s_instance = console;
        return console;
    }

    private void Awake()
    {
        s_instance = this;
        var window = new GameObject("Chat", typeof(RectTransform));
        window.transform.SetParent(transform, false);
        m_chatWindow = (RectTransform)window.transform;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
