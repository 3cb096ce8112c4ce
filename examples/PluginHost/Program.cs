/*
 * Command-line host that loads every plug-in assembly next to the executable and exercises it as
 * the client would. It can list what each plug-in registered, ask the document retrievers about a
 * window, fetch a timeline or load its day view. The data folder comes from PLUGINHOST_DATA, else
 * a PluginHost folder under local application data. The exit code is 0 on success, 1 when a fetch
 * or load reports an error and 2 for a wrong command line; the finally block disposes every loaded
 * plug-in on each of these returns.
 */
using Finkit.ManicTime.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using PluginHost;

var dataDir = Environment.GetEnvironmentVariable("PLUGINHOST_DATA")
              ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PluginHost");
var hostServices = HostServices.Create(dataDir);
// Single throws unless the host registered TimelineRegistry exactly once; it is taken as the
// registered instance, the same object every plug-in container resolves.
var registry = (TimelineRegistry)hostServices.Single(s => s.ServiceType == typeof(TimelineRegistry)).ImplementationInstance!;
// All [Plugin] objects are created here, before the command is read, so even printing the usage
// text loads every plug-in.
var loaded = new PluginLoader(dataDir, hostServices).LoadAll(AppContext.BaseDirectory);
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
            foreach (var timelineType in registry.TimelineTypes)
                Console.WriteLine($"timeline type {timelineType.Name} ({timelineType.GetDefaultDisplayName()}): " +
                                  $"fetcher {registry.ActivityFetchers[timelineType.Name].GetType().Name}, " +
                                  $"day view {registry.DayViewLoaders[timelineType.Name].GetType().Name}, " +
                                  $"wizard {registry.AddTimelineViewModelFactories.ContainsKey(timelineType.Name)}");
            foreach (var sourceType in registry.SourceTypes)
                Console.WriteLine($"source type {sourceType.Name} ({sourceType.GetDisplayName()}), help {sourceType.HelpTopic}, icon {sourceType.Icon32Path}");
            return 0;
        // With fewer than three arguments this case does not match and the usage text is printed;
        // a fourth argument is parsed as the window handle, else the handle is 0.
        case "document" when args.Length >= 3:
            var application = new ApplicationInfo
            {
                ProcessName = args[1],
                WindowTitle = args[2],
                WindowHandle = args.Length > 3 ? nint.Parse(args[3]) : 0
            };
            // GetServices returns every registration in the container, the host's included, so a
            // retriever the host registered is asked once for each loaded plug-in.
            foreach (var retriever in loaded.SelectMany(p => p.Services.GetServices<IDocumentRetreiver>()))
            {
                var document = retriever.GetDocument(application);
                Console.WriteLine(document == null
                    ? $"{retriever.GetType().Name}: no document"
                    : $"{retriever.GetType().Name}: group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"");
            }
            return 0;
        case "timeline" when args.Length >= 4:
            // Arguments are the type, from and to, then any number of Name=Value assignments from
            // the fifth argument on.
            var timeline = Timelines.Create(registry, args[1], args.Skip(4));
            try
            {
                // Dates are parsed and activities enumerated inside the try, so a bad date or a
                // failing fetcher prints its message and exits with 1.
                foreach (var activity in Timelines.Fetch(registry, timeline, DateOnly.Parse(args[2]), DateOnly.Parse(args[3])))
                    Console.WriteLine(Timelines.Describe(activity));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ex.Message}");
                return 1;
            }
            return 0;
        case "dayview" when args.Length >= 4:
            // Loads one timeline; from and to are parsed as DateTime here, unlike the DateOnly
            // days of the timeline command.
            var answers = Timelines.LoadDayView(registry, [Timelines.Create(registry, args[1], args.Skip(4))], DateTime.Parse(args[2]), DateTime.Parse(args[3]));
            foreach (var (results, error) in answers)
            {
                if (error != null)
                    Console.WriteLine($"error: {error.Message}");
                // Null results are skipped; activities print in the order the callbacks arrived.
                foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
                    Console.WriteLine(Timelines.Describe(activity));
            }
            // Error lines were already printed above; this line only decides the exit code.
            return answers.Any(a => a.Error != null) ? 1 : 0;
        default:
            Console.Error.WriteLine("usage: plugins | document <processName> \"<window title>\" [windowHandle]\n" +
                                    "       timeline|dayview <timeline type> <from> <to> [Property=Value ...]");
            return 2;
    }
}
finally
{
    loaded.ForEach(p => p.Dispose());
}
