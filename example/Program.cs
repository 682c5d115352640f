using System;
using System.Linq;
using InteropFixes.Example;

// Starts the plugins as the game would, runs a few frames and quits. Arguments, if any, name the
// plugin classes to load (full type name or GUID); by default every partner stand-in and InteropFixes.
var all = new Host().PluginTypes;
var chosen = args.Select(name => all.FirstOrDefault(t => t.FullName == name
        || t.GetCustomAttributes(typeof(BepInEx.BepInPlugin), false).Cast<BepInEx.BepInPlugin>().Any(p => p.GUID == name))
    ?? throw new ArgumentException("No plugin class " + name)).ToArray();
using var host = new Host(chosen) { Echo = true };
host.Start().Frames(5);
