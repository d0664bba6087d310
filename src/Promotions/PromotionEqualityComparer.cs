/*
 * Treats two promotions as equal when their Id values are equal, and hashes a promotion by its Id.
 */
using System.Collections.Generic;

namespace Quarefen.Notifications.Promotions;

internal class PromotionEqualityComparer : IEqualityComparer<MSAppNS.Promotions.Promotion>
{
    public bool Equals(MSAppNS.Promotions.Promotion x, MSAppNS.Promotions.Promotion y)
    {
        return x?.Id == y?.Id;
    }

    public int GetHashCode(MSAppNS.Promotions.Promotion promotion)
    {
        return promotion.Id.GetHashCode();
    }
}
