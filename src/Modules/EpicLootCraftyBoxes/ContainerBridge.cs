/*
 * Binds by reflection to the CraftyBoxes assembly's container wrappers and to Valheim's Container
 * internals. It tracks which nearby storage each listed item came from, so an action on a stored
 * item can be checked before it starts and persisted after it ends. Initialize must run first,
 * because every other method calls the delegates it builds. Observe maps items to Source records
 * and has Capture copy each container's serialized item bytes into a Snapshot. TryBegin returns an
 * Operation holding identity data; Finish rechecks that data, saves the container and calls Record
 * to refresh the snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes.Modules.EpicLootCraftyBoxes;

/// <summary>
/// Helpers that throw when a reflected type or member has a different shape than expected, so
/// Initialize fails at once instead of binding to the wrong member.
/// </summary>
internal static class BridgeContracts
{
    /// <summary>
    /// DeclaredOnly hides inherited members. Static and instance members are both searched, so
    /// callers check static-ness separately.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Static;

    /// <summary>
    /// With throwOnError set to true, GetType throws on a missing type instead of returning null.
    /// </summary>
    internal static Type RequireType(Assembly assembly, string name) => assembly.GetType(name, true)!;

    /// <summary>
    /// Both the parameter types and the return type must match exactly, and generic method
    /// definitions are rejected.
    /// </summary>
    internal static MethodInfo RequireMethod(Type type, string name, Type result, params Type[] args)
        => type.GetMethod(name, Declared, null, args, null) is { } method
           && method.ReturnType == result && !method.IsGenericMethodDefinition ? method : throw new MissingMethodException(type.FullName, name);

    /// <summary>
    /// A field is accepted only when both its exact type and its static-ness match.
    /// </summary>
    internal static FieldInfo RequireField(Type type, string name, Type fieldType, bool isStatic)
        => type.GetField(name, Declared) is { } field && field.FieldType == fieldType && field.IsStatic == isStatic
            ? field : throw new MissingFieldException(type.FullName, name);

    internal static void RequireStatic(MethodInfo method, bool isStatic)
    {
        // Rejects a wrong static-ness, and any non-abstract method that has no IL body.
        if (method.IsStatic != isStatic || (!method.IsAbstract && method.GetMethodBody() is null))
            throw new InvalidOperationException("Unexpected method implementation: " + method);
    }

    /// <summary>
    /// Passes when at least one call, callvirt, ldftn or ldvirtftn in the method's IL targets a
    /// method with this full type name and method name.
    /// </summary>
    internal static void RequireCalls(MethodInfo method, string declaringType, string name)
    {
        if (!CalledMethods(method).Any(c => c.DeclaringType?.FullName == declaringType && c.Name == name))
            throw new InvalidOperationException("Required call changed: " + method + " -> " + declaringType + "." + name);
    }

    /// <summary>
    /// Maps each opcode's 16-bit Value to its OpCode so raw IL bytes can be decoded.
    /// </summary>
    private static readonly Dictionary<short, OpCode> Codes = typeof(OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(OpCode))
        .Select(f => (OpCode)f.GetValue(null)!)
        .ToDictionary(code => code.Value);

    /// <summary>
    /// Walks the raw IL one instruction at a time, skipping operands by size, and yields the
    /// methods referenced by call-like instructions.
    /// </summary>
    private static IEnumerable<MethodBase> CalledMethods(MethodInfo method)
    {
        byte[] bytes = method.GetMethodBody()?.GetILAsByteArray() ?? throw new InvalidOperationException("No managed method body: " + method);
        for (int offset = 0; offset < bytes.Length;)
        {
            short value = bytes[offset++];
            // A 0xFE prefix marks a two-byte opcode. (short)(0xFE00 | next byte) gives the same
            // negative short that OpCode.Value holds, so the dictionary lookup matches.
            if (value == 0xFE) value = (short)(0xFE00 | bytes[offset++]);
            if (!Codes.TryGetValue(value, out OpCode code)) throw new InvalidOperationException("Unknown IL opcode.");
            // Tokens, int32 values, long branches and ShortInlineR floats all fall to the 4-byte
            // default. A switch with 3 targets is 4 + 4 * 3 = 16 bytes. checked turns a huge count
            // into an OverflowException.
            int size = code.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => checked(4 + 4 * BitConverter.ToInt32(bytes, offset)),
                _ => 4,
            };
            // Stops on an operand that runs past the end of the body, or on a negative switch
            // count.
            if (offset + size > bytes.Length || size < 0) throw new InvalidOperationException("Invalid IL operand.");
            // The type and method generic arguments are passed so tokens from generic contexts
            // resolve.
            if ((code == OpCodes.Call || code == OpCodes.Callvirt || code == OpCodes.Ldftn || code == OpCodes.Ldvirtftn) && size == 4)
                yield return method.Module.ResolveMethod(BitConverter.ToInt32(bytes, offset), method.DeclaringType?.GetGenericArguments(), method.GetGenericArguments())!;
            offset += size;
        }
    }
}

internal static class ContainerBridge
{
    internal static bool TrackingFailed;

    /// <summary>
    /// Clears tracking state, then validates every needed member before building its delegate or
    /// field ref. Any mismatch throws and leaves the bridge partly bound.
    /// </summary>
    internal static void Initialize(Assembly crafty)
    {
        Clear();
        Type compat = BridgeContracts.RequireType(crafty, "AzuCraftyBoxes.Compatibility.EpicLootCompat");
        Type wrapper = BridgeContracts.RequireType(crafty, "AzuCraftyBoxes.IContainers.IContainer");
        _vanillaContainer = BridgeContracts.RequireType(crafty, "AzuCraftyBoxes.IContainers.VanillaContainer");
        // Observe casts wrappers through this interface and tests them against the vanilla wrapper
        // type, so the vanilla type must implement it.
        if (!wrapper.IsInterface || !wrapper.IsAssignableFrom(_vanillaContainer))
            throw new InvalidOperationException("Unknown CraftyBoxes container interface.");
        GetItemsMethod = BridgeContracts.RequireMethod(compat, "GetItems", typeof(List<ItemDrop.ItemData>));
        BridgeContracts.RequireStatic(GetItemsMethod, true);
        _getItems = AccessTools.MethodDelegate<Func<List<ItemDrop.ItemData>>>(GetItemsMethod);
        MethodInfo nearby = BridgeContracts.RequireMethod(compat, "Nearby", typeof(List<>).MakeGenericType(wrapper));
        BridgeContracts.RequireStatic(nearby, true);
        // Converts the returned List of wrappers to IList, so callers can enumerate it without
        // knowing the element type.
        _nearby = Expression.Lambda<Func<IList>>(Expression.Convert(Expression.Call(nearby), typeof(IList))).Compile();
        MethodInfo inventory = BridgeContracts.RequireMethod(wrapper, "GetInventory", typeof(Inventory));
        BridgeContracts.RequireStatic(inventory, false);
        ParameterExpression parameter = Expression.Parameter(typeof(object), "wrapper");
        // Takes each wrapper as object, casts it to the interface and calls GetInventory on it.
        _getInventory = Expression.Lambda<Func<object, Inventory>>(Expression.Call(Expression.Convert(parameter, wrapper), inventory), parameter).Compile();
        Type misc = BridgeContracts.RequireType(crafty, "AzuCraftyBoxes.Util.Functions.MiscFunctions");
        MethodInfo access = BridgeContracts.RequireMethod(misc, "HasAccessToContainer", typeof(bool), typeof(Container));
        BridgeContracts.RequireStatic(access, true);
        _hasAccess = AccessTools.MethodDelegate<Func<Container, bool>>(access);
        _wrappedContainer = BridgeContracts.RequireField(_vanillaContainer, "<_container>P", typeof(Container), false);
        Type plugin = BridgeContracts.RequireType(crafty, "AzuCraftyBoxes.AzuCraftyBoxesPlugin");
        // Reads the range entry once. It must already be bound in the plugin's static field,
        // otherwise Initialize throws.
        _range = BridgeContracts.RequireField(plugin, "mRange", typeof(ConfigEntry<float>), true).GetValue(null) as ConfigEntry<float>
            ?? throw new InvalidOperationException("CraftyBoxes range configuration is not ready.");
        // These checks confirm the field types before FieldRefAccess builds refs to the fields by
        // name.
        BridgeContracts.RequireField(typeof(Container), "m_nview", typeof(ZNetView), false);
        BridgeContracts.RequireField(typeof(Container), "m_loading", typeof(bool), false);
        BridgeContracts.RequireField(typeof(Container), "m_lastRevision", typeof(uint), false);
        _view = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        _loading = AccessTools.FieldRefAccess<Container, bool>("m_loading");
        _loadedRevision = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
        MethodInfo save = BridgeContracts.RequireMethod(typeof(Container), "Save", typeof(void));
        BridgeContracts.RequireStatic(save, false);
        _save = AccessTools.MethodDelegate<Action<Container>>(save);
    }

    /// <summary>
    /// Builds an item-to-Source map from every nearby wrapper's inventory, then records the source
    /// of each listed item. It also snapshots containers whose loaded state matches their ZDO.
    /// </summary>
    internal static void Observe(List<ItemDrop.ItemData>? items)
    {
        // Null or empty input leaves the existing sources unchanged.
        if (items is null || items.Count == 0) return;
        Dictionary<ItemDrop.ItemData, Source> map = new();
        foreach (object wrapper in _nearby!())
        {
            Inventory? inventory = _getInventory!(wrapper!);
            if (inventory is null) continue;
            // Wrappers that are not the vanilla type get a null Container, which TryBegin later
            // reports as unsupported.
            Container? container = _vanillaContainer!.IsInstanceOfType(wrapper) ? _wrappedContainer!.GetValue(wrapper) as Container : null;
            Source source = new() { Container = container, Inventory = inventory };
            if (container != null)
            {
                Snapshot snapshot = _snapshots.GetValue(container, _ => new Snapshot());
                ZNetView view = _view!(container);
                // Captures only once per snapshot, and only when the revision last loaded equals
                // the ZDO's current data revision, so the inventory reflects the persisted data.
                if (!snapshot.Known && view != null && view.IsValid() && !_loading!(container) && _loadedRevision!(container) == view.GetZDO().DataRevision)
                    Capture(container, snapshot);
            }
            // If one item shows up in two inventories, the later wrapper wins.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) map[item] = source;
        }
        foreach (ItemDrop.ItemData item in items)
            if (item is not null)
            {
                // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
                // first. An item found in no nearby inventory gets an empty Source.
                _sources.Remove(item);
                _sources.Add(item, map.TryGetValue(item, out Source? source) && source is not null ? source : new Source());
            }
    }

    /// <summary>
    /// Returns true to let the action proceed and false to block it. operation is set only for a
    /// storage item that passes every check. Items in the player inventory, and a null item,
    /// proceed with no operation.
    /// </summary>
    internal static bool TryBegin(ItemDrop.ItemData? item, bool completingAugment, out Operation? operation, bool allowRemoval = false)
    {
        operation = null;
        if (item is null) return true;
        Player? player = Player.m_localPlayer;
        if (player == null) return false;
        if (Contains(player.GetInventory(), item)) return true;
        if (TrackingFailed)
        {
            Report("Storage tracking failed. Move the equipment to your player inventory before enchanting.");
            return false;
        }
        // Checked before Observe refreshes the sources, so an item that was known earlier but is
        // now gone can still be told apart from one that never came from storage.
        bool hadSource = _sources.TryGetValue(item, out _);
        List<ItemDrop.ItemData>? live = _getItems!();
        Observe(live);
        if (TrackingFailed)
        {
            Report("Storage tracking failed. Move the equipment to your player inventory before enchanting.");
            return false;
        }
        bool stillLive = Contains(live!, item);
        // An item neither seen before nor in the live list is treated as not a storage item.
        if (!hadSource && !stillLive) return true;
        string reason;
        if (!stillLive)
            reason = "The selected storage item is no longer available. Reopen the table and select it again.";
        else if (!_sources.TryGetValue(item, out Source? source) || source is null
            || source.Container == null || source.Inventory is null)
            reason = "This storage type is not supported. Move the equipment to your player inventory.";
        else if (CanUse(source.Container, source.Inventory, item, out reason))
        {
            // CanUse has already proved that the view is valid and that a snapshot exists, so the
            // throwing factory is never reached.
            ZDO zdo = _view!(source.Container)!.GetZDO();
            Snapshot snapshot = _snapshots.GetValue(source.Container, _ => throw new InvalidOperationException("Missing snapshot."));
            // Saves the ZDO, the owner revision and both serials, so Finish can tell whether
            // ownership changed or a reload or save happened.
            operation = new Operation
            {
                Item = item, Container = source.Container, Inventory = source.Inventory,
                Zdo = zdo, OwnerRevision = zdo.OwnerRevision,
                LoadSerial = snapshot.LoadSerial, SaveSerial = snapshot.SaveSerial,
                AllowRemoval = allowRemoval,
            };
            return true;
        }
        if (completingAugment) reason += " The previous effect was kept; the already-paid augment cost is not refunded.";
        Report(reason);
        return false;
    }

    /// <summary>
    /// Runs ordered checks and stops at the first failure. Checks that set no message of their own
    /// keep the generic state-changed reason.
    /// </summary>
    private static bool CanUse(Container container, Inventory inventory, ItemDrop.ItemData item, out string reason)
    {
        reason = "The storage state changed. Close and reopen the container, then select the item again.";
        if (container == null) return false;
        // Requires the exact type, so subclasses are rejected.
        if (container.GetType() != typeof(Container))
        {
            reason = "This container implementation is not supported. Move the equipment to your player inventory.";
            return false;
        }
        ZNetView? view = _view!(container);
        if (view == null || !view.IsValid() || _loading!(container) || container.GetInventory() != inventory || !Contains(inventory, item)) return false;
        if (!view.IsOwner()) { reason = "Open and close this container to acquire ownership, or move the equipment to your player inventory."; return false; }
        // A non-zero in-use value on the ZDO also blocks, covering a container that is open but
        // not flagged on this client.
        if (container.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse) != 0) { reason = "Close the container before enchanting its equipment."; return false; }
        if (!_hasAccess!(container) || Vector3.Distance(Player.m_localPlayer.transform.position, container.transform.position) > _range!.Value) { reason = "This container is out of range or access is denied."; return false; }
        // The captured bytes must equal the ZDO's current items bytes, so the in-memory inventory
        // still matches what was persisted.
        if (!_snapshots.TryGetValue(container, out Snapshot? snapshot) || snapshot is null
            || !snapshot.Known || snapshot.Inventory != inventory || !SameBytes(snapshot.Items!, view.GetZDO().GetByteArray(ZDOVars.s_items)))
            return false;
        return true;
    }

    /// <summary>
    /// Rechecks identity, ownership and persisted state, then saves. Every failure is caught and
    /// reported, never rethrown.
    /// </summary>
    internal static void Finish(Operation operation)
    {
        try
        {
            Container container = operation.Container!;
            if (container == null) throw new InvalidOperationException("Container was destroyed.");
            ZNetView view = _view!(container);
            // Fails if the ZDO was swapped, ownership or the owner revision changed, a load is in
            // progress, or the inventory object was replaced.
            if (view == null || !view.IsValid() || operation.Zdo != view.GetZDO() || !view.IsOwner() || view.GetZDO().OwnerRevision != operation.OwnerRevision
                || _loading!(container) || operation.Inventory != container.GetInventory())
                throw new InvalidOperationException("Storage identity or ownership changed during the action.");
            // A higher LoadSerial means the container reloaded during the action. SaveSerial is
            // not compared here.
            if (!_snapshots.TryGetValue(container, out Snapshot? snapshot) || snapshot is null || !snapshot.Known
                || snapshot.LoadSerial != operation.LoadSerial || !SameBytes(snapshot.Items!, view.GetZDO().GetByteArray(ZDOVars.s_items)))
                throw new InvalidOperationException("Storage was reloaded or updated during the action.");
            if (!Contains(operation.Inventory!, operation.Item!))
            {
                // A missing item is accepted, without saving, only if removal was allowed and a
                // save has happened since the action began.
                if (operation.AllowRemoval && snapshot.SaveSerial > operation.SaveSerial) return;
                throw new InvalidOperationException("Selected item no longer belongs to its source inventory.");
            }
            if (!CanUse(container, operation.Inventory!, operation.Item!, out string reason)) throw new InvalidOperationException(reason);
            // Record after Save raises SaveSerial and recaptures the bytes just written, so later
            // checks compare against them.
            _save!(container);
            Record(container);
        }
        catch (Exception ex)
        {
            Report("The enchanting result could not be safely saved. Do not repeat the action; check the client log. Materials may already have been consumed.", ex);
        }
    }

    /// <summary>
    /// Does nothing for containers that have never been snapshotted. loaded chooses which serial to
    /// raise.
    /// </summary>
    internal static void Record(Container container, bool loaded = false)
    {
        if (!_snapshots.TryGetValue(container, out Snapshot? snapshot) || snapshot is null) return;
        try
        {
            if (loaded) snapshot.LoadSerial++; else snapshot.SaveSerial++;
            Capture(container, snapshot);
        }
        catch (Exception ex)
        {
            // Known set to false makes CanUse and Finish refuse this container until a later
            // capture succeeds.
            snapshot.Known = false;
            InteropFixesPlugin.ModLogger.LogWarning("Could not record container persistence state: " + ex);
        }
    }

    private static void Capture(Container container, Snapshot snapshot)
    {
        ZNetView view = _view!(container)!;
        // Cleared first, so every early return leaves the snapshot unknown.
        snapshot.Known = false;
        if (view == null || !view.IsValid() || _loading!(container) || _loadedRevision!(container) != view.GetZDO().DataRevision)
            return;
        snapshot.Inventory = container.GetInventory();
        byte[]? bytes = view.GetZDO().GetByteArray(ZDOVars.s_items);
        // Stored as a copy, so the snapshot keeps the bytes from the moment of capture.
        snapshot.Items = bytes is null ? null : (byte[])bytes.Clone();
        snapshot.Known = bytes is not null;
    }

    /// <summary>
    /// Two identical references, including two nulls, count as equal. Otherwise both arrays must
    /// have the same length and matching bytes.
    /// </summary>
    internal static bool SameBytes(byte[] left, byte[] right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }

    private static bool Contains(Inventory inventory, ItemDrop.ItemData item) => Contains(inventory.GetAllItems(), item);
    /// <summary>
    /// Compares by reference, so two stacks with equal contents are still different items.
    /// </summary>
    private static bool Contains(List<ItemDrop.ItemData> items, ItemDrop.ItemData item)
    {
        for (int i = 0; i < items.Count; i++) if (ReferenceEquals(items[i], item)) return true;
        return false;
    }

    /// <summary>
    /// Always logs. The on-screen message shows at most once every 2 seconds of real time, and the
    /// first one always shows because _lastNotice starts at negative infinity.
    /// </summary>
    internal static void Report(string message, Exception? error = null)
    {
        InteropFixesPlugin.ModLogger.LogWarning(message + (error is null ? "" : "\n" + error));
        if (Player.m_localPlayer != null && Time.realtimeSinceStartup - _lastNotice >= 2f)
        {
            _lastNotice = Time.realtimeSinceStartup;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "EpicLoot CraftyBoxes Bridge: " + message);
        }
    }

    /// <summary>
    /// Replaces the tables instead of emptying them, and resets the failure flag and the notice
    /// timer.
    /// </summary>
    internal static void Clear()
    {
        _sources = new ConditionalWeakTable<ItemDrop.ItemData, Source>();
        _snapshots = new ConditionalWeakTable<Container, Snapshot>();
        TrackingFailed = false;
        _lastNotice = float.NegativeInfinity;
    }

    /// <summary>
    /// Also drops every delegate and reflected member, so Initialize must run again before the
    /// other methods are used.
    /// </summary>
    internal static void Reset()
    {
        Clear();
        _nearby = null; _getInventory = null; _getItems = null; _hasAccess = null;
        _wrappedContainer = null; _vanillaContainer = null; _range = null; _view = null;
        _loading = null; _loadedRevision = null; _save = null; GetItemsMethod = null!;
    }

    internal static MethodInfo GetItemsMethod = null!;
    private static Func<IList>? _nearby;
    private static Func<object, Inventory>? _getInventory;
    private static Type? _vanillaContainer;
    private static Func<List<ItemDrop.ItemData>?>? _getItems;
    private static Func<Container, bool>? _hasAccess;
    private static FieldInfo? _wrappedContainer;
    private static ConfigEntry<float>? _range;
    private static AccessTools.FieldRef<Container, ZNetView>? _view;
    private static AccessTools.FieldRef<Container, bool>? _loading;
    private static AccessTools.FieldRef<Container, uint>? _loadedRevision;
    private static Action<Container>? _save;
    /// <summary>
    /// Weak keys let an entry disappear when its item or container is collected.
    /// </summary>
    private static ConditionalWeakTable<ItemDrop.ItemData, Source> _sources = new();
    private static ConditionalWeakTable<Container, Snapshot> _snapshots = new();
    private static float _lastNotice = float.NegativeInfinity;

    /// <summary>
    /// State captured by TryBegin and checked again by Finish.
    /// </summary>
    internal sealed class Operation
    {
        internal ItemDrop.ItemData? Item; internal Container? Container; internal Inventory? Inventory;
        internal ZDO? Zdo; internal ushort OwnerRevision; internal long LoadSerial; internal long SaveSerial; internal bool AllowRemoval;
    }
    private sealed class Source { internal Container? Container; internal Inventory? Inventory; }
    /// <summary>
    /// Known means Items holds the persisted bytes for Inventory. LoadSerial and SaveSerial count
    /// the loads and saves passed to Record.
    /// </summary>
    private sealed class Snapshot { internal Inventory? Inventory; internal byte[]? Items; internal bool Known; internal long LoadSerial; internal long SaveSerial; }
}
