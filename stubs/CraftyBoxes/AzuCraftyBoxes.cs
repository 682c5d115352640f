// Stand-in for the partner mod AzuCraftyBoxes (assembly AzuCraftyBoxes): it tracks chests as they
// wake and hands those near the player to Epic Loot's table, in plain working form.
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.Compatibility;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin(ModGUID, "AzuCraftyBoxes", "1.0.0")]
    [BepInDependency(EpicLootGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        internal const string ModGUID = "Azumatt.AzuCraftyBoxes";
        internal const string EpicLootGUID = "randyknapp.mods.epicloot";
        public static ConfigEntry<float> mRange;
        /// <summary>Every chest that has woken, wrapped, and any other storage added to it.</summary>
        public static readonly List<IContainer> Containers = new();
        private Harmony _harmony;

        private void Awake()
        {
            mRange = Config.Bind("General", "Range", 20f);
            Containers.Clear();
            _harmony = new Harmony(ModGUID);
            _harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(AzuCraftyBoxesPlugin), nameof(ContainerAwake)));
            if (Chainloader.PluginInfos.TryGetValue(EpicLootGUID, out PluginInfo epicLoot) && epicLoot.Instance != null)
                EpicLootCompat.Register(epicLoot.Instance.GetType().Assembly.GetType("EpicLoot.API"));
        }

        private void OnDestroy() => _harmony.UnpatchSelf();

        private static void ContainerAwake(Container __instance) => Containers.Add(new VanillaContainer(__instance));
    }
}

namespace AzuCraftyBoxes.Compatibility
{
    /// <summary>The nearby chests' items for Epic Loot, with the callbacks that count and take them.</summary>
    public static class EpicLootCompat
    {
        internal static void Register(Type api) => api.GetMethod("RegisterInventoryProvider").Invoke(null, [AzuCraftyBoxesPlugin.ModGUID,
            new Func<List<ItemDrop.ItemData>>(GetItems), new Func<string, int>(CountItem), new Func<string, int, int>(RemoveItem),
            new Func<ItemDrop.ItemData, int, int>(RemoveExactItem)]);

        public static List<ItemDrop.ItemData> GetItems() => Nearby().SelectMany(c => c.GetInventory().GetAllItems()).ToList();

        /// <summary>The storages within range of the local player.</summary>
        public static List<IContainer> Nearby()
        {
            Vector3 player = Player.m_localPlayer.transform.position;
            return AzuCraftyBoxesPlugin.Containers.Where(c => Vector3.Distance(c.GetPosition(), player) <= AzuCraftyBoxesPlugin.mRange.Value).ToList();
        }

        public static int CountItem(string name) => GetItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        // Taking from a chest changes its inventory, and the game saves a changed chest this peer owns.
        public static int RemoveItem(string name, int amount)
        {
            int removed = 0;
            foreach (IContainer container in Nearby())
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
                {
                    int taken = Math.Min(item.m_stack, amount - removed);
                    if (taken <= 0) return removed;
                    container.GetInventory().RemoveItem(item, taken);
                    removed += taken;
                }
            return removed;
        }

        public static int RemoveExactItem(ItemDrop.ItemData item, int amount)
        {
            IContainer container = Nearby().FirstOrDefault(c => c.GetInventory().GetAllItems().Contains(item));
            return container != null && container.GetInventory().RemoveItem(item, amount) ? amount : 0;
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        Inventory GetInventory();
        Vector3 GetPosition();
    }

    public class VanillaContainer(Container _container) : IContainer
    {
        public Inventory GetInventory() => _container.GetInventory();
        public Vector3 GetPosition() => _container.transform.position;
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        public static bool HasAccessToContainer(Container container) => container.CheckAccess(Player.m_localPlayer.GetPlayerID());
    }
}
