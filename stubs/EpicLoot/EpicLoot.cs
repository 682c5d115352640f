// Stand-in for the partner mod Epic Loot 0.15 (assembly EpicLoot): its plugin, its inventory-provider
// API and its enchanting table in plain working form, written from the bridge's targets and calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.15.0")]
    public class EpicLoot : BaseUnityPlugin
    {
        private void Awake() => InventoryManagement.Instance = new InventoryManagement(Logger);
    }

    public static class API
    {
        /// <summary>Another mod offers its items to the table, with ways to count and take them.</summary>
        public static void RegisterInventoryProvider(string id, Func<List<ItemDrop.ItemData>> getItems, Func<string, int> countItem,
            Func<string, int, int> removeItem, Func<ItemDrop.ItemData, int, int> removeExactItem)
            => InventoryManagement.Instance.Providers.Add((id, getItems, countItem, removeItem, removeExactItem));
    }

    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    public class MagicItemEffect
    {
        public string EffectType { get; set; }
        public float EffectValue { get; set; }
    }

    /// <summary>An item's enchantment, kept as JSON in the item's custom data.</summary>
    public class MagicItem
    {
        private const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        public ItemRarity Rarity { get; set; }
        public List<MagicItemEffect> Effects { get; set; } = new();
        /// <summary>The effect an augment was paid for, or -1.</summary>
        public int AugmentedEffectIndex { get; set; } = -1;

        public static MagicItem Get(ItemDrop.ItemData item)
            => item.m_customData.TryGetValue(Key, out string json) ? JsonSerializer.Deserialize<MagicItem>(json) : null;

        public void Set(ItemDrop.ItemData item) => item.m_customData[Key] = JsonSerializer.Serialize(this);

        public static void Remove(ItemDrop.ItemData item) => item.m_customData.Remove(Key);
    }
}

namespace EpicLoot.CraftingV2
{
    /// <summary>The table's edits of an item, each on the item's custom data.</summary>
    public static class EnchantingUIController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject EnchantItemAndReturnSuccessDialog(ItemDrop.ItemData item, ItemRarity rarity)
        {
            var magic = new MagicItem { Rarity = rarity };
            magic.Effects.Add(new MagicItemEffect { EffectType = "ModifyDamage", EffectValue = 5 * (1 + (int)rarity) });
            magic.Set(item);
            return new GameObject("EnchantSuccessDialog");
        }

        /// <summary>Marks the effect as being augmented and lets the player choose its replacement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject AugmentItem(ItemDrop.ItemData item, int augmentindex)
        {
            MagicItem magic = MagicItem.Get(item);
            magic.AugmentedEffectIndex = augmentindex;
            magic.Set(item);
            var dialog = new GameObject("AugmentChoiceDialog").AddComponent<AugmentChoiceDialog>();
            dialog.Show(item, augmentindex, OnAugmentComplete);
            return dialog.gameObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnAugmentComplete(ItemDrop.ItemData item, int effectIndex, MagicItemEffect newEffect)
        {
            MagicItem magic = MagicItem.Get(item);
            magic.Effects[effectIndex] = newEffect;
            magic.Set(item);
            InventoryManagement.Instance.CommitItemEdit(item);
        }

        /// <summary>Removes the magic; the products are dust by rarity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> DisenchantItem(ItemDrop.ItemData item, out bool bonusRolled)
        {
            MagicItem magic = MagicItem.Get(item);
            MagicItem.Remove(item);
            bonusRolled = false;
            return [new InventoryItemListElement { Item = new ItemDrop.ItemData { m_shared = { m_name = "Dust" }, m_stack = 1 + (int)magic.Rarity } }];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyRuneEtch(ItemDrop.ItemData item, MagicItem etchedMagicItem) => etchedMagicItem.Set(item);
    }
}

namespace EpicLoot.Crafting
{
    /// <summary>Offers replacement effects; the player's choice goes to the callback.</summary>
    public class AugmentChoiceDialog : MonoBehaviour
    {
        private ItemDrop.ItemData _item;
        private int _index;
        private Action<ItemDrop.ItemData, int, MagicItemEffect> _callback;
        private readonly List<MagicItemEffect> _choices = new();

        public void Show(ItemDrop.ItemData item, int index, Action<ItemDrop.ItemData, int, MagicItemEffect> callback)
        {
            (_item, _index, _callback) = (item, index, callback);
            _choices.Add(new MagicItemEffect { EffectType = "AddFireDamage", EffectValue = 8 });
            _choices.Add(new MagicItemEffect { EffectType = "ModifyAttackSpeed", EffectValue = 4 });
        }

        public void Choose(int choice)
        {
            _callback(_item, _index, _choices[choice]);
            Destroy(gameObject);
        }
    }
}

namespace EpicLoot_UnityLib
{
    public class InventoryItemListElement
    {
        public ItemDrop.ItemData Item;
    }

    /// <summary>The items the table may edit: the player's, then each provider's.</summary>
    public class InventoryManagement(ManualLogSource log)
    {
        public static InventoryManagement Instance;
        internal readonly List<(string Id, Func<List<ItemDrop.ItemData>> GetItems, Func<string, int> Count,
            Func<string, int, int> Remove, Func<ItemDrop.ItemData, int, int> RemoveExact)> Providers = new();
        private readonly HashSet<string> _warned = new();
        private static Inventory PlayerInventory => Player.m_localPlayer.GetInventory();

