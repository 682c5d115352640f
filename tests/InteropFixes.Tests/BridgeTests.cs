/*
 * Drives the EpicLoot enchanting table against an item in a chest that CraftyBoxes lets the table
 * use, and checks that each edit either reaches the chest's ZDO bytes or is refused as a whole.
 * AtTable builds the scene: the plugins, a ZNet, a player with coins and an owned chest 5 m away.
 * Saved reads the chest back by waking a second chest far off that adopts the same ZDO. Refused,
 * the during-edit prefix and the tests share state through _during and the player's message list,
 * and each refusal case undoes its own change before the next. The last tests check that a failed
 * contract, a legacy bridge plugin or batch mode leaves the module unhooked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using InteropFixes.Example;
using InteropFixes.Modules.EpicLootCraftyBoxes;
using UnityEngine;
using Xunit;

namespace InteropFixes.Tests;

public sealed class BridgeTests : PluginTest
{
    private const string Id = "zenritor.InteropFixes.EpicLootCraftyBoxes";
    private const string Prefix = "EpicLoot CraftyBoxes Bridge: ";
    private static readonly Type[] Plugins = [typeof(EpicLoot.EpicLoot), typeof(AzuCraftyBoxesPlugin), typeof(InteropFixesPlugin)];
    /// <summary>
    /// Static because Between, a static Harmony prefix, can reach the test only through it; null
    /// outside the during-edit loop, so other enchants run untouched.
    /// </summary>
    private static Action? _during;
    private Player _player = null!;
    private Container _chest = null!;
    private ItemDrop.ItemData _sword = null!;

    /// <summary>
    /// Fetched anew on each use, so it follows whatever ZDO the chest's ZNetView holds at that
    /// moment.
    /// </summary>
    private ZDO Zdo => _chest.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// ZDO.Set(byte[]) stores a new array instead of writing into the old one, so a reference taken
    /// here keeps the earlier contents for comparison.
    /// </summary>
    private byte[] Bytes => Zdo.GetByteArray(ZDOVars.s_items);

    /// <summary>The items of a chest, far out of range, that loads the chest's ZDO afresh.</summary>
    private List<ItemDrop.ItemData> Saved()
    {
        (ZNetView.m_useInitZDO, ZNetView.m_initZDO) = (true, Zdo);
        // With m_useInitZDO set, the new chest's ZNetView adopts this ZDO in Awake, and Awake
        // clears m_initZDO itself.
        Container fresh = Chest(new Vector3(1000f, 0f, 0f));
        // Awake leaves the flag set; left on, the next ZNetView would adopt the now-null m_initZDO
        // and end up with no ZDO at all.
        ZNetView.m_useInitZDO = false;
        Host.Frames(1);
        return fresh.GetInventory().GetAllItems();
    }

    private static Container Chest(Vector3 position)
    {
        var chest = new GameObject("Chest");
        chest.transform.position = position;
        // AddComponent runs Awake at once, so the ZNetView has its ZDO before the Container is
        // added.
        chest.AddComponent<ZNetView>();
        return chest.AddComponent<Container>();
    }

    /// <summary>
    /// The nested initializer fills the m_shared object the item already holds; it does not assign
    /// a new one.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, int stack = 1) => new() { m_shared = { m_name = name }, m_stack = stack };

    /// <summary>The player, with coins to pay, at the table beside an owned, closed chest 5 m away that holds a sword.</summary>
    private void AtTable()
    {
        Start(Plugins);
        new GameObject("ZNet").AddComponent<ZNet>();
        Player.m_localPlayer = _player = new GameObject("Player").AddComponent<Player>();
        _player.GetInventory().AddItem(Item("Coins", 100));
        // No init ZDO is set here, so the chest's ZNetView gets a new ZDO owned by this session, 5
        // m from the player at the origin.
        _chest = Chest(new Vector3(5f, 0f, 0f));
        _chest.GetInventory().AddItem(_sword = Item("SwordIron"));
        Host.Frames(1);
    }

    [Fact]
    public void TableEditsOfAChestSwordAreSavedToTheChest()
    {
        AtTable();
        // The chest's sword is among the items the table can draw on.
        Assert.Contains(_sword, InventoryManagement.Instance.GetAllItems());

        new EnchantUI().Enchant(_sword, ItemRarity.Epic);
        Assert.Equal(ItemRarity.Epic, MagicItem.Get(_sword).Rarity);
        // The reloaded copy carries the same custom data, which shows that the rarity change
        // reached the ZDO bytes.
        Assert.Equal(_sword.m_customData, Saved().Single().m_customData);

        var dialog = new AugmentUI().Augment(_sword, 0);
        // The choice is still open, yet the saved copy already records effect 0 as the one being
        // augmented.
        Assert.Equal(0, MagicItem.Get(Saved().Single()).AugmentedEffectIndex);
        dialog.Choose(1);
        Assert.Equal("ModifyAttackSpeed", MagicItem.Get(_sword).Effects[0].EffectType);
        Assert.Equal(_sword.m_customData, Saved().Single().m_customData);

        new RuneUI { DestroyMode = true }.Extract(_sword);
        // Destroy-mode extraction takes the sword out of the chest, and the saved bytes hold no
        // item either; the rune with the sword's effect goes to the player.
        Assert.Empty(_chest.GetInventory().GetAllItems());
        Assert.Empty(Saved());
        Assert.Equal("ModifyAttackSpeed", MagicItem.Get(_player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "Rune")).Effects[0].EffectType);
        // A successful run shows no bridge message at all.
        Assert.Empty(_player.m_messages);

        Host.Quit();
        // After quitting, nothing remains hooked under the module's id.
        Assert.False(HasHook(Id));
    }

    /// <summary>Storage of another mod, beside the player.</summary>
    private sealed class Barrel : IContainer
    {
        /// <summary>
        /// Not a Container, so it has no ZDO to save to; its fixed position at the origin puts it
        /// right beside the player.
        /// </summary>
        private readonly Inventory _inventory = new("Barrel", 2, 2);
        public Barrel(ItemDrop.ItemData item) => _inventory.AddItem(item);
        public Inventory GetInventory() => _inventory;
        public Vector3 GetPosition() => Vector3.zero;
    }

    /// <summary>An item that breaks any table keyed by item.</summary>
    private sealed class Cursed : ItemDrop.ItemData
    {
        /// <summary>
        /// Any Dictionary or HashSet that hashes this item throws.
        /// </summary>
        public override int GetHashCode() => throw new InvalidOperationException("cursed");
    }

    /// <summary>
    /// Prefix body: runs whatever during-edit action the loop has set, or nothing.
    /// </summary>
    private static void Between() => _during?.Invoke();

    /// <summary>
    /// Three seconds on (past the 2 s message throttle) the change is made, then the action is refused:
    /// the item and the chest's saved bytes stay as they were and the player sees the message.
    /// </summary>
    private void Refused(ItemDrop.ItemData item, Action change, string message, Action? act = null)
    {
        Host.Frames(1, 3f);
        change();
        // A copy, so a change the act makes to the item's own dictionary still shows up as a
        // difference.
        var data = new Dictionary<string, string>(item.m_customData);
        byte[] bytes = Bytes;
        (act ?? (() => new EnchantUI().Enchant(item, ItemRarity.Magic)))();
        // Assert.Equal compares the arrays element by element, so any save of new contents, even
        // an equal-length one, fails here.
        Assert.Equal(data, item.m_customData);
        Assert.Equal(bytes, Bytes);
        Assert.Equal(Prefix + message, _player.m_messages.Last().Text);
    }

    [Fact]
    public void UnsafeStorageIsRefusedWithItsOwnMessage()
    {
        AtTable();
        // self + 1 is simply an id that differs from this session's.
        long self = ZDOMan.GetSessionID();
        // Each case undoes its change before the next, so only one reason to refuse is present at
        // a time.
        Refused(_sword, () => _chest.SetInUse(true), "Close the container before enchanting its equipment.");
        _chest.SetInUse(false);
        // Another owner makes ZDO.IsOwner false for this session.
        Refused(_sword, () => Zdo.SetOwner(self + 1), "Open and close this container to acquire ownership, or move the equipment to your player inventory.");
        Zdo.SetOwner(self);
        Refused(_sword, () => (_chest.m_privacy, _chest.m_creator) = (Container.PrivacySetting.Private, self + 1), "This container is out of range or access is denied.");
        // Within 2 s of the last message only the log gets the next.
        int shown = _player.m_messages.Count, logged = Lines(LogLevel.Warning).Count();
        // Sent right after the last refusal, so the throttle holds: the player's list keeps its
        // length while one more warning line is logged.
        new EnchantUI().Enchant(_sword, ItemRarity.Magic);
        Assert.Equal((shown, logged + 1), (_player.m_messages.Count, Lines(LogLevel.Warning).Count()));
        _chest.m_privacy = Container.PrivacySetting.Public;
        var axe = Item("AxeIron");
        // The axe sits only in the Barrel added to CraftyBoxes' container list, so the default
        // enchant targets storage with no ZDO behind it.
        Refused(axe, () => AzuCraftyBoxesPlugin.Containers.Add(new Barrel(axe)), "This storage type is not supported. Move the equipment to your player inventory.");

        // The sword leaves the chest while the paid augment waits for its choice.
        new EnchantUI().Enchant(_sword, ItemRarity.Rare);
        // Augment charges first and leaves a dialog open; the sword is then removed before
        // Choose(0) runs as the refused act.
        var dialog = new AugmentUI().Augment(_sword, 0);
        Refused(_sword, () => _chest.GetInventory().RemoveItem(_sword, 1), "The selected storage item is no longer available. Reopen the table and select it again."
            + " The previous effect was kept; the already-paid augment cost is not refunded.", () => dialog.Choose(0));
        // Puts the sword back for the cases that follow.
        _chest.GetInventory().AddItem(_sword);

        // Another peer's save since the listing; the chest loads it at the next frame.
        Refused(_sword, () => Zdo.Set(ZDOVars.s_items, [.. Bytes, 0]), "The storage state changed. Close and reopen the container, then select the item again.");
        // After the reload the chest's item objects may be new, so _sword is taken from the chest
        // again.
        Host.Frames(1);
        _sword = _chest.GetInventory().GetAllItems().Single();

        // A change of owner or a reload during the edit: the edit is not saved.
        var harmony = new Harmony("test.during-edit");
        // Between goes in as a prefix (Patch's second argument) at Priority.Last, so it runs after
        // the other prefixes on that method and just before its body.
        harmony.Patch(AccessTools.Method(typeof(EnchantingUIController), nameof(EnchantingUIController.EnchantItemAndReturnSuccessDialog)),
            new HarmonyMethod(typeof(BridgeTests), nameof(Between)) { priority = Priority.Last });
        try
        {
            // The second action writes an equal copy of the bytes: the contents stay the same,
            // only DataRevision moves, and a frame lets the chest reload; that alone must stop the
            // save.
            foreach (Action during in new Action[] { () => Zdo.SetOwner(self + 1), () => { Zdo.Set(ZDOVars.s_items, [.. Bytes]); Host.Frames(1); } })
            {
                Host.Frames(1, 3f);
                byte[] bytes = Bytes;
                _during = during;
                new EnchantUI().Enchant(_sword, ItemRarity.Legendary);
                _during = null;
                // The stored bytes keep their earlier contents, so the enchanted result was never
                // written.
                Assert.Equal(bytes, Bytes);
                Assert.StartsWith(Prefix + "The enchanting result could not be safely saved.", _player.m_messages.Last().Text);
                // Ownership is restored and the item taken from the chest again, since a reload
                // may have replaced it.
                Zdo.SetOwner(self);
                _sword = _chest.GetInventory().GetAllItems().Single();
            }
        }
        finally
        {
            _during = null;
            // Unpatched in finally so that a failing assert does not leave the prefix in place for
            // other tests.
            harmony.UnpatchSelf();
        }

        // Adding the Cursed item makes any hashing of the chest's items throw.
        Refused(_sword, () => _chest.GetInventory().AddItem(new Cursed()), "Storage tracking failed. Move the equipment to your player inventory before enchanting.");
        // Exactly one warning of the tracking failure is logged.
        Assert.Single(Lines(LogLevel.Warning), l => l.StartsWith("EpicLoot / CraftyBoxes storage tracking failed"));
    }

    [BepInPlugin("test.range-unbound", "RangeUnbound", "1.0.0")]
    [BepInDependency("Azumatt.AzuCraftyBoxes")]
    public sealed class RangeUnbound : BaseUnityPlugin
    {
        /// <summary>
        /// BepInDependency makes this plugin load after CraftyBoxes, so mRange is cleared only once
        /// CraftyBoxes has loaded.
        /// </summary>
        private void Awake() => AzuCraftyBoxesPlugin.mRange = null!;
    }

    [Fact]
    public void FailingContractsLeaveTheBridgeDisabled()
    {
        Start([typeof(RangeUnbound), .. Plugins]);
        // With mRange unset the bridge installs nothing and logs why.
        Assert.False(HasHook(Id));
        Assert.Contains("EpicLoot / CraftyBoxes bridge disabled; original Epic Loot behaviour is retained. CraftyBoxes range configuration is not ready.",
            Lines(LogLevel.Warning));

        Type controller = typeof(EnchantingUIController), item = typeof(ItemDrop.ItemData);
        // Each call below asks for a member whose return type, parameter, field type, static-ness
        // or call the loaded code does not match, and each must throw the exception named.
        Assert.Throws<MissingMethodException>(() => BridgeContracts.RequireMethod(controller, "AugmentItem", typeof(void), item, typeof(int)));
        Assert.Throws<MissingMethodException>(() => BridgeContracts.RequireMethod(controller, "AugmentItem", typeof(GameObject), item, typeof(long)));
        Assert.Throws<MissingFieldException>(() => BridgeContracts.RequireField(typeof(AzuCraftyBoxesPlugin), "mRange", typeof(ConfigEntry<int>), true));
        Assert.Throws<MissingFieldException>(() => BridgeContracts.RequireField(typeof(AzuCraftyBoxesPlugin), "mRange", typeof(ConfigEntry<float>), false));
        Assert.Throws<InvalidOperationException>(() => BridgeContracts.RequireStatic(AccessTools.Method(controller, "OnAugmentComplete"), false));
        Assert.Throws<InvalidOperationException>(() => BridgeContracts.RequireCalls(
            AccessTools.Method(controller, "EnchantItemAndReturnSuccessDialog"), controller.FullName!, "OnAugmentComplete"));
    }

    [Fact]
    public void LegacyPluginOrBatchModeInstallsNothing()
    {
        Start([typeof(LegacyBridgePlugin), .. Plugins]);
        Assert.False(HasHook(Id));
        Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith("EpicLoot / CraftyBoxes integration skipped: zenritor.EpicLootCraftyBoxesBridge is installed."));
        Host.Quit();

        using var host = new Host(Plugins);
        // isBatchMode is static, so it is reset in finally for the tests that follow.
        Application.isBatchMode = true;
        try
        {
            // Two frames give the module its chance to install; it must not.
            host.Start().Frames(2);
            Assert.False(HasHook(Id));
        }
        finally
        {
            Application.isBatchMode = false;
        }
    }
}
