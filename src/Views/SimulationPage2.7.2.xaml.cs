/*
 * Builds two result overlays for the simulation page: a wire-check list with a colored summary
 * bar, and an analysis report grouped into code, circuit and compatibility sections. OnAnalyze
 * refuses to start while a scan is already running. It plays a staged scan animation, then runs
 * CodeAnalyzer over _blocks and _controller.Components. Failing wire-check items are turned into
 * circuit issues using CleanWireLabel and GetCircuitExplanation. All three issue lists go to
 * PopulateAnalysisReport, which calls AddAnalysisSection for each list and then sets an overall
 * verdict. Each populate method clears its container first, so every call rebuilds the overlay
 * from scratch. The close handlers only hide the overlays.
 */
using CylaRex.Canvas;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;


// =================== Main Simulation Page 2 ===================
public partial class SimulationPage2 : ContentPage
{
    // ── AI Wire Compatibility Overlay ───────────────────────────────────────
    private void PopulateWireCheckOverlay(
        List<(string Label, bool Ok, string Why)> items,
        int total, int passed, int polarity)
    {
        // Clearing first keeps repeated calls from stacking rows from earlier checks.
        WireCheckList.Children.Clear();

        // Summary bar
        if (total == 0)
        {
            // The branches are tested in order, so an empty board wins: with total 0 and passed 0,
            // the passed == total branch would also match, but the empty-board message is shown
            // instead.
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
            // Polarity failures are counted inside the missing count. For example, total 5, passed
            // 2 and polarity 1 give missing 3, and the text reports 1 polarity error plus 2
            // missing connections.
            int missing = total - passed;
            WireCheckSummaryLbl.Text      =
                $"🔴 {polarity} خطأ قطبية!  +  {missing - polarity} توصيل ناقص  —  ({passed}/{total} صحيح)";
            WireCheckSummaryLbl.TextColor = Color.FromArgb("#F85149");
            WireCheckSummary.BackgroundColor = Color.FromArgb("#2A0A0A");
        }
        else
        {
            // With no polarity errors, every non-passing item counts as missing. For example,
            // total 4 and passed 3 report 1 missing out of 4, with 3 correct.
            int missing = total - passed;
            WireCheckSummaryLbl.Text      = $"⚠ {missing} توصيل ناقص من {total}  —  ({passed} صحيح)";
            WireCheckSummaryLbl.TextColor = Color.FromArgb("#F0A030");
            WireCheckSummary.BackgroundColor = Color.FromArgb("#1F1200");
        }

        // Per-component rows
        foreach (var (label, ok, why) in items)
        {
            // Each item gets one card, and its background and label color depend only on Ok.
            var card = new VerticalStackLayout
            {
                Padding         = new Thickness(10, 8),
                BackgroundColor = ok ? Color.FromArgb("#0A1A0A") : Color.FromArgb("#1A0A0A"),
                Spacing         = 3
            };
            card.Children.Add(new Label
            {
                Text       = (ok ? "✅  " : "🔴  ") + label,
                TextColor  = ok ? Color.FromArgb("#56D364") : Color.FromArgb("#F85149"),
                FontSize   = BlkFont,
                FontAttributes = FontAttributes.Bold
            });
            // The hint line is added only for a failing item with a non-empty reason, so passing
            // rows show just their label.
            if (!ok && !string.IsNullOrEmpty(why))
                card.Children.Add(new Label
                {
                    Text      = "   💡 " + why,
                    TextColor = Color.FromArgb("#D29922"),
                    FontSize  = 11
                });

            WireCheckList.Children.Add(card);
            // A one-unit-high BoxView follows every card as a separator, including the last one.
            WireCheckList.Children.Add(new BoxView
            {
                HeightRequest   = 1,
                Color           = Color.FromArgb("#1A2A1A"),
                Margin          = new Thickness(0)
            });
        }
    }

    private void OnCloseWireCheck(object sender, EventArgs e)
    {
        // Only hides the overlay; its rows stay in place until the next PopulateWireCheckOverlay
        // call replaces them.
        WireCheckOverlay.IsVisible = false;
    }

