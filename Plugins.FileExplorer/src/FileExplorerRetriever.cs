/*
 * Reports the folder open in an explorer window by walking the Windows shell's Shell.Application
 * object with late-bound COM calls. GetDocumentInfo enumerates the shell's windows, and
 * GetFolderPath accepts only the one whose HWND equals the tracked handle, reading
 * Document.Folder.Self.Path from it. Each step releases the COM objects it obtained. Any failure
 * is logged and yields no document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer;

/// <summary>
/// Finds the folder shown in a file browser window through the Windows shell's automation object,
/// matching the shell's windows by handle.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Basic)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // Only windows of the explorer process are looked at, compared without regard to case.
        return string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        object shell = null;
        object windows = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            windows = Invoke(shell, "Windows", BindingFlags.InvokeMethod);
            var count = (int)Invoke(windows, "Count", BindingFlags.GetProperty);
            for (var i = 0; i < count; i++)
            {
                // Each Item is handed to GetFolderPath, which releases it whether or not it
                // matches.
                var path = GetFolderPath(Invoke(windows, "Item", BindingFlags.InvokeMethod, i), application.WindowHandle);
                if (path != null)
                {
                    // The group is the folder's last name: C:\Work\Reports\ trims to
                    // C:\Work\Reports and gives Reports.
                    return new DocumentInfo
                    {
                        DocumentGroupName = Path.GetFileName(path.TrimEnd('\\')),
                        DocumentName = path,
                        DocumentType = "File Explorer folder"
                    };
                }
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
        finally
        {
            // Runs after a return too, releasing the collection and the shell object once per
            // call.
            if (windows != null) Marshal.ReleaseComObject(windows);
            if (shell != null) Marshal.ReleaseComObject(shell);
        }
        return null;
    }

    /// <summary>
    /// The folder path of one shell window when it is the window asked about, else null.
    /// </summary>
    private static string GetFolderPath(object window, nint windowHandle)
    {
        object document = null;
        object folder = null;
        object self = null;
        try
        {
            // Null items are skipped; HWND is converted to a long before it is compared with the
            // tracked handle.
            if (window == null || Convert.ToInt64(Invoke(window, "HWND", BindingFlags.GetProperty)) != windowHandle)
                return null;
            document = Invoke(window, "Document", BindingFlags.GetProperty);
            folder = Invoke(document, "Folder", BindingFlags.GetProperty);
            self = Invoke(folder, "Self", BindingFlags.GetProperty);
            return (string)Invoke(self, "Path", BindingFlags.GetProperty);
        }
        finally
        {
            // Released in reverse order of acquisition. A failure partway leaves the later
            // variables null, so only the objects actually obtained are released.
            if (self != null) Marshal.ReleaseComObject(self);
            if (folder != null) Marshal.ReleaseComObject(folder);
            if (document != null) Marshal.ReleaseComObject(document);
            if (window != null) Marshal.ReleaseComObject(window);
        }
    }

    private static object Invoke(object target, string memberName, BindingFlags invocationFlags, params object[] args)
    {
        // Late binding through InvokeMember on the COM object's runtime type, with Instance added
        // to the caller's flags.
        return target.GetType().InvokeMember(memberName, invocationFlags | BindingFlags.Instance, null, target, args);
    }
}
