using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using PluginHost;

var dataDir = Environment.GetEnvironmentVariable("PLUGINHOST_DATA")
              ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginHost");
var loaded = new PluginLoader(dataDir, HostServices.Create(dataDir)).LoadAll(AppContext.BaseDirectory);
try
{
    switch (args.FirstOrDefault())
    {
        case "plugins":
            foreach (var plugin in loaded)
            {
                Console.WriteLine(plugin.Assembly.GetName().Name);
                foreach (var service in plugin.Registered)
                    Console.WriteLine($"  {service.ServiceType.Name} -> {(service.ImplementationType ?? service.ImplementationInstance?.GetType() ?? service.ServiceType).Name}");
                foreach (var created in plugin.Plugins)
                    Console.WriteLine($"  [Plugin] {created.GetType().Name}");
            }
            return 0;
        case "document" when args.Length >= 3:
            var application = new ApplicationInfo
            {
                ProcessName = args[1],
                WindowTitle = args[2],
                WindowHandle = args.Length > 3 ? nint.Parse(args[3]) : 0
            };
            foreach (var retriever in loaded.SelectMany(p => p.Services.GetServices<IDocumentRetreiver>()))
            {
                var document = retriever.GetDocument(application);
                Console.WriteLine(document == null
                    ? $"{retriever.GetType().Name}: no document"
                    : $"{retriever.GetType().Name}: group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"");
            }
            return 0;
        default:
            Console.Error.WriteLine("usage: plugins | document <processName> \"<window title>\" [windowHandle]");
            return 2;
    }
}
finally
{
    loaded.ForEach(p => p.Dispose());
}
