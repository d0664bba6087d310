/*
 * A WPF application base for a background notifier process, which subclasses complete by supplying
 * product apps, an icon path and two service factories. Startup sets up logging and telemetry and
 * stops early if another instance holds the single-instance lock. Otherwise it wires the shared
 * settings, the UI language and the connect service, and starts the purchase notification service.
 * When the connect service reports that its initialization is finished, promotions, activation
 * notifications and Firebase notifications start. Settings subscriptions start or stop the
 * received-files service, or shut the app down and relaunch it after a language change. Exit tears
 * everything down.
 */
using CommonServiceLocator;

using QuareFen.Configuration.Installer;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;
using QuareFen.MSConnect;
using QuareFen.Notifications.Firebase;
using QuareFen.Telemetry;
using QuareFen.Telemetry.SentryIO;
using QuareFen.Windows;
using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.Localization;
using MSAppNS.Partners;
using MSAppNS.Promotions;
using MSAppNS.Settings;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using MSAppNS.TagManager.Providers.Promotions;
using MSAppNS.Utils;
using MSAppNS.Utils.Analytics;
using MSAppNS.Utils.Logger;

using OfficeSuite.Notifier;
using OfficeSuite.Settings;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using ILogger = QuareFen.Core.Contracts.Interfaces.ILogger;
using Quarefen.Notifications.ActivationNotifications;
using Quarefen.Notifications.Promotions;
using Quarefen.Notifications.PurchaseNotification;
using Microsoft.Extensions.DependencyInjection;

namespace Quarefen.Notifications;

/// <summary>
/// Subclasses supply the abstract members; the base class owns startup order, settings reactions,
/// exception reporting and teardown.
/// </summary>
public abstract class NotifierApplicationBase : Application
{
    private readonly string applicationName;
    private readonly string telemetryHost;
    /// <summary>
    /// Passed to both the activation notification services and the promotions manager.
    /// </summary>
    protected abstract IEnumerable<string> ProductApps { get; }
    /// <summary>
    /// Shared by the balloon notifications of the activation services and the promotions manager.
    /// </summary>
    protected abstract string BalloonNotificationIconPath { get; }
    /// <summary>
    /// Single-instance holder. It is disposed and set to null in Deinitialize, so later calls to
    /// IsAlreadyRunning cannot use it.
    /// </summary>
    private ServiceApplication _serviceApp;
    /// <summary>
    /// Created and initialized in OnStartup before ITelemetry is resolved, and disposed
    /// last-but-one in OnExit.
    /// </summary>
    private TelemetryRuntime? telemetryRuntime;

    protected ILogger logger;
    protected ITelemetry telemetry;
    protected ISharedSettingsRepository sharedSettingsRepository;
    protected IGA4Analytics ga4Analytics;
    private IApplicationMode applicationMode;

    /// <summary>
    /// Stays empty until SetupDownloadedFilesNotifications runs. While it is empty, the
    /// downloaded-files setting is treated as off.
    /// </summary>
    private IReadOnlyList<string> watchedFolders = [];
    /// <summary>
    /// Null means not running. The settings handler uses this to avoid starting a second instance.
    /// </summary>
    private ReceivedFilesNotificationService? receivedFilesNotificationService;

    protected Quarefen.Notifications.PurchaseNotification.PurchaseNotificationServiceBase purchaseNotificationService;
    /// <summary>
    /// Starts empty. SetupActivationNotifications only fills it while it is still empty, so the
    /// services are created at most once.
    /// </summary>
    private IReadOnlyList<ActivationNotificationService> activationNotificationServices = [];

    private PromotionsManager? _promotionsManager;

    private LanguageSettings? languageSettings;
    private IDisposable? uiLanguageChangedSubscription;
    /// <summary>
    /// Language code captured at startup. LanguageChanged compares new settings against it to
    /// decide whether to relaunch.
    /// </summary>
    private string? _appLanguageLangCode;

    private FirebaseNotifications? firebaseNotifications;

