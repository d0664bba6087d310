// Stand-in for the suite's promotions library (MSAppNS.Promotions): the promotions kept in an XML file,
// their synchronization with the served ones, the rules on their own fields that decide who sees them,
// and the notifier's promotions settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OfficeSuite.Settings;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.MSConnect;

namespace MSAppNS.Promotions
{
    public class PromotionPayload
    {
        public string NotificationTitle { get; set; }
        public string NotificationContent { get; set; }
        public string ActionText { get; set; }
        public string ActionUrl { get; set; }
        public string ToastImageUri { get; set; }
    }

    public class Promotion
    {
        public string Id { get; set; }
        public DateTime ActiveFromUtc { get; set; }
        public DateTime ActiveToUtc { get; set; } = DateTime.MaxValue;
        /// <summary>The lowest and highest app versions that see the promotion, none when empty.</summary>
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        /// <summary>The one-off editions that see the promotion, all when empty.</summary>
        public List<string> Editions { get; set; } = new();
        public bool VisibleForPremium { get; set; }
        public bool IsPresented { get; set; }
        public PromotionPayload Payload { get; set; } = new();
    }

    public sealed class PromotionsXmlSerializer
    {
        private static readonly XmlSerializer serializer = new(typeof(List<Promotion>), new XmlRootAttribute("Promotions"));
        private static readonly object fileLock = new();
        private readonly string fileName;

        public PromotionsXmlSerializer(string fileName, IMSConnectService msConnectService)
        {
            this.fileName = fileName;
        }

        public List<Promotion> Read()
        {
            lock (fileLock)
            {
                if (!File.Exists(fileName))
                {
                    return new List<Promotion>();
                }

                using var stream = File.OpenRead(fileName);
                return (List<Promotion>)serializer.Deserialize(stream);
            }
        }

        /// <summary>Reads the promotions, lets <paramref name="modify"/> change them and writes them back.</summary>
        public void Modify(Action<List<Promotion>> modify)
        {
            lock (fileLock)
            {
                var promotions = Read();
                modify(promotions);

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                using var stream = File.Create(fileName);
                serializer.Serialize(stream, promotions);
            }
        }
    }

    public sealed record PromotionsSyncResult(IReadOnlyList<Promotion> DownloadedPromos, IReadOnlyList<Promotion> ObsoletePromos);

    public sealed class PromotionsSynchronizer
    {
        private readonly MSConnectApi api;
        private readonly PromotionsXmlSerializer serializer;
        private readonly ILogger logger;

        public PromotionsSynchronizer(MSConnectApi api, PromotionsXmlSerializer serializer, ILogger logger)
        {
            this.api = api;
            this.serializer = serializer;
            this.logger = logger;
        }

        /// <summary>
        /// Stores the served promotions in place of the stored ones, each keeping whether it was presented.
        /// Returns the promotions that were not stored before, and the stored ones that are no longer served.
        /// </summary>
        public async Task<PromotionsSyncResult> Sync(CancellationToken cancellationToken)
        {
            var served = await api.GetPromotions(cancellationToken);
            List<Promotion> downloaded = null, obsolete = null;

            serializer.Modify(stored =>
            {
                var storedById = stored.ToDictionary(promotion => promotion.Id);
                foreach (var promotion in served)
                {
                    promotion.IsPresented = storedById.TryGetValue(promotion.Id, out var known) && known.IsPresented;
                }

                downloaded = served.Where(promotion => !storedById.ContainsKey(promotion.Id)).ToList();
                obsolete = stored.Where(promotion => served.All(servedPromotion => servedPromotion.Id != promotion.Id)).ToList();

                stored.Clear();
                stored.AddRange(served);
            });

            logger.LogInfo($"Promotions synchronized: {downloaded.Count} new, {obsolete.Count} dropped.");
            return new PromotionsSyncResult(downloaded, obsolete);
        }
    }

    public sealed class PromotionVisibilityRules
    {
        public bool IsPromotionActive(Promotion promotion) =>
            promotion.ActiveFromUtc <= DateTime.UtcNow && DateTime.UtcNow < promotion.ActiveToUtc;

        public bool IsPromotionVisibleForVersion(Promotion promotion, Version version) =>
            (string.IsNullOrEmpty(promotion.MinVersion) || version >= Version.Parse(promotion.MinVersion)) &&
            (string.IsNullOrEmpty(promotion.MaxVersion) || version <= Version.Parse(promotion.MaxVersion));

        public bool IsPromotionVisibleForEdition(Promotion promotion, string edition) =>
            promotion.Editions.Count == 0 || promotion.Editions.Contains(edition, StringComparer.OrdinalIgnoreCase);

        public bool IsPromotionVisibleForPremium(Promotion promotion) => promotion.VisibleForPremium;
    }

    /// <summary>When the promotions were downloaded last, kept in a file of the promotions folder.</summary>
    public static class PromotionsSettings
    {
        public static DateTime LastPromotionDownloadTime =>
            File.Exists(PathConstants.PromotionsDownloadTimeFile)
                ? DateTime.Parse(File.ReadAllText(PathConstants.PromotionsDownloadTimeFile), null, System.Globalization.DateTimeStyles.RoundtripKind)
                : DateTime.MinValue;

        public static async Task SetLastPromotionDownloadTime(DateTime utcTime)
        {
            Directory.CreateDirectory(PathConstants.PromotionsDirectory);
            await File.WriteAllTextAsync(PathConstants.PromotionsDownloadTimeFile, utcTime.ToString("o"));
        }
    }

    public interface IPromotionsSettings
    {
        int LastKnownMSConnectPromotionsVersion { get; set; }
    }

    public interface IPromotionsSettingsService
    {
        int LastKnownMSConnectPromotionsVersion { get; }

        void SetLastKnownMSConnectPromotionsVersion(int version);
    }

    public sealed class PromotionsSettingsService : IPromotionsSettingsService
    {
        private readonly ISharedSettingsRepository settingsRepository;

        public PromotionsSettingsService(ISharedSettingsRepository settingsRepository)
        {
            this.settingsRepository = settingsRepository;
        }

        public int LastKnownMSConnectPromotionsVersion => settingsRepository.Read<IPromotionsSettings>().LastKnownMSConnectPromotionsVersion;

        public void SetLastKnownMSConnectPromotionsVersion(int version) =>
            settingsRepository.ReadWriteAtomic<IPromotionsSettings>(settings => settings.LastKnownMSConnectPromotionsVersion = version);
    }
}
