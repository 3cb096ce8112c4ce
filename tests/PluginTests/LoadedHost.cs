using Microsoft.Extensions.DependencyInjection;
using PluginHost;

namespace PluginTests;

/// <summary>Every plug-in loaded by the example host's own loader, over a fresh data folder.</summary>
public sealed class LoadedHost : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("pluginhost-").FullName;
    public List<LoadedPlugin> Plugins { get; }

    public LoadedHost() : this(_ => { })
    {
    }

    /// <summary>prepare gets the data folder before the plug-ins are loaded.</summary>
    internal LoadedHost(Action<string> prepare)
    {
        prepare(DataDir);
        Plugins = new PluginLoader(DataDir, HostServices.Create(DataDir)).LoadAll(AppContext.BaseDirectory);
    }

    public T One<T>() => Plugins.SelectMany(p => p.Services.GetServices<T>()).Distinct().Single();

    public IEnumerable<T> All<T>() => Plugins.SelectMany(p => p.Services.GetServices<T>());

    /// <summary>Waits up to ten seconds for what a file watcher does on another thread.</summary>
    public static T Eventually<T>(Func<T> read, Func<T, bool> done)
    {
        var value = read();
        for (var i = 0; i < 100 && !done(value); i++)
        {
            Thread.Sleep(100);
            value = read();
        }
        return value;
    }

    public void Dispose()
    {
        Plugins.ForEach(p => p.Dispose());
        Directory.Delete(DataDir, true);
    }
}
