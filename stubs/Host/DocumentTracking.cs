// Stand-in of the time-tracking client's SDK (the host program that loads the plug-ins, which we
// don't have): the plug-in start and document-tracking types, called members only.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Built by the host with its one public constructor; adds the plug-in's services.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates from the plug-in's container once it is built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where the plug-in's assembly lies and where it may keep its own files.</summary>
    public class PluginContext
    {
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
        /// <summary>Names the plug-in that registers a timeline type.</summary>
        public string Spec { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.Metadata
{
    /// <summary>Names an assembly's plug-in configurator and the type it serves as.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class PluginMetadataAttribute(Type pluginType, Type contractType) : Attribute
    {
        public Type PluginType => pluginType;
        public Type ContractType => contractType;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception ex) => Console.Error.WriteLine($"error: {ex}");

        public static void WriteInfo(string format, params object[] args) =>
            Console.Error.WriteLine("info: " + (args.Length == 0 ? format : string.Format(format, args)));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>There is no running object table here, so no program is ever found running.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: {progId} is not running", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamic(this object instance) => new ReflectionDynamicWrapper(instance);

        private class ReflectionDynamicWrapper(object instance) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = instance.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, instance, null);
                return true;
            }
        }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window that the host asks the retrievers about.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        /// <summary>The document shown in the window, or null when this retriever finds none.</summary>
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    /// <summary>A document found for a window, kept while it is fresh and the window still matches.</summary>
    public class DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption documentCacheOption)
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
        private readonly DateTime _created = DateTime.UtcNow;

        public DocumentInfo Document => documentInfo;

        public DocumentCacheOption Option => documentCacheOption;

        public bool IsUpToDate() => DateTime.UtcNow - _created < MaxAge;

        public bool IsMatch(ApplicationInfo application) =>
            string.Equals(application.ProcessName, applicationInfo.ProcessName, StringComparison.OrdinalIgnoreCase) &&
            application.WindowTitle == applicationInfo.WindowTitle;
    }

    public enum DocumentCacheOption
    {
        Basic,
        DifferentProcessPerSoftware,
        A_DOCUMENT_IS_OPENED
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
