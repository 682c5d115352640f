using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes.Modules.EpicLootCraftyBoxes;

/// <summary>
/// Runs every Epic Loot enchanting-table edit through ContainerBridge, so an item that
/// AzuCraftyBoxes lists from a nearby chest is either saved back to that chest or left untouched.
/// Installs only when every Epic Loot and AzuCraftyBoxes contract matches, and removes all of its
/// hooks on any mismatch.
/// </summary>
internal static class EpicLootCraftyBoxesModule
{
    internal const string EpicLootGuid = "randyknapp.mods.epicloot";
    internal const string CraftyBoxesGuid = "Azumatt.AzuCraftyBoxes";
    private const string Controller = "EpicLoot.CraftingV2.EnchantingUIController";
    private static readonly List<(MethodBase Target, MethodInfo Patch)> Installed = [];
    private static Harmony? _harmony;
    private static bool _active;

    internal static bool TryInstall(Harmony harmony)
    {
        if (_active) return true;
        // Both plugins must be loaded with instances; their assemblies are those of the instances.
        if (!Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out var epicLoot) || epicLoot.Instance == null
            || !Chainloader.PluginInfos.TryGetValue(CraftyBoxesGuid, out var craftyBoxes) || craftyBoxes.Instance == null) return false;
        // Clears leftovers from an earlier attempt. If a hook could not be removed, the install is
        // refused rather than stacked.
        Stop();
        if (Installed.Count != 0) return false;
        _harmony = harmony;
        try
        {
            ContainerBridge.Initialize(craftyBoxes.Instance.GetType().Assembly);
            // Observe maps items to the containers that Nearby lists, so GetItems must be built
            // from Nearby.
            BridgeContracts.RequireCalls(ContainerBridge.GetItemsMethod, "AzuCraftyBoxes.Compatibility.EpicLootCompat", "Nearby");
            var assembly = epicLoot.Instance.GetType().Assembly;
            var controller = BridgeContracts.RequireType(assembly, Controller);
            var item = typeof(ItemDrop.ItemData);
            var enchant = Target(controller, "EnchantItemAndReturnSuccessDialog", true, typeof(GameObject),
                item, BridgeContracts.RequireType(assembly, "EpicLoot.ItemRarity"));
            var augment = Target(controller, "AugmentItem", true, typeof(GameObject), item, typeof(int));
            // The completion callback AugmentItem hands the choice dialog is the next target.
            BridgeContracts.RequireCalls(augment, Controller, "OnAugmentComplete");
            var complete = Target(controller, "OnAugmentComplete", true, typeof(void),
                item, typeof(int), BridgeContracts.RequireType(assembly, "EpicLoot.MagicItemEffect"));
            var disenchant = Target(controller, "DisenchantItem", true,
                typeof(List<>).MakeGenericType(BridgeContracts.RequireType(assembly, "EpicLoot_UnityLib.InventoryItemListElement")),
                item, typeof(bool).MakeByRefType());
            var etch = Target(controller, "ApplyRuneEtch", true, typeof(void),
                item, BridgeContracts.RequireType(assembly, "EpicLoot.MagicItem"));
            var extract = Target(BridgeContracts.RequireType(assembly, "EpicLoot_UnityLib.RuneUI"), "ExtractSelectedEnchantment", false, typeof(void),
                item, typeof(float), typeof(float));
            var save = BridgeContracts.RequireMethod(typeof(Container), "Save", typeof(void));
            var load = BridgeContracts.RequireMethod(typeof(Container), "Load", typeof(void));
            BridgeContracts.RequireStatic(load, false);

            Apply(ContainerBridge.GetItemsMethod, nameof(GetItemsPostfix), HarmonyPatchType.Postfix);
            Apply(save, nameof(SavePostfix), HarmonyPatchType.Postfix);
            Apply(load, nameof(LoadPrefix), HarmonyPatchType.Prefix);
            Apply(load, nameof(LoadPostfix), HarmonyPatchType.Postfix);
            foreach (var edit in new[] { enchant, augment, disenchant, etch })
            {
                Apply(edit, nameof(EditPrefix), HarmonyPatchType.Prefix);
                Apply(edit, nameof(EditPostfix), HarmonyPatchType.Postfix);
            }
            Apply(complete, nameof(AugmentCompletePrefix), HarmonyPatchType.Prefix);
            Apply(complete, nameof(EditPostfix), HarmonyPatchType.Postfix);
            Apply(extract, nameof(RemovalPrefix), HarmonyPatchType.Prefix);
            Apply(extract, nameof(EditPostfix), HarmonyPatchType.Postfix);
            _active = true;
            InteropFixesPlugin.ModLogger.LogInfo("EpicLoot / CraftyBoxes bridge: enchanting-table edits of nearby storage items are saved to their containers.");
            return true;
        }
        catch (Exception error)
        {
            // Removes whatever was already applied.
            Stop();
            InteropFixesPlugin.ModLogger.LogWarning($"EpicLoot / CraftyBoxes bridge disabled; original Epic Loot behaviour is retained. {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// An Epic Loot target: exact return and parameter types, and static or instance as expected.
    /// </summary>
    private static MethodInfo Target(Type type, string name, bool isStatic, Type result, params Type[] args)
    {
        var method = BridgeContracts.RequireMethod(type, name, result, args);
        BridgeContracts.RequireStatic(method, isStatic);
        return method;
    }

    private static void Apply(MethodBase target, string hook, HarmonyPatchType type)
    {
        var patch = AccessTools.DeclaredMethod(typeof(EpicLootCraftyBoxesModule), hook);
        // Recorded before patching, so removal is still attempted if Patch throws midway.
        Installed.Add((target, patch));
        var method = new HarmonyMethod(patch);
        _harmony!.Patch(target, prefix: type == HarmonyPatchType.Prefix ? method : null,
            postfix: type == HarmonyPatchType.Postfix ? method : null);
    }

    private static void GetItemsPostfix(List<ItemDrop.ItemData> __result)
    {
        try
        {
            ContainerBridge.Observe(__result);
        }
        catch (Exception error)
        {
            // Logged once: the flag stays set until the bridge is reset.
            if (!ContainerBridge.TrackingFailed)
                InteropFixesPlugin.ModLogger.LogWarning($"EpicLoot / CraftyBoxes storage tracking failed; storage items are refused. {error.Message}");
            ContainerBridge.TrackingFailed = true;
        }
    }

    private static void SavePostfix(Container __instance) => ContainerBridge.Record(__instance);

    /// <summary>Load returns early while the revision is unchanged, so only a moved revision is a load.</summary>
    private static void LoadPrefix(uint ___m_lastRevision, out uint __state) => __state = ___m_lastRevision;

    private static void LoadPostfix(Container __instance, uint ___m_lastRevision, uint __state)
    {
        if (___m_lastRevision != __state) ContainerBridge.Record(__instance, true);
    }

    private static bool EditPrefix(ItemDrop.ItemData item, out ContainerBridge.Operation? __state)
        => ContainerBridge.TryBegin(item, false, out __state);

    private static bool AugmentCompletePrefix(ItemDrop.ItemData item, out ContainerBridge.Operation? __state)
        => ContainerBridge.TryBegin(item, true, out __state);

    /// <summary>Extraction in destroy mode takes the item from its chest as payment.</summary>
    private static bool RemovalPrefix(ItemDrop.ItemData item, out ContainerBridge.Operation? __state)
        => ContainerBridge.TryBegin(item, false, out __state, true);

    private static void EditPostfix(ContainerBridge.Operation? __state)
    {
        if (__state != null) ContainerBridge.Finish(__state);
    }

    internal static void Stop()
    {
        _active = false;
        // Hooks are removed in reverse order. Each removal is verified, and any hook still present
        // stays listed.
        for (var i = Installed.Count - 1; i >= 0; --i)
        {
            try
            {
                _harmony!.Unpatch(Installed[i].Target, Installed[i].Patch);
                var info = Harmony.GetPatchInfo(Installed[i].Target);
                if (info?.Prefixes.Concat(info.Postfixes).Any(p => p.owner == _harmony!.Id && p.PatchMethod == Installed[i].Patch) == true)
                {
                    InteropFixesPlugin.ModLogger.LogWarning("EpicLoot / CraftyBoxes bridge hook remains after removal; it keeps its container checks.");
                    continue;
                }
                Installed.RemoveAt(i);
            }
            catch (Exception error) { InteropFixesPlugin.ModLogger.LogWarning($"Could not remove an EpicLoot / CraftyBoxes bridge hook: {error.Message}"); }
        }
        // If any hook remains, the bridge state is kept, so the remaining hooks still check.
        if (Installed.Count != 0) return;
        _harmony = null;
        ContainerBridge.Reset();
    }
}
