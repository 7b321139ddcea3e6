// Stand-in for the game's interface: the console and its commands, HUD messages, the workbench and the item tooltip.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Where the lines the console shows go (the host prints them).</summary>
    public static Action<string> m_output = s => System.Console.WriteLine(s);
    [NonSerialized] public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    private void InitTerminal()
    {
        new ConsoleCommand("help", "Lista os comandos.", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void TryRunCommand(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        AddString("> " + text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            try { cmd.RunAction(args); }
            catch (Exception e) { AddString("Erro: " + e.Message); }
        }
        else AddString("Comando desconhecido: " + args[0]);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        m_output?.Invoke(text);
    }
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public void Print(string text) => AddString(text);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    [NonSerialized] public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// This stub ignores amount and icon and only records and prints the text, unlike the game's
    /// HUD, which shows the icon and count beside the message.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, UnityEngine.Object icon = null)
    {
        m_messages.Add(text);
        Terminal.m_output?.Invoke("[HUD " + type + "] " + text);
    }
}

public partial class UITooltip : MonoBehaviour
{
    [NonSerialized] public string m_topic = "", m_text = "";

    public void Set(string topic, string text, Transform anchor = null, Vector2 anchorOffset = default)
    {
        // This stub ignores anchor and anchorOffset, since nothing is placed on screen; the game's
        // tooltip uses them for its position.
        m_topic = topic;
        m_text = text;
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public Transform m_tooltipAnchor;
    [NonSerialized] public UITooltip m_tooltip;

    private void Awake() => m_tooltip = GetComponent<UITooltip>();

    /// <summary>The mouse rests over an item in the grid.</summary>
    public void OnHover(ItemDrop.ItemData item) => CreateItemTooltip(item, m_tooltip);

    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(Localization.instance.Localize(item.m_shared.m_name), item.GetTooltip(-1), m_tooltipAnchor, Vector2.zero);
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem;
    [NonSerialized] public ItemDrop m_craftRecipe;

    private void Awake() => instance = this;

    /// <summary>The craft button: upgrades the chosen item one quality level, in the same slot, or makes a new one.</summary>
    public void DoCrafting(Player player)
    {
        // This stub checks no crafting station or ingredients and removes none; the game's
        // crafting needs the recipe's requirements and takes them from the inventory.
        Inventory inv = player.GetInventory();
        if (m_craftUpgradeItem != null)
        {
            ItemDrop.ItemData velho = m_craftUpgradeItem;
            if (!inv.GetAllItems().Contains(velho) || velho.m_quality >= velho.m_shared.m_maxQuality) return;
            string nome = velho.m_dropPrefab.name;
            bool equipado = velho.m_equipped;
            if (equipado) player.UnequipItem(velho);
            inv.RemoveItem(velho);
            ItemDrop.ItemData novo = inv.AddItem(nome, 1, velho.m_quality + 1, velho.m_variant, player.GetPlayerID(), player.GetPlayerName(), velho.m_gridPos, false, false, true);
            if (novo != null && equipado) player.EquipItem(novo);
            m_craftUpgradeItem = null;
        }
        else if (m_craftRecipe != null)
            inv.AddItem(m_craftRecipe.gameObject.name, 1, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, false);
    }
}