    /// <summary>
    /// Set only by LanguageChanged and read in Deinitialize to start a new copy of the process.
    /// </summary>
    private bool shouldRelaunch;

    /// <summary>
    /// The three exception handlers are attached here and detached again in Deinitialize.
    /// </summary>
    protected NotifierApplicationBase(string instanceName, string applicationName, string telemetryHost)
    {
        _serviceApp = new ServiceApplication(instanceName);
        this.applicationName = applicationName;
        this.telemetryHost = telemetryHost;

        AppDomain.CurrentDomain.UnhandledException
            += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException
            += TaskScheduler_UnobservedTaskException;
        DispatcherUnhandledException
            += NotifierApplicationBase_DispatcherUnhandledException;
    }

    /// <summary>
    /// Order matters here: the logger must be set up before ILogger is resolved, and the telemetry
    /// runtime must be initialized before ITelemetry is resolved.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        SetupLogger();

        this.logger = ServiceLocator.Current.GetInstance<ILogger>();
        var telemetryRuntimeParameters = new TelemetryRuntimeParameters(applicationName, telemetryHost,
            DeploymentTypeDetector.DeploymentType.GetDeploymentTypeName(), (arg) => true);

        this.telemetryRuntime = new TelemetryRuntime(telemetryRuntimeParameters);
        telemetryRuntime.Init();

        this.telemetry = ServiceLocator.Current.GetService<ITelemetry>();

