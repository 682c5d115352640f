/*
 * Loads as a BepInEx plugin that installs several optional integrations, each under its own
 * Harmony instance, and removes them again when the plugin is destroyed. Awake installs the PoV
 * lookup and the cosmetic network coordination at once; Start waits one frame and then installs
 * the MagicPlugin module, plus two more only when a graphics device is present. TryInitialize
 * wraps every install so that a failure rolls back only that integration and the rest still load.
 * ModuleIsolation decides whether an integration may install, based on its required plugins and on
 * legacy plugins or their leftover hooks, and checks that a Harmony owner's hooks are really gone
 * after removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using InteropFixes.Modules.EpicLootCraftyBoxes;
using InteropFixes.Modules.PathOfValheimanLookup;
using InteropFixes.Modules.Vnei;
using UnityEngine;
using UnityEngine.Rendering;

namespace InteropFixes;

/// <summary>
/// Soft dependencies make BepInEx load this plugin after any of these that are present, without
/// requiring any of them.
/// </summary>
[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(
    MagicPluginGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    VneiGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
// No Epic Loot or Crafty Boxes hard dependencies: they stay independent, and
// this module is a no-op unless both are loaded.
[BepInDependency(
    PathOfValheimanGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    EpicLootGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    CraftyBoxesGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    BlastedGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    LegacyVneiGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
[BepInDependency(
    LegacyBridgeGuid,
    BepInDependency.DependencyFlags.SoftDependency
)]
public sealed class InteropFixesPlugin : BaseUnityPlugin
{
    internal const string ModGuid = "zenritor.InteropFixes";
    internal const string ModName = "InteropFixes";
    internal const string ModVersion = "1.0.4";

    internal const string MagicPluginGuid = "blacks7ar.MagicPlugin";
    internal const string VneiGuid = "com.maxsch.valheim.vnei";
    internal const string PathOfValheimanGuid = "treextr.pathofvalheiman";
    internal const string EpicLootGuid = "randyknapp.mods.epicloot";
    internal const string CraftyBoxesGuid = "Azumatt.AzuCraftyBoxes";
    internal const string BlastedGuid = "zenritor.blastedswimmingtarredbugfix";
    internal const string LegacyVneiGuid = "zenritor.VneiItemLookupFix";
    internal const string LegacyBridgeGuid = "zenritor.EpicLootCraftyBoxesBridge";

    /// <summary>
    /// Read by CosmeticRuntimeActive; OnDestroy clears it only if it still refers to this object.
    /// </summary>
    private static InteropFixesPlugin _instance;
    private Harmony _cosmeticNetworkHarmony;
    private Harmony _magicHarmony;
    private Harmony _vneiHarmony;
    private Harmony _povLookupHarmony;
    private Harmony _bridgeHarmony;
    /// <summary>
    /// Set first thing in OnDestroy, so CosmeticRuntimeActive turns false and a Start coroutine
    /// that is still waiting installs nothing.
    /// </summary>
    private bool _stopping;
    internal static ManualLogSource ModLogger { get; private set; }

    /// <summary>
    /// True only from Awake until OnDestroy begins, and false whenever no plugin instance is
    /// registered.
    /// </summary>
    internal static bool CosmeticRuntimeActive
    {
        get
        {
            return
                _instance != null &&
                !_instance._stopping;
        }
    }

    /// <summary>
    /// The cosmetic coordination has no CanInstall gate, so it installs whenever the plugin loads,
    /// whichever other plugins are present.
    /// </summary>
    private void Awake()
    {
        ModLogger = Logger;
        _instance = this;
        TryInitialize(
            "PoV / VNEI optional lookup",
            delegate
            {
                if (!ModuleIsolation.CanInstall(
                    "PoV / VNEI optional lookup",
                    new string[] { VneiGuid, PathOfValheimanGuid },
                    null
                ))
                {
                    return;
                }
                // The Harmony field is set before TryInstall so that StopPovLookup has an owner to
                // unpatch; a false result rolls back anything partly applied.
                _povLookupHarmony = new Harmony(
                    "zenritor.InteropFixes.PovOptionalLookup"
                );
                if (!PathOfValheimanLookupModule.TryInstall(
                    _povLookupHarmony
                ))
                {
                    StopPovLookup();
                }
            },
            StopPovLookup
        );
        TryInitialize(
            "Cosmetic network coordination",
            delegate
            {
                _cosmeticNetworkHarmony = new Harmony(
                    "zenritor.InteropFixes.CosmeticNetwork"
                );
                CosmeticNetworkCoordinator.Install(
                    _cosmeticNetworkHarmony
                );
            },
            StopCosmeticNetwork
        );
    }

    /// <summary>
    /// Runs as a coroutine: yielding null defers these installs by one frame, and the _stopping
    /// check skips them if destruction began in that frame.
    /// </summary>
    private IEnumerator Start()
    {
        yield return null;
        if (_stopping)
        {
            yield break;
        }
        // Batch mode or a null graphics device counts as headless, and both VNEI lookup and
        // EpicLoot / CraftyBoxes are skipped then.
        bool headless = Application.isBatchMode
            || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        TryInitialize(
            "MagicPlugin",
            delegate
            {
                // No legacy GUID is given, but checkOldBlasted is true, so CanInstall still scans
                // existing hooks for the older standalone MagicPlugin patches.
                if (!ModuleIsolation.CanInstall("MagicPlugin", new string[] { MagicPluginGuid }, null, true))
                {
                    return;
                }
                _magicHarmony = new Harmony(
                    "zenritor.InteropFixes.MagicPlugin"
                );
                MagicPluginCompatibility.TryInstall(
                    _magicHarmony,
                    true
                );
            },
            StopMagic
        );

        if (!headless)
        {
            TryInitialize(
                "VNEI item lookup",
                delegate
                {
                    if (!ModuleIsolation.CanInstall("VNEI item lookup", new string[] { VneiGuid }, LegacyVneiGuid))
                    {
                        return;
                    }
                    _vneiHarmony = new Harmony(
                        "zenritor.InteropFixes.VneiItemLookup"
                    );
                    if (!VneiItemLookupModule.TryInstall(_vneiHarmony))
                    {
                        StopVnei();
                    }
                },
                StopVnei
            );

            TryInitialize(
                "EpicLoot / CraftyBoxes",
                delegate
                {
                    if (!ModuleIsolation.CanInstall("EpicLoot / CraftyBoxes", new string[] { EpicLootGuid, CraftyBoxesGuid }, LegacyBridgeGuid))
                    {
                        return;
                    }
                    _bridgeHarmony = new Harmony(
                        "zenritor.InteropFixes.EpicLootCraftyBoxes"
                    );
                    if (!EpicLootCraftyBoxesModule.TryInstall(_bridgeHarmony))
                    {
                        StopBridge();
                    }
                },
                StopBridge
            );
        }

        ModLogger.LogInfo(
            ModName + " " + ModVersion
            + ": optional integration initialization finished."
        );
    }

    /// <summary>
    /// Both install and rollback exceptions are logged rather than thrown, so one broken
    /// integration never stops Awake or Start from reaching the next one.
    /// </summary>
    private static void TryInitialize(
        string name,
        Action install,
        Action rollback
    )
    {
        try
        {
            install();
        }
        catch (Exception exception)
        {
            ModLogger.LogError(
                name
                + " initialization failed; rolling back only this integration: "
                + exception
            );
            try
            {
                rollback();
            }
            catch (Exception cleanup)
            {
                ModLogger.LogError(
                    name + " rollback failed: " + cleanup
                );
            }
        }
    }

    /// <summary>
    /// Stops the cosmetic coordination first and MagicPlugin last; StopSafely isolates each step so
    /// one failing shutdown does not skip the others.
    /// </summary>
    private void OnDestroy()
    {
        _stopping = true;
        StopSafely("Cosmetic network coordination", StopCosmeticNetwork);
        StopSafely("EpicLoot / CraftyBoxes", StopBridge);
        StopSafely("VNEI item lookup", StopVnei);
        StopSafely("PoV / VNEI optional lookup", StopPovLookup);
        StopSafely("MagicPlugin", StopMagic);
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Catches and logs any exception from stop, so the calls that follow in OnDestroy still run.
    /// </summary>
    private static void StopSafely(
        string name,
        Action stop
    )
    {
        try
        {
            stop();
        }
        catch (Exception exception)
        {
            ModLogger.LogError(
                name + " shutdown failed: " + exception
            );
        }
    }

    /// <summary>
    /// A null field means nothing is installed or it was already stopped, so repeated calls are
    /// no-ops. The unpatch runs in finally so hooks come off even if the module's Stop throws, and
    /// the field is cleared only after removal is verified, which lets a later call retry.
    /// </summary>
    private void StopVnei()
    {
        if (_vneiHarmony == null)
        {
            return;
        }
        try
        {
            VneiItemLookupModule.Stop();
        }
        finally
        {
            if (TryUnpatch(_vneiHarmony, "VNEI item lookup"))
            {
                _vneiHarmony = null;
            }
        }
    }

    private void StopPovLookup()
    {
        if (_povLookupHarmony == null)
        {
            return;
        }
        try
        {
            PathOfValheimanLookupModule.Stop();
        }
        finally
        {
            if (TryUnpatch(_povLookupHarmony, "PoV / VNEI optional lookup"))
            {
                _povLookupHarmony = null;
            }
        }
    }

    private void StopBridge()
    {
        if (_bridgeHarmony == null)
        {
            return;
        }
        try
        {
            EpicLootCraftyBoxesModule.Stop();
        }
        finally
        {
            if (TryUnpatch(_bridgeHarmony, "EpicLoot / CraftyBoxes"))
            {
                _bridgeHarmony = null;
            }
        }
    }

    /// <summary>
    /// Unlike the other Stop methods, hooks are removed before the module resets, with no
    /// try/finally. External patches are restored only once owned hooks are verified gone, and the
    /// field is kept if either step fails.
    /// </summary>
    private void StopMagic()
    {
        if (_magicHarmony == null)
        {
            return;
        }
        if (!TryUnpatch(_magicHarmony, "MagicPlugin"))
        {
            return;
        }
        if (MagicPluginCompatibility.RestoreExternalPatchesAndReset())
        {
            _magicHarmony = null;
        }
    }

    /// <summary>
    /// Follows the same pattern as StopVnei: the coordinator's Stop runs first, then unpatching in
    /// finally, and the field is cleared only on verified removal.
    /// </summary>
    private void StopCosmeticNetwork()
    {
        if (_cosmeticNetworkHarmony == null)
        {
            return;
        }
        try
        {
            CosmeticNetworkCoordinator.Stop();
        }
        finally
        {
            if (TryUnpatch(
                _cosmeticNetworkHarmony,
                "Cosmetic network coordination"
            ))
            {
                _cosmeticNetworkHarmony = null;
            }
        }
    }

    internal static bool TryUnpatch(Harmony harmony, string capability)
    {
        return ModuleIsolation.TryUnpatch(harmony, capability);
    }

}

internal static class ModuleIsolation
{
    /// <summary>
    /// Returns false silently if any required GUID is missing from Chainloader.PluginInfos. For
    /// example, required {VneiGuid, PathOfValheimanGuid} with only VNEI loaded gives false and no
    /// log entry.
    /// </summary>
    internal static bool CanInstall(string name, string[] required, string legacyGuid, bool checkOldBlasted = false)
    {
        // Required dependencies must be loaded at the boundary itself.
        foreach (string guid in required)
        {
            if (!Chainloader.PluginInfos.ContainsKey(guid))
            {
                return false;
            }
        }

        // Without a legacy GUID or the old-patch check, the scan over every patched method is
        // skipped.
        if (legacyGuid == null && !checkOldBlasted)
        {
            return true;
        }

        // An installed legacy plugin blocks the integration with a warning, without scanning
        // hooks.
        if (
            legacyGuid != null
            && Chainloader.PluginInfos.ContainsKey(legacyGuid)
        )
        {
            InteropFixesPlugin.ModLogger.LogWarning(
                name + " integration skipped: " + legacyGuid
                + " is installed. Remove its standalone DLL to use the integrated module."
            );
            return false;
        }

        // Scans hooks from every Harmony owner in the process, not just this plugin's; the first
        // legacy patch found blocks the install.
        foreach (MethodBase original in Harmony.GetAllPatchedMethods())
        {
            Patches patches = Harmony.GetPatchInfo(original);
            if (patches == null)
            {
                continue;
            }
            foreach (Patch patch in Enumerate(patches))
            {
                if (IsLegacyPatch(
                    patch.owner,
                    patch.PatchMethod?.DeclaringType?.FullName,
                    legacyGuid,
                    checkOldBlasted
                ))
                {
                    InteropFixesPlugin.ModLogger.LogWarning(
                        name
                        + " integration skipped: existing legacy hook on "
                        + original.DeclaringType?.FullName + "."
                        + original.Name + " (owner " + patch.owner
                        + "). Update/remove that legacy module first; other integrations remain available."
                    );
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// With checkOldBlasted, a patch counts as legacy by its exact owner ID or by its patch
    /// method's declaring type. For example, a patch type named
    /// "BlastedSwimmingTarredBugFix.MagicPlugin.Patches" matches even when registered under another
    /// owner.
    /// </summary>
    internal static bool IsLegacyPatch(
        string owner, string patchType, string legacyGuid, bool checkOldBlasted)
    {
        // The owner matches if it equals the GUID or starts with the GUID followed by a dot. For
        // example, "zenritor.VneiItemLookupFix.Patch" matches, but "zenritor.VneiItemLookupFixer"
        // does not.
        if (legacyGuid != null
            && (owner == legacyGuid || owner.StartsWith(legacyGuid + ".", StringComparison.Ordinal)))
        {
            return true;
        }
        return checkOldBlasted
            && (string.Equals(owner, "zenritor.blastedswimmingtarredbugfix.MagicPlugin", StringComparison.Ordinal)
                || (patchType != null
                    && patchType.StartsWith(
                        "BlastedSwimmingTarredBugFix.MagicPlugin",
                        StringComparison.Ordinal)));
    }

    /// <summary>
    /// Yields prefixes, postfixes, transpilers and finalizers in that order, so CanInstall checks
    /// all four kinds of patch.
    /// </summary>
    private static IEnumerable<Patch> Enumerate(Patches patches)
    {
        foreach (Patch patch in patches.Prefixes) yield return patch;
        foreach (Patch patch in patches.Postfixes) yield return patch;
        foreach (Patch patch in patches.Transpilers) yield return patch;
        foreach (Patch patch in patches.Finalizers) yield return patch;
    }
    /// <summary>
    /// Success means no hooks owned by this Harmony ID remain, not that UnpatchSelf ran cleanly. An
    /// UnpatchSelf exception is kept and reported later, and the result comes from what
    /// GetPatchedMethods still lists afterwards.
    /// </summary>
    internal static bool TryUnpatch(Harmony harmony, string capability)
    {
        Exception removalException = null;
        try
        {
            harmony.UnpatchSelf();
        }
        catch (Exception exception)
        {
            removalException = exception;
        }

        try
        {
            foreach (MethodBase method in harmony.GetPatchedMethods())
            {
                InteropFixesPlugin.ModLogger.LogError(
                    string.Format(
                        "{0}: could not remove owned hook on {1}.{2}. External replacements will not be restored. {3}",
                        capability,
                        method.DeclaringType?.FullName,
                        method.Name,
                        removalException
                    )
                );
                // Returns on the first method still hooked, so only one leftover is logged even
                // when several remain.
                return false;
            }
        }
        catch (Exception verificationException)
        {
            // If the check itself throws, removal is treated as failed and the caller keeps its
            // Harmony field.
            InteropFixesPlugin.ModLogger.LogError(
                string.Format(
                    "{0}: could not verify removal of owned hooks: {1}. {2}",
                    capability,
                    verificationException,
                    removalException
                )
            );
            return false;
        }
        // Removal threw but verification found nothing left, so this logs only a warning and still
        // returns true.
        if (removalException != null)
        {
            InteropFixesPlugin.ModLogger.LogWarning(
                capability + ": removal reported an error, but no owned hooks remain: " + removalException.Message
            );
        }
        return true;
    }
}
