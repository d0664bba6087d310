/*
 * Declares a promotions downloader contract: a cancellable asynchronous download call and an event
 * for newly downloaded promotions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quarefen.Notifications.Promotions
{
    public interface IPromotionsDownloader
    {
        event EventHandler NewPromotionsDownloaded;
        Task DownloadPromotionsCoreAsync(CancellationToken cancellationToken);
    }
}
