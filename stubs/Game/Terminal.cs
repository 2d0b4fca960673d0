// Stands in for the game's console (Terminal): the registered console commands, and running one typed line.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    /// <summary>Every command registered, by its name in lower case.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether cheat commands may run; the host sets it.</summary>
    public static bool m_cheat;

    /// <summary>The lines this console has printed.</summary>
    public readonly List<string> m_lines = new List<string>();

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int index] => Args[index];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEventFailable Handler;

        // Only isCheat matters on one machine; the flags with no name in src/ (src passes false for each) are unnamed here.
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool flag6 = false, ConsoleOptionsFetcher optionsFetcher = null, bool flag8 = false, bool flag9 = false,
            bool flag10 = false)
        {
            Command = command;
            Description = description;
            Handler = action;
            IsCheat = isCheat;
            commands[command] = this;
        }

        public object RunAction(ConsoleEventArgs args) => Handler?.Invoke(args);
    }

    /// <summary>Prints one line of the console.</summary>
    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>Runs one typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? string.Empty, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("Cheats are off: " + command.Command);
            return;
        }
        object result;
        try
        {
            result = command.RunAction(args);
        }
        catch (Exception e)
        {
            AddString("Error: " + command.Command + ": " + e);
            return;
        }
        if (result is bool ok && ok) return;
        AddString("Error: " + (result is string message ? message : command.Command + " failed"));
    }
}
