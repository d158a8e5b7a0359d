/*
 * Defines the service-layer status enums: OTG transfer outcomes, license and subscription states,
 * and issue categories and severities.
 */
using CylaRex.Models.Buddy;
using CylaRex.Models.Components;
using CylaRex.Models.Structures;
using System.Collections.Concurrent;

namespace CylaRex.Services
{
    public enum OtgStatus
    {
        Success,
        NoDevice,
        PermissionDenied,
        NotPrepared,
        CompileError,
        TransferFailed,
        NotSupported
    }

    public enum LicenseStatus
    {
        Authorized,
        DemoValid,
        DemoExpired,
        InvalidOrMissing
    }

    public enum SubscriptionBlockReason
    {
        /// <summary>
        /// None is the first member, so a default-initialized value means no block.
        /// </summary>
        None,
        ClockTampered,
        OfflineGraceExpired,
        PromoExpired,
        NoSubscription
    }

    public enum IssueCategory { Code, Circuit, Compatibility }
    public enum IssueSeverity { Error, Warning, Info }
}
