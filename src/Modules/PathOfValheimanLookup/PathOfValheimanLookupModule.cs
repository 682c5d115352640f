/*
 * Enables the PoV optional-lookup rewrite only when both the VNEI and PoV plugins are loaded, and
 * removes it again on failure. TryInstall dry-runs TryRewrite on the original IL of every target
 * before patching any. It then installs the transpiler at last priority and asks WasAccepted
 * whether the live run, which sees other patches' output, still matched. Installed tracks each
 * patched method so Stop can unpatch in reverse order; shared patch state is cleared only once
 * every hook is confirmed removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace InteropFixes.Modules.PathOfValheimanLookup;

internal static class PathOfValheimanLookupModule
{
    internal const string PovGuid = "treextr.pathofvalheiman";
    internal const string VneiGuid = "com.maxsch.valheim.vnei";
    /// <summary>
    /// Methods given the transpiler; an entry stays here while its removal is unconfirmed.
    /// </summary>
    private static readonly List<MethodInfo> Installed = new();
    private static readonly MethodInfo Patch = typeof(OptionalLookupPatch).GetMethod(
        "Transpiler",
        BindingFlags.Static | BindingFlags.NonPublic);
    private static Harmony _harmony;
    private static bool _active;

    internal static bool TryInstall(Harmony harmony)
    {
        // Repeated calls after a successful install return at once.
        if (_active)
        {
            return true;
        }

        if (!Chainloader.PluginInfos.ContainsKey(VneiGuid) ||
            !Chainloader.PluginInfos.TryGetValue(PovGuid, out var info) ||
            info.Instance == null)
        {
            return false;
        }

        // Clears leftovers of an earlier attempt; if any hook could not be removed, installing
        // again is refused.
        Stop();
        if (Installed.Count != 0)
        {
            return false;
        }

        _harmony = harmony;
        try
        {
            var plugin = info.Instance.GetType();
            // Any other entry type aborts through the catch below, leaving PoV unpatched.
            if (plugin.FullName != "PassiveTree.Plugin")
            {
                throw new NotSupportedException("Unexpected PoV entry type.");
            }

            var targets = OptionalLookupPatch.GetTargets(plugin.Assembly);
            // Validating every target first means a mismatch aborts before any method is patched.
            foreach (var method in targets)
            {
                if (!OptionalLookupPatch.TryRewrite(
                    method,
                    PatchProcessor.GetOriginalInstructions(method),
                    out _,
                    out var reason))
                {
                    throw new NotSupportedException($"{method.DeclaringType?.FullName}.{method.Name}: {reason}");
                }
            }

            foreach (var method in targets)
            {
                // Added before patching so Stop also removes a patch whose live run was rejected.
                Installed.Add(method);
                // Priority.Last runs this transpiler after the others, so it checks the IL they
                // produced.
                harmony.Patch(
                    method,
                    transpiler: new HarmonyMethod(Patch) { priority = Priority.Last });

                if (!OptionalLookupPatch.WasAccepted(method))
                {
                    throw new NotSupportedException("Active PoV lookup instructions changed.");
                }
            }

            _active = true;
            InteropFixesPlugin.ModLogger.LogInfo(
                "PoV / VNEI optional lookup enabled: BetterArchery, ExtraSlots and SeneaLUI use exact type names; PoV retains equipment and recipe handling.");
            return true;
        }
        catch (Exception ex)
        {
            // Rolls back every target already patched.
            Stop();
            InteropFixesPlugin.ModLogger.LogWarning(
                "PoV / VNEI optional lookup disabled; original PoV behavior is retained. " + ex.Message);
            return false;
        }
    }

    internal static void Stop()
    {
        _active = false;
        // Reverse order; an entry is dropped only when Harmony no longer lists this transpiler for
        // it, so a failed removal is retried by a later Stop.
        for (var index = Installed.Count - 1; index >= 0; index--)
        {
            try
            {
                _harmony.Unpatch(Installed[index], HarmonyPatchType.Transpiler, _harmony.Id);
                var info = Harmony.GetPatchInfo(Installed[index]);
                if (info != null && info.Transpilers.Any(patch =>
                    patch.owner == _harmony.Id && patch.PatchMethod == Patch))
                {
                    InteropFixesPlugin.ModLogger.LogWarning(
                        "PoV optional lookup hook remains after removal; its stateless lookup helpers remain available.");
                    continue;
                }

                Installed.RemoveAt(index);
            }
            catch (Exception ex)
            {
                InteropFixesPlugin.ModLogger.LogWarning(
                    "Could not remove a PoV optional lookup hook: " + ex.Message);
            }
        }

        // _harmony and the patch sets are kept while any hook remains, since later Stop calls
        // still need them.
        if (Installed.Count != 0)
        {
            return;
        }

        _harmony = null;
        OptionalLookupPatch.Clear();
    }
}
