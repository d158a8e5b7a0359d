/*
 * Runs the two assistant checks on this page and shows their results. The wiring check animates a
 * staged scan overlay, then builds wire check items and shows either an animated success card,
 * when every item passes, or a wiring report. The code analysis plays a shorter scan, then
 * combines code, pin, compatibility and failed-wiring issues into a three-section report with an
 * overall verdict. Both handlers share the _aiScanBusy flag, so only one scan runs at a time, and
 * both reuse the same scan overlay controls.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Components;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
{
    // ── فحص التوصيلات ───────────────────────────────────────
    private async void OnCheckWiring(object sender, EventArgs e)
    {
        // Ignores taps while a scan is running. The finally block clears the flag even if a step
        // throws, so the button cannot stay locked.
        if (_aiScanBusy) return;
        _aiScanBusy = true;
        try
        {
        // Stops any animation still running and resets the scale and dot opacities. Without this,
        // a new scan could start from half-finished values.
        AiScanOverlay.CancelAnimations();
        AiBrainLbl.CancelAnimations();
        AiDot1.CancelAnimations();
        AiDot2.CancelAnimations();
        AiDot3.CancelAnimations();
        AiBrainLbl.Scale = 1;
        AiDot1.Opacity = 1;
        AiDot2.Opacity = 0.2;
        AiDot3.Opacity = 0.2;

        AiStatusLbl.Text = "جارٍ تحليل المكوّنات...";
        AiScanOverlay.Opacity = 0;
        AiScanOverlay.IsVisible = true;
        await AiScanOverlay.FadeTo(1, 280, Easing.CubicOut);

        (string Status, int Highlight)[] stages =
        {
            ("جارٍ تحليل المكوّنات...",  1),
            ("فحص الأسلاك والتوصيلات...", 2),
            ("التحقق من القطبية...",      3),
            ("مراجعة دوائر الطاقة...",    1),
            ("إنهاء التحليل...",           2),
        };
        // Each stage pulses the brain label and lights only the dot named by Highlight (1 to 3),
        // fading the other two to 0.15. One stage takes about 190 ms plus the longer of 190 ms and
        // 280 ms, so about 470 ms. Five stages come to about 2.35 s, plus the fade in and out.
        foreach (var (status, dot) in stages)
        {
            AiStatusLbl.Text = status;
            await Task.WhenAll(
                AiBrainLbl.ScaleTo(1.18, 190, Easing.SinOut),
                AiDot1.FadeTo(dot == 1 ? 1 : 0.15, 160),
                AiDot2.FadeTo(dot == 2 ? 1 : 0.15, 160),
                AiDot3.FadeTo(dot == 3 ? 1 : 0.15, 160));
            await Task.WhenAll(
                AiBrainLbl.ScaleTo(1.0, 190, Easing.SinIn),
                Task.Delay(280));
        }

        var items  = BuildWireCheckItems();
        int total  = items.Count;
        int passed = items.Count(x => x.Ok);
        // Polarity failures are failed items whose text contains either the reversed-polarity
        // phrase or the direct-power phrase. This count picks the red summary and splits the error
        // count in the report.
        int polarity = items.Count(x => !x.Ok && (x.Label.Contains("قطبية مقلوبة") || x.Label.Contains("موصل لطاقة مباشرة")));

        await AiScanOverlay.FadeTo(0, 220, Easing.CubicIn);
        AiScanOverlay.IsVisible = false;

        // An empty board gives total 0 and passed 0, which would compare equal. The total > 0
        // guard sends it to the report, which shows the "no components" message instead of the
        // success card.
        if (total > 0 && passed == total)
        {
            await ShowAiSuccess();
        }
        else
        {
            PopulateWireCheckOverlay(items, total, passed, polarity);
            WireCheckOverlay.IsVisible = true;
        }
        }
        finally { _aiScanBusy = false; }
    }

    /// <summary>
    /// The card pops in from scale 0.55, overshoots to 1.07 while the overlay fades in, then
    /// settles to 1.0. After that the icon pulses three times, at about 430 ms per pulse.
    /// </summary>
    private async Task ShowAiSuccess()
    {
        AiResultOverlay.CancelAnimations();
        AiResultCard.CancelAnimations();
        AiResultIcon.CancelAnimations();

        AiResultCard.Scale = 0.55;
        AiResultOverlay.Opacity = 0;
        AiResultOverlay.IsVisible = true;
        await Task.WhenAll(
            AiResultOverlay.FadeTo(1, 260, Easing.CubicOut),
            AiResultCard.ScaleTo(1.07, 370, Easing.SpringOut));
        await AiResultCard.ScaleTo(1.0, 160, Easing.CubicIn);

        for (int i = 0; i < 3; i++)
        {
            await AiResultIcon.ScaleTo(1.25, 170, Easing.SinOut);
            await AiResultIcon.ScaleTo(1.0,  170, Easing.SinIn);
            await Task.Delay(90);
        }
    }

    private void OnAiResultClose(object sender, EventArgs e)
    {
        AiResultOverlay.IsVisible = false;
    }

    /// <summary>
    /// Success does not keep the checked items, so the details button runs the wiring check again.
    /// It counts the same way as OnCheckWiring, so the report matches the check that was just
    /// shown.
    /// </summary>
    private void OnAiResultDetails(object sender, EventArgs e)
    {
        AiResultOverlay.IsVisible = false;
        var items  = BuildWireCheckItems();
        int total  = items.Count;
        int passed = items.Count(x => x.Ok);
        int polarity = items.Count(x => !x.Ok && (x.Label.Contains("قطبية مقلوبة") || x.Label.Contains("موصل لطاقة مباشرة")));
        PopulateWireCheckOverlay(items, total, passed, polarity);
        WireCheckOverlay.IsVisible = true;
    }

    /// <summary>
    /// Fills the wiring report from the items and their counts. The caller must pass counts taken
    /// from the same items list.
    /// </summary>
    private void PopulateWireCheckOverlay(List<(string Item, bool Ok, string Hint)> items,
                                         int total, int passed, int polarity)
    {
        // Clears the list first, so opening the report again does not stack old rows under new
        // ones.
        WireCheckList.Children.Clear();
        if (total == 0)
        {
            WireCheckSummaryLbl.Text      = "لا توجد مكوّنات على اللوحة بعد.";
            WireCheckSummaryLbl.TextColor = Theme.SilkscreenDim;
            WireCheckSummary.BackgroundColor = Color.FromArgb("#111F11");
        }
        else if (passed == total)
        {
            WireCheckSummaryLbl.Text      = $"✅ جميع التوصيلات صحيحة  ({passed}/{total})";
            WireCheckSummaryLbl.TextColor = Color.FromArgb("#3FB950");
            WireCheckSummary.BackgroundColor = Color.FromArgb("#0D2A0D");
        }
        else if (polarity > 0)
        {
            // Example: total 5, passed 2, polarity 1 gives missing 3. The summary then shows 1
            // polarity error plus 2 missing connections, with 2/5 correct.
            int missing = total - passed;
            WireCheckSummaryLbl.Text      = $"🔴 {polarity} خطأ قطبية!  +  {missing - polarity} توصيل ناقص  —  ({passed}/{total} صحيح)";
            WireCheckSummaryLbl.TextColor = Color.FromArgb("#F85149");
            WireCheckSummary.BackgroundColor = Color.FromArgb("#2A0A0A");
        }
        else
        {
            int missing = total - passed;
            WireCheckSummaryLbl.Text      = $"⚠ {missing} توصيل ناقص من {total}  —  ({passed} صحيح)";
            WireCheckSummaryLbl.TextColor = Color.FromArgb("#F0A030");
            WireCheckSummary.BackgroundColor = Color.FromArgb("#1F1200");
        }

        foreach (var (item, ok, hint) in items)
        {
            var row = new VerticalStackLayout { Padding = new Thickness(10, 8), BackgroundColor = ok ? Color.FromArgb("#0A1A0A") : Color.FromArgb("#1A0A0A"), Spacing = 3 };
            row.Children.Add(new Label
            {
                Text           = (ok ? "✅  " : "🔴  ") + item,
                TextColor      = ok ? Color.FromArgb("#56D364") : Color.FromArgb("#F85149"),
                FontSize       = BlkFont,
                FontAttributes = FontAttributes.Bold,
            });
            // A hint is shown only under a failed item, and only when that item has hint text.
            if (!ok && !string.IsNullOrEmpty(hint))
                row.Children.Add(new Label
                {
                    Text      = "   💡 " + hint,
                    TextColor = Color.FromArgb("#D29922"),
                    FontSize  = 11,
                });
            WireCheckList.Children.Add(row);
            // A thin separator follows every row, including the last one.
            WireCheckList.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#1A2A1A"), Margin = new Thickness(0) });
        }
    }

    private void OnCloseWireCheck(object sender, EventArgs e)
    {
        WireCheckOverlay.IsVisible = false;
    }

    // ── تحليل الكود خطوة بخطوة ───────────────────────────────
    private async void OnAnalyze(object sender, EventArgs e)
    {
        // Uses the same busy flag as the wiring check, so the two scans cannot overlap or fight
        // over the overlay.
        if (_aiScanBusy) return;
        _aiScanBusy = true;
        try
        {
        AiScanOverlay.CancelAnimations();
        AiBrainLbl.CancelAnimations();
        AiDot1.CancelAnimations();
        AiDot2.CancelAnimations();
        AiDot3.CancelAnimations();
        AiBrainLbl.Scale = 1;
        AiDot1.Opacity = 1;
        AiDot2.Opacity = 0.2;
        AiDot3.Opacity = 0.2;

        AiStatusLbl.Text = "جارٍ تحليل الكود...";
        AiScanOverlay.Opacity = 0;
        AiScanOverlay.IsVisible = true;
        await AiScanOverlay.FadeTo(1, 280, Easing.CubicOut);

        (string Status, int Highlight)[] stages =
        {
            ("جارٍ تحليل الكود...",       1),
            ("فحص التوصيلات...",           2),
            ("مقارنة الكود بالدائرة...",   3),
            ("إنشاء التقرير...",            1),
        };
        // Four stages of about 190 ms plus 260 ms each make about 1.8 s of animation before the
        // analysis runs.
        foreach (var (status, dot) in stages)
        {
            AiStatusLbl.Text = status;
            await Task.WhenAll(
                AiBrainLbl.ScaleTo(1.18, 190, Easing.SinOut),
                AiDot1.FadeTo(dot == 1 ? 1 : 0.15, 160),
                AiDot2.FadeTo(dot == 2 ? 1 : 0.15, 160),
                AiDot3.FadeTo(dot == 3 ? 1 : 0.15, 160));
            await Task.WhenAll(
                AiBrainLbl.ScaleTo(1.0, 190, Easing.SinIn),
                Task.Delay(260));
        }

        // ── تحليل الكود والدائرة ────────────────────────────
        var codeIssues = CodeAnalyzer.AnalyzeCode(_blocks, CurrentBoard);
        // Pin issues are added to the compatibility list, so they appear under the compatibility
        // section rather than in a section of their own.
        var pinIssues  = CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components);
        var compatIssues = CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components);
        compatIssues.AddRange(pinIssues);
        // تحليل الدائرة: من فحص التوصيلات الموجود
        var wireItems  = BuildWireCheckItems();
        // Only failed wiring items become circuit issues. An item is an Error with a red icon if
        // its text contains the polarity word; any other failed item is a Warning. Because of
        // this, a direct-power item without that word is counted as polarity in the wiring report
        // but is only a warning here.
        var circuitIssues = wireItems
            .Where(w => !w.Ok)
            .Select(w => new AnalysisIssue
            {
                Icon        = w.Label.Contains("قطبية") ? "🔴" : "❌",
                TitleAr     = CleanWireLabel(w.Label),
                ExplanationAr = GetCircuitExplanation(w.Label),
                FixAr       = string.IsNullOrWhiteSpace(w.Hint) ? "💡 تحقق من التوصيلات" : "💡 " + w.Hint,
                Severity    = w.Label.Contains("قطبية") ? IssueSeverity.Error : IssueSeverity.Warning,
                Category    = IssueCategory.Circuit,
            })
            .ToList();

        await AiScanOverlay.FadeTo(0, 220, Easing.CubicIn);
        AiScanOverlay.IsVisible = false;

        PopulateAnalysisReport(codeIssues, circuitIssues, compatIssues);
        AnalysisReportOverlay.IsVisible = true;
        }
        finally { _aiScanBusy = false; }
    }

    private void OnCloseAnalysisReport(object sender, EventArgs e)
    {
        AnalysisReportOverlay.IsVisible = false;
    }

    /// <summary>
    /// Builds the report in a fixed order: code, circuit, then compatibility. The verdict is taken
    /// from all three lists together.
    /// </summary>
    private void PopulateAnalysisReport(
        List<AnalysisIssue> codeIssues,
        List<AnalysisIssue> circuitIssues,
        List<AnalysisIssue> compatIssues)
    {
        AnalysisReportContent.Children.Clear();

        // ── قسم الكود ────────────────────────────────────────
        AddAnalysisSection("📝", "تحليل الكود", "#A371F7", codeIssues);

        // ── قسم الدائرة ──────────────────────────────────────
        AddAnalysisSection("⚡", "تحليل الدائرة", "#E3B341", circuitIssues);

        // ── قسم التوافق ──────────────────────────────────────
        AddAnalysisSection("🔗", "توافق الكود مع الدائرة", "#58A6FF", compatIssues);

        // ── الحكم النهائي ─────────────────────────────────────
        int totalErrors   = codeIssues.Count(i => i.Severity == IssueSeverity.Error)
                          + circuitIssues.Count(i => i.Severity == IssueSeverity.Error)
                          + compatIssues.Count(i => i.Severity == IssueSeverity.Error);
        // Only Error and Warning severities are counted. Issues of any other severity still appear
        // in their section but do not change the verdict.
        int totalWarnings = codeIssues.Count(i => i.Severity == IssueSeverity.Warning)
                          + circuitIssues.Count(i => i.Severity == IssueSeverity.Warning)
                          + compatIssues.Count(i => i.Severity == IssueSeverity.Warning);

        string verdictText;
        Color  verdictBg;
        Color  verdictFg;

        // The order of checks matters: a clean result needs zero of both, and any error outranks
        // warnings. Example: 2 errors and 1 warning give the red text for 2 errors, with "+ 1
        // warning" added by the line below.
        if (totalErrors == 0 && totalWarnings == 0)
        {
            verdictText = "✅  الكود والدائرة صحيحان — جاهز للتشغيل!";
            verdictBg   = Color.FromArgb("#0D2A12");
            verdictFg   = Color.FromArgb("#3FB950");
        }
        else if (totalErrors > 0)
        {
            verdictText = $"❌  يوجد {totalErrors} خطأ يمنع التشغيل الصحيح";
            if (totalWarnings > 0) verdictText += $"  +  {totalWarnings} تحذير";
            verdictBg = Color.FromArgb("#2A0D0D");
            verdictFg = Color.FromArgb("#FF6B6B");
        }
        else
        {
            // This branch is reached only when there are no errors and at least one warning.
            verdictText = $"⚠️  الكود يعمل لكن يوجد {totalWarnings} تحذير يُنصح بمراجعته";
            verdictBg   = Color.FromArgb("#2A1F0D");
            verdictFg   = Color.FromArgb("#E3B341");
        }

        AnalysisVerdictLbl.Text      = verdictText;
        AnalysisVerdictLbl.TextColor = verdictFg;
        AnalysisVerdictBorder.BackgroundColor = verdictBg;
    }
}
