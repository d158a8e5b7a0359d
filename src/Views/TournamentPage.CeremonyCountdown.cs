/*
 * Runs the timed and interactive parts of the tournament page: the podium ceremony overlay, the
 * status and countdown text, the play button flow, and the ranks shown for the leaderboard.
 * UpdateCountdown and OnPlayClicked both read the shared _tournament and _myViolationReason
 * fields, and both use NeedsUpdate, so the label shown on the play button and what a tap on it
 * does stay in step. DisplayRanks and DisplayRankOf read _board, and ShowCeremonyAsync uses
 * _entrants as the entrant count. The ceremony draws on top of the page's root Grid and is removed
 * only by its own close button.
 */
using CylaRex.Helpers;
using CylaRex.Services;
using static CylaRex.Services.TournamentService;
using QRCoder;
using System.Runtime.InteropServices;

namespace CylaRex.Views;

/// <summary>صفحة بطولة العرض الحيّ — حالة + عدّ تنازلي + ترتيب حيّ + زر اللعب.</summary>
public partial class TournamentPage : ContentPage
{
    /// <summary>
    /// احتفالية المنصة: عدّ 3-2-1 ثمّ بطاقة فيها أوّل ثلاثة ومركزك، مع زر مشاركة وزر تمام.
    /// </summary>
    async Task ShowCeremonyAsync(Tournament t, List<TournamentScore> ranked)
    {
        // If the page content is not a Grid, the method returns and no ceremony is shown.
        if (Content is not Grid root) return;

        // خلفية شفافة داكنة
        var backdrop = new Grid
        {
            BackgroundColor = Color.FromArgb("#E6010C29"), // rgba(1,12,41,0.9)
        };
        // The recognizer has no command, so tapping the dark backdrop does nothing; only the close
        // button removes the overlay.
        backdrop.GestureRecognizers.Add(new TapGestureRecognizer());
        Grid.SetRow(backdrop, 0);
        // The backdrop spans every row of the root grid, and at least one row when the grid
        // defines none.
        Grid.SetRowSpan(backdrop, Math.Max(1, root.RowDefinitions.Count));
        root.Children.Add(backdrop);

        // العدّاد 3-2-1
        var countLbl = new Label
        {
            Text = "3",
            TextColor = Theme.Amber,
            FontSize = 96,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        backdrop.Children.Add(countLbl);
        // Each digit lasts about 1020 ms: the 450 ms scale and the 300 ms fade run together, so
        // 450 ms, then a 420 ms hold, then a 150 ms fade-out. The whole count takes about three
        // seconds.
        foreach (var n in new[] { "3", "2", "1" })
        {
            countLbl.Text = n;
            countLbl.Scale = 0.3; countLbl.Opacity = 0;
            await Task.WhenAll(
                countLbl.ScaleToAsync(1.15, 450, Easing.CubicOut),
                countLbl.FadeToAsync(1, 300));
            await Task.Delay(420);
            await countLbl.FadeToAsync(0, 150);
        }
        backdrop.Children.Remove(countLbl);

        // محتوى بطاقة المنصة
        var card = new VerticalStackLayout { Spacing = 8 };
        card.Children.Add(new Label { Text = "🎉🏆🎉", FontSize = 34, HorizontalOptions = LayoutOptions.Center });
        card.Children.Add(new Label
        {
            Text = $"نتائج بطولة\n«{t.Title}»",
            TextColor = Colors.White,
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        });
        var award = new[] { "🥇", "🥈", "🥉" };
        var fontSzs = new[] { 19.0, 16.5, 15.0 };
        // The loop stops at three entries or fewer, so the three-element award and font arrays are
        // never overrun. An empty ranking shows no podium lines.
        for (int i = 0; i < Math.Min(3, ranked.Count); i++)
        {
            var s = ranked[i];
            card.Children.Add(new Label
            {
                Text = $"{award[i]} {(string.IsNullOrWhiteSpace(s.Name) ? "لاعب" : s.Name)} — {s.Points} نقطة",
                TextColor = i == 0 ? Theme.Amber : Colors.White,
                FontSize = fontSzs[i],
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
            });
        }
        // myRank is the 1-based position of the first entry marked IsMe. It stays 0 when the
        // player is not in the list, and then no personal line is added.
        int myRank = 0;
        for (int i = 0; i < ranked.Count; i++)
            if (ranked[i].IsMe) { myRank = i + 1; break; }
        // The total is the larger of _entrants and the list length. For example, rank 7 with
        // _entrants 5 and 12 ranked entries reads as 7 of 12.
        if (myRank > 0)
            card.Children.Add(new Label
            {
                Text = myRank <= 3 ? "🌟 مبروك — إنت على منصة التتويج!" : $"مركزك: {myRank} من {Math.Max(_entrants, ranked.Count)} — بطل مشارك 💪",
                TextColor = Theme.Led,
                FontSize = 13.5,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalTextAlignment = TextAlignment.Center
            });

        // إطار البطاقة وخلفيتها
        var ceremonyCard = new Border
        {
            StrokeThickness = 1.5,
            Stroke = Theme.Amber,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            Padding = new Thickness(22, 18),
            Margin = new Thickness(24, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Background = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Theme.AmberSoft, 0f), new GradientStop(Theme.AmberSoft, 1f) }, new Point(0, 0), new Point(0, 1))
        };
        ceremonyCard.Content = card;

