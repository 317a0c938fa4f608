// Stand-in for Valheim's Terminal (the in-game console's base) and Console. Commands live in one
// static table: new Terminal.ConsoleCommand(name, description, action) adds one (mods do this at
// load, before any world). TryRunCommand splits a line into words and runs the command named by
// the first. Print raises Terminal.Printed, which the host listens to (with no listener the line
// goes to standard output).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        // Args[0] is the command's name, the rest are the words after it.
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description ?? "";
            Action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            Action?.Invoke(args);
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Every printed line, wherever it came from (stand-in: for the host).
    public static event Action<string> Printed;

    static Terminal()
    {
        new ConsoleCommand("help", "lists the console commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort();
            foreach (string n in names) args.Context.Print(n + " - " + commands[n].Description);
        });
    }

    public void Print(string text)
    {
        text = text ?? "";
        Action<string> sink = Printed;
        if (sink != null) sink(text);
        else System.Console.WriteLine(text);
    }

    // Runs one console line; false (and a printed reason) when no command has that name.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) Print("Unknown command: " + args[0]);
            return false;
        }
        try
        {
            cmd.RunAction(args);
        }
        catch (Exception e)
        {
            Print("Command " + args[0] + " failed: " + e.Message);
            Debug.LogError("Console command '" + text + "' failed: " + e);
        }
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