    private async void OnAnalyze(object sender, EventArgs e)
    {
        // Because an async void handler returns to the caller at its first await, a second tap
        // could start another scan; the flag drops such taps. The finally block resets the flag
        // even if analysis throws, so the button keeps working.
        if (_aiScanBusy)
            return;

        _aiScanBusy = true;
        try
        {
            // Cancelling leftover animations and resetting scale and opacity puts every animated
            // element in a known start state before the overlay reappears.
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
            // Opacity is set to 0 before the overlay is made visible, so the fade-in starts from
            // fully transparent instead of flashing.
            AiScanOverlay.Opacity = 0;
            AiScanOverlay.IsVisible = true;
            await AiScanOverlay.FadeToAsync(1, 280, Easing.CubicOut);

            // Each step pairs a status text with the one dot (1 to 3) to highlight; the fourth
            // step returns to dot 1.
            var scanSteps = new (string label, int dotActive)[] {
                ("جارٍ تحليل الكود...",    1),
                ("فحص التوصيلات...", 2),
                ("مقارنة الكود بالدائرة...", 3),
                ("إنشاء التقرير...",   1),
            };
            foreach (var (statusText, dotActive) in scanSteps)
            {
                AiStatusLbl.Text = statusText;
                // Each step first runs the pulse-up and dot fades together, which takes 190 ms,
                // the longest of those animations. It then runs the shrink alongside a 260 ms
                // delay, which takes 260 ms. That makes 450 ms per step, about 1.8 s for the four
                // steps, plus the 280 ms fade-in.
                await Task.WhenAll(
                    AiBrainLbl.ScaleToAsync(1.18, 190, Easing.SinOut),
                    AiDot1.FadeToAsync(dotActive == 1 ? 1 : 0.15, 160),
                    AiDot2.FadeToAsync(dotActive == 2 ? 1 : 0.15, 160),
                    AiDot3.FadeToAsync(dotActive == 3 ? 1 : 0.15, 160)
                );
                await Task.WhenAll(
                    AiBrainLbl.ScaleToAsync(1.00, 190, Easing.SinIn),
                    Task.Delay(260)
                );
            }

            // The analysis starts only after the animation finishes, so the step texts are timed
            // display and do not track real progress.
            var codeIssues   = CodeAnalyzer.AnalyzeCode(_blocks);
            var wireIssues   = CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components);
            var compatIssues = CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components);
            // Pin-wiring issues are merged into the compatibility list, so they show under the
            // third report section and not under circuit.
            compatIssues.AddRange(wireIssues);

            var wireCheckItems = BuildWireCheckItems();
            // Only failing wire-check items are kept. A label containing the polarity word becomes
            // an Error with a red icon, and any other failing label becomes a Warning. An empty
            // reason falls back to a generic hint.
            var circuitIssues  = wireCheckItems
                .Where(w => !w.Ok)
                .Select(w => new AnalysisIssue
                {
                    Icon           = w.Label.Contains("قطبية") ? "🔴" : "❌",
                    TitleAr        = CleanWireLabel(w.Label),
                    ExplanationAr  = GetCircuitExplanation(w.Label),
                    FixAr          = string.IsNullOrWhiteSpace(w.Why) ? "💡 تحقق من التوصيلات" : "💡 " + w.Why,
                    Severity       = w.Label.Contains("قطبية") ? IssueSeverity.Error : IssueSeverity.Warning,
                    Category       = IssueCategory.Circuit
                })
                .ToList();

            // The scan overlay is hidden before the report is filled and shown, so the two
            // overlays never appear together.
            await AiScanOverlay.FadeToAsync(0, 220, Easing.CubicIn);
            AiScanOverlay.IsVisible = false;

