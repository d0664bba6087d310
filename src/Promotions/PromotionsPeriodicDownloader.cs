/*
 * Periodically syncs promotions and, on Windows 10 or later, keeps a local copy of each new
 * promotion's toast image, raising NewPromotionsDownloaded when a promotion that has not been
 * presented arrives. Start compares the time since the last recorded download, which is persisted
 * in settings, with the poll interval. If a download is due it runs first and the repeating timer
 * starts afterwards; otherwise the timer starts at once. Each tick downloads only when the full
 * poll interval has passed. Stop sets a flag that keeps a pending first download from starting the
 * timer, then disposes any timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using QuareFen.Logging;
using QuareFen.MSConnect;
using MSAppNS;
using MSAppNS.Logging;
using MSAppNS.Promotions;
using MSAppNS.Utils;
using Timer = System.Timers.Timer;
using System.IO;

namespace Quarefen.Notifications.Promotions
{
    internal class PromotionsPeriodicDownloader
    {
        private static readonly string TAG = "PromotionsPeriodicDownloader";
        /// <summary>
        /// Minimum time between actual downloads, measured from _lastDownloadTime.
        /// </summary>
        private readonly double _pollIntervalMs;
        /// <summary>
        /// How often the timer checks whether a download is due, so a due download starts within
        /// one tick. For example, a 24 hour poll interval is checked every 10 minutes.
        /// </summary>
        private readonly double _timerIntervalMs = TimeSpan.FromMinutes(10).TotalMilliseconds;

        private Timer _promotionsPollTimer;
        private PromotionsXmlSerializer _promotionsSerializer;
        private readonly PromotionsSynchronizer _promotionsSynchronizer;
        private DateTime _lastDownloadTime;
        /// <summary>
        /// Volatile because the continuation after the first download reads it, possibly on another
        /// thread from the one calling Start or Stop.
        /// </summary>
        private volatile bool _isStopped;
        public event EventHandler NewPromotionsDownloaded;

        public PromotionsPeriodicDownloader(PromotionsXmlSerializer promotionsSerializer, double pollIntervalMs, IMSConnectService msConnectService)
        {
            _promotionsSerializer = promotionsSerializer ?? throw new ArgumentNullException(nameof(promotionsSerializer));
            _pollIntervalMs = pollIntervalMs;

            // To avoid looping with and increasing interval of more than 10 minutes
            if (_timerIntervalMs > _pollIntervalMs)
            {
                _timerIntervalMs = _pollIntervalMs;
            }
            _promotionsSynchronizer = new PromotionsSynchronizer(msConnectService.Api, _promotionsSerializer, new Logger());
            // Taken from persisted settings so the wait between downloads carries over from
            // earlier runs.
            _lastDownloadTime = PromotionsSettings.LastPromotionDownloadTime;
        }

        public void Start()
        {
            // If the promotions didn't meet the poll interval they will be downloaded afterwards
            // If the issue is consistant, it should not stop promo notification logic from executing
            _isStopped = false;
            if (ShouldDownloadPromotions())
            {
                // The download catches its own exceptions, so the timer starts after success or
                // failure, unless Stop ran in the meantime.
                DownloadPromotionsAsync().ContinueWith(task => { if (!_isStopped) StartTimer(_timerIntervalMs); });
            }
            else
            {
                StartTimer(_timerIntervalMs);
            }
        }

        public void Stop()
        {
            _isStopped = true;
            // The timer exists only once StartTimer has run, and it may not have run while the
            // first download is still pending.
            _promotionsPollTimer?.Stop();
            _promotionsPollTimer?.Dispose();
        }

        private void OnNewPromotionsAvailable(EventArgs args)
        {
            NewPromotionsDownloaded?.Invoke(this, args);
        }

        private void PollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ShouldDownloadPromotions())
            {
                // The download is not awaited, so the tick returns at once; its errors are logged
                // inside DownloadPromotionsAsync.
                DownloadPromotionsAsync();
            }
        }

        private bool ShouldDownloadPromotions()
        {
            // Example: with a 60 minute poll interval and a download 50 minutes ago, 50 is below
            // 60 and this returns false.
            return (DateTime.UtcNow - _lastDownloadTime).TotalMilliseconds >= _pollIntervalMs;
        }

        private async Task DownloadPromotionsAsync()
        {
            try
            {
                // The time is recorded and saved before the sync, so a failed attempt still waits
                // a full poll interval before the next one.
                _lastDownloadTime = DateTime.UtcNow;
                await PromotionsSettings.SetLastPromotionDownloadTime(_lastDownloadTime);
                await DownloadPromotionsCoreAsync(CancellationToken.None);
            }
            catch (Exception e)
            {
                Log.WriteRelease(TAG, e.ToString());
                Log.WriteRelease(TAG, "Promotions download failed.");
            }
        }

        private async Task DownloadPromotionsCoreAsync(CancellationToken cancellationToken)
        {
            var syncResult = await _promotionsSynchronizer.Sync(cancellationToken);
            
            // Images are only fetched or removed on Windows 10 or higher, but the event below is
            // raised on any version.
            if (Windows10Detector.IsWindows10OrHigher())
            {
                // Only promotions not yet presented get their image fetched.
                await DownloadPromotionsImages(syncResult.DownloadedPromos.Where(promo => !promo.IsPresented).ToList());
                RemoveObsoletePromotionsImages(syncResult.ObsoletePromos);
            }

            // Raised when at least one downloaded promotion has not been presented.
            if (syncResult.DownloadedPromos.Any(promotion => !promotion.IsPresented))
            {
                OnNewPromotionsAvailable(EventArgs.Empty);
            }
        }

        private void RemoveObsoletePromotionsImages(IEnumerable<Promotion> promotions)
        {
            foreach (var promo in promotions)
            {
                try
                {
                    // Images are named by promotion Id, matching DownloadPromotionsImages. A
                    // failed delete is logged and the loop goes on.
                    System.IO.File.Delete(Path.Combine(PathConstants.ToastImageLocalDirectory, promo.Id));
                }
                catch
                {
                    Log.WriteRelease(TAG, "Promotion notification image delete failed.");
                }
            }
        }

        private async Task DownloadPromotionsImages(IEnumerable<Promotion> promotions)
        {
            foreach (var promo in promotions)
            {
                var locallySavedImagePath = Path.Combine(PathConstants.ToastImageLocalDirectory, promo.Id);
                // The result is ignored. A failed image is logged inside and the next promotion
                // still gets its download.
                await TrySaveImageLocally(promo.Payload.ToastImageUri, locallySavedImagePath);
            }
        }

        /// <summary>
        /// Returns true once the copy completes. Any failure in directory creation, the request or
        /// the file write is logged and gives false.
        /// </summary>
        private async Task<bool> TrySaveImageLocally(string imageUrl, string filePath)
        {
            try
            {
                var directory = System.IO.Path.GetDirectoryName(filePath);
                EnsureDirectoryCreated(directory);
                using (var client = new HttpClient())
                {
                    using (var stream = await client.GetStreamAsync(imageUrl))
                    {
                        var packagedSaveLocation = Path.Combine(directory, filePath);
                        // FileMode.Create overwrites an image already saved under the same Id.
                        using (var fileStream = new System.IO.FileStream(packagedSaveLocation, System.IO.FileMode.Create))
                        {
                            await stream.CopyToAsync(fileStream);
                        }
                    }
                }
                return true;
            }
            catch
            {
                Log.WriteRelease(TAG, "Promotion notification image download failed.");
            }
            return false;
        }

        private void EnsureDirectoryCreated(string directory)
        {
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
        }

        private void StartTimer(double pollIntervalMs)
        {
            // AutoReset keeps the timer firing every interval until Stop disposes it.
            _promotionsPollTimer = new Timer(pollIntervalMs)
            {
                AutoReset = true
            };

            _promotionsPollTimer.Elapsed += PollTimer_Elapsed;
            _promotionsPollTimer.Start();
        }
    }
}
