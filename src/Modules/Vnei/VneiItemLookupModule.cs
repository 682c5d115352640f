/*
 * Installs, and later removes, the hooks that let VNEI look items up by the inventory item under
 * the tooltip. TryInstall checks the environment and the shape of VNEI and game members by
 * reflection, and initializes both helpers. It then patches VNEI's update with the transpiler, the
 * tooltip builder with a capture postfix and the tooltip setter with an invalidating prefix,
 * enabling HoveredItemLookup only after all three. Any failure calls Stop, which unpatches in
 * reverse and keeps helper state while any hook remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes.Modules.Vnei;

internal static class VneiItemLookupModule
{
    internal const string VneiGuid = "com.maxsch.valheim.vnei";
    internal const string LegacyGuid = "zenritor.VneiItemLookupFix";
    /// <summary>
    /// Each applied patch is held with its target until a removal is confirmed.
    /// </summary>
    private static readonly List<(MethodBase Target, MethodInfo Patch)> Installed = [];
    private static Harmony? _harmony;
    private static bool _active;

    internal static bool TryInstall(Harmony harmony)
    {
        if (_active) return true;
        // Installation is skipped without a graphics device, when the legacy plugin is loaded, or
        // when VNEI has no live instance.
        if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LegacyGuid)
            || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(VneiGuid, out var info) || info.Instance == null) return false;
        // This clears hooks left by an earlier attempt; if any of them could not be removed,
        // installing again is refused.
        Stop();
        if (Installed.Count != 0) return false;
        _harmony = harmony;
        try
        {
            var plugin = info.Instance.GetType();
            if (plugin.FullName != "VNEI.Plugin") throw new NotSupportedException("Unexpected VNEI entry type.");
            var assembly = plugin.Assembly;
            var indexing = assembly.GetType("VNEI.Logic.Indexing", true)!;
            var item = assembly.GetType("VNEI.Logic.Item", true)!;
            var update = AccessTools.DeclaredMethod(plugin, "Update", Type.EmptyTypes) ?? throw new MissingMethodException(plugin.FullName, "Update");
            var lookup = AccessTools.DeclaredMethod(indexing, "GetItem", [typeof(string)]) ?? throw new MissingMethodException(indexing.FullName, "GetItem(string)");
            // The rewritten call casts Resolve's object result back to the lookup's return type,
            // so that type must be a reference type.
            if (update.IsStatic || update.ReturnType != typeof(void) || update.ContainsGenericParameters
                || !lookup.IsStatic || !lookup.IsPublic || lookup.ReturnType != item || item.IsValueType
                || lookup.ContainsGenericParameters)
                throw new NotSupportedException("VNEI lookup signature changed.");

            var name = System.Linq.Expressions.Expression.Parameter(typeof(string), "name");
            // The compiled delegate calls GetItem directly and returns object, so
            // HoveredItemLookup needs no VNEI types.
            var getItem = System.Linq.Expressions.Expression.Lambda<Func<string, object?>>(
                System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(lookup, name), typeof(object)), name).Compile();
            HoveredItemLookup.Initialize(getItem);
            RecipeLookupPatch.Initialize(plugin, lookup);
            var create = AccessTools.DeclaredMethod(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip), [typeof(ItemDrop.ItemData), typeof(UITooltip)])
                ?? throw new MissingMethodException(typeof(InventoryGrid).FullName, nameof(InventoryGrid.CreateItemTooltip));
            var set = AccessTools.DeclaredMethod(typeof(UITooltip), nameof(UITooltip.Set), [typeof(string), typeof(string), typeof(RectTransform), typeof(Vector2)])
                ?? throw new MissingMethodException(typeof(UITooltip).FullName, nameof(UITooltip.Set));
            if (create.IsStatic || create.ReturnType != typeof(void) || set.IsStatic || set.ReturnType != typeof(void)) throw new NotSupportedException("Inventory tooltip contract changed.");

            Apply(update, AccessTools.DeclaredMethod(typeof(RecipeLookupPatch), nameof(RecipeLookupPatch.Transpiler)), HarmonyPatchType.Transpiler);
            // Harmony runs the transpiler during Patch, which sets Ready; if the flow is not
            // recognized, the throw sends cleanup through Stop.
            if (!RecipeLookupPatch.Ready) throw new NotSupportedException("VNEI tooltip lookup flow was not recognized.");
            Apply(create, AccessTools.DeclaredMethod(typeof(HoveredItemLookup), nameof(HoveredItemLookup.Capture)), HarmonyPatchType.Postfix);
            Apply(set, AccessTools.DeclaredMethod(typeof(HoveredItemLookup), nameof(HoveredItemLookup.Invalidate)), HarmonyPatchType.Prefix);
            // Enabling comes last so that Capture, Invalidate and Resolve stay pass-through until
            // every hook is in place.
            HoveredItemLookup.Enable();
            _active = true;
            InteropFixesPlugin.ModLogger.LogInfo("VNEI item lookup: inventory item identity enabled.");
            return true;
        }
        catch (Exception error)
        {
            Stop();
            InteropFixesPlugin.ModLogger.LogWarning($"VNEI item lookup disabled; original VNEI lookup is retained. {error.Message}");
            return false;
        }
    }

    private static void Apply(MethodBase target, MethodInfo? patch, HarmonyPatchType type)
    {
        // The patch is recorded before patching, so Stop still tries to remove a patch whose Patch
        // call threw.
        Installed.Add((target, patch!));
        var method = new HarmonyMethod(patch);
        // Last priority makes the capture postfix run after other postfixes on the tooltip
        // builder.
        if (type == HarmonyPatchType.Postfix) method.priority = Priority.Last;
        _harmony!.Patch(target, prefix: type == HarmonyPatchType.Prefix ? method : null,
            postfix: type == HarmonyPatchType.Postfix ? method : null, transpiler: type == HarmonyPatchType.Transpiler ? method : null);
    }

    internal static void Stop()
    {
        // Disabling first turns the hooks into pass-throughs while removal is in progress.
        _active = false;
        HoveredItemLookup.Disable();
        for (var i = Installed.Count - 1; i >= 0; --i)
        {
            try
            {
                _harmony!.Unpatch(Installed[i].Target, Installed[i].Patch);
                // Patch info is checked again after Unpatch, and a patch still listed for this
                // owner and method counts as not removed.
                var info = Harmony.GetPatchInfo(Installed[i].Target);
                if (info?.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Any(p => p.owner == _harmony!.Id && p.PatchMethod == Installed[i].Patch) == true)
                {
                    InteropFixesPlugin.ModLogger.LogWarning("VNEI lookup hook remains after removal; native lookup fallback is retained.");
                    // The entry stays in the list so that a later Stop retries it.
                    continue;
                }
                Installed.RemoveAt(i);
            }
            catch (Exception error) { InteropFixesPlugin.ModLogger.LogWarning($"Could not remove a VNEI lookup hook: {error.Message}"); }
        }
        // While any hook remains, the lookup delegate stays set, so the rewritten VNEI code keeps
        // reaching the native lookup.
        if (Installed.Count != 0) return;
        _harmony = null;
        RecipeLookupPatch.Clear();
        HoveredItemLookup.Clear();
    }
}
