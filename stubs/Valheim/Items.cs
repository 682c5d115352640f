// Stand-in for the game Valheim (assembly assembly_valheim): items, inventories, the item
// database, the inventory grid with its tooltips, and input, in plain working form, written from
// the plugin's calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_stack = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts the item in the given slot, or the first empty one.</summary>
    public bool AddItem(ItemDrop.ItemData item, int x = -1, int y = -1)
    {
        // Never merges into an existing stack, and a given slot is used without checking bounds or
        // whether it is occupied, while the game's AddItem tops up matching stacks first.
        if (x < 0)
        {
            int slot = Enumerable.Range(0, m_width * m_height).FirstOrDefault(s => GetItemAt(s % m_width, s / m_width) == null);
            if (GetItemAt(slot % m_width, slot / m_width) != null) return false;
            x = slot % m_width;
            y = slot / m_width;
        }
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>
    /// Unlike the two-argument overload and the game's RemoveItem, this does not call m_onChanged.
    /// </summary>
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Called after every change (the owning chest saves itself).</summary>
    public System.Action m_onChanged;

    private void Changed() => m_onChanged?.Invoke();

    /// <summary>Takes amount from the item's stack, and the item itself once its stack is used up.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        // Writes only the count, then name, stack, slot and custom data per item, with no version,
        // durability or quality as in the game's format, so the two do not read each other.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Replaces the items with those saved in pkg.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = pkg.ReadString();
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            for (int data = pkg.ReadInt(); data > 0; data--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Recipe : MonoBehaviour
{
    public ItemDrop m_item;
}

public class InventoryGui : MonoBehaviour
{
    public List<KeyValuePair<Recipe, ItemDrop.ItemData>> m_availableRecipes = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();
}

public static class ZInput
{
    public static bool m_mouseActive = true;
    public static bool m_gamepadActive;
    public static bool m_touchActive;
    public static Vector2 pointerPosition;

    public static bool IsMouseActive() => m_mouseActive;
    public static bool IsExclusiveGamepadActive() => m_gamepadActive && !m_mouseActive;
    public static bool IsTouchActive() => m_touchActive;
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public string m_topic = "";
    public string m_text = "";
    public GameObject m_gamepadFocusObject;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private ItemDrop.ItemData m_selected;

    public Inventory GetInventory() => m_inventory;
    public void SetInventory(Inventory inventory) => m_inventory = inventory;
    public void SetGamepadSelection(ItemDrop.ItemData item) => m_selected = item;
    public ItemDrop.ItemData GetGamepadSelectedItem() => m_selected;

    /// <summary>Fills the tooltip from the item.</summary>
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        => tooltip.Set(item.m_shared.m_name, item.m_shared.m_name + " x" + item.m_stack);
}
