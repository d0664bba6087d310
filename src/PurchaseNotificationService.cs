/*
 * Supplies the base purchase-notification service with the notification it should show, styled
 * from the running WPF application's resources; all construction arguments pass straight through,
 * so only the visual creation differs from the base.
 */
using System.Collections.Generic;
using System.Windows;
using MSAppNS.AppMode;
using MSAppNS.TagManager.Providers.PurchaseNotification;
using MSAppNS.Utils.Analytics;
using OfficeSuite.Settings;
using Quarefen.Notifications.PurchaseNotification;

namespace Quarefen.Notifications;

/// <summary>The notifier's abandoned purchase notification, in the application's purchase notification style.</summary>
public sealed class PurchaseNotificationService : PurchaseNotificationServiceBase
{
    /// <summary>
    /// Adds no state or checks of its own; every argument goes to the base unchanged.
    /// </summary>
    public PurchaseNotificationService(ISharedSettingsRepository settingsRepository, IAbandonedPurchaseConfigProvider abandonedPurchaseConfigProvider,
        IGA4Analytics ga4Analytics, IApplicationMode applicationMode, IEnumerable<string> productNames, int purchaseNotificationDelay)
        : base(settingsRepository, abandonedPurchaseConfigProvider, ga4Analytics, applicationMode, productNames, purchaseNotificationDelay)
    {
    }

    /// <summary>
    /// Needs a running application with a "PurchaseNotificationStyle" Style resource in scope:
    /// FindResource throws when the key is missing, and the cast fails if that resource isn't a
    /// Style.
    /// </summary>
    protected override PurchaseNotificationBase CreatePurchaseNotification() =>
        new() { Style = (Style)Application.Current.FindResource("PurchaseNotificationStyle") };
}
