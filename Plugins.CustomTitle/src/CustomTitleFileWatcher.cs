/*
 * Raises a Changed event when one specific file path is created, changed, deleted or renamed, or
 * when a rename involving its containing directory leaves the file name present there. Start
 * builds two FileSystemWatcher instances rooted one level above the file's directory. One is
 * filtered to the file name and handles content and lifetime events. The other has no filter and
 * handles only renames. Both handlers narrow the raw events by comparing full paths
 * case-insensitively before invoking the subscribers.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        #region Fields (Private)
        /// <summary>
        /// Objekt zur Synchronisation der Zugriffe.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Field for the event handler.
        /// </summary>
        private EventHandler _onChanged = (s, e) => { };

        /// <summary>
        /// Referenz auf das interne System-FileSystemWatcher-Object.
        /// </summary>
        private FileSystemWatcher _fileWatcher;

        /// <summary>
        /// Referenz auf das interne System-FileSystemWatcher-Object.
        /// </summary>
        private FileSystemWatcher _directoryWatcher;

        private readonly string _path;
        private readonly string _fileName;
        private readonly string _directory;
        private readonly string _parentDirectory;
        #endregion

        #region Construction / Destruction
        public CustomTitleFileWatcher(string path)
        {
            _path = path;
            _directory = Path.GetDirectoryName(path);
            // Example: for C:\a\b\t.txt, _directory is C:\a\b and _parentDirectory is C:\a. For a
            // file at a drive root the parent is null, so the watcher constructors in Start throw
            // and the error is only logged.
            _parentDirectory = Path.GetDirectoryName(_directory);
            _fileName = Path.GetFileName(path);
        }
        #endregion

        #region Methods (Public)
        /// <summary>
        /// Starten der Überwachung.
        /// </summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                try
                {
                    // Disposes watchers from an earlier Start so that repeated calls do not leave
                    // two sets raising events. The lock is reentrant, so Stop's own lock does not
                    // block here.
                    Stop();
                    // With IncludeSubdirectories, the name filter also matches same-named files in
                    // sibling folders; OnFileWatcherEvent discards those.
                    _fileWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
                    _fileWatcher.Changed += OnFileWatcherEvent;

                    _fileWatcher.Renamed += OnFileWatcherEvent;
                    // Without a filter, it reports renames of the containing directory itself as
                    // well as renames beneath it.
                    _directoryWatcher = new FileSystemWatcher(_parentDirectory);
                    _directoryWatcher.Renamed += OnFileWatcherRenamed;

                    _fileWatcher.Created += OnFileWatcherEvent;

                    _fileWatcher.Deleted += OnFileWatcherEvent;
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.EnableRaisingEvents = true;

                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Stoppen der Überwachung.
        /// </summary>
        public void Stop()
        {
            lock (_syncRoot)
            {
                if (_fileWatcher != null)
                {
                    // Raising is switched off before the handlers are detached and the watcher is
                    // disposed.
                    _fileWatcher.EnableRaisingEvents = false;

                    _fileWatcher.Changed -= OnFileWatcherEvent;
                    _fileWatcher.Renamed -= OnFileWatcherEvent;
                    _fileWatcher.Created -= OnFileWatcherEvent;
                    _fileWatcher.Deleted -= OnFileWatcherEvent;
                    _fileWatcher.Dispose();
                    _fileWatcher = null;
                }
                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;
                    _directoryWatcher.Renamed -= OnFileWatcherRenamed;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Triggered when the path is changed.
        /// </summary>
        public event EventHandler? Changed
        {
            add
            {
                EventHandler? initialValue;
                EventHandler? currentValue = _onChanged;
                do
                {
                    initialValue = currentValue;
                    // Combines the current chain with value and swaps it in only if no other
                    // thread has replaced _onChanged in the meantime. Otherwise CompareExchange
                    // returns the newer chain, and the loop retries with it.
                    currentValue = Interlocked.CompareExchange(ref _onChanged!, initialValue + value, initialValue);
                }
                while (initialValue != currentValue);
            }
            remove
            {
                EventHandler? initialValue;
                EventHandler? currentValue = _onChanged;
                do
                {
                    initialValue = currentValue;
                    currentValue = Interlocked.CompareExchange(ref _onChanged!, initialValue - value, initialValue);
                }
                while (initialValue != currentValue);
            }
        }

        #region Methods (Private)
        /// <summary>
        /// Behandelt Ereignisse der überwachten Datei.
        /// </summary>
        /// <param name="sender">Der Sender des Ereignisses.</param>
        /// <param name="e">Die Event-Parameter des Ereignisses.</param>
        private void OnFileWatcherEvent(object sender, FileSystemEventArgs e)
        {
            lock (_syncRoot)
            {
                // The null check drops events still arriving after Stop has cleared the watcher.
                // The path check drops matches such as C:\a\c\t.txt when watching C:\a\b\t.txt.
                if (_fileWatcher != null && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Subscribers run while _syncRoot is held, so a Start or Stop call from
                    // another thread waits for them.
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Behandelt Umbenennungen im übergeordneten Verzeichnis.
        /// </summary>
        /// <param name="sender">Der Sender des Ereignisses.</param>
        /// <param name="e">Die Event-Parameter des Ereignisses.</param>
        private void OnFileWatcherRenamed(object sender, RenamedEventArgs e)
        {
            // Runs without the lock. It fires when the directory is renamed away and the file
            // exists under the new name, when a folder is renamed to the directory's path and
            // holds the file, or when the file itself is renamed away.
            if (string.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
                string.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
                string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        /// <summary>
        /// Aufrufen des Event-Handlers für die Änderung des Pfades.
        /// </summary>
        private void OnChanged()
        {
            // _onChanged starts as an empty handler, so it can be invoked without a null check
            // even when nothing has subscribed.
            _onChanged(this, EventArgs.Empty);
        }
        #endregion
    }
}
