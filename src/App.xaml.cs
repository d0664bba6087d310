/*
 * Starts the notifier as a WPF application. The constructor first builds a dependency container of
 * singletons and makes it the global source for ServiceLocator, so every later
 * ServiceLocator.Current.GetInstance call resolves from that one container. That includes the
 * calls in the two factory overrides, which also use the logger, settings and analytics objects
 * the base class holds. On startup, an instance that finds another one running shuts down;
 * otherwise it awaits the set-up of the downloaded-files notifications.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommonServiceLocator;
using Microsoft.Extensions.DependencyInjection;
using MSAppNS;
using MSAppNS.AppMode;
using MSAppNS.Installations;
using MSAppNS.Localization;
using MSAppNS.Logging;
using MSAppNS.Partners;
using MSAppNS.TagManager;
using MSAppNS.TagManager.Providers;
using MSAppNS.TagManager.Providers.ActivationNotifications;
using MSAppNS.TagManager.Providers.Promotions;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.TagManager.Providers.ReceivedFilesNotification;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using Quarefen.Notifications.ActivationNotifications;
using Quarefen.Notifications.PurchaseNotification;
using QuareFen.Configuration.Installer;
using QuareFen.Core;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Diagnostics;
using QuareFen.Localization.Resources;
using QuareFen.MSConnect;
using QuareFen.Modules;
using QuareFen.Notifications.Firebase;
using QuareFen.Telemetry;
using QuareFen.Telemetry.SentryIO;
using QuareFen.Wpf.Utils;

namespace Quarefen.Notifications;

/// <summary>The notifier: the start fills the container that <see cref="ServiceLocator"/> serves, then the base class starts the notifications.</summary>
public partial class App : NotifierApplicationBase
{
    /// <summary>
    /// Used only as the product name of the ActivationNotificationProduct registered in
    /// CreateServices.
    /// </summary>
    private const string ProductName = "Quarefen Office";
    /// <summary>
    /// Passed as the last argument to every PurchaseNotificationService that
    /// CreatePurchaseNotificationService builds.
    /// </summary>
    private const int PurchaseNotificationDelayInSeconds = 60;

    /// <summary>
    /// The first base argument ends in the current Windows user name, so each user of the machine
    /// gets a different value.
    /// </summary>
    public App()
        : base("Quarefen.Notifier." + Environment.UserName, "Notifier", "telemetry.quarefen.example")
    {
        // Built once and never rebuilt, so each singleton registered by type is created on its
        // first request and then shared.
        var provider = CreateServices().BuildServiceProvider();
        // CommonServiceLocator calls this delegate on every ServiceLocator.Current access, so each
        // access gets a new thin wrapper over the same provider and the same singletons.
        ServiceLocator.SetLocatorProvider(() => new ServiceProviderLocator(provider));
    }

    /// <summary>
    /// Also handed to every PurchaseNotificationService that CreatePurchaseNotificationService
    /// builds.
    /// </summary>
    protected override IEnumerable<string> ProductApps => OfficeSuiteApplications.AppNames;

    protected override string BalloonNotificationIconPath => "/Assets/NotificationIcon.png";

    /// <summary>
    /// As an async void override, this returns to WPF at the first incomplete await, and an
    /// exception thrown after that point is raised on the dispatcher's synchronization context.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // base.OnStartup has already run at this point, so a second instance still does the base
        // start-up work before it shuts down.
        if (IsAlreadyRunning())
        {
            // The return keeps a shutting-down instance from setting up notifications.
            Shutdown();
            return;
        }

        await SetupDownloadedFilesNotifications();
    }

    /// <summary>
    /// The abandoned-purchase configuration resolves to the single TagManagerConfiguration
    /// instance, and the application mode resolves to the ApplicationMode singleton; an
    /// unregistered type would fail through ServiceProviderLocator.
    /// </summary>
    protected override PurchaseNotificationServiceBase CreatePurchaseNotificationService() =>
        new PurchaseNotificationService(sharedSettingsRepository, ServiceLocator.Current.GetInstance<IAbandonedPurchaseConfigProvider>(), ga4Analytics,
            ServiceLocator.Current.GetInstance<IApplicationMode>(), ProductApps, PurchaseNotificationDelayInSeconds);

    /// <summary>
    /// The folder paths pass through unchanged, and the configuration provider is the same
    /// TagManagerConfiguration instance that backs the other configuration interfaces.
    /// </summary>
    protected override ReceivedFilesNotificationService CreateReceivedFilesNotificationService(IReadOnlyCollection<string> folderPaths) =>
        new(folderPaths, logger, ga4Analytics, ServiceLocator.Current.GetInstance<IReceivedFilesNotificationConfigProvider>());

    /// <summary>
    /// Only lists registrations and resolves nothing. Instance registrations (the settings
    /// repository, the activation product and the tag manager configuration) are constructed right
    /// here, and the container does not dispose instances it did not create.
    /// </summary>
    private static ServiceCollection CreateServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILogger, Logger>();
        services.AddSingleton<ITelemetry, LogTelemetry>();
        services.AddSingleton<IProcessRegistry, ProcessRegistry>();
        services.AddSingleton<IInstallDataRegistries, QuarefenRegistries>();
        services.AddSingleton<MSConnectService>();
        // This factory makes the interface resolve to the concrete MSConnectService singleton; a
        // second type registration would create a separate instance.
        services.AddSingleton<IMSConnectService>(provider => provider.GetRequiredService<MSConnectService>());
        services.AddSingleton<ISharedSettingsRepository>(new SharedSettingsRepository(PathConstants.SharedSettingsDirectory));
        services.AddSingleton<IApplicationMode, ApplicationMode>();
        services.AddSingleton<IAppResourcesProvider, AppResourcesProvider>();
        services.AddSingleton<IGA4Analytics, GA4Analytics>();
        services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
        services.AddSingleton<ActivationNotificationEvaluator>();
        services.AddSingleton<ActiveNotificationGate>();
        // The lambda reads the message each time it is invoked, not once at registration.
        services.AddSingleton(new ActivationNotificationProduct(ProductName, () => SharedStrings.FileNeverOpenedNotificationMessage));
        services.AddSingleton<OfficeSuite.ApplicationShutDownDisposables>();
        services.AddSingleton<IDispatcher, WpfDispatcher>();
        services.AddSingleton<FirebaseLoggerFactory>();
        services.AddSingleton<IPartnerProvider, PartnerProvider>();

        // This one object is registered under seven interfaces, so all seven resolve to the same
        // instance and share its state.
        var tagManager = new TagManagerConfiguration();
        services.AddSingleton<IFireBaseConfig>(tagManager);
        services.AddSingleton<IFileNeverOpenedNotificationConfigProvider>(tagManager);
        services.AddSingleton<IFileNeverSavedNotificationConfigProvider>(tagManager);
        services.AddSingleton<IHabitNotificationConfigProvider>(tagManager);
        services.AddSingleton<IPromotionsVersionConfigProvider>(tagManager);
        services.AddSingleton<IAbandonedPurchaseConfigProvider>(tagManager);
        services.AddSingleton<IReceivedFilesNotificationConfigProvider>(tagManager);
        return services;
    }

    /// <summary>
    /// Adapts the Microsoft container to CommonServiceLocator. The base class GetInstance wraps a
    /// failing lookup in an ActivationException.
    /// </summary>
    private sealed class ServiceProviderLocator(IServiceProvider provider) : ServiceLocatorImplBase
    {
        /// <summary>
        /// The key is not used, so a keyed request gets the plain registration of the type;
        /// GetRequiredService throws when the type is not registered.
        /// </summary>
        protected override object DoGetInstance(Type serviceType, string key) => provider.GetRequiredService(serviceType);

        /// <summary>
        /// Returns an empty sequence, not an error, when nothing is registered for the type.
        /// </summary>
        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => provider.GetServices(serviceType);
    }
}
