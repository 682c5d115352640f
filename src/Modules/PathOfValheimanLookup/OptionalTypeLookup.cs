/*
 * Supplies replacement helpers for the rewritten PoV lookups: Resolve searches every loaded
 * assembly for a type by exact full name and returns the first match or null. FieldIfPresent looks
 * up a field only when a type was found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace InteropFixes.Modules.PathOfValheimanLookup;

internal static class OptionalTypeLookup
{
    private static readonly HashSet<string> ReportedFailures =
        new(StringComparer.Ordinal);

    internal static Type Resolve(string fullName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // A load failure in one assembly is logged once per assembly and type name, then
            // skipped so the scan continues; the lock guards the shared set against concurrent
            // callers.
            try
            {
                var type = assembly.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            catch (Exception ex) when (
                ex is TypeLoadException ||
                ex is ReflectionTypeLoadException ||
                ex is System.IO.FileNotFoundException ||
                ex is System.IO.FileLoadException ||
                ex is BadImageFormatException)
            {
                var key = assembly.FullName + ":" + fullName;
                lock (ReportedFailures)
                {
                    if (!ReportedFailures.Add(key))
                    {
                        continue;
                    }
                }

                InteropFixesPlugin.ModLogger.LogWarning(
                    "PoV optional lookup: could not load " + fullName + " from " +
                    assembly.GetName().Name + "; skipping this definition. " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        return null;
    }

    internal static FieldInfo FieldIfPresent(Type type, string name)
    {
        return type == null ? null : AccessTools.Field(type, name);
    }
}
