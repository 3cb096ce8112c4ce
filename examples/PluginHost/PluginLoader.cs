/*
 * Loads plug-in assemblies into this host. LoadAll picks the DLLs by file pattern and loads each
 * one. For each assembly, Load builds one dependency-injection container from the host's
 * descriptors followed by those the assembly's configurator adds, then creates the [Plugin]
 * classes from it. Every container is built from the same host descriptors. So an instance the
 * host registered is shared by all plug-ins, while a type the host registered gets a separate
 * singleton in each container. The LoadedPlugin results own their containers and plug-in objects
 * and must be disposed.
 */
using System.Reflection;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

/// <summary>One plug-in as the host holds it: what it registered, its container and its [Plugin] objects.</summary>
public sealed class LoadedPlugin(Assembly assembly, IServiceCollection registered, ServiceProvider services, List<object> plugins) : IDisposable
{
    public Assembly Assembly => assembly;
    public IServiceCollection Registered => registered;
    public ServiceProvider Services => services;
    public List<object> Plugins => plugins;

    public void Dispose()
    {
        // Plug-in objects are made by constructor invocation, not by the container, so the
        // container does not dispose them; they go first, then the container with the services it
        // created.
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        services.Dispose();
    }
}

/// <summary>
/// Loads plug-in assemblies as the client does: builds the assembly's IServiceConfigurator, adds
/// its services beside the host's, builds the container and creates each [Plugin] class from it.
/// </summary>
public class PluginLoader(string dataDir, IServiceCollection hostServices)
{
    /// <summary>
    /// Matches file names such as Foo.Plugins.Bar.dll, sorted by path so the load order repeats;
    /// each assembly is loaded and fully set up before the next one.
    /// </summary>
    public List<LoadedPlugin> LoadAll(string directory) =>
        Directory.GetFiles(directory, "*Plugins.*.dll").Order().Select(Assembly.LoadFrom).Select(Load).ToList();

    public LoadedPlugin Load(Assembly assembly)
    {
        var types = LoadableTypes(assembly);
        var context = new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(assembly.Location),
            ContentDir = Directory.CreateDirectory(Path.Combine(dataDir, assembly.GetName().Name!)).FullName,
            Spec = assembly.GetName().Name
        };
        // Single throws unless the assembly has exactly one concrete configurator type and that
        // type has exactly one public constructor.
        var configuratorConstructor = types
            .Single(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract)
            .GetConstructors().Single();
        // A PluginContext parameter gets the context built above; any other parameter gets null.
        var configurator = (IServiceConfigurator)configuratorConstructor.Invoke(configuratorConstructor.GetParameters()
            .Select(p => p.ParameterType == typeof(PluginContext) ? context : null).ToArray());
        var registered = new ServiceCollection();
        configurator.ConfigureServices(registered);

        // The collection initializer calls the Add extension below, so host descriptors come first
        // and the plug-in's follow; where both register one service type, resolving a single
        // instance gives the later, plug-in, registration.
        var services = new ServiceCollection { hostServices, registered };
        // Registered after the configurator ran, so the [Plugin] classes and the plug-in's
        // services can take the same context by constructor.
        services.AddSingleton(context);
        var provider = services.BuildServiceProvider();
        // Every [Plugin] class is created now, at load, not on first use.
        var plugins = types.Where(t => t.IsDefined(typeof(PluginAttribute))).Select(t => Create(provider, t)).ToList();
        return new LoadedPlugin(assembly, registered, provider, plugins);
    }

    /// <summary>The views need the Windows desktop runtime, which this host does without.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load appear as null in Types; the remaining types are kept.
            return ex.Types.Where(t => t != null).ToArray()!;
        }
    }

    private static object Create(IServiceProvider provider, Type type)
    {
        // Each parameter comes from the container; a parameter type with no registration makes
        // GetRequiredService throw.
        var constructor = type.GetConstructors().Single();
        return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(provider, p.ParameterType)).ToArray());
    }

    /// <summary>A Func&lt;T&gt; parameter is a factory that makes a T from the container.</summary>
    private static object Resolve(IServiceProvider provider, Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>)
            ? typeof(PluginLoader).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(null, [provider])!
            : provider.GetRequiredService(type);

    /// <summary>
    /// Each call of the returned function asks the container again: a registered T is returned as
    /// resolved, and an unregistered T is built anew with its constructor arguments taken from the
    /// container.
    /// </summary>
    private static Func<T> Factory<T>(IServiceProvider provider) =>
        () => ActivatorUtilities.GetServiceOrCreateInstance<T>(provider);
}

internal static class ServiceCollectionExtensions
{
    public static void Add(this IServiceCollection services, IEnumerable<ServiceDescriptor> descriptors)
    {
        foreach (var descriptor in descriptors)
            services.Add(descriptor);
    }
}
