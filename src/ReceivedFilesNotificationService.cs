/*
 * Watches a set of folders and shows one pop-up for the newest suitable file that arrives. Start
 * lists the existing files into a cache on a pool thread, then creates a FileSystemWatcher for
 * each folder that exists. Watcher events go to the UI dispatcher, where each restarts a
 * one-second wait timer, so a burst of changes causes a single rescan. The rescan compares the
 * disk with the cache, shows or updates the notification and arms its dismiss timer. Open, close
 * and settings commands record analytics and launch the module, and Stop disposes watchers, timers
 * and any visible pop-up.
 */
using Quarefen.Notifications.PurchaseNotification;
using QuareFen.Modules;
using QuareFen.Windows;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Timer = System.Timers.Timer;
using QuareFen.Core.Contracts.Interfaces;
using NativeWrappers;
using QuareFen.Logging;
using MSAppNS.TagManager.Providers.ReceivedFilesNotification;
using MSAppNS.InstanceRunner;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;
using MSAppNS.MSConnect;
using MSAppNS.Installations;
using QuareFen.Platform;
using ApplcationsExtensions;
using System.Threading;
using OfficeSuite.MSConnect;

namespace Quarefen.Notifications
{
    public class ReceivedFilesNotificationService : CustomNotificationService
    {
        /// <summary>
        /// Name of a system-wide event. When another process has created it, PDF-type files are
        /// treated as unsuitable, so no notification is shown for them.
        /// </summary>
        public const string PDFExtraHandlesDownloadNotificationsEventName = "PDFExtraHandlesDownloadNotificationsEvent";

        /// <summary>
        /// Quiet period in milliseconds that must pass after the last watcher event before the
        /// folders are rescanned.
        /// </summary>
        private const int waitIntervalMs = 1000;

        /// <summary>
        /// Built by Initialize and set to null by DisposeFileWatchers, so it holds a list only
        /// while the service runs.
        /// </summary>
        private List<FileSystemWatcher> fileWatchers;
        private readonly IReadOnlyCollection<string> watchedFolderPaths;
        private ICommand OpenCommand;
        private ICommand CloseCommand;
        private ICommand OpenSettingsCommand;

        private ReceivedFilesNotification activeNotification;

        /// <summary>
        /// Paths already seen. A file can raise a notification only while its path is missing from
        /// this set at rescan time. Start replaces it with the startup snapshot and Stop clears it.
        /// </summary>
        private HashSet<string> filePathsCache = new();
        /// <summary>
        /// Created on the first shown notification and reused for every later one. It drives the
        /// auto-dismiss.
        /// </summary>
        private Timer notificationTimer;
        /// <summary>
        /// Debounce timer, created on the first watcher event and restarted by every later event.
        /// </summary>
        private Timer waitTimer;

        /// <summary>
        /// isStarting covers the awaited startup scan and isRunning the live state. isUpdatingCache
        /// stops a rescan from beginning while another is still awaiting its disk scan.
        /// </summary>
        private bool isRunning = false;
        private bool isStarting = false;
        private bool isUpdatingCache = false;

        private readonly ILogger logger;
        private readonly IGA4Analytics ga4Analytics;
        private readonly IReceivedFilesNotificationConfigProvider configProvider;
        private readonly InstallationChecker installationChecker;
        private readonly AppProtocolLauncher protocolLauncher;

        private readonly string MobiOfficeFreeDownloadUrl = "https://docs-suite.example/free-download";
        private readonly string MobiPdfFreeDownloadUrl = "https://reader-app.example/gs/free-download";

