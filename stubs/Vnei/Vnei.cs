// Stand-in for the partner mod VNEI (assembly VNEI): its plugin with the recipe hotkey, its index of
// the game's items and its recipe view, in plain working form, written from the plugin's checks.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using VNEI.Logic;
using VNEI.UI;

namespace VNEI
{
    [BepInPlugin("com.maxsch.valheim.vnei", "VNEI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Set by the host's input when the key goes down; Update takes the press.</summary>
        public static bool viewRecipeHotkey;
        public static readonly Regex RichTagRegex = new Regex("<[^>]*>");

        private void Awake() => BaseUI.Instance = new BaseUI();

        /// <summary>
        /// On the hotkey, looks up the current tooltip's topic, then its text, then the topic without
        /// rich-text tags, and shows the recipe of the item found.
        /// </summary>
        private void Update()
        {
            if (!viewRecipeHotkey) return;
            viewRecipeHotkey = false;
            if (UITooltip.m_current == null) return;
            string topic = UITooltip.m_current.m_topic.Trim();
            string text = UITooltip.m_current.m_text.Trim();
            Item item = Indexing.GetItem(topic);
            if (item == null) item = Indexing.GetItem(text);
            if (item == null)
            {
                string name = RichTagRegex.Replace(topic, string.Empty).Trim();
                if (name != topic) item = Indexing.GetItem(name);
            }
            if (item != null) BaseUI.Instance.ShowRecipe(item, true);
        }
    }
}

namespace VNEI.Logic
{
    /// <summary>An item VNEI knows, made from the game's item prefab.</summary>
    public class Item
    {
        public readonly GameObject prefab;

        public Item(GameObject prefab) => this.prefab = prefab;
    }

    /// <summary>
    /// VNEI's index of the game's items by prefab name and by shared name; the first item indexed
    /// under a name keeps it. It is built from the item database the game has loaded.
    /// </summary>
    public static class Indexing
    {
        private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        private static ObjectDB _indexed;

        public static Item GetItem(string name)
        {
            if (!ReferenceEquals(_indexed, ObjectDB.instance)) IndexItems();
            return name != null && Items.TryGetValue(name, out Item item) ? item : null;
        }

        private static void IndexItems()
        {
            Items.Clear();
            _indexed = ObjectDB.instance;
            if (_indexed == null) return;
            foreach (GameObject prefab in _indexed.m_items)
            {
                var item = new Item(prefab);
                Items.TryAdd(prefab.name, item);
                Items.TryAdd(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, item);
            }
        }
    }
}

namespace VNEI.UI
{
    /// <summary>VNEI's recipe view; it records the item whose recipe it shows.</summary>
    public class BaseUI
    {
        public static BaseUI Instance;
        public Item shownItem;

        public void ShowRecipe(Item item, bool show) => shownItem = item;
    }
}
