using System;

namespace CylaRex.Models;

/// <summary>
/// Represents subscription details including tier level and expiration.
/// </summary>
public class SubscriptionInfo
{
    public SubscriptionTier Tier { get; set; } = SubscriptionTier.None;
    public DateTime? ExpiryDate { get; set; } = null;
    public bool HasCurriculumAccess { get; set; } = false;
    public string ActivePromoCode { get; set; } = null;

    /// <summary>
    /// None is never active. A null ExpiryDate means no end date. The expiry is compared with
    /// DateTime.UtcNow, so it must be stored in UTC, or the cutoff shifts by the local offset.
    /// </summary>
    public bool IsActive =>
        Tier != SubscriptionTier.None &&
        (ExpiryDate == null || ExpiryDate > DateTime.UtcNow);

    /// <summary>
    /// This check relies on the numeric order of SubscriptionTier: every tier declared at or after
    /// Basic passes.
    /// </summary>
    public bool IsBasicOrHigher => IsActive && Tier >= SubscriptionTier.Basic;

    public bool IsAdvanced => IsActive && Tier == SubscriptionTier.Advanced;
}