        // ── زر مشاركة النتيجة ──
        var shareBtn = new Button
        {
            Text = "📤 شارك النتيجة",
            TextColor = Theme.AmberSoft,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            HeightRequest = 44,
            Padding = new Thickness(18, 0),
            CornerRadius = 14,
            BackgroundColor = Theme.Amber,
        };

        var closeBtn = new Button
        {
            Text = "تمام",
            TextColor = Colors.White,
            FontSize = 14,
            HeightRequest = 44,
            Padding = new Thickness(24, 0),
            CornerRadius = 14,
            BackgroundColor = Theme.TraceLine,
        };
        var btnRow = new HorizontalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            Children = { shareBtn, closeBtn },
        };

        var popup = new VerticalStackLayout
        {
            Spacing = 14,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { ceremonyCard, btnRow }
        };
        // The caller's await finishes once the card has popped in, not when the user closes it.
        backdrop.Children.Add(popup);
        popup.Scale = 0.5; popup.Opacity = 0;
        await Task.WhenAll(
            popup.ScaleToAsync(1.0, 450, Easing.SpringOut),
            popup.FadeToAsync(1, 300));

        // Only the bordered card is captured, so the buttons do not appear in the shared image.
        shareBtn.Clicked += async (_, _) =>
        {
            var shot = await CaptureCardAsync(ceremonyCard);
            await ShareScreenshotAsync(shot, $"نتائج بطولة {t.Title}", "ArdSim_results");
        };
        // بعد الضغط، نزيل السكرين و نعيد display الطبيعي
        closeBtn.Clicked += (_, _) => root.Children.Remove(backdrop);
    }

    async void OnRefreshClicked(object? sender, EventArgs e)
    {
        try { await LoadAsync(); } catch { }
    }

    /// <summary>
    /// The draft case returns early, so a draft never reaches the phase switch or the exclusion
    /// check.
    /// </summary>
    void UpdateCountdown()
    {
        var t = _tournament;
        if (t is null) return;
        // Times are measured against ServerClock rather than the device clock.
        var now = ServerClock.UtcNow;

        if (t.IsDraft)
        {
            StatusLbl.Text = "🧪 مسودة — غير منشورة للطلاب";
            CountdownLbl.Text = "—";
            PlayBtn.Text = "🧪 جرّبها من زر البروفة بالأسفل";
            PlayBtn.IsEnabled = false;
            PlayBtn.Opacity = .6;
            return;
        }

        switch (t.Phase)
        {
            case TournamentPhase.Upcoming:
                StatusLbl.Text = "⏳ تبدأ بعد";
                // Without a start time, a dash is shown.
                CountdownLbl.Text = t.Start is { } s ? FormatSpan(s - now) : "—";
                // When an update is needed, the button stays enabled even before the start, so a
                // tap can open the update prompt in OnPlayClicked.
                if (NeedsUpdate(t))
                {
                    PlayBtn.Text = "⬆\uFE0F حدّث التطبيق قبل ما البطولة تبدأ";
                    PlayBtn.IsEnabled = true;
                    PlayBtn.Opacity = 1;
                }
                else
                {
                    PlayBtn.Text = "🔒 لم تبدأ بعد";
                    PlayBtn.IsEnabled = false;
                    PlayBtn.Opacity = .6;
                }
                break;
            case TournamentPhase.Running:
                StatusLbl.Text = "🟢 جارية الآن — تنتهي بعد";
                // Without an end time, the tournament is shown as open-ended.
                CountdownLbl.Text = t.End is { } e2 ? FormatSpan(e2 - now) : "مفتوحة";
                // The update message comes first. Otherwise a _myPoints of zero or more picks the
                // retry text, and a negative value picks the start text.
                PlayBtn.Text = NeedsUpdate(t) ? "⬆\uFE0F حدّث التطبيق عشان تشارك" : _myPoints >= 0 ? "🔁 حاول تتحسّن" : "🚀 ابدأ التحدي";
                PlayBtn.IsEnabled = true;
                PlayBtn.Opacity = 1;
                break;
            // This branch handles Ended and any other phase value.
            default:
                StatusLbl.Text = "🏁 انتهت البطولة";
                CountdownLbl.Text = "—";
                PlayBtn.Text = "👀 راجع التحدي";
                PlayBtn.IsEnabled = true;
                PlayBtn.Opacity = 1;
                break;
        }

        // The exclusion check runs after the switch, so it overrides the status and the button in
        // every non-draft phase but leaves the countdown text as set.
        if (_myViolationReason != null) // استبعاد مؤكّد من السيرفر
        {
            StatusLbl.Text = "⛔\uFE0F⚠\uFE0F تم استبعادك — " + _myViolationReason;
            PlayBtn.Text = "⛔ مستبعد من هذا التحدي";
            PlayBtn.IsEnabled = false;
            PlayBtn.Opacity = .5;
        }
    }

    /// <summary>
    /// Negative spans show as 00:00:00. For example, 1 day 2 h 3 m 4 s gives "1ي 02:03:04", and 90
    /// minutes gives "01:30:00".
    /// </summary>
    static string FormatSpan(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalDays >= 1
            ? $"{(int)span.TotalDays}ي {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    // ─── اللعب ───
    async void OnPlayClicked(object? sender, EventArgs e)
    {
        if (_tournament == null) return;

        // An exclusion blocks play before any update or phase check.
        if (_myViolationReason != null) // مستبعد مؤكّد من السيرفر
        {
            await DisplayAlertAsync("⛔\uFE0F⚠\uFE0F تم استبعادك من هذا التحدي", "السبب: " + _myViolationReason, "حسناً");
            return;
        }

        bool running = _tournament.Phase == TournamentPhase.Running;
        // Ended tournaments skip the update gate, so review works on any build.
        if (_tournament.Phase != TournamentPhase.Ended && NeedsUpdate(_tournament))
        {
            await TournamentUpdateGate.PromptAsync(this, _tournament.MinBuild, _tournament.Title);
            return;
        }

        // تنبيه قبل الدخول أول مرّة (الطالب فقط) — تفاصيل التحدّي + تنبيه المخالفة.
        if (running && !ClassroomService.Instance.IsTeacher && !TournamentGuard.WasInside(_tournament.Id))
        {
            bool readIt = await DisplayAlertAsync(
                "🏁 قبل ما تدخل",
                "• تفاصيل التحدي هتظهر لك جوّه.\n" +
                "• الخروج من غير تسليم = محاولة فاشلة متسجّلة عليك.\n" +
                "• المحاكي مقفول طول مدة البطولة.\n\nجاهز؟",
                "ادخل التحدي", "لسه");
            if (!readIt) return;
        }

        // Every path that gets here opens the simulation with the tournament's challenge.
        await Navigation.PushAsync(new SimulationPage2(_tournament.Challenge));
    }

    /// <summary>
    /// Forwards to TournamentUpdateGate so both this page and the gate use the same version check.
    /// </summary>
    static bool NeedsUpdate(Tournament t) => CylaRex.Services.TournamentUpdateGate.NeedsUpdate(t);

    /// <summary>الرتبة المعروضة لجهاز معيّن، أو 0 لو مش موجود في الجدول.</summary>
    int DisplayRankOf(string deviceId)
    {
        // All ranks are recomputed on each call, and the first board entry with a matching
        // DeviceId wins. A violator's entry yields 0, the same value as a device that is not on
        // the board.
        var ranks = DisplayRanks();
        for (int i = 0; i < _board.Count; i++)
            if (_board[i].DeviceId == deviceId) return ranks[i];
        return 0;
    }

    /// <summary>يفصل بونص "+N" في أوّل نصّ الجائزة عن باقي الجائزة.</summary>
    internal static (string? BonusChip, string? AwardChip) SplitAwardBonus(string award)
    {
        // The Unicode isolate marks U+2066 and U+2069 are removed before matching, so a leading
        // plus sign inside them is still found.
        var a = award.Replace("\u2066", "").Replace("\u2069", "").Trim();
        var m = System.Text.RegularExpressions.Regex.Match(a, @"^\+\d+");
        // An award without a leading "+digits" comes back whole, trimmed, with no bonus.
        if (!m.Success) return (null, a);
        // Separator characters after the bonus are trimmed. For example, "+50 · Cup" splits into
        // "+50" and "Cup".
        return (m.Value, a[m.Length..].TrimStart(' ', '·', '-', '—'));
    }

    /// <summary>الرتب المعروضة: رتبة السيرفر المشتركة إن وُجدت وإلا التالية؛ المخالفون بلا رتبة (0).</summary>
    int[] DisplayRanks()
    {
        // The result runs parallel to _board, so DisplayRankOf can look up a rank by board index.
        // Entries that are skipped keep the default 0.
        int[] r = new int[_board.Count];
        int pos = 0;
        for (int i = 0; i < _board.Count; i++)
        {
            if (_board[i].IsViolator) continue;
            pos++;
            int srv = _board[i].SharedRank;
            // A positive server rank is reused as is, so ties share a rank. Otherwise the rank is
            // the entry's position. Example: server ranks 1, 1, 0 show as 1, 1, 3.
            // Violators are skipped, so they keep 0 and don't use up a rank.
            r[i] = srv > 0 ? srv : pos;
        }
        return r;
    }
}