        public List<ItemDrop.ItemData> GetAllItems() => PlayerInventory.GetAllItems().Concat(Providers.SelectMany(p => p.GetItems())).ToList();

        public bool IsEditable(ItemDrop.ItemData item) => GetAllItems().Contains(item);

        public int CountItem(string name)
            => PlayerInventory.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack) + Providers.Sum(p => p.Count(name));

        /// <summary>Pays a cost from the player, then through the providers; false when it cannot be paid.</summary>
        public bool RemoveItem(string name, int amount)
        {
            if (CountItem(name) < amount) return false;
            foreach (ItemDrop.ItemData item in PlayerInventory.GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
            {
                int taken = Math.Min(item.m_stack, amount);
                PlayerInventory.RemoveItem(item, taken);
                amount -= taken;
            }
            foreach (var provider in Providers) amount -= amount > 0 ? provider.Remove(name, amount) : 0;
            return true;
        }

        /// <summary>Takes that very item, from the player or else through the providers.</summary>
        public void RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            if (PlayerInventory.RemoveItem(item, amount)) return;
            foreach (var provider in Providers)
                if (provider.RemoveExact(item, amount) > 0) return;
        }

        /// <summary>
        /// The player's items are saved with the player. A provider's item would be saved by that
        /// provider's save handler; none is registered, so this warns once per provider and does nothing.
        /// </summary>
        public void CommitItemEdit(ItemDrop.ItemData item)
        {
            foreach (var provider in Providers)
                if (provider.GetItems().Contains(item) && _warned.Add(provider.Id))
                    log.LogWarning($"Inventory provider {provider.Id} has no save handler; its edited items are not saved.");
        }
    }

    /// <summary>A table panel acts as Epic Loot does: check editable, pay, check again, edit, commit.</summary>
    public abstract class EnchantingTableUIPanelBase
    {
        private const string CostItem = "Coins";
        private const int CostAmount = 5;

        protected T Act<T>(ItemDrop.ItemData item, Func<T> edit, ItemDrop.ItemData exactPayment = null)
        {
            InventoryManagement inventory = InventoryManagement.Instance;
            if (!inventory.IsEditable(item) || !inventory.RemoveItem(CostItem, CostAmount)) return default;
            if (exactPayment != null) inventory.RemoveExactItem(exactPayment, 1);
            if (!inventory.IsEditable(item)) return default;
            T result = edit();
            inventory.CommitItemEdit(item);
            return result;
        }
    }

    public class EnchantUI : EnchantingTableUIPanelBase
    {
        public GameObject Enchant(ItemDrop.ItemData item, ItemRarity rarity)
            => Act(item, () => EnchantingUIController.EnchantItemAndReturnSuccessDialog(item, rarity));
    }

    public class AugmentUI : EnchantingTableUIPanelBase
    {
        /// <summary>The choice dialog; its choice completes the augment.</summary>
        public AugmentChoiceDialog Augment(ItemDrop.ItemData item, int index)
            => Act(item, () => EnchantingUIController.AugmentItem(item, index))?.GetComponent<AugmentChoiceDialog>();
    }

    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        public List<InventoryItemListElement> Disenchant(ItemDrop.ItemData item) => Act(item, () =>
        {
            List<InventoryItemListElement> products = EnchantingUIController.DisenchantItem(item, out _);
            products?.ForEach(p => Player.m_localPlayer.GetInventory().AddItem(p.Item));
            return products;
        });
    }

    /// <summary>Extracts an item's selected effect into a rune, or etches a rune's enchantment onto an item.</summary>
    public class RuneUI : EnchantingTableUIPanelBase
    {
        /// <summary>In destroy mode the item itself is taken as payment for the rune.</summary>
        public bool DestroyMode;
        public int SelectedEffect;

        public bool Extract(ItemDrop.ItemData item) => Act(item, () =>
        {
            ExtractSelectedEnchantment(item, 0f, 1f);
            return true;
        });

        public bool Etch(ItemDrop.ItemData item, ItemDrop.ItemData rune) => Act(item, () =>
        {
            EnchantingUIController.ApplyRuneEtch(item, MagicItem.Get(rune));
            return true;
        }, rune);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExtractSelectedEnchantment(ItemDrop.ItemData item, float costReduction, float powerModifier)
        {
            MagicItem magic = MagicItem.Get(item);
            MagicItemEffect effect = magic.Effects[SelectedEffect];
            var rune = new ItemDrop.ItemData { m_shared = { m_name = "Rune" } };
            var runeMagic = new MagicItem { Rarity = magic.Rarity };
            runeMagic.Effects.Add(new MagicItemEffect { EffectType = effect.EffectType, EffectValue = effect.EffectValue * powerModifier });
            runeMagic.Set(rune);
            Player.m_localPlayer.GetInventory().AddItem(rune);
            if (DestroyMode)
            {
                InventoryManagement.Instance.RemoveExactItem(item, 1);
                return;
            }
            magic.Effects.RemoveAt(SelectedEffect);
            magic.Set(item);
        }
    }
}
