/*
 * Reports the PDF shown in Acrobat's active view window as a DocumentInfo. Only the AcroRd32
 * process is accepted, and GetDocumentInfo calls GetInfo only when the window title has changed,
 * otherwise returning the last result. GetInfo walks the Acrobat automation objects late-bound
 * through Invoke, converts the returned path and releases the COM objects it obtained.
 */
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Logging;
using System.IO;
using System.Runtime.InteropServices;

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Basic)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        #region Private Fields

        /// <summary>
        /// Title from the last query; a matching title reuses _prevDocInfo, which may be null.
        /// </summary>
        private string _prevWindowInfo;
        private DocumentInfo _prevDocInfo;

        #endregion

        #region Overrides

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "AcroRd32", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_prevWindowInfo == application.WindowTitle)
                return _prevDocInfo;

            // A null result from a failed lookup is cached too, so that title is not queried again
            // until it changes.
            _prevDocInfo = GetInfo();
            _prevWindowInfo = application.WindowTitle;

            return _prevDocInfo;
        }

        #endregion

        #region Methods

        private DocumentInfo GetInfo()
        {
            DocumentInfo retVal = null;
            object acroApp = null;
            object hWnd = null;
            object avDoc = null;
            object pdDoc = null;
            object hFile = null;
            try
            {
                // Binding by ProgID needs no interop assembly; any failure here or later is logged
                // by the catch and yields null.
                acroApp = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App"));
                hWnd = Invoke(acroApp, "GetActiveAcroViewWnd", BindingFlags.Instance | BindingFlags.InvokeMethod);
                if (hWnd == null)
                {
                    ApplicationLog.WriteInfo("No AVDoc loaded.");
                    // The finally block still releases the objects obtained so far on this return.
                    return null;
                }
                avDoc = Invoke(hWnd, "GetAVDoc", BindingFlags.Instance | BindingFlags.InvokeMethod);
                pdDoc = Invoke(avDoc, "GetPDDoc", BindingFlags.Instance | BindingFlags.InvokeMethod);
                hFile = Invoke(pdDoc, "GetFileName", BindingFlags.Instance | BindingFlags.InvokeMethod);
                if (hFile != null)
                {
                    string filepath = hFile.ToString();
                    // Converts a path like /C/Docs/a.pdf to C:\Docs\a.pdf, with group name a.pdf;
                    // a path not starting with a slash yields null.
                    if (filepath.StartsWith(@"/"))
                    {
                        filepath = filepath.Substring(1, 1) + ":" + filepath.Substring(2);
                        filepath = filepath.Replace('/', '\\');
                        retVal = new DocumentInfo
                        {
                            DocumentGroupName = Path.GetFileName(filepath),
                            DocumentName = filepath,
                            DocumentType = "Adobe Acrobat document"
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
                // Released in reverse order of acquisition; each is null-checked because an early
                // return or exception can leave later ones unset.
                if (pdDoc != null) Marshal.ReleaseComObject(pdDoc);
                if (avDoc != null) Marshal.ReleaseComObject(avDoc);
                if (hWnd != null) Marshal.ReleaseComObject(hWnd);
                if (acroApp != null) Marshal.ReleaseComObject(acroApp);
            }
            return retVal;
        }

        private static object Invoke(object target, string memberName, BindingFlags invocationFlags, params object[] args)
        {
            // The member is resolved at run time on the object's actual type, so calls on COM
            // objects go through IDispatch.
            return target.GetType().InvokeMember(memberName, invocationFlags, null, target, args);
        }

        #endregion
    }
}
