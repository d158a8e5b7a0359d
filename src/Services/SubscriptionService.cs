using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Views;
using Plugin.InAppBilling;
using System.Net.Http.Headers;

namespace CylaRex.Services;

public class SubscriptionService
{
    // ── Product IDs — must match Play Console ────────────────────────────────
    public const string BasicMonthly   = "basic_sub_monthly";
    public const string BasicYearly    = "basic_sub_yearly";
    public const string AdvancedMonthly = "advanced_sub_monthly";
    public const string AdvancedYearly  = "advanced_sub_yearly";

    public static readonly string[] AllProducts =
    {
        BasicMonthly, BasicYearly, AdvancedMonthly, AdvancedYearly
    };

    // ── Limits ────────────────────────────────────────────────────────────────
    public const int BasicMaxProjects = 5;
    public const int BasicMaxChallenges = 3;

    // ── Allowed components per tier ───────────────────────────────────────────
    public static readonly HashSet<string> BasicComponents = new()
    {
        "ArduinoComponent", "Battery9VComponent", "MiniBreadboardComponent", "LedComponent",
        "ResistorComponent", "InfraredComponent", "UltrasonicComponent", "ButtonComponent"
    };

    public static readonly HashSet<string> AdvancedComponents = new()
    {
        "DcMotorComponent", "L298DriverComponent", "ServoMotorComponent",
        "DhtSensorComponent", "RgbLedComponent", "BuzzerComponent", "SmokeSensorComponent",
        "PotentiometerComponent", "LightSensorComponent", "QtrSensorComponent"
    };

    // ── Singleton ─────────────────────────────────────────────────────────────
    private static SubscriptionService? _instance;
    public static SubscriptionService Instance => _instance ??= new SubscriptionService(new FirebaseService());

    private readonly FirebaseService _firebase;
    private SubscriptionInfo _current = new();
    public SubscriptionInfo Current => _current;

    /// <summary>آخر سبب تقييد — يُعاد تعيينه قبل كل محاولة تفعيل.</summary>
    public SubscriptionBlockReason LastBlockReason { get; private set; }

    public SubscriptionService(FirebaseService firebase)
    {
        _firebase = firebase;
        LoadCached();
    }

    // ── Demo Mode (Play Console tester access) ────────────────────────────────
    /// <summary>
    /// Grants full Advanced access in-memory WITHOUT persisting to storage.
    /// The persisted subscription state is restored by ReloadFromCache().
    /// </summary>
    public void SetDemoMode()
    {
        _current = new SubscriptionInfo
        {
            Tier = SubscriptionTier.Advanced,
            HasCurriculumAccess = true,
            ExpiryDate = DateTime.UtcNow.AddYears(10)
        };
        LastBlockReason = SubscriptionBlockReason.None;
    }

    /// <summary>
    /// يُعيد تحميل الحالة المفعّلة من الـ cache بعد SetDemoMode.
    /// </summary>
    public void ReloadFromCache() => LoadCached();

