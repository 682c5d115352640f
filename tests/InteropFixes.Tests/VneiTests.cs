/*
 * Checks the VNEI recipe-hotkey integration end to end. Scene puts two prefabs sharing one display
 * name into ObjectDB and the inventory, and Press fires the hotkey for one engine step and reports
 * which prefab VNEI shows. SwordB means the exact item under the tooltip was resolved. SwordA, the
 * first prefab in the database, means VNEI's own name lookup ran. Tests cover enabling and quit,
 * the legacy plugin and batch mode, stale tooltip bindings, gamepad focus, and an Update reshaped
 * by another transpiler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using InteropFixes.Example;
using InteropFixes.Modules.Vnei;
using UnityEngine;
using VNEI.Logic;
using VNEI.UI;
using Xunit;

namespace InteropFixes.Tests;

public sealed class VneiTests : PluginTest
{
    private const string Owner = "zenritor.InteropFixes.VneiItemLookup";
    private Inventory _inventory = null!;
    private InventoryGrid _grid = null!;
    private UITooltip _tooltip = null!;
    private ItemDrop.ItemData _second = null!;

    /// <summary>
    /// The game's database and the player's grid hold two swords of one shared name; the pointer
    /// rests on the tooltip the grid built for the second.
    /// </summary>
    private void Scene()
    {
        var db = new GameObject("ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>();
        _inventory = new Inventory("Player", 8, 4);
        foreach (var name in new[] { "SwordA", "SwordB" })
        {
            var prefab = new GameObject(name, typeof(ItemDrop));
            var data = prefab.GetComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_sword";
            data.m_dropPrefab = prefab;
            db.m_items.Add(prefab);
            // Each clone goes into the inventory in turn, and the last assignment leaves the
            // SwordB clone in _second.
            _inventory.AddItem(_second = data.Clone());
        }
        _grid = new GameObject("Grid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        _grid.SetInventory(_inventory);
        // The tooltip gets a 64 by 64 rect at the origin, with the pointer at (32, 32) inside it;
        // one stale case moves the pointer to x 80, outside.
        _tooltip = new GameObject("Tooltip", typeof(RectTransform), typeof(UITooltip)).GetComponent<UITooltip>();
        ((RectTransform)_tooltip.transform).rect = new Rect(0, 0, 64, 64);
        _grid.CreateItemTooltip(_second, _tooltip);
        UITooltip.m_current = _tooltip;
        ZInput.pointerPosition = new Vector2(32, 32);
    }

    /// <summary>Presses VNEI's recipe hotkey for one frame; returns the prefab whose recipe shows.</summary>
    private static string? Press()
    {
        // Cleared first, so the result reflects only this press.
        BaseUI.Instance.shownItem = null;
        VNEI.Plugin.viewRecipeHotkey = true;
        // One step runs VNEI's Update, which handles the hotkey.
        EngineLoop.Step();
        return BaseUI.Instance.shownItem?.prefab.name;
    }

    [Fact]
    public void HotkeyShowsTheItemUnderThePointerAndQuitRestoresVneisLookup()
    {
        Start(typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
        Scene();
        Assert.Equal("SwordB", Press());
        Assert.Contains("VNEI item lookup: inventory item identity enabled.", Lines(LogLevel.Info));

        // After quit no hook remains, and a fresh start of VNEI alone falls back to the name
        // lookup.
        Host.Quit();
        Assert.False(HasHook(Owner));
        // VNEI alone, after the quit, looks the name up itself again.
        Start(typeof(VNEI.Plugin));
        Scene();
        Assert.Equal("SwordA", Press());
    }

    [Fact]
    public void LegacyPluginOrBatchModeKeepsVneisLookupWithNoHook()
    {
        Start(typeof(LegacyVneiPlugin), typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
        Scene();
        Assert.Equal("SwordA", Press());
        Assert.False(HasHook(Owner));
        Host.Quit();

        // The host is built by hand so that batch mode is set before Start; two frames then run
        // the plugin's startup.
        using var host = new Host(typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
        Application.isBatchMode = true;
        host.Start().Frames(2);
        Scene();
        Assert.Equal("SwordA", Press());
        Assert.False(HasHook(Owner));
    }

    [Fact]
    public void StaleBindingsFallBackToVneisLookup()
    {
        Start(typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
        var stale = new Action[]
        {
            () => _tooltip.Set("$item_sword", ""),
            () => _second.m_gridPos = new Vector2i(5, 0),
            () => _inventory.RemoveItem(_second),
            () => _grid.gameObject.SetActive(false),
            () => _grid.SetInventory(new Inventory("Chest", 8, 4)),
            () => ZInput.pointerPosition = new Vector2(80, 32),
        };
        // Each change breaks one link from the tooltip to the item: its text, the item's slot, the
        // item's presence, the grid's visibility, the grid's inventory, or the pointer's position.
        // The scene is rebuilt first so that only that one change applies.
        foreach (var change in stale)
        {
            Scene();
            change();
            Assert.Equal("SwordA", Press());
        }
    }

    [Fact]
    public void WithAGamepadAndNoMouseTheFocusObjectElseTheSelectionDecides()
    {
        Start(typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
        Scene();
        ZInput.m_mouseActive = false;
        ZInput.m_gamepadActive = true;
        // The pointer is off-screen, so only gamepad state can point at an item.
        ZInput.pointerPosition = new Vector2(-1, -1);
        _grid.SetGamepadSelection(_second);
        Assert.Equal("SwordB", Press());
        // The item at slot (0, 0) is the SwordA clone, added first.
        _grid.SetGamepadSelection(_inventory.GetItemAt(0, 0));
        Assert.Equal("SwordA", Press());

        // An active focus object outranks the selection: SwordB shows although SwordA is selected.
        _tooltip.m_gamepadFocusObject = new GameObject("Slot");
        Assert.Equal("SwordB", Press());
        // An inactive focus object hands over to VNEI's lookup, not to the selection. Even with
        // SwordB selected, the result is SwordA.
        _tooltip.m_gamepadFocusObject.SetActive(false);
        _grid.SetGamepadSelection(_second);
        Assert.Equal("SwordA", Press());
    }

    /// <summary>Another mod's rewrite of VNEI's Update: same work, another IL shape.</summary>
    private static IEnumerable<CodeInstruction> Reshape(IEnumerable<CodeInstruction> code)
    {
        foreach (var instruction in code)
        {
            yield return instruction;
            // A Dup and a Pop after each GetItem call leave the stack as it was but change the
            // instruction pattern.
            if (instruction.operand is MethodInfo { Name: "GetItem" })
            {
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Pop);
            }
        }
    }

    [Fact]
    public void UpdateOfAnotherShapeIsLeftAsItIsAndNoHookStays()
    {
        var update = AccessTools.Method(typeof(VNEI.Plugin), "Update");
        // Once bound to VNEI's Plugin and Indexing.GetItem, the transpiler returns reshaped code
        // unchanged and stays not ready. Clear resets it before the real start below.
        RecipeLookupPatch.Initialize(typeof(VNEI.Plugin), AccessTools.Method(typeof(Indexing), nameof(Indexing.GetItem)));
        var code = Reshape(PatchProcessor.GetOriginalInstructions(update)).ToList();
        Assert.Equal(code, RecipeLookupPatch.Transpiler(code));
        Assert.False(RecipeLookupPatch.Ready);
        RecipeLookupPatch.Clear();

        var other = new Harmony("test.reshape");
        // Harmony runs higher-priority transpilers first, so the plugin's transpiler reads the
        // reshaped IL.
        other.Patch(update, transpiler: new HarmonyMethod(typeof(VneiTests), nameof(Reshape)) { priority = Priority.First });
        try
        {
            // The reshaped Update is refused, the install removes its hooks and VNEI keeps its own lookup.
            Start(typeof(VNEI.Plugin), typeof(InteropFixesPlugin));
            Scene();
            Assert.Equal("SwordA", Press());
            Assert.Contains("VNEI item lookup disabled; original VNEI lookup is retained. VNEI tooltip lookup flow was not recognized.",
                Lines(LogLevel.Warning));
            Assert.False(HasHook(Owner));
        }
        finally
        {
            other.UnpatchSelf();
        }
    }

    public override void Dispose()
    {
        // Puts back every input, tooltip and hotkey static that a test may have changed, since
        // later tests start from these values.
        base.Dispose();
        Application.isBatchMode = false;
        ZInput.m_mouseActive = true;
        ZInput.m_gamepadActive = false;
        ZInput.pointerPosition = default;
        UITooltip.m_current = null;
        VNEI.Plugin.viewRecipeHotkey = false;
    }
}
