/*
 * Checks plugin startup and the module gate. Started alone, the plugin hooks ZNet and ZNetScene
 * for cosmetic networking, places no hooks for absent partners, and leaves no hook after quit.
 * ModuleIsolation.CanInstall is tested against loaded plugins and against a Harmony prefix placed
 * on a local method under chosen owners and declaring types.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace InteropFixes.Tests;

public sealed class StartupTests : PluginTest
{
    [Fact]
    public void StartsAloneWithNetworkHooksAndLeavesNoHookAfterQuit()
    {
        Start(typeof(InteropFixesPlugin));

        // The completion line is the last Info line written at startup.
        Assert.Equal("InteropFixes 1.0.4: optional integration initialization finished.", Lines(LogLevel.Info).Last());
        foreach (var (type, name) in new[] { (typeof(ZNet), "Awake"), (typeof(ZNet), "OnNewConnection"), (typeof(ZNetScene), "Awake"), (typeof(ZNetScene), "OnDestroy") })
            Assert.Contains("zenritor.InteropFixes.CosmeticNetwork", Harmony.GetPatchInfo(AccessTools.DeclaredMethod(type, name)).Owners);
        // No partner is loaded, so no partner integration has placed a hook.
        Assert.False(HasHook("zenritor.InteropFixes.MagicPlugin") || HasHook("zenritor.InteropFixes.Vnei")
            || HasHook("zenritor.InteropFixes.Pov") || HasHook("zenritor.InteropFixes.EpicLoot"));

        Host.Quit();
        Assert.False(HasHook("zenritor.InteropFixes"));
    }
}

public sealed class ModuleIsolationTests : PluginTest
{
    /// <summary>
    /// NoInlining keeps the JIT from inlining Target at call sites, which would bypass the prefix.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Target() { }

    private static void Hook() { }

    /// <summary>
    /// Places a prefix named Hook, from hookType or this class, on Target under the given owner. It
    /// then asks whether the VNEI module may install with the legacy GUID as blocker, and removes
    /// the prefix in finally so that each call starts clean.
    /// </summary>
    private static bool CanInstallWithHook(string owner, System.Type? hookType = null)
    {
        var harmony = new Harmony(owner);
        harmony.Patch(AccessTools.Method(typeof(ModuleIsolationTests), nameof(Target)),
            prefix: new HarmonyMethod(AccessTools.Method(hookType ?? typeof(ModuleIsolationTests), "Hook")));
        try
        {
            return ModuleIsolation.CanInstall("VNEI item lookup", [InteropFixesPlugin.VneiGuid], InteropFixesPlugin.LegacyVneiGuid, true);
        }
        finally
        {
            harmony.UnpatchSelf();
        }
    }

    [Fact]
    public void RequiredAndLegacyPluginsDecide()
    {
        Start(typeof(LegacyVneiPlugin), typeof(InteropFixesPlugin));

        // PoV's plugin is not loaded, so its module is refused; a loaded required plugin is enough
        // on its own.
        Assert.False(ModuleIsolation.CanInstall("PoV", [InteropFixesPlugin.PathOfValheimanGuid], null));
        Assert.True(ModuleIsolation.CanInstall("Legacy alone", [InteropFixesPlugin.LegacyVneiGuid], null));
        // Adding VNEI's GUID to the chainloader's plugin table makes VNEI count as loaded. The
        // legacy plugin still blocks, with a warning naming it.
        BepInEx.Bootstrap.Chainloader.PluginInfos[InteropFixesPlugin.VneiGuid] = new BepInEx.PluginInfo();
        Assert.False(ModuleIsolation.CanInstall("VNEI item lookup", [InteropFixesPlugin.VneiGuid], InteropFixesPlugin.LegacyVneiGuid));
        Assert.Contains("VNEI item lookup integration skipped: zenritor.VneiItemLookupFix is installed. Remove its standalone DLL to use the integrated module.",
            Lines(LogLevel.Warning));
    }

    [Fact]
    public void LegacyHooksRefuseByOwnerOrPatchNamespace()
    {
        Start(typeof(InteropFixesPlugin));
        BepInEx.Bootstrap.Chainloader.PluginInfos[InteropFixesPlugin.VneiGuid] = new BepInEx.PluginInfo();

        // An owner made of the legacy GUID plus a dotted suffix blocks, with a warning naming the
        // hooked method. An owner that only begins with the same letters does not block.
        Assert.False(CanInstallWithHook("zenritor.VneiItemLookupFix.Patch"));
        Assert.Contains(Lines(LogLevel.Warning), l => l.Contains("existing legacy hook on InteropFixes.Tests.ModuleIsolationTests.Target (owner zenritor.VneiItemLookupFix.Patch)"));
        Assert.True(CanInstallWithHook("zenritor.VneiItemLookupFixer"));
        // A hook under the other legacy owner also blocks. So does a prefix declared in
        // LegacyHooks under an unrelated owner, while an unrelated owner with this class's prefix
        // does not.
        Assert.False(CanInstallWithHook("zenritor.blastedswimmingtarredbugfix.MagicPlugin"));
        Assert.False(CanInstallWithHook("someone.else", typeof(BlastedSwimmingTarredBugFix.MagicPlugin.LegacyHooks)));
        Assert.True(CanInstallWithHook("someone.else"));
    }
}
