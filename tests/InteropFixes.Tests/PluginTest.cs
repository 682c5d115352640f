using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using InteropFixes.Example;
using Xunit;

// The plugin's state and Harmony's patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InteropFixes.Tests;

/// <summary>Each test starts the plugins through the example's host and quits it at its end.</summary>
public abstract class PluginTest : IDisposable
{
    protected Host Host { get; private set; } = null!;

    /// <summary>Loads the plugins and runs the two frames that InteropFixes' Start coroutine takes.</summary>
    protected Host Start(params Type[] plugins)
    {
        Host = new Host(plugins);
        Host.Start().Frames(2);
        return Host;
    }

    protected IEnumerable<string> Lines(LogLevel level) => Host.Log.Where(e => e.Level == level).Select(e => e.Data.ToString()!);

    protected static bool HasHook(string ownerPrefix) => Harmony.GetAllPatchedMethods()
        .Any(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(ownerPrefix, StringComparison.Ordinal)));

    public virtual void Dispose() => Host?.Quit();
}

[BepInPlugin(InteropFixesPlugin.LegacyVneiGuid, "VneiItemLookupFix", "1.0.0")]
public sealed class LegacyVneiPlugin : BaseUnityPlugin { }

[BepInPlugin(InteropFixesPlugin.LegacyBridgeGuid, "EpicLootCraftyBoxesBridge", "1.0.0")]
public sealed class LegacyBridgePlugin : BaseUnityPlugin { }
