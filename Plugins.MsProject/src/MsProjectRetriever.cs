/*
 * Reports the project open in the running COM application registered as MSProject.Application as
 * the document for winproj windows. Each lookup attaches to that object, reads the active
 * project's full path and builds a DocumentInfo grouped by folder. Results are cached per window
 * handle, so a busy-server rejection returns the last answer. Other failures are logged and give
 * null, and the COM reference is released in either case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DifferentProcessPerSoftware)]
    public class MsProjectRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Holds the last result for each window handle, null included, and answers for that window
        /// while the server is busy; entries stay until overwritten.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> m_cache = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// The COM HRESULT a server returns when it rejects a call because it is busy and asks the
        /// caller to retry later.
        /// </summary>
        private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

        /// <summary>
        /// Only the process name decides, compared without case, so "WINPROJ" matches too.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "winproj", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            var window = application.WindowHandle.ToString();
            try
            {
                var info = GetOpenedProjectAtTime();
                // Stored before returning, so a null result with no active project also replaces
                // an earlier answer for this window.
                m_cache[window] = info;
                return info;
            }
            catch (COMException ex) when (unchecked((uint)ex.HResult) == RPC_E_SERVERCALL_RETRYLATER)
            {
                // The program is busy; the last answer for this window stands until it answers.
                return m_cache.GetValueOrDefault(window);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and yields no document, and the cached entry is left
                // unchanged.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        private DocumentInfo? GetOpenedProjectAtTime()
        {
            DocumentInfo? info = null;
            dynamic instance = null;
            try
            {
                instance = MarshalEx.GetActiveObject("MSProject.Application");
                var application = ReflectionDynamicWrapperExtension.AsDynamic(instance)
                    .ActiveProject;
                var fullName = ReflectionDynamicWrapperExtension.AsDynamic(application)
                    .FullName;

                if (string.IsNullOrEmpty(fullName))
                {
                    return null;
                }

                // For "C:\Plans\Build.mpp" the group is "C:\Plans" and the name is the whole path.
                info = new DocumentInfo
                {
                    DocumentGroupName = Path.GetDirectoryName(fullName), 
                    DocumentName = fullName,
                    DocumentType = "ms-project",
                };
            }
            finally
            {
                // Still null if the lookup threw before assigning, so only an acquired reference
                // is released, on both the success and failure paths.
                if (instance != null)
                {
                    Marshal.ReleaseComObject(instance);
                }
            }

            return info;
        }
    }
}