    // ── Cache helpers ─────────────────────────────────────────────────────────
    private void LoadCached()
    {
        int rawTier    = Preferences.Get("sub_tier", (int)SubscriptionTier.None);
        string expiry  = Preferences.Get("sub_expiry", "");
        bool curriculum = Preferences.Get("sub_curriculum", false);
        string promo   = Preferences.Get("sub_promo", "");

        _current = new SubscriptionInfo
        {
            Tier              = (SubscriptionTier)rawTier,
            HasCurriculumAccess = curriculum,
            ActivePromoCode   = string.IsNullOrEmpty(promo) ? null : promo,
        };

        if (DateTime.TryParse(expiry, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            _current.ExpiryDate = parsed;
    }

    private void SaveCached()
    {
        Preferences.Set("sub_tier", (int)_current.Tier);
        Preferences.Set("sub_expiry", _current.ExpiryDate?.ToString("O") ?? "");
        Preferences.Set("sub_curriculum", _current.HasCurriculumAccess);
        Preferences.Set("sub_promo", _current.ActivePromoCode ?? "");
    }

    // ── Sync with Firebase ────────────────────────────────────────────────────
    public async Task RefreshAsync()
    {
        // نُعيد تعيين السبب في بداية كل محاولة ليعكس الحالة الحالية فقط.
        LastBlockReason = SubscriptionBlockReason.None;

        // ── أول دخول بعد التفعيل ─────────────────────────────────────────────
        // إن وُجد كود ترويجي دون طابع زمني محفوظ للحارس، نسجّل وقت السيرفر
        // الآن قبل التحقق.
        if (!string.IsNullOrEmpty(Preferences.Get("sub_promo", ""))
            && string.IsNullOrEmpty(Preferences.Get("sub_guard_ts", "")))
        {
            try
            {
                var (initServerNow, initOk) = await _firebase.GetServerTimeAsync();
                if (initOk) SubscriptionGuard.RecordOnlineCheck(initServerNow);
            }
            catch { /* الشبكة غير متاحة */ }
        }

        // ── العبث بساعة الجهاز ───────────────────────────────────────────────
        // نحاول الحسم مع وقت السيرفر؛ إن تعذّر يبقى الحكم المحلي الصارم.
        // البلاغ يُرسَل دون انتظار.
        if (SubscriptionGuard.IsClockTampered())
        {
            bool recovered = await TryRecoverFromTamperAsync();
            _ = TamperReporter.ReportAsync(DateTime.UtcNow, SubscriptionGuard.LastConfirmedServerUtc, recovered);
            if (!recovered)
            {
                SuspendPromoAccess(SubscriptionBlockReason.ClockTampered);
                return;
            }
        }

        // نتحقق دائماً من Firebase إذا كان الطالب مستخدم كود ترويجي
        // حتى لو كان Tier = Basic (ليتمكن من الحصول على كود جديد)
        if (!string.IsNullOrEmpty(_current.ActivePromoCode))
            await ValidatePromoSubscriptionAsync();
    }

    /// <summary>
    /// يتحقق من صلاحية الاشتراك الترويجي:
    ///   1. سجل اشتراك الجهاز بالكود موجود في Firebase
    ///   2. تاريخ الانتهاء يُقارَن بوقت السيرفر لا بساعة الجهاز
    ///   3. دون اتصال وبعد انتهاء مهلة العمل دون إنترنت → إيقاف الوصول
    /// </summary>
    private async Task ValidatePromoSubscriptionAsync()
    {
        string deviceId  = FirebaseService.GetOrCreateDeviceId();
        string promoCode = _current.ActivePromoCode ?? "";
        try
        {
            var (serverTime, online) = await _firebase.GetServerTimeAsync();
            if (!online) throw new InvalidOperationException("offline");
            var (exists, expiry, owner) = await _firebase.GetPromoSubscriptionAsync(deviceId, promoCode);

            if (exists && expiry.HasValue)
            {
                if (expiry.Value > serverTime)
                {
                    _current.ExpiryDate = expiry;
                    RestoreTierFromFirebase(owner);
                    SaveCached();
                }
                else
                {
                    ClearPromoSubscription(SubscriptionBlockReason.PromoExpired);
                }
            }
            else if (!exists)
            {
                // سجل الاشتراك غير موجود في Firebase: نعيد كتابته من الحالة
                // المحفوظة محليًا إن لم تنتهِ بعد.
                if (_current.ExpiryDate.HasValue && _current.ExpiryDate.Value > serverTime)
                {
                    // نفس مستوى الطالب الحالي — لا نُهبط الأعلى إلى "Basic" افتراضيًا.
                    if (_current.Tier == SubscriptionTier.None) _current.Tier = SubscriptionTier.Basic;
                    string tier = _current.Tier == SubscriptionTier.Advanced ? "Advanced" : "Basic";
                    await _firebase.SavePromoSubscriptionAsync(
                        deviceId, promoCode, tier, _current.ExpiryDate.Value);
                    SaveCached();
                }
                else
                {
                    ClearPromoSubscription(SubscriptionBlockReason.PromoExpired);
                }
            }

            // تسجيل آخر تحقق ناجح بوقت السيرفر.
            SubscriptionGuard.RecordOnlineCheck(serverTime);
        }
        catch
        {
            // Offline
            if (SubscriptionGuard.IsGracePeriodExpired())
                SuspendPromoAccess(SubscriptionBlockReason.OfflineGraceExpired);
        }
    }

    /// <summary>
    /// يُعيد true إن أكّد وقت السيرفر أن ساعة الجهاز ضمن 48 ساعة منه —
    /// حينها يُسجَّل وقت السيرفر كآخر تحقق مؤكَّد.
    /// </summary>
    private async Task<bool> TryRecoverFromTamperAsync()
    {
        try
        {
            var (now, ok) = await _firebase.GetServerTimeAsync();
            if (!ok) return false;
            if (Math.Abs((DateTime.UtcNow - now).TotalHours) <= 48)
            {
                SubscriptionGuard.RecordOnlineCheck(now);
                return true;
            }
        }
        catch
        {
            // الشبكة غير متاحة — نحتفظ بالحكم المحلي الصارم
        }
        return false;
    }

    private void ClearPromoSubscription(SubscriptionBlockReason reason = SubscriptionBlockReason.NoSubscription)
    {
        _current.Tier           = SubscriptionTier.None;
        _current.ExpiryDate     = null;
        _current.ActivePromoCode = null;
        LastBlockReason         = reason;
        SaveCached();
    }

    /// <summary>
    /// يُوقف الوصول مؤقتًا مع إبقاء الكود وتاريخ الانتهاء محفوظين.
    /// </summary>
    private void SuspendPromoAccess(SubscriptionBlockReason reason)
    {
        _current.Tier = SubscriptionTier.None;
        LastBlockReason = reason;
        SaveCached();
    }

    /// <summary>
    /// يُحدث Tier تلقائياً بعد التحقق من Firebase.
    /// </summary>
    private void RestoreTierFromFirebase(string? tier)
    {
        if (string.Equals(tier, "Advanced", StringComparison.OrdinalIgnoreCase))
        {
            _current.Tier = SubscriptionTier.Advanced;
            _current.HasCurriculumAccess = true;
        }
        else if (_current.Tier == SubscriptionTier.None)
        {
            // Firebase لم يُعيد tier صالح، مفعّل.
            _current.Tier = SubscriptionTier.Basic;
        }
        // غير ذلك نُبقي على ما كان موجوداً (لا نُخْفض Advanced إلى Basic افتراضياً).
    }

    // ── Purchase ─────────────────────────────────────────────────────────────
    public async Task<(bool success, string message)> PurchaseAsync(string productId)
    {
        try
        {
            IInAppBilling billing = CrossInAppBilling.Current;

            if (!await billing.ConnectAsync())
                return (false, "تعذّر الاتصال بمتجر جوجل");

            var purchase = await billing.PurchaseAsync(
                productId,
                ItemType.Subscription);

            if (purchase?.State == PurchaseState.Purchased)
            {
                // Acknowledge immediately — prevents Google from auto-refunding
                if (purchase.IsAcknowledged != true && !string.IsNullOrEmpty(purchase.PurchaseToken))
                {
                    try { await billing.FinalizePurchaseAsync(new[] { purchase.PurchaseToken }); }
                    catch { /* best-effort */ }
                }

                await billing.DisconnectAsync();
                ApplyStoreTier(GetTierForProduct(productId));
                return (true, "تم الاشتراك بنجاح");
            }

            await billing.DisconnectAsync();
            return (false, "لم يكتمل الشراء");
        }
        catch (InAppBillingPurchaseException ex)
        {
            string msg = ex.PurchaseError switch
            {
                PurchaseError.UserCancelled          => "تم إلغاء العملية",
                PurchaseError.PaymentInvalid         => "بيانات الدفع غير صحيحة",
                PurchaseError.AlreadyOwned           => "لديك اشتراك فعّال بالفعل",
                _                                   => "فشل الشراء. حاول مجدداً"
            };
            return (false, msg);
        }
        catch
        {
            return (false, "حدث خطأ غير متوقع");
        }
    }

    /// <summary>يُعيد الاشتراكات النشطة من جوجل بلاي عند إعادة تثبيت التطبيق أو تغيير الهاتف.</summary>
    public async Task<(bool success, string message)> RestorePurchasesAsync()
    {
        try
        {
            IInAppBilling billing = CrossInAppBilling.Current;

            if (!await billing.ConnectAsync(true))
                return (false, "تعذّر الاتصال بمتجر جوجل");

            var existing = await billing.GetPurchasesAsync(ItemType.Subscription);
            SubscriptionTier best = SubscriptionTier.None;

            foreach (var p in existing.Where(x => x.State == PurchaseState.Purchased || x.State == PurchaseState.Restored))
            {
                // Acknowledge any un-acknowledged restored purchase
                if (p.State == PurchaseState.Purchased
                    && p.IsAcknowledged != true
                    && !string.IsNullOrEmpty(p.PurchaseToken))
                {
                    try { await billing.FinalizePurchaseAsync(new[] { p.PurchaseToken }); }
                    catch { /* non-fatal */ }
                }

                var tier = GetTierForProduct(p.ProductId);
                if (tier > best) best = tier;
            }

            await billing.DisconnectAsync();

            if (best != SubscriptionTier.None)
                ApplyStoreTier(best);

            if (_current.IsActive)
            {
                SaveCached();
                return (true, "تم استعادة اشتراكك بنجاح");
            }

            return (false, "لم يُعثر على اشتراكات سابقة");
        }
        catch
        {
            return (false, "فشل الاسترداد. حاول مجدداً");
        }
    }

    /// <summary>
    /// يُطبّق مستوى الاشتراك الرسمي من جوجل بلاي.
    /// يحسم أي تعارض مع كود ترويجي مؤقت نشط (دفع الطالب الرسمي أقوى).
    /// </summary>
    private void ApplyStoreTier(SubscriptionTier tier)
    {
        if (tier == SubscriptionTier.None) return;

        LastBlockReason = SubscriptionBlockReason.None;

        // Replace promo tier: real store subscription wins over a temporary promo.
        bool hasPromoUpgrade = !string.IsNullOrEmpty(_current.ActivePromoCode)
                               && _current.IsActive
                               && _current.Tier > tier;

        if (!hasPromoUpgrade)
        {
            _current.Tier          = tier;
            _current.ExpiryDate    = null;
            _current.ActivePromoCode = null;
        }

        if (_current.Tier == SubscriptionTier.Advanced)
            _current.HasCurriculumAccess = true;

        SaveCached();
    }

    private static SubscriptionTier GetTierForProduct(string productId) =>
        productId switch
        {
            BasicMonthly   or BasicYearly    => SubscriptionTier.Basic,
            AdvancedMonthly or AdvancedYearly => SubscriptionTier.Advanced,
            _ => SubscriptionTier.None
        };

    // ── Promo Code ────────────────────────────────────────────────────────────
    public async Task<(bool success, string message)> ApplyPromoCodeAsync(string code)
    {
        string normalized = code.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(normalized))
            return (false, "الرجاء إدخال الكود");

        // ── فحص الكود من قاعدة الـ Promo Codes ───────────────────────────
        var (isValid, promoType, errMsg) = await _firebase.ValidatePromoCodeAsync(normalized);
        if (!isValid)
        {
            return (false, errMsg);
        }

        // تاريخ انتهاء الاشتراك المؤقت — من وقت السيرفر لا من الجهاز.
        var (serverNow, _) = await _firebase.GetServerTimeAsync();

        _current.Tier = promoType.StartsWith("advanced", StringComparison.Ordinal)
            ? SubscriptionTier.Advanced
            : SubscriptionTier.Basic;
        _current.ExpiryDate = promoType switch
        {
            "basic_1month" or "advanced_1month" => serverNow.AddMonths(1),
            "basic_3month"                      => serverNow.AddMonths(3),
            _                                   => serverNow.AddYears(1)
        };
        _current.ActivePromoCode = normalized;

        if (promoType == "curriculum")
            _current.HasCurriculumAccess = true;

        // حفظ اشتراك الطالب في Firebase شرط للتفعيل: عند فشل الكتابة
        // نتراجع عن التفعيل المحلي.
        string deviceId = FirebaseService.GetOrCreateDeviceId();
        string tier  = _current.Tier == SubscriptionTier.Advanced ? "Advanced" : "Basic";
        if (!await _firebase.SavePromoSubscriptionAsync(deviceId, normalized, tier, _current.ExpiryDate!.Value))
        {
            _current.Tier = SubscriptionTier.None;
            _current.ExpiryDate = null;
            _current.ActivePromoCode = null;
            return (false, "تعذّر إتمام التفعيل. تحقق من الإنترنت وأعد المحاولة بنفس الكود");
        }

        await _firebase.MarkPromoCodeUsedAsync(promoType, normalized);
        SubscriptionGuard.RecordOnlineCheck(serverNow);

        string durationText = promoType switch
        {
            "basic_1month" or "advanced_1month" => "شهر واحد",
            "basic_3month"                      => "3 أشهر",
            _                                   => "سنة كاملة"
        };

        SaveCached();
        return (true, $"تم تفعيل الكود! اشتراك أساسي لمدة {durationText}");
    }

    /// <summary>
    /// يُفعّل كود الدعوة — يتطلب اشتراكاً Basic مفعّلاً أولاً.
    /// يفتح الساحة والمنهج.
    /// </summary>
    public async Task<(bool success, string message)> ApplyInviteCodeAsync(string code)
    {
        string normalized = code.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(normalized))
            return (false, "الرجاء إدخال كود الدعوة");

        if (!_current.IsBasicOrHigher)
            return (false, "يلزم اشتراك أساسي على الأقل لاستخدام كود الدعوة");

        var (isValid, result) = await _firebase.ValidateInviteCodeAsync(normalized);
        if (!isValid) return (false, result);

        // فتح الساحة والمنهج مباشرة
        _current.HasCurriculumAccess = true;

        SaveCached();
        return (true, "تم فتح المنهج والساحة");
    }

