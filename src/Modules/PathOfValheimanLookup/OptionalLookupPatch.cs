/*
 * Rewrites four static methods of the PoV assembly so their type lookups call OptionalTypeLookup
 * instead of AccessTools.TypeByName, and so the recipe postfix calls a null-tolerant wrapper
 * instead of AccessTools.Field. GetTargets resolves the methods. Transpiler calls TryRewrite,
 * which first checks each body against a fixed instruction shape around a cached-once guard and
 * returns the instructions unchanged when anything differs. Accepted records which methods the
 * latest transpiler run rewrote, so the installer can ask WasAccepted after patching. Reported
 * limits mismatch warnings to one per method until Clear resets both sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace InteropFixes.Modules.PathOfValheimanLookup;

internal static class OptionalLookupPatch
{
    /// <summary>
    /// Reflection full names of the owning types; '+' separates a nested type from its enclosing
    /// type, which RecipeListLookup reaches through owner.DeclaringType.
    /// </summary>
    private const string Quiver = "PassiveTree.Gear.BetterArcheryQuiver";
    private const string Trade = "PassiveTree.TradeMechanics";
    private const string Recipes = "PassiveTree.Loot.ItemAscension+UpgradeListClean";
    /// <summary>
    /// Only static members declared on the type itself, so members inherited from a base type never
    /// match.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// The two AccessTools calls searched for in the IL, and the two OptionalTypeLookup helpers
    /// whose MethodInfo replaces their operands.
    /// </summary>
    private static readonly MethodInfo TypeLookup = typeof(AccessTools).GetMethod("TypeByName", new[] { typeof(string) });
    private static readonly MethodInfo FieldLookup = typeof(AccessTools).GetMethod("Field", new[] { typeof(Type), typeof(string) });
    private static readonly MethodInfo Resolve = typeof(OptionalTypeLookup).GetMethod("Resolve", Declared);
    private static readonly MethodInfo FieldIfPresent = typeof(OptionalTypeLookup).GetMethod("FieldIfPresent", Declared);
    /// <summary>
    /// Accepted holds methods whose most recent transpiler run succeeded; Reported holds methods
    /// already warned about, so repeated patching of one method logs at most once.
    /// </summary>
    private static readonly HashSet<MethodBase> Accepted = new();
    private static readonly HashSet<MethodBase> Reported = new();

    internal static MethodInfo[] GetTargets(Assembly assembly)
    {
        return new[]
        {
            Target(assembly, Quiver, "Tick", Type.EmptyTypes),
            Target(assembly, Quiver, "Sync", Type.EmptyTypes),
            Target(assembly, Trade, "get_ExtraSlots", Type.EmptyTypes),
            Target(assembly, Recipes, "Postfix", new[] { typeof(InventoryGui) })
        };
    }

    private static MethodInfo Target(Assembly assembly, string type, string name, Type[] parameters)
    {
        // GetType with throwOnError set throws when the type is absent, and a null method becomes
        // MissingMethodException, so one missing target fails the whole GetTargets call.
        return assembly.GetType(type, true).GetMethod(name, Declared, null, parameters, null) ??
               throw new MissingMethodException(type, name);
    }

    internal static bool WasAccepted(MethodBase method) => Accepted.Contains(method);

    internal static void Clear()
    {
        Accepted.Clear();
        Reported.Clear();
    }

    /// <summary>
    /// Harmony passes the method being patched as __originalMethod; the result is the rewritten
    /// copy or, on any mismatch, the original list, so the method keeps its behavior.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        if (TryRewrite(__originalMethod, instructions, out var result, out var reason))
        {
            Accepted.Add(__originalMethod);
        }
        else
        {
            // Removing on failure lets a later failing run clear an earlier success, so
            // WasAccepted reflects only the latest run.
            Accepted.Remove(__originalMethod);
            if (Reported.Add(__originalMethod))
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    "PoV optional lookup: retaining original " +
                    $"{__originalMethod.DeclaringType?.FullName}.{__originalMethod.Name}: {reason}");
            }
        }

        return result;
    }

    /// <summary>
    /// Succeeds only when every checked instruction matches; on failure rewritten is the untouched
    /// source list and reason keeps its default text, on success reason is empty.
    /// </summary>
    internal static bool TryRewrite(
        MethodBase original,
        IEnumerable<CodeInstruction> instructions,
        out List<CodeInstruction> rewritten,
        out string reason)
    {
        var source = instructions.ToList();
        rewritten = source;
        reason = "lookup/cache contract changed";
        if (original is not MethodInfo method || !method.IsStatic || method.ContainsGenericParameters)
        {
            return false;
        }

        var owner = method.DeclaringType;
        var ownerName = owner?.FullName;
        bool quiver = ownerName == Quiver && method.Name is "Tick" or "Sync";
        bool trade = ownerName == Trade && method.Name == "get_ExtraSlots";
        bool recipes = ownerName == Recipes && method.Name == "Postfix";
        // The ExtraSlots getter must return bool and the others void, and only Postfix takes a
        // single InventoryGui parameter.
        bool signature = method.ReturnType == (trade ? typeof(bool) : typeof(void)) &&
            method.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(recipes ? new[] { typeof(InventoryGui) } : Type.EmptyTypes);
        if (!(quiver || trade || recipes) || !signature)
        {
            return false;
        }

        // Matching runs on a Nop-free copy so padding cannot shift the fixed offsets. sourceIndices
        // maps compacted indices back to source indices, e.g. [nop, ldsfld, nop, ret] gives [1, 3].
        int[] sourceIndices = Enumerable.Range(0, source.Count).Where(i => source[i].opcode != OpCodes.Nop).ToArray();
        var code = sourceIndices.Select(i => new CodeInstruction(source[i])).ToList();
        for (int i = 0; i < sourceIndices.Length; i++)
        {
            // Labels on skipped Nops move to the next real instruction, so a branch that targets a
            // Nop still matches in BranchesTo; e.g. [nop(L1), nop(L2), ldsfld] leaves ldsfld
            // carrying both L1 and L2.
            for (int previous = sourceIndices[i] - 1; previous >= 0 && source[previous].opcode == OpCodes.Nop; previous--)
            {
                code[i].labels.AddRange(source[previous].labels);
            }
        }

        // Every TypeByName call in body order; the count must equal names and each call must
        // follow the matching ldstr, so an extra or reordered lookup fails, and lookup < 1 keeps
        // the ldstr check inside the list.
        int[] lookups = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(TypeLookup)).ToArray();
        string[] names = quiver
            ? new[] { "BetterArchery.BetterArchery" }
            : trade
                ? new[] { "ExtraSlots.Slots", "ExtraSlots.API" }
                : new[] { "SeneaLUI.Inv.CraftState" };
        if (lookups.Length != names.Length ||
            lookups.Where((lookup, index) => lookup < 1 || !String(code[lookup - 1], names[index])).Any())
        {
            return false;
        }

        // The first lookup must sit behind the guard ldsfld cache; brtrue; ldc.i4.1; stsfld cache;
        // ldstr name. E.g. with first = 10 the guard occupies 5 to 8 and the name is at 9; first <
        // 5 leaves no room for it.
        int first = lookups[0];
        string cache = quiver ? "typeLooked" : trade ? "esChecked" : "looked";
        if (first < 5 ||
            !Field(code[first - 5], OpCodes.Ldsfld, owner, cache, typeof(bool)) ||
            !TrueBranch(code[first - 4]) ||
            code[first - 3].opcode != OpCodes.Ldc_I4_1 ||
            !Field(code[first - 2], OpCodes.Stsfld, owner, cache, typeof(bool)))
        {
            return false;
        }

        // Keyed by source index rather than compacted index, so the output keeps every Nop and
        // label in place.
        var replacements = new Dictionary<int, MethodInfo>();
        foreach (int index in lookups)
        {
            replacements.Add(sourceIndices[index], Resolve);
        }

        if (quiver)
        {
            // After the call the static type field is stored and reloaded, and the reload must be
            // the guard's brtrue target so cached calls skip the lookup; then it is compared with
            // null and branched on when false.
            if (first + 6 >= code.Count ||
                !Field(code[first + 1], OpCodes.Stsfld, owner, "type", typeof(Type)) ||
                !Field(code[first + 2], OpCodes.Ldsfld, owner, "type", typeof(Type)) ||
                !BranchesTo(code[first - 4], code[first + 2]) ||
                code[first + 3].opcode != OpCodes.Ldnull ||
                !Call(code[first + 4], typeof(Type), "op_Equality", typeof(bool), typeof(Type), typeof(Type)) ||
                !FalseBranch(code[first + 5]))
            {
                return false;
            }

            int next = first + 6;
            if (method.Name == "Tick")
            {
                // On the fall-through path, where the type is null, Tick also stores true into
                // done before ret; Sync goes straight to ret.
                if (next + 2 >= code.Count ||
                    code[next].opcode != OpCodes.Ldc_I4_1 ||
                    !Field(code[next + 1], OpCodes.Stsfld, owner, "done", typeof(bool)))
                {
                    return false;
                }

                next += 2;
            }

            if (code[next].opcode != OpCodes.Ret)
            {
                return false;
            }
        }
        else if (trade)
        {
            // rows is the ExtraSlots.API lookup; both bounds checks keep every fixed offset below
            // in range.
            int rows = lookups[1];
            if (first + 7 >= code.Count || rows + 9 >= code.Count)
            {
                return false;
            }

            // The Slots result must go into one local that is reloaded, compared with null and
            // branched on. The API result must feed AccessTools.Method for UpdateSlots, cached in
            // esUpdate, whose reload is the guard's target, and the getter returns whether
            // esUpdate is non-null.
            int type = Local(code[first + 1], false);
            if (type < 0 ||
                Local(code[first + 2], true) != type ||
                code[first + 3].opcode != OpCodes.Ldnull ||
                !Call(code[first + 4], typeof(Type), "op_Inequality", typeof(bool), typeof(Type), typeof(Type)) ||
                !TrueBranch(code[first + 5]) ||
                code[first + 6].opcode != OpCodes.Ldnull ||
                !String(code[rows + 1], "UpdateSlots") ||
                code[rows + 2].opcode != OpCodes.Ldnull ||
                code[rows + 3].opcode != OpCodes.Ldnull ||
                !Call(
                    code[rows + 4],
                    typeof(AccessTools),
                    "Method",
                    typeof(MethodInfo),
                    typeof(Type),
                    typeof(string),
                    typeof(Type[]),
                    typeof(Type[])) ||
                !Field(code[rows + 5], OpCodes.Stsfld, owner, "esUpdate", typeof(MethodInfo)) ||
                !Field(code[rows + 6], OpCodes.Ldsfld, owner, "esUpdate", typeof(MethodInfo)) ||
                !BranchesTo(code[first - 4], code[rows + 6]) ||
                code[rows + 7].opcode != OpCodes.Ldnull ||
                !Call(code[rows + 8], typeof(MethodInfo), "op_Inequality", typeof(bool), typeof(MethodInfo), typeof(MethodInfo)) ||
                code[rows + 9].opcode != OpCodes.Ret)
            {
                return false;
            }

            // Both method-name strings must appear between the two blocks, in the span first + 7
            // to rows - 1.
            if (!code.Skip(first + 7).Take(rows - first - 7).Any(i => String(i, "GetExtraRows")) ||
                !code.Skip(first + 7).Take(rows - first - 7).Any(i => String(i, "ExtraRowsPostfix")))
            {
                return false;
            }
        }
        else
        {
            // The CraftState lookup must feed AccessTools.Field for Entries, cached in seneal, and
            // the reload of seneal must be the guard's branch target.
            if (first + 4 >= code.Count ||
                !String(code[first + 1], "Entries") ||
                !code[first + 2].Calls(FieldLookup) ||
                !Field(code[first + 3], OpCodes.Stsfld, owner, "seneal", typeof(FieldInfo)) ||
                !Field(code[first + 4], OpCodes.Ldsfld, owner, "seneal", typeof(FieldInfo)) ||
                !BranchesTo(code[first - 4], code[first + 4]))
            {
                return false;
            }

            // Further anchors: Pairs calls both before the guard and after the cached field, a
            // read of m_availableRecipes before it, and an isinst IList after it.
            if (!code.Take(first).Any(i => RecipeListLookup(i, owner)) ||
                !code.Skip(first + 5).Any(i => RecipeListLookup(i, owner)) ||
                (!code.Take(first).Any(i => i.opcode == OpCodes.Ldfld &&
                    i.operand is FieldInfo { DeclaringType: var declaring, Name: "m_availableRecipes" } &&
                    declaring == typeof(InventoryGui)) ||
                !code.Skip(first + 5).Any(i => i.opcode == OpCodes.Isinst && Equals(i.operand, typeof(System.Collections.IList)))))
            {
                return false;
            }

            // Resolve can return null, so the following Field call is swapped for FieldIfPresent,
            // which yields null for a null type.
            replacements.Add(sourceIndices[first + 2], FieldIfPresent);
        }

        // Only operands at the recorded source indices change; the call opcode stays because each
        // replacement takes the same arguments and returns the same type.
        rewritten = source.Select((instruction, index) =>
        {
            var replacement = new CodeInstruction(instruction);
            if (replacements.TryGetValue(index, out var method))
            {
                replacement.operand = method;
            }

            return replacement;
        }).ToList();
        reason = string.Empty;
        return true;
    }

    private static bool String(CodeInstruction instruction, string text) =>
        instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, text);

    private static bool Field(CodeInstruction instruction, OpCode op, Type owner, string name, Type type) =>
        instruction.opcode == op &&
        instruction.operand is FieldInfo field &&
        field.DeclaringType == owner && field.IsStatic && field.Name == name && field.FieldType == type;

    private static bool TrueBranch(CodeInstruction instruction) =>
        instruction.opcode == OpCodes.Brtrue || instruction.opcode == OpCodes.Brtrue_S;

    private static bool FalseBranch(CodeInstruction instruction) =>
        instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S;

    /// <summary>
    /// Relies on Nop labels having been merged onto the next real instruction.
    /// </summary>
    private static bool BranchesTo(CodeInstruction branch, CodeInstruction target) =>
        branch.operand is Label label && target.labels.Contains(label);

    private static bool Call(
        CodeInstruction instruction,
        Type owner,
        string name,
        Type returns,
        params Type[] args)
    {
        return instruction.opcode == OpCodes.Call &&
            instruction.operand is MethodInfo method &&
            method.DeclaringType == owner &&
            method.Name == name &&
            method.ReturnType == returns &&
            method.IsStatic &&
            method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(args);
    }

    /// <summary>
    /// Pairs is matched on the type enclosing owner, taking (Recipe, ItemDrop.ItemData) and
    /// returning bool.
    /// </summary>
    private static bool RecipeListLookup(CodeInstruction instruction, Type owner) =>
        Call(instruction, owner.DeclaringType, "Pairs", typeof(bool), typeof(Recipe), typeof(ItemDrop.ItemData));

    /// <summary>
    /// Returns the local index used by a stloc (load false) or ldloc (load true) instruction, or -1
    /// for any other opcode or operand; the short forms carry the index in the opcode itself.
    /// </summary>
    private static int Local(CodeInstruction instruction, bool load)
    {
        var opcode = instruction.opcode;
        if (opcode == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
        if (opcode == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
        if (opcode == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
        if (opcode == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
        if (opcode != (load ? OpCodes.Ldloc : OpCodes.Stloc) &&
            opcode != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S))
        {
            return -1;
        }

        return instruction.operand switch
        {
            LocalBuilder builder => builder.LocalIndex,
            LocalVariableInfo variable => variable.LocalIndex,
            IConvertible convertible => convertible.ToInt32(null),
            _ => -1
        };
    }
}