        /// <summary>
        /// Stores the folder list without checking it. A folder that does not exist yet is skipped
        /// and picked up by a later rescan once it appears.
        /// </summary>
        public ReceivedFilesNotificationService(IReadOnlyCollection<string> folderPaths,
            ILogger logger,
            IGA4Analytics ga4Analytics,
            IReceivedFilesNotificationConfigProvider configProvider)
            : base(marginBottom: 28, marginRight: 44)
        {
            watchedFolderPaths = folderPaths;

            // Bound to the notification's buttons. The settings command receives the file path as
            // its command parameter.
            OpenCommand = new DelegateCommand(OpenFileInModule);
            CloseCommand = new DelegateCommand(CloseNotificationByUser);
            OpenSettingsCommand = new DelegateCommand<string>(OpenModuleSettings);
            
            this.logger = logger;
            this.ga4Analytics = ga4Analytics;
            this.configProvider = configProvider;
            this.installationChecker = new InstallationChecker(new QuarefenRegistries());
            this.protocolLauncher = new AppProtocolLauncher(logger);
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        public async Task Start()
        {
            void ResetIsStarting()
            {
                isStarting = false;
            }

            // we only want to start the service once
            // we also add protection against calling it before this initial call has completed
            if (isRunning || isStarting)
            {
                return;
            }

            // Set before the await, so a second call during the scan returns early, and so Stop
            // can clear it to abandon the startup.
            isStarting = true;

            try
            {
                // The initial listing runs off the UI thread. Files already present go into the
                // cache and therefore never produce a notification.
                var allFilePaths = await Task.Run(GetAllExistingFilePaths);

                // check if the service was stopped while we waited for the files
                if (!isStarting)
                {
                    return;
                }

                // The cache is replaced before the watchers exist, so the first rescan compares
                // against this snapshot.
                filePathsCache = allFilePaths;
                Initialize();

                isRunning = true;
                Log.WriteRelease(nameof(ReceivedFilesNotificationService), $"Start isRunning is set to {isRunning}");
            }
            catch (Exception e)
            {
                // isRunning is set only after Initialize succeeds, so a failure here leaves the
                // service stopped and a later Start can try again.
                Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                    $"Couldn't retrieve files from {string.Join(", ", watchedFolderPaths)} with exception {e}");
            }
            finally
            {
                ResetIsStarting();
            }
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        public void Stop()
        {
            // if the service is not completely set up, we should stop it so it's not in an inconsistent state 
            isStarting = false;

            if (isRunning)
            {
                isRunning = false;
                Log.WriteRelease(nameof(ReceivedFilesNotificationService), $"Stop isRunning is set to {isRunning}");

                // Clearing the cache means the next Start rebuilds it from a fresh scan.
                filePathsCache.Clear();
                // Disposes the watchers and both timers. The timers are created again on first use
                // after a restart.
                DisposeAll();

                if (activeNotification != null)
                {
                    // this should invoke CloseExistingNotification in case there's an open notification
                    HideNotification(activeNotification);
                    activeNotification = null;
                }
            }
        }

        protected virtual void Initialize()
        {
            // Starts with an empty list. Later rescans extend it through AddMissingFileWatchers.
            fileWatchers = [];
            AddMissingFileWatchers();
        }

        private void AddMissingFileWatchers()
        {
            foreach (var folderPath in watchedFolderPaths)
            {
                // Paths compare case-insensitively, so a folder gets no second watcher when its
                // watcher's Path differs only in case.
                var shouldAddFileWatcher = fileWatchers.Any(fileWatcher =>
                    string.Equals(fileWatcher.Path, folderPath, StringComparison.OrdinalIgnoreCase)) is false;

                // Missing folders are skipped here but retried on every rescan, because
                // RefreshCacheAndNotify calls this method again.
                if (shouldAddFileWatcher && Directory.Exists(folderPath))
                {
                    AddFileWatcher(folderPath);
                }
            }
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void AddFileWatcher(string folderPath)
        {
            try
            {
                // Only name-level changes (create, rename, delete) raise events. Writes to a
                // file's content alone trigger nothing.
                var fileWatcher =
                    new FileSystemWatcher(folderPath)
                    {
                        NotifyFilter = NotifyFilters.FileName
                    };

                fileWatcher.Created += FileWatcher_Created;
                fileWatcher.Renamed += FileWatcher_Renamed;
                fileWatcher.Deleted += FileWatcher_Deleted;
                fileWatcher.Error += FileWatcher_Error;

                // The watcher is listed before it is enabled, so it is disposed with the others
                // even if enabling throws.
                fileWatchers.Add(fileWatcher);

                // Begin watching.
                fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                    $"Couldn't watch {folderPath} with exception {e}");
            }
        }

        protected virtual void DisposeAll()
        {
            DisposeFileWatchers();
            DisposeTimers();
        }

        protected virtual bool ShouldIgnoreExtension(string extension)
        {
            // PDF files are ignored when PDFExtra already shows notifications for them
            return extension.IsSupportedPdfExtraExtension() && CheckIfPdfExtraShowsNotifications();
        }

        /// <summary>
        /// Overridable hooks that decide which files count and which module opens them.
        /// </summary>
        protected virtual bool IsSupportedExtension(string fileExtension) => fileExtension.IsSupportedExtension();

        protected virtual Modules GetModuleByFileType(string extension) => extension.GetMobiProductByExtension();

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        protected virtual async void OpenFileInModule()
        {
            // The path comes from the visible notification. With no notification, or a null or
            // empty path, the click does nothing.
            var fullPath = activeNotification?.FullPath;

            if (string.IsNullOrEmpty(fullPath) is false)
            {
                try
                {
                    ga4Analytics.TrackNotification("ReceivedFilesNotification", "open", GetFolder(fullPath), Path.GetExtension(fullPath));
                    // The notification closes only after opening or the download-page step
                    // completes. If either throws, it stays visible and the error is logged.
                    await HandleOpening(Path.GetExtension(fullPath), module => OpenLocalFile(fullPath, module));

                    CloseNotification();
                }
                catch (Exception e)
                {
                    logger.LogError(e);
                }
            }
        }

        protected virtual void OpenLocalFile(string fullPath, Modules module)
        {
            Runner.OpenLocalFile(fullPath, module);
        }

        private async Task HandleOpening(string fileExtension, Action<Modules> openAction)
        {
            var module = GetModuleByFileType(fileExtension);

            // For Microsoft Store deployments where the module is not installed, a download page
            // opens and openAction is not called. The PDF module gets its own page and every other
            // module the general one.
            if (DeploymentTypeDetector.DeploymentType == DeploymentType.MicrosoftStore && installationChecker.IsMobiProductInstalled(module) is false)
            {
                if (module == Modules.PDF)
                {
                    UriUtils.OpenSafe(MobiPdfFreeDownloadUrl);
                    return;
                }
                
                UriUtils.OpenSafe(MobiOfficeFreeDownloadUrl);
                return;
            }

            openAction(module);
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void ShowNotification(string fullPath)
        {
            if (isRunning) // make sure the notification can be shown
            {
                // A file that arrives while a notification is visible reuses that notification.
                // The path is swapped and the dismiss countdown restarts, so no second pop-up
                // appears.
                if (activeNotification == null)
                {
                    // Read from the config provider on each show, so a changed dismiss time
                    // applies to the next notification.
                    double dismissIntervalMs = GetDismissIntervalMs();

                    activeNotification = CreateNotification(fullPath);
                    ga4Analytics.TrackNotification("ReceivedFilesNotification", "view", GetFolder(fullPath), Path.GetExtension(fullPath));
                    // The timer must exist before StartNotificationTimer runs, and it lives until
                    // DisposeTimers.
                    CreateTimerIfNeeded();
                    ShowNotification(activeNotification);
                    StartNotificationTimer(dismissIntervalMs);
                }
                else
                {
                    this.UpdateNotification(fullPath);
                }
            }
        }

        private void UpdateNotification(string fullPath)
        {
            double dismissIntervalMs = GetDismissIntervalMs();
            try
            {
                // Stopping before the new interval is set restarts the countdown from zero. If any
                // step throws, the reference is dropped, so the next file creates a fresh
                // notification.
                this.notificationTimer.Stop();
                this.activeNotification.FullPath = fullPath;
                this.StartNotificationTimer(dismissIntervalMs);
            }
            catch (Exception e)
            {
                this.activeNotification = null;
                return;
            }
        }

        private ReceivedFilesNotification CreateNotification(string fullPath)
        {
            return new ReceivedFilesNotification()
            {
                FullPath = fullPath,
                OpenCommand = this.OpenCommand,
                CloseCommand = this.CloseCommand,
                OpenSettingsCommand = this.OpenSettingsCommand
            };
        }

        private HashSet<string> GetAllExistingFilePaths()
        {
            var files = new HashSet<string>();

            // A folder that cannot be listed is logged and skipped, so the result holds what the
            // other folders gave. With no readable folder the result is empty.
            foreach (var watchedFolderPath in watchedFolderPaths)
            {
                try
                {
                    // Directory.GetFiles returns only top-level files as full paths, so files in
                    // subfolders are never tracked.
                    files.UnionWith(Directory.GetFiles(watchedFolderPath));
                }
                catch (Exception e)
                {
                    Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                        $"Couldn't retrieve files from {watchedFolderPath} with exception {e}");
                }
            }

            return files;
        }

        private void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            InvokeOnUIThread(WaitForChange);
        }

