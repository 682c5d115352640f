/*
 * Tracks which inventory slot each item tooltip was built for and, while that tooltip still shows
 * the same slot, answers item lookups by the hovered item's prefab or shared name instead of the
 * name passed in. Capture fills a per-tooltip binding after the tooltip is built, Invalidate
 * empties it when the tooltip is set again, and Resolve checks the active tooltip's binding before
 * falling back to the supplied lookup. Initialize must run before Resolve, and Capture and
 * Invalidate do nothing until Enable.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes.Modules.Vnei;

internal static class HoveredItemLookup
{
    private sealed class Binding
    {
        internal InventoryGrid? Grid;
        internal Inventory? Inventory;
        internal ItemDrop.ItemData? Item;
        internal int X;
        internal int Y;
    }

    /// <summary>
    /// Weak keys let a destroyed tooltip's binding be collected without explicit removal; the field
    /// is not readonly because Disable swaps in a new table.
    /// </summary>
    private static ConditionalWeakTable<UITooltip, Binding> _bindings = new();
    private static readonly ConditionalWeakTable<UITooltip, Binding>.CreateValueCallback NewBinding = _ => new Binding();
    private static FieldInfo? _current;
    private static Func<string, object?>? _getItem;
    private static bool _enabled;

    internal static void Initialize(Func<string, object?> getItem)
    {
        // It must be static and of tooltip type because Resolve reads it through reflection with a
        // null target.
        _current = AccessTools.DeclaredField(typeof(UITooltip), nameof(UITooltip.m_current));
        if (_current == null || !_current.IsStatic || _current.FieldType != typeof(UITooltip))
            throw new MissingFieldException(typeof(UITooltip).FullName, nameof(UITooltip.m_current));

        _getItem = getItem;
    }

    internal static void Enable() => _enabled = true;

    internal static void Capture(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (!_enabled || tooltip == null || __instance == null || item?.m_shared == null) return;

        var inventory = __instance.GetInventory();
        if (inventory == null) return;

        var binding = _bindings.GetValue(tooltip, NewBinding);
        binding.Grid = __instance;
        binding.Inventory = inventory;
        binding.Item = item;
        binding.X = item.m_gridPos.x;
        binding.Y = item.m_gridPos.y;
    }

    internal static void Invalidate(UITooltip __instance)
    {
        if (!_enabled || __instance == null || !_bindings.TryGetValue(__instance, out var binding)) return;

        // Clearing only the item is enough: IsCurrent rejects a null item, so Resolve falls back
        // until the next Capture.
        binding.Item = null;
    }

    internal static object? Resolve(string name)
    {
        var getItem = _getItem ?? throw new InvalidOperationException("VNEI lookup adapter is not initialized.");
        // When disabled, this is a plain pass-through to the supplied lookup.
        if (!_enabled) return getItem(name);

        var current = _current?.GetValue(null) as UITooltip;
        if (current != null && current.isActiveAndEnabled && _bindings.TryGetValue(current, out var binding)
            && IsCurrent(current, binding))
        {
            var item = binding.Item!;
            // The prefab name is tried first, then the shared name; a null result from either
            // moves on, ending at the caller's own name.
            if (item.m_dropPrefab != null)
            {
                var result = getItem(item.m_dropPrefab.name);
                if (result != null) return result;
            }

            if (!string.IsNullOrEmpty(item.m_shared.m_name))
            {
                var result = getItem(item.m_shared.m_name);
                if (result != null) return result;
            }
        }

        return getItem(name);
    }

    private static bool IsCurrent(UITooltip? tooltip, Binding binding)
    {
        var item = binding.Item;
        // The binding is rejected if the grid is gone or inactive, now shows another inventory, or
        // the item has moved or been replaced in its recorded slot.
        if (binding.Grid == null || !binding.Grid.isActiveAndEnabled || item?.m_shared == null
            || binding.Grid.GetInventory() != binding.Inventory
            || item.m_gridPos.x != binding.X || item.m_gridPos.y != binding.Y
            || binding.Inventory!.GetItemAt(binding.X, binding.Y) != item)
            return false;

        // With no mouse on gamepad or touch there is no pointer to test, so the focus object's
        // visibility decides, or else the grid's gamepad selection.
        if (!ZInput.IsMouseActive() && (ZInput.IsExclusiveGamepadActive() || ZInput.IsTouchActive()))
            return tooltip!.m_gamepadFocusObject != null ? tooltip.m_gamepadFocusObject.activeInHierarchy
                : binding.Grid.GetGamepadSelectedItem() == item;

        if (tooltip!.transform is not RectTransform transform) return false;

        var canvas = tooltip.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for the point test; other render modes
        // use the canvas camera.
        Camera? camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(transform, ZInput.pointerPosition, camera);
    }

    internal static void Disable()
    {
        _enabled = false;
        _bindings = new ConditionalWeakTable<UITooltip, Binding>();
        _current = null;
    }

    internal static void Clear()
    {
        Disable();
        _getItem = null;
    }
}
