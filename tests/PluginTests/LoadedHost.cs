using Microsoft.Extensions.DependencyInjection;
using PluginHost;

namespace PluginTests;

/// <summary>Every plug-in loaded by the example host's own loader, over a fresh data folder.</summary>
public sealed class LoadedHost : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("pluginhost-").FullName;
    public List<LoadedPlugin> Plugins { get; }

    public LoadedHost()
    {
        Plugins = new PluginLoader(DataDir, HostServices.Create(DataDir)).LoadAll(AppContext.BaseDirectory);
    }

    public IEnumerable<T> All<T>() => Plugins.SelectMany(p => p.Services.GetServices<T>());

    public void Dispose()
    {
        Plugins.ForEach(p => p.Dispose());
        Directory.Delete(DataDir, true);
    }
}
