/*
 * Holds at most one resolved document for the current window and counts failed jump-list lookups.
 * GetOrClearFromCache returns the cached document only while it is up to date, has the same window
 * handle and still matches the application. Otherwise it drops the document and resets the retry
 * counter.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    internal class ApplicationDocumentCache(
        ApplicationInfo applicationInfo,
        DocumentInfo documentInfo,
        DocumentCacheOption documentCacheOption)
        : DocumentCache(applicationInfo, documentInfo, documentCacheOption)
    {
        /// <summary>
        /// Taken from the application at construction, so a later call for another window
        /// invalidates the cache.
        /// </summary>
        public nint WindowHandle { get; set; } = applicationInfo.WindowHandle;

        public bool IsStillValidFor(ApplicationInfo applicationInfo) =>
            IsUpToDate() &&
            applicationInfo.WindowHandle.Equals(WindowHandle)
            && IsMatch(applicationInfo);
    }

    private ApplicationDocumentCache? _fileCache;
    public int _retryCount;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        _fileCache = new ApplicationDocumentCache(
            applicationInfo: applicationInfo,
            documentInfo: documentInfo, documentCacheOption: DocumentCacheOption.A_DOCUMENT_IS_OPENED);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (_fileCache == null)
        {
            return null;
        }

        if (_fileCache.IsStillValidFor(applicationInfo))
        {
            return _fileCache.Document;
        }

        _fileCache = null; //Invalid cache's removed.
        _retryCount = 0;
        return null;
    }

    /// <summary>
    /// Each counting call drops the cached document and adds one, and the result turns true on the
    /// sixth counting call since the last reset. Passing false only reads the count.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            _fileCache = null;
            _retryCount++;
        }

        return _retryCount > 5;
    }
}
