using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace InteropFixes.Example;

/// <summary>
/// The host's part of BepInEx's chainloader and Unity: each plugin class goes on its own
/// GameObject in dependency order, with Chainloader.PluginInfos filled as it loads; frames are
/// stepped so Start coroutines and Update run; quitting destroys the plugins so OnDestroy runs.
/// </summary>
public sealed class Host : IDisposable
{
    private readonly List<Type> _pluginTypes;
    private readonly List<GameObject> _objects = new();
    private readonly Action<LogEventArgs> _listener;

    /// <summary>With no classes given: every partner stand-in beside the host, then InteropFixes.</summary>
    public Host(params Type[] pluginTypes)
    {
        _pluginTypes = Order(pluginTypes.Length > 0 ? pluginTypes : Discover());
        // A machine with a graphics device, not in batch mode, until a caller says otherwise.
        Application.isBatchMode = false;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        _listener = args =>
        {
            Log.Add(args);
            if (Echo) Console.WriteLine(args);
        };
    }

    /// <summary>Prints each log line as BepInEx's console does.</summary>
    public bool Echo { get; set; }
    public List<LogEventArgs> Log { get; } = new();
    public IReadOnlyList<Type> PluginTypes => _pluginTypes;

    public Host Start()
    {
        BepInEx.Logging.Logger.Listeners.Add(_listener);
        Chainloader.PluginInfos.Clear();
        foreach (Type type in _pluginTypes)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>()!;
            var info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            var gameObject = new GameObject(metadata.Name);
            _objects.Add(gameObject);
            info.Instance = (BaseUnityPlugin)gameObject.AddComponent(type);
        }
        return this;
    }

    public Host Frames(int count = 1, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(deltaTime);
        return this;
    }

    public T Plugin<T>() where T : BaseUnityPlugin
        => _objects.Where(o => o).Select(o => o.GetComponent<T>()).First(p => p != null);

    /// <summary>The plugins go first, in reverse load order, then everything else left in the scene.</summary>
    public void Quit()
    {
        for (int i = _objects.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(_objects[i]);
        _objects.Clear();
        EngineLoop.DestroyAll();
        Chainloader.PluginInfos.Clear();
        BepInEx.Logging.Logger.Listeners.Remove(_listener);
    }

    public void Dispose() => Quit();

    /// <summary>Plugin classes in the assemblies beside the host that reference BepInEx.</summary>
    private static List<Type> Discover()
    {
        var found = new List<Type>();
        foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (Exception)
            {
                continue;
            }
            if (!assembly.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) continue;
            found.AddRange(assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null));
        }
        // Partner stand-ins first, then InteropFixes.
        return found.OrderBy(t => t == typeof(InteropFixesPlugin)).ToList();
    }

    /// <summary>
    /// Each plugin after the plugins it depends on (hard or soft) that are present; otherwise in
    /// the order given.
    /// </summary>
    private static List<Type> Order(IEnumerable<Type> types)
    {
        var pending = types.ToList();
        var byGuid = pending.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>()!.GUID);
        var ordered = new List<Type>();
        void Visit(Type type, HashSet<Type> path)
        {
            if (ordered.Contains(type)) return;
            if (!path.Add(type)) throw new InvalidOperationException("Dependency cycle at " + type.FullName);
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                if (byGuid.TryGetValue(dependency.DependencyGUID, out Type? required)) Visit(required, path);
            ordered.Add(type);
        }
        foreach (Type type in pending) Visit(type, new HashSet<Type>());
        return ordered;
    }
}
