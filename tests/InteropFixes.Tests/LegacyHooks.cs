namespace BlastedSwimmingTarredBugFix.MagicPlugin;

/// <summary>A hook type in the namespace of the legacy Blasted MagicPlugin module.</summary>
internal static class LegacyHooks
{
    private static void Hook() { }
}