            PopulateAnalysisReport(codeIssues, circuitIssues, compatIssues);
            AnalysisReportOverlay.IsVisible = true;
        }
        finally
        {
            _aiScanBusy = false;
        }
    }

    private void OnCloseAnalysisReport(object sender, EventArgs e)
    {
        AnalysisReportOverlay.IsVisible = false;
    }

    private void PopulateAnalysisReport(
        List<AnalysisIssue> codeIssues,
        List<AnalysisIssue> circuitIssues,
        List<AnalysisIssue> compatIssues)
    {
        // Sections are rebuilt on every call in a fixed order: code, circuit, compatibility.
        AnalysisReportContent.Children.Clear();

        AddAnalysisSection("📝", "تحليل الكود",   "#A371F7", codeIssues);
        AddAnalysisSection("⚡", "تحليل الدائرة", "#E3B341", circuitIssues);
        AddAnalysisSection("🔗", "توافق الكود مع الدائرة",  "#58A6FF", compatIssues);

        // Totals are summed across all three lists. An issue whose severity is neither Error nor
        // Warning counts toward neither total.
        int errCount  = codeIssues.Count(i => i.Severity == IssueSeverity.Error)
                      + circuitIssues.Count(i => i.Severity == IssueSeverity.Error)
                      + compatIssues.Count(i => i.Severity == IssueSeverity.Error);
        int warnCount = codeIssues.Count(i => i.Severity == IssueSeverity.Warning)
                      + circuitIssues.Count(i => i.Severity == IssueSeverity.Warning)
                      + compatIssues.Count(i => i.Severity == IssueSeverity.Warning);

        string verdict;
        Color  vBg, vTxt;
        // Any error takes precedence in the verdict, and warnings are then appended. For example,
        // 2 errors and 1 warning give the error text with "+ 1" warning added.
        if (errCount == 0 && warnCount == 0)
        {
            verdict = "✅  الكود والدائرة صحيحان — جاهز للتشغيل!"; vBg = Color.FromArgb("#0D2A12"); vTxt = Color.FromArgb("#3FB950");
        }
        else if (errCount > 0)
        {
            verdict = $"❌  يوجد {errCount} خطأ يمنع التشغيل الصحيح" + (warnCount > 0 ? $"  +  {warnCount} تحذير" : ""); vBg = Color.FromArgb("#2A0D0D"); vTxt = Color.FromArgb("#FF6B6B");
        }
        else
        {
            // Reached only when there are no errors and at least one warning.
            verdict = $"⚠\uFE0F  الكود يعمل لكن يوجد {warnCount} تحذير يُنصح بمراجعته"; vBg = Color.FromArgb("#2A1F0D"); vTxt = Color.FromArgb("#E3B341");
        }
        AnalysisVerdictLbl.Text            = verdict;
        AnalysisVerdictLbl.TextColor       = vTxt;
        AnalysisVerdictBorder.BackgroundColor = vBg;
    }

    /// <summary>
    /// Adds a header row with the section title and a count badge, then one bordered card per
    /// issue.
    /// </summary>
    private void AddAnalysisSection(string icon, string titleAr, string accentHex, List<AnalysisIssue> issues)
    {
        var accent = Color.FromArgb(accentHex);
        int errs  = issues.Count(i => i.Severity == IssueSeverity.Error);
        int warns = issues.Count(i => i.Severity == IssueSeverity.Warning);

        string badge;
        Color  badgeTxt;
        // The badge reflects this section only. For example, 2 errors and 1 warning show the error
        // count followed by the warning count; warnings alone show only the warning count.
        if (issues.Count == 0)      { badge = "✅  لا توجد مشاكل"; badgeTxt = Color.FromArgb("#3FB950"); }
        else if (errs > 0)          { badge = $"❌  {errs} خطأ" + (warns > 0 ? $"  ·  ⚠\uFE0F {warns} تحذير" : ""); badgeTxt = Color.FromArgb("#FF6B6B"); }
        else                        { badge = $"⚠\uFE0F  {warns} تحذير"; badgeTxt = Color.FromArgb("#E3B341"); }

        var hdr = new Grid { BackgroundColor = Theme.BoardSurface, Padding = new Thickness(12, 9), Margin = new Thickness(0, 8, 0, 0) };
        hdr.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        hdr.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var titleStack = new HorizontalStackLayout { Spacing = 6 };
        titleStack.Add(new Label { Text = icon, FontSize = 14, VerticalOptions = LayoutOptions.Center });
        titleStack.Add(new Label { Text = titleAr, TextColor = accent, FontSize = 13, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });
        hdr.Add(titleStack, 0, 0);
        hdr.Add(new Label { Text = badge, TextColor = badgeTxt, FontSize = 11, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End }, 1, 0);
        AnalysisReportContent.Children.Add(new Border { BackgroundColor = Theme.BoardSurface, StrokeThickness = 0, Margin = new Thickness(0, 8, 0, 0), Content = hdr });

        // The header is always added, so an empty section still shows its title and the
        // no-problems badge.
        if (issues.Count == 0) return;

        foreach (var issue in issues)
        {
            // Any severity other than Error gets the warning styling on its card.
            bool isErr = issue.Severity == IssueSeverity.Error;
            var cardBg = isErr ? Color.FromArgb("#1C0D0D") : Color.FromArgb("#1A1700");
            var cardBd = isErr ? Color.FromArgb("#6E1A1A") : Color.FromArgb("#4A3800");
            var txtCol = isErr ? Color.FromArgb("#FF6B6B") : Color.FromArgb("#E3B341");

            var cardContent = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(12, 10) };
            var titleRow = new HorizontalStackLayout { Spacing = 6 };
            titleRow.Add(new Label { Text = issue.Icon, FontSize = 13, VerticalOptions = LayoutOptions.Center });
            titleRow.Add(new Label { Text = issue.TitleAr, TextColor = txtCol, FontSize = 12, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap });
            cardContent.Add(titleRow);
            cardContent.Add(new Label { Text = issue.ExplanationAr, TextColor = Theme.Silkscreen, FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(18, 2, 0, 0) });
            cardContent.Add(new Label { Text = issue.FixAr, TextColor = Color.FromArgb("#58A6FF"), FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(18, 2, 0, 0) });

            var card = new Border
            {
                BackgroundColor  = cardBg,
                Stroke           = new SolidColorBrush(cardBd),
                StrokeThickness  = 1,
                Margin           = new Thickness(0, 4, 0, 0),
                Content          = cardContent
            };
            // Rounded corners are applied to the card's stroke shape, so the border line follows
            // the same radius.
            card.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 };
            AnalysisReportContent.Children.Add(card);
        }
    }

    /// <summary>إزالة تذييل «قطبية مقلوبة» و«⚠» من عنوان بطاقة تحليل الدائرة.</summary>
    private static string CleanWireLabel(string label)
    {
        // The longer polarity suffix is removed first. If the bare warning-sign suffix were
        // stripped first, it would cut the start of the polarity suffix and leave its Arabic words
        // behind in the title.
        var s = label.Replace(" ⚠\uFE0F قطبية مقلوبة!", "").Replace(" ⚠\uFE0F", "").Trim();
        return s;
    }

    /// <summary>شرح بسيط للمبتدئين.</summary>
    private static string GetCircuitExplanation(string label)
    {
        // Checks run in order and the first match wins. A label with both the polarity phrase and
        // VCC gets the polarity explanation. The OUT1–OUT4 test comes before the generic OUT test,
        // so driver outputs get the motor text and other OUT labels fall through to the signal
        // text.
        var c = label;
        if (c.Contains("قطبية مقلوبة"))
            return "القطبية المقلوبة تعني أن الطرف الموجب (+) موصل بالخط السالب أو العكس. هذا قد يتلف المكوّن في الواقع — تأكد دائماً أن (+) يذهب للخط الموجب و(−) للخط السالب.";
        if (c.Contains("VCC"))
            return "دبوس الطاقة (VCC) يجب توصيله بالخط الموجب (+) من مصدر الطاقة حتى يحصل المكوّن على الكهرباء اللازمة للعمل.";
        if (c.Contains("GND"))
            return "دبوس الأرضي (GND) يجب توصيله بالخط السالب (−) لإكمال الدائرة الكهربائية. بدون الأرضي، التيار لا يمكنه العودة لمصدره.";
        if (c.Contains("IN1") || c.Contains("IN2"))
            return "دبابيس IN1/IN2 تتحكم في اتجاه دوران المحرك الأول عبر درايفر L298N. بدون توصيلها للأردوينو، الأردوينو لن يستطيع التحكم في اتجاه المحرك.";
        if (c.Contains("IN3") || c.Contains("IN4"))
            return "دبابيس IN3/IN4 تتحكم في اتجاه دوران المحرك الثاني. بدون توصيلها، المحرك الثاني لن يستجيب للأوامر.";
        if (c.Contains("OUT1") || c.Contains("OUT2") || c.Contains("OUT3") || c.Contains("OUT4"))
            return "دبابيس OUT هي خروج الطاقة من الدرايفر للمحرك. بدون توصيلها، التيار لن يصل للمحرك ولن يدور.";
        if (c.Contains("TRIG"))
            return "دبوس TRIG يرسل نبضة صوتية من المستشعر. الأردوينو يتحكم فيه لبدء القياس — بدون توصيله، المستشعر لن يرسل أي موجة.";
        if (c.Contains("ECHO"))
            return "دبوس ECHO يستقبل ارتداد الموجة الصوتية ويحسب الوقت. الأردوينو يقرأ منه المسافة — بدون توصيله، لن يُحسب أي قياس.";
        if (c.Contains("Signal") || c.Contains("OUT"))
            return "دبوس الإشارة يحمل البيانات بين المستشعر والأردوينو. بدون توصيله، لا يمكن للأردوينو قراءة قيم المستشعر.";
        // Any label matching none of the keywords gets this general explanation.
        return "هذا الدبوس ضروري لعمل المكوّن. تأكد من توصيله بالدبوس الصحيح على الأردوينو أو الطرف المناسب في الدائرة.";
    }
}
