/*
 * Decides when to fetch promotions and shows them once they arrive. Start hooks the downloader's
 * event and the version config's Changed event, then runs a first check. A check compares the
 * version from the config provider with the last stored version, downloads only when the new one
 * is greater, and stores the new version only after the download finishes. A network failure arms
 * a one-shot timer that re-runs the check on the dispatcher. An interlocked flag lets only one
 * check run at a time, and triggers that arrive during a check are dropped rather than queued.
 */
using Quarefen.Notifications.Notifications;

using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Logging;
using QuareFen.MSConnect;
using QuareFen.Telemetry;

using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.Promotions;
using MSAppNS.TagManager.Providers.Promotions;
using MSAppNS.Utils.Analytics;

using OfficeSuite.MSConnect.Exceptions;
using OfficeSuite.Settings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Quarefen.Notifications.Promotions;

public class PromotionsManager
{
    private static readonly string TAG = nameof(PromotionsManager);

    private readonly IPromotionsDownloader _promotionsDownloader;
    private readonly PromotionsPresenter _promotionsPresenter;
    private readonly IPromotionsVersionConfigProvider _promotionsVersionConfigProvider;
    private readonly IPromotionsSettingsService _promotionsSettingsService;
    private readonly IDispatcher _dispatcher;
    private readonly ITelemetry _telemetry;
    /// <summary>
    /// 0 means idle and 1 means a check is in progress. It is only changed through Interlocked.
    /// </summary>
    private volatile int _isCheckPromotionsVersionRunning;
    private Timer _retryTimer;

    public PromotionsManager(
        string balloonIconPath,
        IEnumerable<string> productApps,
        ISharedSettingsRepository sharedSettingsRepository,
        IGA4Analytics ga4Analytics,
        IApplicationMode applicationMode,
        IMSConnectService msConnectService,
        IPromotionsVersionConfigProvider promotionsVersionProvider,
        IPromotionsSettingsService promotionsSettingsService,
        IPromotionsDownloader promotionsDownloader,
        IDispatcher dispatcher,
        ITelemetry telemetry)
    {
        // This serializer is shared only with the presenter; the downloader is injected with its
        // own.
        var promotionsSerializer = new PromotionsXmlSerializer(
            PathConstants.PromotionsFileName,
            msConnectService);

        _promotionsPresenter = new PromotionsPresenter(
            new PromotionNotificationFactory(balloonIconPath, msConnectService),
            promotionsSerializer,
            productApps,
            sharedSettingsRepository,
            ga4Analytics,
            applicationMode);
        _promotionsDownloader = promotionsDownloader;
        _promotionsVersionConfigProvider = promotionsVersionProvider;
        _promotionsSettingsService = promotionsSettingsService;
        _dispatcher = dispatcher;
        _telemetry = telemetry;
    }

    public void Start()
    {
        // The handler is attached before the first check so that a download started by that check
        // can still raise its event here.
        _promotionsDownloader.NewPromotionsDownloaded += PromotionsDownloader_NewPromotionsDownloaded;
        _promotionsVersionConfigProvider.Changed += TagManagerChanged;
        DownloadPromotionsIfNeeded();
    }

    public void Stop()
    {
        _promotionsVersionConfigProvider.Changed -= TagManagerChanged;
        _promotionsDownloader.NewPromotionsDownloaded -= PromotionsDownloader_NewPromotionsDownloaded;
        // Cancels a pending retry so that no check runs after Stop.
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    private void TagManagerChanged(object sender, EventArgs e)
    {
        DownloadPromotionsIfNeeded();
    }

    /// <summary>
    /// Because the method is async void, every exception is caught inside, and the outer finally
    /// always clears the flag.
    /// </summary>
    private async void DownloadPromotionsIfNeeded()
    {
        // CompareExchange returns the old value. A result of 1 means another check already holds
        // the flag, so this call exits without doing anything.
        if (Interlocked.CompareExchange(ref _isCheckPromotionsVersionRunning, 1, 0) == 1)
        {
            return;
        }
        try
        {
            try
            {
                var lastKnownVersion = _promotionsSettingsService.LastKnownMSConnectPromotionsVersion;
                var msConnectPromotionsVersion = _promotionsVersionConfigProvider.GetMsConnectPromotionsVersion();

                // For example, with a stored version of 3, a remote version of 4 downloads and
                // stores 4, while a remote version of 3 or lower does nothing.
                if (msConnectPromotionsVersion > lastKnownVersion)
                {
                    Log.WriteRelease(TAG, $"Promotions version changed: {lastKnownVersion} -> {msConnectPromotionsVersion}. Downloading promotions.");
                    await _promotionsDownloader.DownloadPromotionsCoreAsync(CancellationToken.None);
                    // If the download throws, the version is not stored, so the next trigger tries
                    // again.
                    _promotionsSettingsService.SetLastKnownMSConnectPromotionsVersion(msConnectPromotionsVersion);
                }
            }
            catch (ServerUnavailableException ex)
            {
                Log.WriteRelease(TAG, $"Failed to download promotions due to network error: {ex}");
                // Only server-unavailable errors get an automatic retry; the other failures wait
                // for the next config change.
                ScheduleRetry();
            }
            catch (InvalidOperationException ex)
            {
                Log.WriteRelease(TAG, $"Failed to check promotions version: {ex}");
            }
            catch (IOException ex)
            {
                Log.WriteRelease(TAG, $"Failed to check promotions version: {ex}");
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and also sent to telemetry.
                Log.WriteRelease(TAG, ex.ToString());
                Log.WriteRelease(TAG, "Promotions download failed.");
                _telemetry.SendException(TAG, ex);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _isCheckPromotionsVersionRunning, 0);
        }        
    }

    protected virtual void ScheduleRetry()
    {
        // A period of Timeout.InfiniteTimeSpan makes the timer fire once, after the configured
        // number of minutes.
        _retryTimer = new Timer(
            _ =>
            {
                RetryCheckPromotionsVersion();
            },
            null,
            TimeSpan.FromMinutes(AppConfiguration.PromotionsRetryIntervalInMinutes),
            Timeout.InfiniteTimeSpan);
    }

    private void RetryCheckPromotionsVersion()
    {
        // The timer callback runs on a pool thread, so the retry is marshalled through the
        // dispatcher. There the timer is cleared before the check runs.
        _dispatcher.Invoke(() =>
        {
            _retryTimer?.Dispose();
            _retryTimer = null;
            DownloadPromotionsIfNeeded();
        });
    }

    private void PromotionsDownloader_NewPromotionsDownloaded(object sender, EventArgs e)
    {
        // Presentation is marshalled to the dispatcher because the download event can be raised
        // from a background continuation.
        _dispatcher.Invoke(() =>
        {
            _promotionsPresenter.PresentPromotions();
        });
    }
}