        private void InvokeOnUIThread(Action action)
        {
            // Watcher and timer callbacks run on pool threads. BeginInvoke queues the action on
            // the WPF dispatcher without waiting, and with no current Application the action is
            // dropped.
            try
            {
                Application.Current?.Dispatcher.BeginInvoke(action);
            }
            catch (Exception e)
            {
                Log.WriteRelease(nameof(ReceivedFilesNotificationService), $"Couldn't dispatch a file change with exception {e}");
            }
        }

        private void WaitForChange()
        {
            // Every create, rename, delete and watcher error ends up here. For example, events at
            // 0, 300 and 700 ms each restart the 1000 ms timer, so one rescan runs at about 1700
            // ms.
            CreateWaitTimerIfNeeded(waitIntervalMs);
            RestartWaitTimer();
        }

        private void RestartWaitTimer()
        {
            // restart the timer to avoid unnecessary cache updates
            this.waitTimer.Stop();
            this.waitTimer.Start();
        }

        private void FileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            InvokeOnUIThread(WaitForChange);
        }

        private void ChangeFinalizedTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Fires once per quiet period because AutoReset is false. The rescan is marshalled to
            // the UI thread.
            InvokeOnUIThread(RefreshCacheAndNotify);
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private async void RefreshCacheAndNotify()
        {
            // A call that arrives while another rescan awaits its disk scan is dropped, not
            // queued.
            if (isRunning && isUpdatingCache is false)
            {
                // Stopping the wait timer keeps a pending timer from starting another rescan right
                // after this one.
                this.waitTimer.Stop();
                // Retries folders that were missing before, or whose watcher could not be created.
                AddMissingFileWatchers();
                isUpdatingCache = true;

                HashSet<string> filesOnDisk;
                try
                {
                    filesOnDisk = await Task.Run(() => GetAllExistingFilePaths());
                }
                catch (Exception exception)
                {
                    Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                        $"Couldn't refresh the received files cache with exception {exception}");
                    return;
                }
                finally
                {
                    // Reset in finally, so a failed scan does not block later rescans.
                    this.isUpdatingCache = false;
                }

                this.filePathsCache.IntersectWith(filesOnDisk); // a deleted file is new again when it comes back
                // Example: cache {a, b} and disk {b, c} leave the cache as {b} and newFiles as
                // [c].
                var newFiles = filesOnDisk.Except(this.filePathsCache).ToList();

                if (newFiles.Count != 0)
                {
                    // Files that vanished, were empty or could not be inspected stay out of the
                    // cache, so a later rescan looks at them again. Unsuitable files are not added
                    // here, so they are cached and not reconsidered.
                    var filesNotToCache = new HashSet<string>();

                    string newestSuitableFile = null;
                    DateTime mostRecentChangeTime = DateTime.MinValue;
                    foreach (var newFile in newFiles)
                    {
                        try
                        {
                            if (this.IsSuitableFile(newFile) is false)
                            {
                                continue;
                            }

                            var fileInfo = new FileInfo(newFile);
                            if (fileInfo.Exists is false) // the file was deleted in the meantime
                            {
                                filesNotToCache.Add(newFile);
                                continue;
                            }

                            if (fileInfo.Length == 0) // empty files should be created by the time we see them, should not be cached
                            {
                                filesNotToCache.Add(newFile);
                                continue;
                            }

                            // We keep only one notification at a time, so if there are multiple files, only the last one will be kept
                            if (fileInfo.LastWriteTimeUtc > mostRecentChangeTime)
                            {
                                mostRecentChangeTime = fileInfo.LastWriteTimeUtc;
                                newestSuitableFile = newFile;
                            }
                        }
                        catch (Exception exception)
                        {
                            filesNotToCache.Add(newFile);
                            Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                                $"Couldn't inspect {newFile} with exception {exception}");
                        }
                    }

                    // Every path on disk is marked as seen except the retry set collected above.
                    this.filePathsCache.UnionWith(filesOnDisk);
                    this.filePathsCache.ExceptWith(filesNotToCache);

                    // At most one notification per rescan, for the newest suitable file. The other
                    // new files are cached without being shown.
                    if(newestSuitableFile != null)
                    {
                        try
                        {
                            this.ShowNotification(newestSuitableFile);
                        }
                        catch (Exception exception)
                        {
                            Log.WriteRelease(nameof(ReceivedFilesNotificationService),
                                $"Couldn't show a notification for {newestSuitableFile} with exception {exception}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private bool IsSuitableFile(string fullPath)
        {
            // Yields null when the attributes cannot be read. Since null == false is false, such a
            // file counts as unsuitable.
            var isHidden = IsHiddenFile(fullPath);
            var extension = Path.GetExtension(fullPath);

            return IsSupportedExtension(extension) && isHidden == false && ShouldIgnoreExtension(extension) is false;
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private bool CheckIfPdfExtraShowsNotifications()
        {
            // Only checks whether the named event exists. The opened handle is disposed at once
            // because it is never waited on.
            var eventExists = EventWaitHandle.TryOpenExisting(PDFExtraHandlesDownloadNotificationsEventName, out var @event);
            if (eventExists)
            {
                @event?.Dispose();
            }
            return eventExists;
        }

        private void FileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            InvokeOnUIThread(WaitForChange);
        }

        private void FileWatcher_Error(object sender, ErrorEventArgs e)
        {
            // On any watcher error the watcher is replaced, and a rescan is scheduled to pick up
            // changes made while it was failing.
            InvokeOnUIThread(() =>
            {
                RestartFileWatcher(sender as FileSystemWatcher);
                WaitForChange();
            });
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void RestartFileWatcher(FileSystemWatcher fileWatcher)
        {
            // Ignored after Stop, when the watcher list is null.
            if (fileWatcher == null || isRunning is false)
            {
                return;
            }

            var fileWatcherPath = fileWatcher.Path;
            Log.WriteRelease(nameof(ReceivedFilesNotificationService), $"Recreating the watcher for {fileWatcherPath}");

            // Removed before it is recreated, so the list holds only the replacement. If
            // recreation fails, the folder gets a watcher again on the next rescan.
            fileWatchers.Remove(fileWatcher);
            DisposeFileWatcher(fileWatcher);

            AddFileWatcher(fileWatcherPath);
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void DisposeFileWatchers()
        {
            foreach (var fileWatcher in fileWatchers)
            {
                DisposeFileWatcher(fileWatcher);
            }

            // Initialize builds a new list on the next Start.
            fileWatchers = null;
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void DisposeFileWatcher(FileSystemWatcher fileWatcher)
        {
            // Each handler is detached so the disposed watcher keeps no reference back to this
            // service.
            fileWatcher.Deleted -= FileWatcher_Deleted;
            fileWatcher.Renamed -= FileWatcher_Renamed;
            fileWatcher.Created -= FileWatcher_Created;
            fileWatcher.Error -= FileWatcher_Error;

            fileWatcher.Dispose();
        }

        private bool? IsHiddenFile(string filePath)
        {
            try
            {
                // Throws when the file is gone or inaccessible. The catch turns that into null.
                var attributes = File.GetAttributes(filePath);
                return attributes.HasFlag(FileAttributes.Hidden);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        private async void OpenModuleSettings(string fullPath)
        {
            // The path is the command parameter, not taken from activeNotification. Analytics are
            // recorded only while a notification is shown, and the notification stays open
            // afterwards.
            if (string.IsNullOrEmpty(fullPath) is false)
            {
                try
                {
                    if (activeNotification != null)
                    {
                        ga4Analytics.TrackNotification("ReceivedFilesNotification", "settings", GetFolder(fullPath), Path.GetExtension(fullPath));
                    }
                    
                    await HandleOpening(Path.GetExtension(fullPath),
                        module => Runner.OpenFileMenuSettings(module));
                }
                catch (Exception e)
                {
                    logger.LogError(e);
                }
            }
        }

        private double GetDismissIntervalMs()
        {
            var dismissIntervalMs = configProvider.GetReceivedFilesNotificationDismissTime().TotalMilliseconds;
            // Example: a 30-day setting is 2,592,000,000 ms, above int.MaxValue (2,147,483,647),
            // so it is clamped to fit System.Timers.Timer's interval limit.
            return Math.Min(dismissIntervalMs, int.MaxValue);
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void CreateTimerIfNeeded()
        {
            if (notificationTimer == null)
            {
                // With AutoReset off, each Start fires once. StartNotificationTimer re-arms the
                // timer for every notification.
                this.notificationTimer = new Timer { AutoReset = false };
                this.notificationTimer.Elapsed += CustomNotificationOnTimer_Elapsed;
            }
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void StartNotificationTimer(double dismissIntervalMs)
        {
            this.notificationTimer.Interval = dismissIntervalMs;
            this.notificationTimer.Start();
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void CreateWaitTimerIfNeeded(double pollIntervalMs)
        {
            if (waitTimer == null)
            {
                // The interval is fixed at creation, and the same timer is reused for every later
                // change.
                waitTimer = new Timer(pollIntervalMs) { AutoReset = false };
                waitTimer.Elapsed += ChangeFinalizedTimer_Elapsed;
            }
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void DisposeTimers()
        {
            // Nulling both timers lets the create-if-needed methods build fresh ones after a
            // restart.
            if (notificationTimer != null)
            {
                notificationTimer.Elapsed -= CustomNotificationOnTimer_Elapsed;
                notificationTimer.Dispose();
                notificationTimer = null;
            }

            if (waitTimer != null)
            {
                waitTimer.Elapsed -= ChangeFinalizedTimer_Elapsed;
                waitTimer.Dispose();
                waitTimer = null;
            }
        }

        private void CustomNotificationOnTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The elapsed callback runs on a pool thread, so the hide step is marshalled and the
            // state is checked again on the UI thread.
            InvokeOnUIThread(() =>
            {
                if (isRunning && activeNotification != null) // Only hide the notification if the command wasn't previously used
                {
                    ga4Analytics.TrackNotification("ReceivedFilesNotification", "dismiss", GetFolder(activeNotification.FullPath), Path.GetExtension(activeNotification.FullPath));
                    notificationTimer.Stop();
                    HideNotification(activeNotification);
                    activeNotification = null;
                }
            });
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void CloseNotificationByUser()
        {
            if (activeNotification != null)
            {
                ga4Analytics.TrackNotification("ReceivedFilesNotification", "close", GetFolder(activeNotification.FullPath), Path.GetExtension(activeNotification.FullPath));
            }
            // Closing goes ahead even when no notification is active. Only the analytics event
            // needs one.
            CloseNotification();
        }

        /// <summary>
        /// This method CAN ONLY BE CALLED ON THE UI THREAD
        /// </summary>
        private void CloseNotification()
        {
            // The dismiss timer stops first so it does not fire again for a notification that is
            // already hidden.
            notificationTimer.Stop();
            HideNotification(activeNotification);
            activeNotification = null;
        }

        private string GetFolder(string fullPath)
        {
            // Returns only the parent folder's name for analytics. For example,
            // C:\Data\Downloads\a.pdf gives Downloads.
            var parentDir = Path.GetDirectoryName(fullPath);
            return Path.GetFileName(parentDir);
        }
    }
}
