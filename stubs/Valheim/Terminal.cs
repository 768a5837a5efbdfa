// Stand-in for the game's console (Terminal, Console, ConsoleCommand with the built-in commands the world needs), MessageHud and Chat's speech over heads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    // Every command by its lower-case name; making a ConsoleCommand puts it here.
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    private static bool m_terminalInitialized;
    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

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
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    protected virtual void Awake() => InitTerminal();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        StandInWorld.Show(text);
    }

    public bool IsCheatsEnabled() => m_cheat;

    // A typed line: its first word names the command, case aside.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) AddString("Unknown command " + args[0]);
            return;
        }
        if (command.IsCheat && !IsCheatsEnabled() && !skipAllowedCheck)
        {
            AddString("Cheats are off: devcommands first");
            return;
        }
        if (command.OnlyServer && !(ZNet.instance && ZNet.instance.IsServer()))
        {
            AddString("Only the server can do that");
            return;
        }
        command.RunAction(args);
    }

    // The built-in commands, made once.
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "switches the cheat commands on and off", args =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { args.Context.AddString("Only the host may switch devcommands"); return; }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("setkey", "[name] sets a global key", args =>
        {
            if (args.Length < 2) { args.Context.AddString("Syntax: setkey [key]"); return; }
            ZoneSystem.instance.SetGlobalKey(string.Join(" ", args.Args.Skip(1)));
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("removekey", "[name] removes a global key", args =>
        {
            if (args.Length < 2) { args.Context.AddString("Syntax: removekey [key]"); return; }
            ZoneSystem.instance.RemoveGlobalKey(args[1]);
            args.Context.AddString("Removing global key " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("listkeys", "lists the global keys", args =>
        {
            foreach (var key in ZoneSystem.instance.GetGlobalKeys()) args.Context.AddString(key);
        });
        new ConsoleCommand("killall", "kills the creatures near you", args =>
        {
            var player = Player.m_localPlayer;
            int killed = 0;
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c is Player || c.IsDead() || player && Vector3.Distance(c.transform.position, player.transform.position) > 100f) continue;
                var hit = new HitData { m_point = c.transform.position };
                hit.m_damage.m_damage = 1E10f;
                c.Damage(hit);
                if (c.IsDead()) killed++;
            }
            args.Context.AddString("Killed " + killed + " monsters");
        }, isCheat: true);
        new ConsoleCommand("randomevent", "makes the raid timer pick a raid now", args =>
        {
            if (RandEventSystem.instance == null) return;
            if (!RandEventSystem.instance.StartRandomEvent()) args.Context.AddString("No raid could start: nobody is at a base");
        }, isCheat: true, onlyServer: true);
        new ConsoleCommand("stopevent", "ends the raid going on", args =>
        {
            RandEventSystem.instance?.SetRandomEvent(null, Vector3.zero);
        }, isCheat: true, onlyServer: true);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    /// <summary>
    /// The icon is ignored in this stub, unlike the game's MessageHud, which shows it with the
    /// message. Only the text and the amount reach the output.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        var shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        StandInWorld.Show((type == MessageType.Center ? "[center] " : "[corner] ") + shown);
    }
}

// Speech over heads, shown to a player within the cull distance as `name: "text"`.
public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Offset, ttl, topic and large are ignored in this stub, whereas the game floats the text
    /// above the talker for ttl seconds. Only the distance check and the text are used.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        var player = Player.m_localPlayer;
        if (talker == null || player && Vector3.Distance(player.transform.position, talker.transform.position) > cullDistance) return;
        StandInWorld.Show(SpeakerName(talker) + ": \"" + Localization.instance.Localize(text) + "\"");
    }

    // A trader riding under the talker, else the character or hoverable it belongs to.
    public static string SpeakerName(GameObject talker)
    {
        var trader = talker.GetComponentInChildren<Trader>(true);
        if (trader) return Localization.instance.Localize(trader.m_name);
        var character = talker.GetComponentInParent<Character>();
        if (character) return Localization.instance.Localize(character.m_name);
        foreach (var c in talker.GetComponentsInParent<Component>())
            if (c is Hoverable h) return h.GetHoverName();
        return talker.name;
    }
}
