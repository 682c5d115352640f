/*
 * Rewrites VNEI's update method so its item lookups go through HoveredItemLookup.Resolve, but only
 * after confirming that the method has the expected tooltip-to-recipe flow. HasTooltipFlow finds
 * the lookups and checks, by local index, that they read the tooltip topic, the tooltip text and a
 * cleaned recipe name, store into one item local, and feed a ShowRecipe call. Initialize must
 * supply the plugin type and lookup first; Transpiler then sets Ready, which the installer reads
 * to decide whether to keep the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using System.Reflection.Emit;
using System.Text.RegularExpressions;

namespace InteropFixes.Modules.Vnei;

internal static class RecipeLookupPatch
{
    /// <summary>
    /// This stays false until a Transpiler pass recognizes the flow, and Initialize and Clear reset
    /// it.
    /// </summary>
    internal static bool Ready { get; private set; }
    private static Type? _plugin;
    private static MethodInfo? _lookup;

    internal static void Initialize(Type plugin, MethodInfo lookup) { _plugin = plugin; _lookup = lookup; Ready = false; }

    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        Ready = _lookup != null && _plugin != null && HasTooltipFlow(code, _plugin, _lookup);
        // An unrecognized body is returned unchanged, so VNEI's own lookups stay in place.
        if (!Ready) return code;

        var resolver = AccessTools.DeclaredMethod(typeof(HoveredItemLookup), nameof(HoveredItemLookup.Resolve));
        // The recognized shape has exactly three lookups, so three cast instructions are added.
        var rewritten = new List<CodeInstruction>(code.Count + 3);
        foreach (var instruction in code)
        {
            // Copying keeps the original labels and exception blocks, so branches that target the
            // call still land on it.
            var next = new CodeInstruction(instruction);
            rewritten.Add(next);
            if (!instruction.Calls(_lookup!)) continue;

            next.opcode = OpCodes.Call;
            next.operand = resolver;
            // Resolve returns object, so the cast restores the item type that the following store
            // expects.
            var restore = new CodeInstruction(OpCodes.Castclass, _lookup!.ReturnType);
            // Harmony emits an end-of-exception-block marker after its instruction, so moving the
            // marker to the cast keeps the cast inside the protected region.
            restore.blocks.AddRange(next.blocks.Where(b => b.blockType == ExceptionBlockType.EndExceptionBlock));
            next.blocks.RemoveAll(b => b.blockType == ExceptionBlockType.EndExceptionBlock);
            rewritten.Add(restore);
        }
        return rewritten;
    }

    private static bool HasTooltipFlow(List<CodeInstruction> source, Type plugin, MethodInfo lookup)
    {
        // Nops are dropped so that the adjacency checks below still hold; from here on, indices
        // refer to this filtered list.
        var code = source.Where(i => i.opcode != OpCodes.Nop).ToList();
        var tooltipOpens = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(lookup)).ToArray();
        // Each lookup needs a neighbour on both sides, because the load before it and the store
        // after it are both checked.
        if (tooltipOpens.Length != 3 || tooltipOpens.Any(i => i == 0 || i + 1 >= code.Count || code[i].opcode != OpCodes.Call)) return false;

        // Require IL shape, not local numbering or VNEI's private class layout.
        var topic = TooltipLocal(code, nameof(UITooltip.m_topic));
        var text = TooltipLocal(code, nameof(UITooltip.m_text));
        if (topic < 0 || text < 0 || topic == text) return false;
        var item = LocalIndex(code[tooltipOpens[0] + 1], false);
        var recipe = LocalIndex(code[tooltipOpens[2] - 1], true);
        // For example, with topic in local 2 and text in local 3, the code needs ldloc.2 before
        // the first lookup, ldloc.3 before the second, a different local before the third, and the
        // same stloc after all three.
        if (item < 0 || recipe < 0 || recipe == topic || recipe == text || LocalIndex(code[tooltipOpens[0] - 1], true) != topic
            || LocalIndex(code[tooltipOpens[1] - 1], true) != text || tooltipOpens.Any(i => LocalIndex(code[i + 1], false) != item)) return false;
        // The hotkey field must be read before the first lookup.
        var hotkey = code.FindIndex(i => i.opcode == OpCodes.Ldsfld && i.operand is FieldInfo { DeclaringType: var type, Name: var name } && type == plugin && name == "viewRecipeHotkey");
        if (hotkey < 0 || hotkey >= tooltipOpens[0]) return false;
        var recipeCleaned = false;
        // This matches ldsfld RichTagRegex, ldloc topic, ldsfld string.Empty, Regex.Replace, Trim
        // and stloc recipe, lying wholly between the second and third lookups.
        for (var i = tooltipOpens[1] + 1; i + 5 < tooltipOpens[2]; i++)
            if (code[i].opcode == OpCodes.Ldsfld && code[i].operand is FieldInfo { DeclaringType: var type, Name: var name, FieldType: var fieldType }
                && type == plugin && name == "RichTagRegex" && fieldType == typeof(Regex) && LocalIndex(code[i + 1], true) == topic
                && code[i + 2].opcode == OpCodes.Ldsfld && code[i + 2].operand is FieldInfo { DeclaringType: var emptyType, Name: var emptyName }
                && emptyType == typeof(string) && emptyName == nameof(string.Empty) && Calls(code[i + 3], typeof(Regex), nameof(Regex.Replace), typeof(string), typeof(string))
                && Calls(code[i + 4], typeof(string), nameof(string.Trim)) && LocalIndex(code[i + 5], false) == recipe)
                recipeCleaned = true;
        if (!recipeCleaned) return false;
        // After the last lookup, the item local must be passed to ShowRecipe with true as the
        // second argument.
        for (var i = tooltipOpens[2] + 1; i + 2 < code.Count; i++)
            if (LocalIndex(code[i], true) == item && code[i + 1].opcode == OpCodes.Ldc_I4_1 && code[i + 2].operand is MethodInfo { IsStatic: false, DeclaringType: var type, Name: var name, ReturnType: var returned } method
                && (code[i + 2].opcode == OpCodes.Callvirt || code[i + 2].opcode == OpCodes.Call)
                && type?.Assembly == plugin.Assembly && type.FullName == "VNEI.UI.BaseUI" && name == "ShowRecipe"
                && returned == typeof(void) && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { lookup.ReturnType, typeof(bool) }))
                return true;
        return false;
    }

    /// <summary>
    /// Finds the local that stores UITooltip.m_current's given string field after Trim, and returns
    /// -1 when no store matches or more than one does, so an ambiguous body is rejected.
    /// </summary>
    private static int TooltipLocal(List<CodeInstruction> code,
        string field)
    {
        var local = -1;
        for (var i = 0; i + 3 < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldsfld
                || code[i].operand is not FieldInfo { DeclaringType: var current, Name: var name, FieldType: var currentType }
                || current != typeof(UITooltip) || name != nameof(UITooltip.m_current) || currentType != typeof(UITooltip)
                || code[i + 1].opcode != OpCodes.Ldfld
                || code[i + 1].operand is not FieldInfo { DeclaringType: var valueType, Name: var valueName, FieldType: var valueFieldType }
                || valueType != typeof(UITooltip) || valueName != field || valueFieldType != typeof(string)
                || !Calls(code[i + 2], typeof(string), nameof(string.Trim))) continue;
            var index = LocalIndex(code[i + 3], false);
            if (index < 0 || local >= 0) return -1;
            local = index;
        }
        return local;
    }

    /// <summary>
    /// A string return is also required, which holds for every method the callers check.
    /// </summary>
    private static bool Calls(CodeInstruction instruction, Type? declaring, string name, params Type[] parameters)
        => (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
            && instruction.operand is MethodInfo { DeclaringType: var type, Name: var method, ReturnType: var returned } called
            && type == declaring && method == name && returned == typeof(string)
            && called.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters);

    /// <summary>
    /// Returns the local index that an ldloc (load true) or stloc (load false) refers to, or -1 for
    /// any other opcode, so a mismatched opcode never equals a valid index.
    /// </summary>
    private static int LocalIndex(CodeInstruction instruction, bool load)
    {
        var opcode = instruction.opcode;
        if (opcode == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
        if (opcode == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
        if (opcode == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
        if (opcode == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
        if (opcode != (load ? OpCodes.Ldloc : OpCodes.Stloc)
            && opcode != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S)) return -1;
        if (instruction.operand is LocalBuilder local) return local.LocalIndex;
        if (instruction.operand is LocalVariableInfo info) return info.LocalIndex;
        // The long and short forms may carry a LocalBuilder, a LocalVariableInfo or a plain
        // integer operand.
        return instruction.operand is IConvertible value ? value.ToInt32(null) : -1;
    }

    internal static void Clear() { _plugin = null; _lookup = null; Ready = false; }
}
