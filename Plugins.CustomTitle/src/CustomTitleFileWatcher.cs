/*
 * Watches one file path and raises Changed when that file is changed, created, deleted or renamed
 * away, or when its directory is renamed while the file is present. Start builds two
 * FileSystemWatcher instances rooted at the directory above the file's folder: one filtered by the
 * file name across subdirectories, and one unfiltered that reports only renames. Stop disposes
 * both. Start, Stop and the non-rename handler share one lock, so that handler sees either a live
 * watcher or null.
 */
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Monitors a file for any modifications.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        private readonly object _startStopLockObject = new object();
        /// <summary>
        /// It starts as an empty delegate, so notifyListeners can invoke it without a null check.
        /// Removing subscribers leaves that empty handler in place.
        /// </summary>
        private EventHandler _mChanged = delegate { };
        private FileSystemWatcher? _watcher;
        private FileSystemWatcher? _parentWatcher;
        private readonly string _filePath, _fileName, _directoryPath, _parentPath;

        public event EventHandler Changed
        {
            add
            {
                EventHandler eh;
                var foundEventHandler = _mChanged;
                do
                {
                    eh = foundEventHandler;
                    // If another thread swapped the delegate between the read and the exchange,
                    // the loop retries, so concurrent adds and removes never drop a handler.
                    foundEventHandler = System.Threading.Interlocked.CompareExchange(ref _mChanged, (EventHandler)System.Delegate.Combine(eh, value), eh);
                } while (foundEventHandler != eh);
            }
            remove
            {
                EventHandler eh;
                var foundEventHandler = _mChanged;
                do
                {
                    eh = foundEventHandler;
                    foundEventHandler = System.Threading.Interlocked.CompareExchange(ref _mChanged, (EventHandler)System.Delegate.Remove(eh, value), eh);
                } while (foundEventHandler != eh);
            }
        }

        public CustomTitleFileWatcher(string path)
        {
            _filePath = path;
            _fileName = Path.GetFileName(path);
            _directoryPath = Path.GetDirectoryName(path)!;
            // Both watchers are rooted one level above the file's folder, so a rename of that
            // folder is visible. For C:\a\b\t.txt, _directoryPath is C:\a\b and _parentPath is
            // C:\a.
            _parentPath = Path.GetDirectoryName(_directoryPath)!;
        }

        /// <summary>
        /// Begins monitoring the specified file. If currently monitoring
        /// another file, then <see cref="Stop()"/> is called first.
        /// </summary>
        public void Start()
        {
            lock (_startStopLockObject)
            {
                try
                {
                    // Stop takes the same lock again, which Monitor allows on the owning thread.
                    Stop();
                    _watcher = new FileSystemWatcher(_parentPath, _fileName);
                    _watcher.Changed += onFileChanged;
                    _watcher.Created += onFileChanged;
                    _watcher.Deleted += onFileChanged;
                    _watcher.Renamed += onFileChanged;
                    // This lets the name filter reach the file inside its folder below
                    // _parentPath.
                    _watcher.IncludeSubdirectories = true;
                    _watcher.EnableRaisingEvents = true;
                    _parentWatcher = new FileSystemWatcher(_parentPath);
                    _parentWatcher.Renamed += onFileChanged;
                    _parentWatcher.IncludeSubdirectories = true;
                    _parentWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // Failures, such as a parent directory that does not exist, are logged and
                    // swallowed, so the watchers may be only partly set up.
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
            }
        }

        /// <summary>
        /// Stops monitoring the file.
        /// </summary>
        public void Stop()
        {
            lock (_startStopLockObject)
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Changed -= onFileChanged;
                    _watcher.Created -= onFileChanged;
                    _watcher.Deleted -= onFileChanged;
                    _watcher.Renamed -= onFileChanged;
                    _watcher.Dispose();
                    _watcher = null;
                }

                if (_parentWatcher != null)
                {
                    _parentWatcher.EnableRaisingEvents = false;
                    _parentWatcher.Renamed -= onFileChanged;
                    _parentWatcher.Dispose();
                    _parentWatcher = null;
                }
            }
        }

        private void onFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_startStopLockObject)
            {
                // The name filter matches that file name in any subfolder, so the full-path check
                // keeps only the exact file. The null check drops events that arrive after Stop.
                if (_watcher != null && string.Compare(e.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    notifyListeners();
                }
            }
        }

        /// <summary>
        /// Renames from both watchers land here, without the lock. The branches fire when the
        /// folder is renamed away and the file exists at its new location, when something is
        /// renamed to the folder's path and the file is inside it, or when the file itself is
        /// renamed away.
        /// </summary>
        private void onFileChanged(object sender, RenamedEventArgs e)
        {
            if (string.Compare(e.OldFullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
            {
                notifyListeners();
            }
            else
            if (string.Compare(e.FullPath, _directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)))
            {
                notifyListeners();
            }
            else
            if (string.Compare(e.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                notifyListeners();
            }
        }

        private void notifyListeners()
        {
            // Handlers run synchronously on the watcher's callback thread. For non-rename events
            // they run while the lock is held.
            _mChanged(this, EventArgs.Empty);
        }
    }
}
