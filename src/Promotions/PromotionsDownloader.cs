/*
 * Refreshes the local promotions and their toast images, then signals when any downloaded
 * promotion has not been shown yet. The synchronizer is built from the connect service's API, the
 * injected serializer and a new logger, and it does the actual sync. The sync result gives the
 * downloaded and obsolete promotions. On Windows 10 or later, each unshown promotion's image is
 * saved under the toast image directory with the promotion Id as its file name, and the files of
 * obsolete promotions are deleted by the same name. Image failures are logged and swallowed, while
 * exceptions from the sync reach the caller.
 */
using QuareFen.Logging;
using QuareFen.MSConnect;

using MSAppNS;
using MSAppNS.Logging;
using MSAppNS.Promotions;
using MSAppNS.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quarefen.Notifications.Promotions;

public class PromotionsDownloader : IPromotionsDownloader
{
    private static readonly string TAG = nameof(PromotionsDownloader);

    private readonly PromotionsXmlSerializer _promotionsSerializer;
    private readonly PromotionsSynchronizer _promotionsSynchronizer;

    public PromotionsDownloader(
        PromotionsXmlSerializer promotionsSerializer,
        IMSConnectService msConnectService)
    {
        _promotionsSerializer = promotionsSerializer ?? throw new ArgumentNullException(nameof(promotionsSerializer));
        _promotionsSynchronizer = new PromotionsSynchronizer(
            msConnectService.Api,
            _promotionsSerializer,
            new Logger());
    }

    public event EventHandler NewPromotionsDownloaded;

    protected void OnNewPromotionsAvailable(EventArgs args) => NewPromotionsDownloaded?.Invoke(this, args);

    public async Task DownloadPromotionsCoreAsync(CancellationToken cancellationToken)
    {
        // Sync exceptions are not caught here, so they propagate to whoever awaited this method.
        var result = await _promotionsSynchronizer.Sync(cancellationToken);

        // Only image handling depends on the OS check; the event below can still fire on older
        // systems.
        if (Windows10Detector.IsWindows10OrHigher())
        {
            // Images are fetched one after another, and a failed image does not stop the rest.
            await DownloadPromotionsImages(result.DownloadedPromos.Where(promo => !promo.IsPresented).ToList());
            RemoveObsoletePromotionsImages(result.ObsoletePromos);
        }

        if (result.DownloadedPromos.Any(promotion => !promotion.IsPresented))
        {
            OnNewPromotionsAvailable(EventArgs.Empty);
        }
    }

    private void RemoveObsoletePromotionsImages(IEnumerable<Promotion> promotions)
    {
        foreach (var promotion in promotions)
        {
            try
            {
                // Uses the same Id-based path that the download step writes to.
                File.Delete(Path.Combine(PathConstants.ToastImageLocalDirectory, promotion.Id));
            }
            catch
            {
                Log.WriteRelease(TAG, "Promotion notification image delete failed.");
            }
        }
    }

    private async Task DownloadPromotionsImages(IEnumerable<Promotion> promotions)
    {
        foreach (var promotion in promotions)
        {
            var imagePath = Path.Combine(PathConstants.ToastImageLocalDirectory, promotion.Id);
            await TrySaveImageLocally(promotion.Payload.ToastImageUri, imagePath);
        }
    }

    /// <summary>
    /// Returns false instead of throwing, so one bad URL or disk error only logs a message.
    /// </summary>
    private async Task<bool> TrySaveImageLocally(string imageUrl, string filePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            EnsureDirectoryCreated(directory);

            // A new HttpClient is created and disposed for each image.
            using (var client = new HttpClient())
            using (var s = await client.GetStreamAsync(imageUrl))
            using (var fs = new FileStream(Path.Combine(directory, filePath), FileMode.Create))
            {
                // FileMode.Create overwrites any existing image for the same Id.
                await s.CopyToAsync(fs);
            }

            return true;
        }
        catch
        {
            Log.WriteRelease(TAG, "Promotion notification image download failed.");
            return false;
        }
    }

    private void EnsureDirectoryCreated(string directory)
    {
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
