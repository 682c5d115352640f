/*
 * Checks the integration that rewrites PassiveTree's optional-mod lookups. The
 * AccessTools.TypeByName calls in the target methods are replaced by OptionalTypeLookup.Resolve,
 * which matches exact full type names only. Optional mods are simulated by emitting types into
 * fresh dynamic assemblies mid-test, and PoV's static caches are cleared between steps so that
 * each lookup runs again. Further tests cover what makes TryRewrite refuse a method, how one
 * foreign transpiler on a target disables the whole install, and that quitting brings the original
 * calls back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using InteropFixes.Modules.PathOfValheimanLookup;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using Xunit;

namespace InteropFixes.Tests;

/// <summary>
/// An empty plugin registered under VNEI's GUID. Loading it beside PassiveTree.Plugin is what
/// enables the PoV lookup here; without it nothing is installed.
/// </summary>
[BepInPlugin("com.maxsch.valheim.vnei", "VNEI", "1.0.0")]
public sealed class VneiGuidPlugin : BaseUnityPlugin { }

public sealed class PovTests : PluginTest
{
    private const string Owner = "zenritor.InteropFixes.PovOptionalLookup";
    /// <summary>
    /// Load order for the enabled case: the VNEI-GUID plugin, PassiveTree, then InteropFixes.
    /// </summary>
    private static readonly Type[] Both = { typeof(VneiGuidPlugin), typeof(PassiveTree.Plugin), typeof(InteropFixesPlugin) };
    private static readonly MethodInfo Resolve = AccessTools.Method(typeof(OptionalTypeLookup), "Resolve");
    private static MethodInfo[] Targets => OptionalLookupPatch.GetTargets(typeof(PassiveTree.Plugin).Assembly);

    /// <summary>
    /// Counts calls by the declaring type's short name and the method name, for example
    /// "AccessTools.TypeByName". The ! assumes that every called method has a declaring type.
    /// </summary>
    private static int Count(MethodInfo method, string call) => PatchProcessor.GetCurrentInstructions(method)
        .Count(i => i.operand is MethodInfo m && m.DeclaringType!.Name + "." + m.Name == call);

    /// <summary>A type in an assembly of its own, made now so it was absent before.</summary>
    private static Type Emit(string name, Action<TypeBuilder>? build = null)
    {
        // Each call makes a new dynamic assembly, so two calls with one name give two distinct
        // types with the same full name.
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run)
            .DefineDynamicModule(name).DefineType(name, TypeAttributes.Public);
        build?.Invoke(type);
        return type.CreateType();
    }

    private static void StaticMethod(TypeBuilder type, string name, Type returns)
    {
        var il = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, returns, Type.EmptyTypes).GetILGenerator();
        // Only int and void returns get a valid body: an int method returns 0, and any other
        // method returns with nothing on the stack.
        if (returns == typeof(int)) il.Emit(OpCodes.Ldc_I4_0);
        il.Emit(OpCodes.Ret);
    }

    /// <summary>PoV's caches, as before its first call.</summary>
    private static void Reset()
    {
        // Clears every public static field of the three PoV types, so their lookups run again on
        // the next call.
        foreach (var type in new[] { typeof(BetterArcheryQuiver), typeof(TradeMechanics), typeof(ItemAscension.UpgradeListClean) })
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static)) field.SetValue(null, null);
    }

    public override void Dispose()
    {
        base.Dispose();
        Reset();
    }

    [Fact]
    public void PovFindsOptionalModsByExactNameThroughTheRewrittenLookups()
    {
        Start(Both);
        Assert.Contains(Lines(LogLevel.Info), l => l.StartsWith("PoV / VNEI optional lookup enabled"));
        foreach (var method in Targets)
        {
            Assert.Equal(0, Count(method, "AccessTools.TypeByName"));
            // get_ExtraSlots looks up two types and so has two Resolve calls; each other target
            // has one.
            Assert.Equal(method.Name == "get_ExtraSlots" ? 2 : 1, Count(method, "OptionalTypeLookup.Resolve"));
            // Only Postfix reads a field of a found type, through FieldIfPresent.
            Assert.Equal(method.Name == "Postfix" ? 1 : 0, Count(method, "OptionalTypeLookup.FieldIfPresent"));
        }

        var sword = new GameObject().AddComponent<ItemDrop>();
        sword.m_itemData.m_shared.m_name = "$item_sword";
        var recipe = new GameObject().AddComponent<Recipe>();
        recipe.m_item = sword;
        var axe = new ItemDrop.ItemData();
        axe.m_shared.m_name = "$item_axe";
        // Three pairs: one with the sword's own data, one with item data that has no ItemDrop
        // behind it, and one with null data.
        List<KeyValuePair<Recipe, ItemDrop.ItemData>> Pairs() => new() { new(recipe, sword.m_itemData), new(recipe, axe), new(recipe, null) };
        var gui = new GameObject().AddComponent<InventoryGui>();

        // With no optional type present, every lookup finds nothing. The quiver marks itself done
        // with no type, extra slots stay off, and the Postfix drops only the axe pair.
        Reset();
        BetterArcheryQuiver.Tick();
        Assert.True(BetterArcheryQuiver.done);
        Assert.Null(BetterArcheryQuiver.type);
        Assert.False(TradeMechanics.ExtraSlots);
        gui.m_availableRecipes = Pairs();
        ItemAscension.UpgradeListClean.Postfix(gui);
        Assert.DoesNotContain(gui.m_availableRecipes, p => p.Value == axe);
        Assert.Equal(2, gui.m_availableRecipes.Count);

        // Types are now emitted under the exact names PoV asks for, and the caches are cleared, so
        // the same calls find them.
        var archery = Emit("BetterArchery.BetterArchery");
        var slots = Emit("ExtraSlots.Slots", t => StaticMethod(t, "GetExtraRows", typeof(int)));
        Emit("ExtraSlots.API", t => StaticMethod(t, "UpdateSlots", typeof(void)));
        var craft = Emit("SeneaLUI.Inv.CraftState", t => t.DefineField("Entries",
            typeof(List<KeyValuePair<Recipe, ItemDrop.ItemData>>), FieldAttributes.Public | FieldAttributes.Static));
        var entries = Pairs();
        craft.GetField("Entries")!.SetValue(null, entries);
        Reset();
        BetterArcheryQuiver.Tick();
        BetterArcheryQuiver.Sync();
        Assert.Same(archery, BetterArcheryQuiver.type);
        Assert.False(BetterArcheryQuiver.done);
        // Tick and Sync each ran once against the found type, and done stays false.
        Assert.Equal((1, 1), (BetterArcheryQuiver.ticks, BetterArcheryQuiver.syncs));
        Assert.True(TradeMechanics.ExtraSlots);
        // The emitted GetExtraRows body returns 0, so getting 1 shows the method was changed once
        // ExtraSlots was found.
        Assert.Equal(1, slots.GetMethod("GetExtraRows")!.Invoke(null, null));
        gui.m_availableRecipes = Pairs();
        ItemAscension.UpgradeListClean.Postfix(gui);
        Assert.Equal(2, gui.m_availableRecipes.Count);
        // With CraftState present, the Postfix leaves the GUI list equal to the emitted Entries
        // list.
        Assert.Equal(gui.m_availableRecipes, entries);
    }

    [Fact]
    public void ResolveTakesTheFirstExactMatchAndWarnsOnceForAnAssemblyThatCannotLoadIt()
    {
        Start(typeof(InteropFixesPlugin));
        // PovBroken's PovDup.T does not implement its interface (as if built against an older one): it cannot load.
        var broken = new PersistedAssemblyBuilder(new AssemblyName("PovBroken"), typeof(object).Assembly);
        broken.DefineDynamicModule("PovBroken").DefineType("PovDup.T", TypeAttributes.Public, typeof(object), new[] { typeof(IDisposable) }).CreateType();
        var image = new MemoryStream();
        broken.Save(image);
        // Loading the image succeeds; only loading its type PovDup.T fails.
        Assembly.Load(image.ToArray());
        var first = Emit("PovDup.T");
        Emit("PovDup.T");

        // Resolve returns the first loadable type whose full name matches exactly. It skips the
        // broken type and the second emitted type, and it gives the same answer twice. It returns
        // null for the short name T, and both calls together log one warning.
        Assert.Same(first, OptionalTypeLookup.Resolve("PovDup.T"));
        Assert.Same(first, OptionalTypeLookup.Resolve("PovDup.T"));
        Assert.Null(OptionalTypeLookup.Resolve("T"));
        Assert.Single(Lines(LogLevel.Warning), l => l.StartsWith("PoV optional lookup: could not load PovDup.T from PovBroken"));
    }

    [Fact]
    public void TryRewriteAcceptsNopPaddingAndRefusesChangedShapesUnchanged()
    {
        Start(typeof(InteropFixesPlugin));
        var targets = Targets;
        foreach (var method in targets)
        {
            // Each instruction's labels move onto the first of two Nops before it.
            var padded = PatchProcessor.GetOriginalInstructions(method).SelectMany(i =>
            {
                var nop = new CodeInstruction(OpCodes.Nop) { labels = i.labels.ToList() };
                i.labels.Clear();
                return new[] { nop, new CodeInstruction(OpCodes.Nop), i };
            }).ToList();
            // Nop padding moves positions but keeps the recognized shape. The rewrite keeps every
            // opcode in place and only changes operands so that Resolve is called.
            Assert.True(OptionalLookupPatch.TryRewrite(method, padded, out var rewritten, out _));
            Assert.Equal(padded.Select(i => i.opcode), rewritten.Select(i => i.opcode));
            Assert.Contains(rewritten, i => i.Calls(Resolve));
        }

        // Applies one change to a target's original IL, then checks that TryRewrite refuses it and
        // hands back the list exactly as given.
        void Refused(int target, Action<List<CodeInstruction>> change)
        {
            var il = PatchProcessor.GetOriginalInstructions(targets[target]);
            change(il);
            var before = il.Select(i => i.ToString()).ToList();
            Assert.False(OptionalLookupPatch.TryRewrite(targets[target], il, out var result, out _));
            Assert.Equal(before, result.Select(i => i.ToString()));
        }
        // Each target fails on its own kind of change: another type name, an extra TypeByName
        // call, a branch sent to a different label, and TypeByName replaced by Type.GetType.
        Refused(0, il => il.First(i => i.opcode == OpCodes.Ldstr).operand = "BetterArchery.Bow");
        Refused(1, il => il.InsertRange(0, new[] { new CodeInstruction(OpCodes.Ldstr, "BetterArchery.BetterArchery"),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AccessTools), "TypeByName")), new CodeInstruction(OpCodes.Pop) }));
        Refused(2, il => il.First(i => i.opcode == OpCodes.Brtrue_S).operand = il.Last(i => i.opcode == OpCodes.Brtrue_S).operand);
        Refused(3, il => il.First(i => i.operand is MethodInfo { Name: "TypeByName" }).operand =
            AccessTools.Method(typeof(Type), "GetType", new[] { typeof(string) }));
    }

    /// <summary>
    /// A foreign transpiler that changes every string load, so the patched method no longer
    /// matches.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rename(IEnumerable<CodeInstruction> il) =>
        il.Select(i => i.opcode == OpCodes.Ldstr ? new CodeInstruction(OpCodes.Ldstr, "BetterArchery.Bow") : i);

    [Fact]
    public void OneMismatchingTargetPatchesNoneAndPovWithoutVneiInstallsNothing()
    {
        var other = new Harmony("test.pov.other");
        // The foreign patch is in place before the plugin starts, so the plugin finds Sync already
        // altered.
        other.Patch(Targets[1], transpiler: new HarmonyMethod(typeof(PovTests), nameof(Rename)));
        try
        {
            Start(Both);
            Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith("PoV optional lookup: retaining original PassiveTree.Gear.BetterArcheryQuiver.Sync"));
            Assert.Contains(Lines(LogLevel.Warning), l => l.StartsWith("PoV / VNEI optional lookup disabled"));
            // One refused target leaves every target unpatched.
            Assert.False(HasHook(Owner));
        }
        finally
        {
            other.UnpatchSelf();
        }

        Host.Quit();
        // With PassiveTree but no VNEI-GUID plugin, nothing is logged about PoV and no hook is
        // placed.
        Start(typeof(PassiveTree.Plugin), typeof(InteropFixesPlugin));
        Assert.DoesNotContain(Host.Log, e => e.Data.ToString()!.StartsWith("PoV"));
        Assert.False(HasHook(Owner));
    }

    [Fact]
    public void QuitRestoresTypeByNameAndLeavesNoLookupHook()
    {
        Start(Both);
        Assert.True(HasHook(Owner));

        Host.Quit();
        // Each target again holds as many TypeByName calls as it held Resolve calls while enabled.
        foreach (var method in Targets)
            Assert.Equal(method.Name == "get_ExtraSlots" ? 2 : 1, Count(method, "AccessTools.TypeByName"));
        Assert.False(HasHook(Owner));
    }
}
