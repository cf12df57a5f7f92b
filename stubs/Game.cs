// Stand-in for the game's own types: the item database, items, inventories, the player, the inventory
// screen and its grid, input and save packages. Just what the plug-in and the example use.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public record struct Vector2i(int x, int y);

public static class ZInput
{
    /// <summary>Set by the host's side.</summary>
    public static bool m_gamepadActive;

    public static bool IsGamepadActive() => m_gamepadActive;
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public void SetPos(int pos) => m_stream.Position = pos;
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = [];
    private readonly Dictionary<string, GameObject> m_itemByName = [];

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject item in m_items) m_itemByName[item.name] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByName.GetValueOrDefault(name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = [];
        }
    }
}

public sealed class Inventory(int width, int height)
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    public int GetWidth() => width;
    public int GetHeight() => height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// This stub writes only the count and each item's prefab name, equipped flag and position,
    /// with no version; the game's Inventory.Save writes more fields for each item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            m_inventory.Add(new ItemDrop.ItemData
            {
                m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
                m_dropPrefab = prefab,
                m_equipped = pkg.ReadBool(),
                m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt())
            });
        }
    }
}

public sealed class Player : MonoBehaviour
{
    /// <summary>Eight columns and four rows, and one row for the extended slots.</summary>
    public Inventory m_inventory = new(8, 5);
    public HashSet<string> m_knownMaterial = [];

    public Inventory GetInventory() => m_inventory;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    /// <summary>
    /// Save and Load cover only the inventory here, while the game's Player.Save also writes much
    /// other player data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg) => m_inventory.Save(pkg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => m_inventory.Load(pkg);
}

/// <summary>In the game its parts come from a prefab; here Awake makes them.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public Button m_takeAllButton;

    /// <summary>The group that gamepad input is in; 1 is the player's grid.</summary>
    public int ActiveGroup { get; set; }

    private void Awake()
    {
        m_player = Child(transform, "Player");
        m_playerGrid = Child(m_player, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        m_takeAllButton = Child(transform, "TakeAll").gameObject.AddComponent<Button>();
        Child(m_takeAllButton.transform, "Text").gameObject.AddComponent<TMP_Text>().text = "Take all";
    }

    internal static RectTransform Child(Transform parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        return child.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Player player) => m_playerGrid.UpdateInventory(player.GetInventory());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => gameObject.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }
}

public sealed class InventoryGrid : MonoBehaviour
{
    private readonly List<InventoryElement> m_elements = [];
    private int m_width;
    /// <summary>Set by the host's side.</summary>
    public Vector2i m_selected;
    public float m_elementSpace = 70f;
    public RectTransform m_tooltipAnchor;

    private Vector2i SelectionGridPosition => m_selected;

    private void Awake() => m_tooltipAnchor = (RectTransform)transform;

    /// <summary>Makes one element for each cell, once, and marks those that hold an item.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        m_width = inventory.GetWidth();
        for (int y = m_elements.Count / m_width; y < inventory.GetHeight(); y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                RectTransform rect = InventoryGui.Child(transform, $"Element {x},{y}");
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                InventoryElement element = rect.gameObject.AddComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                element.m_icon = InventoryGui.Child(rect, "icon").gameObject.AddComponent<Image>();
                InventoryGui.Child(rect, "binding");
                element.m_tooltip = rect.gameObject.AddComponent<UITooltip>();
                m_elements.Add(element);
            }
        }
        foreach (InventoryElement element in m_elements) element.m_used = false;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            m_elements[item.m_gridPos.x + item.m_gridPos.y * m_width].m_used = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RectTransform GetGamepadSelectedElement() =>
        ZInput.IsGamepadActive() ? (RectTransform)m_elements[m_selected.x + m_selected.y * m_width].transform : null;
}

public sealed class InventoryElement : MonoBehaviour
{
    public Vector2i Position { get; set; }
    public bool m_used;
    public Image m_icon;
    public UITooltip m_tooltip;
}

public sealed class UITooltip : MonoBehaviour
{
    public string m_topic = "";

    /// <summary>
    /// This Set keeps only the topic, while the game's UITooltip also stores the text, anchor and
    /// offset.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor, Vector2 offset) => m_topic = topic;
}