    // ── Feature Gate helpers ──────────────────────────────────────────────────
    public bool CanUseComponent(string componentTypeName)
    {
        if (!_current.IsBasicOrHigher) return false;
        return BasicComponents.Contains(componentTypeName)
            || (_current.IsAdvanced && AdvancedComponents.Contains(componentTypeName));
    }

    public bool CanSaveProject(int currentSavedCount)
        => _current.IsBasicOrHigher && (_current.IsAdvanced || currentSavedCount < BasicMaxProjects);

    public bool CanAccessChallenge(int challengeIndex)
        => _current.IsBasicOrHigher && (_current.IsAdvanced || challengeIndex < BasicMaxChallenges);

    public bool CanAccessCurriculum()  => _current.HasCurriculumAccess;

    public bool CanAccessLessons()     => _current.IsBasicOrHigher || _current.HasCurriculumAccess;

    public bool CanUseCaldeLix()          => _current.IsBasicOrHigher;

    public bool CanUseProjectBuilder() => _current.IsAdvanced;

    // ── Show paywall ──────────────────────────────────────────────────────────
    public async Task ShowUpgradePromptAsync(INavigation navigation, string featureHint = "")
    {
        string message = string.IsNullOrEmpty(featureHint)
            ? "هذه الميزة تتطلب اشتراكاً. قم بالترقية للوصول إليها."
            : $"{featureHint} متاح في الاشتراك المتقدم فقط.";

        bool upgrade = await (AppWindow.RootPage?.DisplayAlertAsync(
            "ترقية مطلوبة", message, "عرض الخطط", "لاحقاً") ?? Task.FromResult(false));

        if (upgrade)
            await navigation.PushModalAsync(new PaywallPage());
    }
}
