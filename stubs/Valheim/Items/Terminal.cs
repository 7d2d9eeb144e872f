// Stand-in for the game Valheim's console and on-screen messages (Terminal, Console, Chat, Menu,
// MessageHud), written for this project. Output a player would see goes to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A text console: commands in a static registry, output printed.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ');
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    /// <summary>Every registered command by lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private readonly List<string> m_chatBuffer = new List<string>();

    internal static void ResetStatics() => commands.Clear();

    /// <summary>Prints a line of console output.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        System.Console.WriteLine(text);
    }

    public List<string> GetOutput() => m_chatBuffer;

    /// <summary>Runs a typed line: the first word names the command; errors are printed.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        // Runs any registered command: skipAllowedCheck is ignored and IsCheat is never checked.
        // The game refuses commands marked as cheats unless cheats are enabled.
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Error: " + e.Message); }
        return true;
    }
}

/// <summary>The game's console (F5): also provides the built-in spawn and help commands.</summary>
public class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        RegisterBuiltins();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void SetVisible(bool visible) => m_visible = visible;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }

    private static void RegisterBuiltins()
    {
        new ConsoleCommand("help", "lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) args.Context.AddString(name + " - " + commands[name].Description);
        });
        new ConsoleCommand("spawn", "[prefab] [amount]: places a prefab in front of you", Spawn, true);
        new ConsoleCommand("tame", "tames all nearby creatures", args => { if (Player.m_localPlayer != null) Tameable.TameAllInArea(Player.m_localPlayer.transform.position, 20f); }, true);
    }

    /// <summary>Items come as drops (stacks up to their maximum); anything else as separate objects.</summary>
    private static void Spawn(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { args.Context.AddString("Enter a world first."); return; }
        if (args.Args.Length < 2) { args.Context.AddString("Usage: spawn [prefab] [amount]"); return; }
        GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(args.Args[1]);
        if (prefab == null) { args.Context.AddString("Missing object " + args.Args[1]); return; }
        int amount = 1;
        if (args.Args.Length > 2 && (!int.TryParse(args.Args[2], out amount) || amount < 1)) amount = 1;
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        Vector3 at = player.transform.position + forward.normalized * 3f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground) && ground > at.y - 50f) at.y = Mathf.Max(at.y, ground);
        if (prefab.GetComponent<ItemDrop>() != null)
        {
            ItemDrop.SpawnStacks(prefab, amount, at + Vector3.up * 0.2f, Quaternion.identity);
        }
        else
        {
            for (int i = 0; i < amount; i++)
            {
                Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 2f;
                UnityEngine.Object.Instantiate(prefab, at + new Vector3(offset.x, 0f, offset.y), Quaternion.LookRotation(-forward));
            }
        }
        args.Context.AddString("Spawning object " + prefab.name);
    }
}

/// <summary>The chat window; messages are printed.</summary>
public class Chat : Terminal
{
    public static Chat instance;
    private bool m_dialogVisible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false, since m_dialogVisible is never set; the game's chat reports whether its input
    /// window is open.
    /// </summary>
    public bool IsChatDialogWindowVisible() => m_dialogVisible;

    public void SendText(string text)
    {
        string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        OnNewChatMessage(who, text);
    }

    public void OnNewChatMessage(string user, string text) => AddString("[Chat] " + user + ": " + text);
}

/// <summary>The pause menu; the stand-in never opens it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>On-screen messages: printed as "[Center] text" / "[TopLeft] text"; the last centre message is kept.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public string LastCenterMessage { get; private set; } = "";
    public float LastCenterTime { get; private set; } = float.NegativeInfinity;

    private const float CenterMessageSeconds = 4f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        if (type == MessageType.Center)
        {
            LastCenterMessage = shown;
            LastCenterTime = Time.time;
        }
        System.Console.WriteLine("[" + type + "] " + shown);
    }

    /// <summary>The centre message still on screen (shown within the last few seconds), or "".</summary>
    public string GetCenterMessage()
    {
        return Time.time - LastCenterTime <= CenterMessageSeconds ? LastCenterMessage : "";
    }
}
