// Stand-in for the game: the in-game console. Commands register themselves; a typed line runs one.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command { get; }
        public string Description { get; }
        public bool IsCheat { get; }
        public ConsoleEvent Action { get; }

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            IsCheat = isCheat;
            commands[Command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_output = new List<string>();

    /// <summary>Sets up the command table; the commands add themselves to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        commands.Clear();
        new ConsoleCommand("help", "- list the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString($"{c.Command} {c.Description}");
        });
    }

    public void AddString(string text)
    {
        m_output.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs a typed line; false when its first word is no command.</summary>
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) return false;
        // IsCheat is never checked, so a cheat command runs even with cheats off, which the game's
        // console refuses.
        command.Action(new ConsoleEventArgs { Args = words, Context = this });
        return true;
    }
}
