/*
 * Turns a window title into a tracked document by per-process regular-expression rules, reloaded
 * whenever either rules file changes. Both watchers call LoadRules, which replaces the whole rule
 * array at once, while CheckForProcess and GetDocumentInfo read whichever array is current. A
 * title match can become a full path through the recent-file retriever, with per-window caches
 * limiting how often that runs. Without a path, the document is grouped under the process name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Takes the document from the window title by the rules of the user's rules file (in the content
/// folder) and of a rules file beside the assembly. A rule is one line: the process name, a tab,
/// and a regular expression over the title whose first group is the document; # starts a comment.
/// With the recent-file lookup on, the file named in the title becomes its full path.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.A_DOCUMENT_IS_OPENED)]
public class CustomTitleRetreiver : DocumentRetreiverBase, IDisposable
{
    private const string RulesFileName = "CustomTitleRules.txt";
    private const string DocumentType = "Custom title";

    private readonly string _localRulesFilePath;
    private readonly string _assemblyRulesFilePath;
    private readonly JumpListRecentFileRetriever _recentFileRetriever;
    private readonly CustomTitleFileWatcher[] _watchers;
    private readonly LruCache<int, RecentFileCache> _recentFileCaches = new(12, TimeSpan.FromHours(4));
    /// <summary>
    /// Volatile and swapped as a whole array, so readers see either the old or the new rule set,
    /// never a half-built one.
    /// </summary>
    private volatile Rule[] _rules = [];

    public CustomTitleRetreiver(string assemblyDir, string contentDir, JumpListRecentFileRetriever recentFileRetriever)
    {
        _localRulesFilePath = Path.Combine(contentDir, RulesFileName);
        _assemblyRulesFilePath = Path.Combine(assemblyDir, RulesFileName);
        _recentFileRetriever = recentFileRetriever;
        _watchers = new[] { _localRulesFilePath, _assemblyRulesFilePath }.Select(path =>
        {
            var watcher = new CustomTitleFileWatcher(path);
            watcher.Changed += (_, _) => LoadRules();
            watcher.Start();
            return watcher;
        }).ToArray();
        // The first load runs after both watchers have started; a missing file simply contributes
        // no rules.
        LoadRules();
    }

    public string GetLocalRulesFilePath() => _localRulesFilePath;

    protected override bool CheckForProcess(ApplicationInfo application) =>
        _rules.Any(rule => rule.IsFor(application));

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        // Rules are tried in file order, the user's file first, and the first successful match
        // wins. For the rule "notepad" with "^(.*) - Notepad$", the title "a.txt - Notepad" gives
        // "a.txt". A pattern without a group gives an empty value, which the next check turns into
        // null.
        var fileName = _rules.Where(rule => rule.IsFor(application))
            .Select(rule => rule.Title.Match(application.WindowTitle ?? string.Empty))
            .FirstOrDefault(match => match.Success)?.Groups[1].Value;
        if (string.IsNullOrEmpty(fileName))
            return null;

        return GetRecentFileDocument(application, fileName) ?? new DocumentInfo
        {
            DocumentGroupName = application.ProcessName,
            DocumentName = fileName,
            DocumentType = DocumentType
        };
    }

    /// <summary>
    /// The full path of the file from the program's recent-file list, cached per window; after
    /// the failures that RecentFileCache allows the window is not looked up again.
    /// </summary>
    private DocumentInfo GetRecentFileDocument(ApplicationInfo application, string fileName)
    {
        if (!_recentFileRetriever.IsEnabled)
            return null;

        var windowHandle = (int)application.WindowHandle;
        var cache = _recentFileCaches.GetValueOrDefault(windowHandle);
        if (cache == null)
            _recentFileCaches[windowHandle] = cache = new RecentFileCache();
        var cached = cache.GetOrClearFromCache(application);
        // A cached document or an exhausted retry count ends the lookup here.
        if (cached != null || cache.CheckJumpListFileRetryExceeded(false))
            return cached;

        try
        {
            var path = _recentFileRetriever.GetRecentFilePath(windowHandle, fileName);
            if (path != null)
            {
                var document = new DocumentInfo
                {
                    DocumentGroupName = Path.GetDirectoryName(path),
                    DocumentName = path,
                    DocumentType = DocumentType
                };
                cache.Cache(application, document);
                return document;
            }
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }

        // Reached after a null path or a caught exception; unlike the early check, this call
        // passes no argument.
        cache.CheckJumpListFileRetryExceeded();
        return null;
    }

    private void LoadRules()
    {
        try
        {
            // File.ReadAllLines runs lazily inside ReadRules during ToArray, so an unreadable file
            // throws here and is logged, and the previous rules stay in place.
            _rules = new[] { _localRulesFilePath, _assemblyRulesFilePath }.Where(File.Exists).SelectMany(ReadRules).ToArray();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static IEnumerable<Rule> ReadRules(string path)
    {
        foreach (var line in File.ReadAllLines(path))
        {
            // Blank lines and lines whose first non-space character is # are comments.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
                continue;
            // Splits at the first tab only, so tabs inside the pattern stay part of it.
            var parts = line.Split('\t', 2);
            Regex title;
            try
            {
                title = new Regex(parts[1]);
            }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
            {
                ApplicationLog.WriteInfo("Skipped the rule \"{0}\" in \"{1}\": {2}", line, path, ex.Message);
                continue;
            }
            yield return new Rule(parts[0].Trim(), title);
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
            watcher.Stop();
    }

    private sealed record Rule(string ProcessName, Regex Title)
    {
        /// <summary>
        /// Process names match without regard to case. The name from the file was trimmed; the
        /// pattern was not.
        /// </summary>
        public bool IsFor(ApplicationInfo application) =>
            string.Equals(ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase);
    }
}