        // Everything below runs only in the first instance. A second instance leaves the settings,
        // language and notification fields unset.
        if (!IsAlreadyRunning())
        {
            // These two resolves keep nothing. They only make the locator construct the instances.
            ServiceLocator.Current.GetInstance<IProcessRegistry>();
            AppConfiguration.PrintConfigurationInLog();

            ServiceLocator.Current.GetInstance<IInstallDataRegistries>();

            MSConnectService msConnectService = ServiceLocator.Current.GetService<MSConnectService>();
            // The handler is attached before InitAsync is called below, so the finished event
            // cannot be raised before anyone listens.
            msConnectService.InitFinished += MsConnectInitFinished;

            MSConnectLanguageProvider msConnectLanguageProvider = new();

            sharedSettingsRepository = ServiceLocator.Current.GetInstance<ISharedSettingsRepository>();
            this.applicationMode = ServiceLocator.Current.GetInstance<IApplicationMode>();

            IAppResourcesProvider appResourcesProvider = ServiceLocator.Current.GetInstance<IAppResourcesProvider>();
            var uiLanguageDefinitions = new UILanguageDefinitions();

            languageSettings = new LanguageSettings(sharedSettingsRepository);
            var uiLanguageStore = new UILanguageStore(uiLanguageDefinitions, languageSettings);
            CultureSelector cultureSelector = new CultureSelector(uiLanguageStore, uiLanguageDefinitions, appResourcesProvider, logger, this.telemetry);
            // The selected UI culture is mapped to the language code the connect service expects,
            // with a fallback inside GetLanguageOrDefault.
            var uiLanguage = cultureSelector.Select();
            var langCodeMSConnect = msConnectLanguageProvider.GetLanguageOrDefault(uiLanguage);
            this.ga4Analytics = ServiceLocator.Current.GetInstance<IGA4Analytics>();
            // Not awaited. Startup continues while initialization runs, and MsConnectInitFinished
            // later starts promotions, activation and Firebase notifications.
            msConnectService.InitAsync(langCodeMSConnect);

            // The app keeps running with no windows open and ends only through an explicit
            // Shutdown, such as the one in LanguageChanged.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Exit += App_Exit;

            base.OnStartup(e);

            // Callbacks are posted to the startup synchronization context. The returned
            // subscription is disposed in Deinitialize.
            uiLanguageChangedSubscription = sharedSettingsRepository.SubscribeForNotifications<IUILanguageDetails>(LanguageChanged, SynchronizationContext.Current);

            // Read back from the store after selection, so the recorded code matches what the
            // store holds.
            this._appLanguageLangCode = uiLanguageStore.GetLanguage().LangCode;
            logger.LogInfo($"Start with Language: {_appLanguageLangCode}");

            sharedSettingsRepository.SubscribeForNotifications<IGeneralOfficeSettings>(GeneralOfficeSettings_PropertiesChanged, SynchronizationContext.Current);

            // The subclass creates the service through its factory, and it is started immediately.
            this.purchaseNotificationService = this.CreatePurchaseNotificationService();
            this.purchaseNotificationService.Start();
            this.logger.LogInfo($"Abondoned Purchase Notification Service Started");
        }
    }

    protected abstract PurchaseNotificationServiceBase CreatePurchaseNotificationService();
    protected abstract ReceivedFilesNotificationService CreateReceivedFilesNotificationService(IReadOnlyCollection<string> folderPaths);

    /// <summary>
    /// Both conditions are required. With no resolvable folders, or with the setting off, no
    /// received-files service is created.
    /// </summary>
    protected async Task SetupDownloadedFilesNotifications()
    {
        watchedFolders = GetWatchedFolderPaths();

        if (watchedFolders.Count > 0 && GetReceiveNotificationForDownloadedFiles())
        {
            await TryStartReceivedFilesNotificationService();
        }
    }

    /// <summary>
    /// Builds the list of folders to watch. Folders whose path cannot be resolved are skipped, and
    /// repeats are dropped without regard to case. For example, if Downloads and
    /// DownloadsOrUserProfile resolve to the same path, only the first entry is kept.
    /// </summary>
    private static IReadOnlyList<string> GetWatchedFolderPaths()
    {
        var knownFolders = new[]
        {
            KnownFolder.Browser,
            KnownFolder.Documents,
            KnownFolder.Downloads,
            KnownFolder.DocumentsOrUserProfile,
            KnownFolder.DownloadsOrUserProfile,
        };

        var results = new List<string>();
        string path;
        foreach (var knownFolder in knownFolders)
        {
            if (KnownFolders.TryGetPath(knownFolder, out path)
                && !results.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                results.Add(path);
            }
        }

        return results;
    }

    /// <summary>
    /// Also gated on the custom-notifications config flag. If the flag is off, the field stays null
    /// and a later settings change will try again.
    /// </summary>
    private async Task TryStartReceivedFilesNotificationService()
    {
        if (AppConfiguration.CustomNotificationsEnabled)
        {
            receivedFilesNotificationService = CreateReceivedFilesNotificationService(watchedFolders);
            await receivedFilesNotificationService.Start();
            logger.LogInfo($"Received Files Notification Service Started for folders {string.Join(", ", watchedFolders)}");
        }
    }

    /// <summary>
    /// Runs only when no services exist yet, the deployment type is the store one, and custom
    /// notifications are enabled. It builds three services, one per notification type. They share
    /// the evaluator, gate, product and settings, but each gets its own config provider and config
    /// getter delegate.
    /// </summary>
    private void SetupActivationNotifications()
    {
        if (activationNotificationServices.Count == 0 && DeploymentTypeDetector.DeploymentType == QuareFen.Platform.DeploymentType.MicrosoftStore
            && AppConfiguration.CustomNotificationsEnabled)
        {
            IFileNeverOpenedNotificationConfigProvider fileNeverOpenedNotificationConfigProvider = ServiceLocator.Current.GetInstance<IFileNeverOpenedNotificationConfigProvider>();
            IFileNeverSavedNotificationConfigProvider fileNeverSavedNotificationConfigProvider = ServiceLocator.Current.GetInstance<IFileNeverSavedNotificationConfigProvider>();
            IHabitNotificationConfigProvider habitNotificationConfigProvider = ServiceLocator.Current.GetInstance<IHabitNotificationConfigProvider>();
            IDateTimeProvider dateTimeProvider = ServiceLocator.Current.GetInstance<IDateTimeProvider>();
            var activationNotificationEvaluator = ServiceLocator.Current.GetInstance<ActivationNotificationEvaluator>();
            var activeNotificationGate = ServiceLocator.Current.GetInstance<ActiveNotificationGate>();
            var activationNotificationProduct = ServiceLocator.Current.GetInstance<ActivationNotificationProduct>();

            activationNotificationServices =
            [
                new ActivationNotificationService(
                    ActivationNotificationType.FileNeverOpenedNotification,
                    activationNotificationEvaluator,
                    activeNotificationGate,
                    activationNotificationProduct,
                    BalloonNotificationIconPath,
                    fileNeverOpenedNotificationConfigProvider,
                    fileNeverOpenedNotificationConfigProvider.GetFileNeverOpenedNotificationConfig,
                    sharedSettingsRepository,
                    applicationMode,
                    dateTimeProvider,
                    ga4Analytics,
                    ProductApps,
                    logger),
                new ActivationNotificationService(
                    ActivationNotificationType.FileNeverSavedNotification,
                    activationNotificationEvaluator,
                    activeNotificationGate,
                    activationNotificationProduct,
                    BalloonNotificationIconPath,
                    fileNeverSavedNotificationConfigProvider,
                    fileNeverSavedNotificationConfigProvider.GetFileNeverSavedNotificationConfig,
                    sharedSettingsRepository,
                    applicationMode,
                    dateTimeProvider,
                    ga4Analytics,
                    ProductApps,
                    logger),
                new ActivationNotificationService(
                    ActivationNotificationType.HabitNotification,
                    activationNotificationEvaluator,
                    activeNotificationGate,
                    activationNotificationProduct,
                    BalloonNotificationIconPath,
                    habitNotificationConfigProvider,
                    habitNotificationConfigProvider.GetHabitNotificationConfig,
                    sharedSettingsRepository,
                    applicationMode,
                    dateTimeProvider,
                    ga4Analytics,
                    ProductApps,
                    logger),
            ];

            // Services are started in list order: never-opened, never-saved, then habit.
            foreach (ActivationNotificationService activationNotificationService in activationNotificationServices)
            {
                activationNotificationService.Start();
            }

            logger.LogInfo("Activation Notification Services Started");
        }
    }

    /// <summary>
    /// Reacts only to changes of the downloaded-files property. Enabled with no service running
    /// starts one. Disabled stops and clears it. Enabled while already running does nothing. An
    /// empty watched-folder list counts as disabled.
    /// </summary>
    private async void GeneralOfficeSettings_PropertiesChanged(IEnumerable<string> propertyNames)
    {
        if (propertyNames.Any(p => p == nameof(MSAppNS.Settings.IGeneralOfficeSettings.ReceiveNotificationForDownloadedFiles)))
        {
            var receiveNotificationForDownloadedFilesEnabled = GetReceiveNotificationForDownloadedFiles() && watchedFolders.Count > 0;

            if (receiveNotificationForDownloadedFilesEnabled && receivedFilesNotificationService is null)
            {
                await TryStartReceivedFilesNotificationService();
            }
            else if (!receiveNotificationForDownloadedFilesEnabled)
            {
                receivedFilesNotificationService?.Stop();
                receivedFilesNotificationService = null;
                logger.LogInfo($"Received Files Notification Service Stopped for folders {string.Join(", ", watchedFolders)}");
            }
        }
    }

    /// <summary>
    /// Teardown runs first, then the application-wide shutdown disposables are disposed; a null
    /// result from the locator is skipped.
    /// </summary>
    private void App_Exit(object sender, ExitEventArgs e)
    {
        Deinitialize();

        ServiceLocator.Current.GetInstance<OfficeSuite.ApplicationShutDownDisposables>()?.Dispose();
    }

    /// <summary>
    /// Virtual so subclasses can add their own cleanup. It can run from both the
    /// unhandled-exception handler and App_Exit.
    /// </summary>
    protected virtual void Deinitialize()
    {
        // The null check and reset let a second call skip disposing the single-instance holder
        // again.
        if (_serviceApp is not null)
        {
            _serviceApp.Dispose();
            _serviceApp = null!;
        }

        uiLanguageChangedSubscription?.Dispose();

        this.purchaseNotificationService?.Dispose();

        foreach (var activationNotificationService in activationNotificationServices)
        {
            activationNotificationService.Dispose();
        }

        AppDomain.CurrentDomain.UnhandledException
            -= CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException
            -= TaskScheduler_UnobservedTaskException;

        DispatcherUnhandledException
            -= NotifierApplicationBase_DispatcherUnhandledException;
        Exit -= App_Exit;

        // Starts a new process from the current executable's path, with no arguments. Any failure
        // is only logged.
        if (shouldRelaunch)
        {
            try
            {
                var fileName = Process.GetCurrentProcess().MainModule!.FileName;
                Process.Start(new ProcessStartInfo()
                {
                    FileName = fileName,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)      //the process could be protected
            {
                logger.LogError("Failed to relaunch application.", ex);
            }
        }
    }

    /// <summary>
    /// Exceptions are logged and sent as telemetry. Non-exception objects are reported through
    /// their string form. Deinitialize then runs, including a relaunch if one was requested.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            this.logger.LogError(ex);
            this.telemetry.SendException(ex, isFatal: false);
        }
        else
        {
            this.logger.LogError(e.ExceptionObject.ToString());
            this.telemetry.SendMessage(e.ExceptionObject.ToString(), SeverityLevel.Error, isFatal: false);
        }

        Deinitialize();
    }

    /// <summary>
    /// Logs and reports the error as non-fatal. Handled is left untouched, so the dispatcher's
    /// default handling still applies.
    /// </summary>
    private void NotifierApplicationBase_DispatcherUnhandledException(object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        this.logger.LogError(e.Exception);
        this.telemetry.SendException(e.Exception, isFatal: false);
    }

    /// <summary>
    /// Logs and reports the error as non-fatal. SetObserved is not called, so the runtime's default
    /// handling is unchanged.
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        this.logger.LogError(e.Exception);
        this.telemetry.SendException(e.Exception, isFatal: false);
    }

    /// <summary>
    /// Reads a fresh settings snapshot on every call instead of caching the value.
    /// </summary>
    private bool GetReceiveNotificationForDownloadedFiles()
    {
        var generalOfficeSettings = sharedSettingsRepository.Read<IGeneralOfficeSettings>();
        return generalOfficeSettings.ReceiveNotificationForDownloadedFiles;
    }

    /// <summary>
    /// Promotions start directly on the raising thread. Activation setup is posted asynchronously
    /// to the application dispatcher. Firebase setup failures are caught, logged and reported, so
    /// they do not escape to the code that raised the event.
    /// </summary>
    private void MsConnectInitFinished(object? sender, EventArgs e)
    {
        var msConnectService = ServiceLocator.Current.GetInstance<IMSConnectService>();
        StartPromotionsIfAllowed(msConnectService);
        Dispatcher.BeginInvoke(SetupActivationNotifications);

        try
        {
            // The logger field is replaced with a freshly resolved instance before it is handed to
            // Firebase.
            logger = ServiceLocator.Current.GetService<ILogger>();
            var fireBaseConfigProvider = ServiceLocator.Current.GetInstance<IFireBaseConfig>();
            var dispatcher = ServiceLocator.Current.GetService<IDispatcher>();
            var firebaseLoggerFactory = ServiceLocator.Current.GetService<FirebaseLoggerFactory>();
            
            firebaseNotifications = new(logger, dispatcher, fireBaseConfigProvider, firebaseLoggerFactory, msConnectService, sharedSettingsRepository);
            firebaseNotifications.Setup();
        }
        catch (Exception ex)
        {
            var logMessage = "Failed to setup firebase notifications:";
            logger.LogError(logMessage, ex);
            telemetry.SendException(logMessage, ex);
        }
    }

    /// <summary>
    /// Promotions are allowed unless the partner check reports the one excluded partner.
    /// </summary>
    private bool ArePromotionsAllowed()
    {
        var allowPromotions = true;

        if (allowPromotions)
        {
            allowPromotions = !IsAsusPartner();
        }

        return allowPromotions;
    }

    /// <summary>
    /// Returns false when the partner provider cannot supply a partner name.
    /// </summary>
    private bool IsAsusPartner()
    {
        var partnerProvider = ServiceLocator.Current.GetInstance<IPartnerProvider>();
        return partnerProvider.TryProvide(out PartnerName partnerName) && partnerName == PartnerName.Asus;
    }

    /// <summary>
    /// When promotions are allowed, builds a pipeline from the settings service, an XML serializer
    /// for the promotions file and a downloader, then starts the manager. OnExit stops the manager.
    /// </summary>
    private void StartPromotionsIfAllowed(IMSConnectService msConnectService)
    {
        var allowPromotions = ArePromotionsAllowed();
        if (allowPromotions)
        {
            var promotionsConfigProvider = ServiceLocator.Current.GetInstance<IPromotionsVersionConfigProvider>();
            var dispatcher = ServiceLocator.Current.GetInstance<IDispatcher>();

            var promotionsSettingsService = new PromotionsSettingsService(sharedSettingsRepository);
            var promotionsSerializer = new PromotionsXmlSerializer(PathConstants.PromotionsFileName, msConnectService);
            var promotionsDownloader = new PromotionsDownloader(promotionsSerializer, msConnectService);

            _promotionsManager = new PromotionsManager(BalloonNotificationIconPath, ProductApps, sharedSettingsRepository, ga4Analytics, applicationMode, msConnectService, promotionsConfigProvider,
                promotionsSettingsService, promotionsDownloader, dispatcher, telemetry);

            _promotionsManager.Start();
        }
    }

    /// <summary>
    /// Relaunches only when the new code is not a case-insensitive prefix of the startup code. For
    /// example, with startup code "en-US", a new "en" matches and nothing happens, while "de" sets
    /// shouldRelaunch and shuts down. A null on either side is ignored.
    /// </summary>
    private void LanguageChanged(IEnumerable<string> propertiesChanged)
    {
        if (propertiesChanged.Any(propertyName => propertyName == nameof(ILanguageSettings.LanguageDetails.LangCode)))
        {
            logger.LogInfo($"Settings UserLanguage changed: {nameof(ILanguageSettings.LanguageDetails.LangCode)}");
            var languageCode = languageSettings.LanguageDetails.LangCode;
            if (languageCode != null && _appLanguageLangCode != null && !_appLanguageLangCode.StartsWith(languageCode, StringComparison.OrdinalIgnoreCase))
            {
                shouldRelaunch = true;
                logger.LogInfo($"Language changed. Old language: {_appLanguageLangCode}. New language: {languageCode}. Shutting down...");
                // Shutdown raises Exit, which runs App_Exit and then Deinitialize, and
                // Deinitialize reads shouldRelaunch.
                Shutdown();
            }
        }
    }

    /// <summary>
    /// Relies on the logger already being resolved, which OnStartup does before calling this.
    /// </summary>
    protected bool IsAlreadyRunning()
    {
        if (_serviceApp.IsAlreadyRunning())
        {
            logger.LogInfo("Already running.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// base.OnExit raises the Exit event first, so App_Exit and Deinitialize run before these
    /// remaining services are stopped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);

        receivedFilesNotificationService?.Stop();
        receivedFilesNotificationService = null;

        _promotionsManager?.Stop();

        telemetryRuntime?.Dispose();

        firebaseNotifications?.Dispose();
    }

    /// <summary>
    /// Debug logging in release builds and time measurement logging are both controlled by app
    /// configuration flags.
    /// </summary>
    private void SetupLogger()
    {
        MSLog.Setup(AppConfiguration.WriteDebugLogsInRelease, AppConfiguration.LogTimeMeasurement);
    }
}
