/*
 * Holds a user's subscription tier and expiry and derives whether paid features are active.
 */
namespace CylaRex.Models
{
    public enum SubscriptionTier
    {
        Free = 0,
        Basic = 1,
        Advanced = 2,
    }

    public class SubscriptionInfo
    {
        public SubscriptionTier Tier { get; set; } = SubscriptionTier.Free;
        public DateTime? ExpiryDate { get; set; }
        public bool HasCurriculumAccess { get; set; }
        public string? ActivePromoCode { get; set; }

        /// <summary>
        /// Free is never active; a paid tier is active when it has no expiry or its expiry is still
        /// later than DateTime.UtcNow.
        /// </summary>
        public bool IsActive => Tier != SubscriptionTier.Free &&
            (ExpiryDate == null || ExpiryDate > DateTime.UtcNow);

        public bool IsBasicOrHigher => IsActive && Tier >= SubscriptionTier.Basic;
        public bool IsAdvanced => IsActive && Tier == SubscriptionTier.Advanced;
    }
}
