// Stand-in for Valheim (assembly_valheim): the network, player, item, crafting and HUD types that the plug-in
// reads and hooks. Remote peers are not reached: a call to one is kept in ZRoutedRpc.m_sentCalls, and the host
// delivers a remote peer's call through ZRoutedRpc.HandleRoutedRPC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data);

    public int ReadInt() => _reader.ReadInt32();

    public string ReadString() => _reader.ReadString();

    public byte[] GetArray() => _stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;

    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set by the host before Awake, as the game's menu does.
    public static bool m_isServer = true;
    public static string m_worldName = "";
    public static long m_localUID;

    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        ZRoutedRpc.instance = null;
        instance = null;
    }

    public bool IsServer() => m_isServer;

    public static long GetUID() => m_localUID;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public List<ZNetPeer> GetPeers() => m_peers;

    public string GetWorldName() => m_worldName;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>Calls sent to remote peers: target, method and the package as it went on the wire.</summary>
    public readonly List<(long target, string method, ZPackage package)> m_sentCalls = new List<(long, string, ZPackage)>();

    private readonly Dictionary<string, Action<long, object>> _functions = new Dictionary<string, Action<long, object>>();

    public void Register<T>(string name, Action<long, T> f) => _functions[name] = (sender, parameter) => f(sender, (T)parameter);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage package = parameters.OfType<ZPackage>().Select(p => new ZPackage(p.GetArray())).FirstOrDefault();
        if (targetPeerID == ZNet.GetUID())
        {
            HandleRoutedRPC(targetPeerID, methodName, package);
            return;
        }

        m_sentCalls.Add((targetPeerID, methodName, package));
        Console.WriteLine($"[ZRoutedRpc] {methodName} -> peer {targetPeerID} ({package?.GetArray().Length ?? 0} bytes)");
    }

    /// <summary>
    /// Runs the handler registered for <paramref name="methodName"/> on a call from <paramref name="senderPeerID"/>.
    /// </summary>
    public void HandleRoutedRPC(long senderPeerID, string methodName, ZPackage package)
    {
        if (_functions.TryGetValue(methodName, out Action<long, object> function)) function(senderPeerID, package);
    }

    public long GetServerPeerID()
    {
        if (ZNet.instance == null) return 0;
        if (ZNet.instance.IsServer()) return ZNet.GetUID();
        ZNetPeer serverPeer = ZNet.instance.GetPeers().FirstOrDefault();
        return serverPeer != null && serverPeer.IsReady() ? serverPeer.m_uid : 0;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }

    public string m_name = "";
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation
{
    public string m_name = "";
    public int m_level = 1;

    /// <summary>
    /// Returns the stored level; in Valheim the level comes from the station's connected
    /// extensions.
    /// </summary>
    public int GetLevel() => m_level;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name))
        {
            MessageHud.instance?.QueueUnlockMsg(null, "$msg_newmaterial", item.m_shared.m_name);
        }
        UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe)
    {
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (m_knownRecipes.Add(name))
        {
            MessageHud.instance?.QueueUnlockMsg(null, "$msg_newrecipe", name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name))
        {
            MessageHud.instance?.QueueUnlockMsg(null, "$msg_newpiece", piece.m_name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownStation(CraftingStation station)
    {
        int level = station.GetLevel();
        if (m_knownStations.TryGetValue(station.m_name, out int known) && known >= level) return;
        m_knownStations[station.m_name] = level;
        MessageHud.instance?.QueueUnlockMsg(null, "$msg_newstation", $"{station.m_name} ({level})");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownText(string label, string text)
    {
        if (m_knownTexts.ContainsKey(label)) return;
        m_knownTexts[label] = text;
        MessageHud.instance?.QueueUnlockMsg(null, "$msg_newtext", label);
    }

    /// <summary>
    /// Learns every recipe of the ObjectDB whose resources are all known materials.
    /// </summary>
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_resources.All(requirement => m_knownMaterial.Contains(requirement.m_resItem.m_itemData.m_shared.m_name)))
            {
                AddKnownRecipe(recipe);
            }
        }
    }

    /// <summary>
    /// Empty here; Valheim's version rebuilds the build pieces the player can place.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    public void UpdateEvents()
    {
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1
    }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();
    public readonly List<string> m_unlockMessages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnce = false, bool addToLog = true)
    {
        m_messages.Add(text);
        Console.WriteLine($"[MessageHud:{type}] {text}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMessages.Add($"{topic} {description}");
        Console.WriteLine($"[MessageHud:Unlock] {topic} {description}");
    }
}

public class Localize : MonoBehaviour
{
}

public class UIGamePad : MonoBehaviour
{
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_crafting;
    public Button m_craftButton;
    public int m_craftingPanelUpdates;

    private bool _visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_crafting = new GameObject("Crafting", typeof(RectTransform)).GetComponent<RectTransform>();
        m_crafting.SetParent(transform);

        GameObject craft = new GameObject("Craft", typeof(RectTransform), typeof(Button), typeof(Localize), typeof(UIGamePad));
        craft.transform.SetParent(m_crafting);
        m_craftButton = craft.GetComponent<Button>();

        GameObject label = new GameObject("Text", typeof(RectTransform), typeof(TMP_Text));
        label.GetComponent<TMP_Text>().text = "Craft";
        label.transform.SetParent(craft.transform);
    }

    private void OnDestroy() => instance = null;

    public static bool IsVisible() => instance != null && instance._visible;

    public void Show() => _visible = true;

    public void Hide() => _visible = false;

    public void UpdateCraftingPanel(bool focusView = false)
    {
        m_craftingPanelUpdates++;
        Console.WriteLine($"[InventoryGui] Crafting panel refreshed ({m_craftingPanelUpdates}).");
    }
}
