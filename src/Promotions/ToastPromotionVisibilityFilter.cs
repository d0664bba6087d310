/*
 * Decides whether a promotion may be shown now: it must be unpresented and active and match the
 * version and edition, with the premium rule checked only for premium users.
 */
using MSAppNS.Promotions;
using System;

namespace Quarefen.Notifications.Promotions
{
    public class ToastPromotionVisibilityFilter
    {
        public bool Filter(Promotion promotion, Version version, string edition, bool isPremium)
        {
            var filter = new PromotionVisibilityRules();

            // The && chain stops at the first rule that fails.
            return !promotion.IsPresented &&
                filter.IsPromotionActive(promotion) &&
                filter.IsPromotionVisibleForVersion(promotion, version) &&
                filter.IsPromotionVisibleForEdition(promotion, edition) &&
                (!isPremium || filter.IsPromotionVisibleForPremium(promotion));
        }
    }
}
