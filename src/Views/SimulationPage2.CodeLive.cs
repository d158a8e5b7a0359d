/*
 * Builds the code-editing aids around the sketch editor: a key bar that sends undo, redo, zoom and
 * snippet-insert requests, and a live pane that shows the sketch exported from the blocks. While
 * the pane is visible, a 350 ms timer re-exports the sketch and compares it line by line with the
 * last rendering in _liveLines. Only lines that have no counterpart in an LCS of old and new are
 * highlighted, and the highlight expires after _liveHighlightUntil. The rest of the file gathers
 * analysis issues, reports attempts to the mastery service, shows mascot messages only while the
 * page is still on the navigation stack, and opens a one-shot question sheet for the first issue
 * that has an unasked question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class SimulationPage2
{
    /// <summary>
    /// Rebuilds the key bar from scratch: four icon keys (undo, redo, zoom out, zoom in) followed
    /// by text snippet keys.
    /// </summary>
    private void BuildCodeKeys()
    {
        var bar = CodeKeysHost;
        // Clearing first means repeated calls replace the keys instead of appending a second set.
        bar.Children.Clear();
        Insert("\uF2EA", () => SendToEditor(new { type = "undo" }), true, "تراجع");
        Insert("\uF2F9", () => SendToEditor(new { type = "redo" }), true, "إعادة");
        Insert("\uF010", () => ZoomCode(-1), true, "تصغير الخط");
        Insert("\uF00E", () => ZoomCode(1), true, "تكبير الخط");
        // Caret counts characters from the start of the inserted text. For example, 4 in "if ()
        // {…" lands between the parentheses, 33 in the for loop lands on the indented blank body
        // line, and 20 for "pinMode(13, OUTPUT);" is its full length, so the caret ends up after
        // the semicolon.
        var frags = new (string Label, string Insert, int Caret)[]
        {
            ("{ }","{\n  \n}",4),("( )","()",1),(";",";",1),("\" \"","\"\"",1),
            ("="," = ",3),("=="," == ",4),("<"," < ",3),(">"," > ",3),("&&"," && ",4),("||"," || ",4),("!","!",1),
            ("⇥","  ",2),
            ("pinMode","pinMode(13, OUTPUT);",20),
            ("digitalWrite","digitalWrite(13, HIGH);",23),
            ("digitalRead","digitalRead(2)",14),
            ("analogRead","analogRead(A0)",14),
            ("delay","delay(1000);",12),
            ("if","if () {\n  \n}",4),
            ("else","else {\n  \n}",9),
            ("for","for (int i = 0; i < 10; i++) {\n  \n}",33),
            ("Serial.println","Serial.println();",15),
        };
        // Each iteration deconstructs into fresh variables, so every lambda captures its own
        // snippet and caret.
        foreach (var (label, ins, caret) in frags)
            Insert(label, () => SendToEditor(new { type = "insert", text = ins, caret }), false);

        // Local helper so every key is appended to the same bar; icon keys get a tooltip, snippet
        // keys don't.
        void Insert(string text, System.Action tap, bool icon, string tip = null) => bar.Children.Add(KeyButton(text, icon, tap, tip));
    }

    /// <summary>
    /// The icon flag switches both font and colour, so glyph keys and monospaced snippet keys look
    /// different inside the same bar.
    /// </summary>
    private static Microsoft.Maui.Controls.View KeyButton(string text, bool icon, System.Action tap, string tip)
    {
        var lbl = new Microsoft.Maui.Controls.Label
        {
            Text = text,
            FontFamily = icon ? "FA" : "Mono",
            FontSize = BlkFont,
            TextColor = icon ? Theme.Led : Theme.Silkscreen,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        var btn = new Microsoft.Maui.Controls.Border
        {
            Content = lbl,
            Padding = new Microsoft.Maui.Thickness(10, 0),
            HeightRequest = BlkBtn,
            MinimumWidthRequest = 36,
            BackgroundColor = Theme.BoardRaised,
            Stroke = Theme.TraceLine,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
        };
        // The tooltip is attached only when one is given, so snippet keys have none.
        if (tip != null) Microsoft.Maui.Controls.ToolTipProperties.SetText(btn, tip);
        var tg = new Microsoft.Maui.Controls.TapGestureRecognizer();
        tg.Tapped += (_, _) => tap();
        btn.GestureRecognizers.Add(tg);
        return btn;
    }

    /// <summary>
    /// Flips the live pane and saves the new state under "code_live_open", then applies visibility
    /// and starts or stops the timer to match.
    /// </summary>
    private void OnToggleLivePane(object s, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        _liveOpen = !_liveOpen;
        Microsoft.Maui.Storage.Preferences.Default.Set("code_live_open", _liveOpen);
        ApplyLiveOpen();
        UpdateLiveTimer();
    }

    /// <summary>
    /// Shows or hides the scroller, swaps the chevron glyph and recomputes the pane height.
    /// </summary>
    private void ApplyLiveOpen()
    {
        LiveScroll.IsVisible = _liveOpen;
        LiveChevron.Text = _liveOpen ? "\uF078" : "\uF077";
        SizeLivePane();
    }

    /// <summary>
    /// Gives the live pane a share of the code panel height: 30% on phones, 36% elsewhere, clamped
    /// to 90–340. A 600-high grid on a phone gives 180, and a 1000-high grid on a tablet gives 360,
    /// which is cut to 340.
    /// </summary>
    private void SizeLivePane()
    {
        if (CodePanelGrid.Height <= 0) return; // لسه مش متعرضة — شغّال ستارتاب
        double share = Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone ? 0.30 : 0.36;
        LiveScroll.HeightRequest = System.Math.Clamp(CodePanelGrid.Height * share, 90, 340);
    }

    /// <summary>
    /// The timer runs only when the code panel is open, block mode is active (not _codeMode) and
    /// the live pane is expanded; in any other state it is stopped.
    /// </summary>
    private void UpdateLiveTimer()
    {
        if (!_codePanelOpen || _codeMode || !_liveOpen) { _liveTimer?.Stop(); return; }
        EnsureCodeUi();
        // The timer is created once and reused, so toggling never stacks extra Tick handlers.
        if (_liveTimer == null)
        {
            _liveTimer = Dispatcher.CreateTimer();
            _liveTimer.Interval = System.TimeSpan.FromMilliseconds(350);
            _liveTimer.Tick += (_, _) => RefreshLive();
        }
        if (!_liveTimer.IsRunning) _liveTimer.Start();
        // Refreshes right away so the pane doesn't stay stale until the first tick.
        RefreshLive();
    }

    private void StopLiveTimer() => _liveTimer?.Stop();

    /// <summary>
    /// Normalises line endings, drops a leading banner bounded by two "// ====" lines, then trims
    /// blank lines at both ends. If only the opening banner line exists, FindIndex returns -1 and
    /// nothing is removed.
    /// </summary>
    private static string[] SketchBody(string sketch)
    {
        var lines = sketch.Replace("\r", "").Split('\n').ToList();
        if (lines.Count > 0 && lines[0].StartsWith("// ====", System.StringComparison.Ordinal))
        {
            int end = lines.FindIndex(1, l => l.StartsWith("// ====", System.StringComparison.Ordinal));
            if (end > 0) lines.RemoveRange(0, end + 1);
        }
        while (lines.Count > 0 && lines[0].Trim().Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines.ToArray();
    }

    // مجرد دقّة —— لو فشل الجلّ الجاي هيشيله (انت بتعدّل وقت ما يكون).
    private void RefreshLive()
    {
        // An export failure just skips this tick; the next tick tries again.
        string sketch;
        try { sketch = ExportCurrent(); } catch { return; }
        var body = SketchBody(sketch);
        // With unchanged text the only work left is clearing an expired highlight, which
        // re-renders with an empty change set.
        if (body.SequenceEqual(_liveLines))
        {
            // السطور وقفت لوحدها — بنشيل المارك لما الفترة تخلص.
            if (_liveHighlightUntil is { } hu && System.DateTime.UtcNow > hu)
            {
                _liveHighlightUntil = null;
                LiveCodeLbl.FormattedText = RenderCode(body, new System.Collections.Generic.HashSet<int>());
            }
            return;
        }
        // On the first render (_liveLines empty) nothing is marked, so the whole sketch doesn't
        // flash as new.
        var changed = _liveLines.Length == 0 ? new System.Collections.Generic.HashSet<int>() : NewLines(_liveLines, body);
        _liveLines = body;
        LiveCodeLbl.FormattedText = RenderCode(body, changed);
        // A change keeps its highlight for 1.8 s; a later tick with unchanged text removes it.
        _liveHighlightUntil = changed.Count > 0 ? System.DateTime.UtcNow.AddSeconds(1.8) : null;
        // Scrolls to the first changed line; the task is discarded so the timer tick doesn't wait
        // on the animation.
        if (changed.Count > 0) _ = ScrollLiveToAsync(changed.Min(), body.Length);
    }

    // نزول أوتوماتيك لحد السطر —— طول السطر وهمي لو بلغنا الطول لسه ما اتعرضش.
    private async System.Threading.Tasks.Task ScrollLiveToAsync(int line, int total)
    {
        // A short wait before measuring, since the label's Height only reflects the new text once
        // it has been laid out.
        await System.Threading.Tasks.Task.Delay(60);
        // Line height is estimated as label height divided by line count, falling back to 16 when
        // the label has not been measured yet.
        double lineH = LiveCodeLbl.Height > 0 && total > 0 ? LiveCodeLbl.Height / total : 16;
        double at = line * lineH, viewport = LiveScroll.Height;
        if (viewport <= 0) return;
        // Does nothing when the line is already fully inside the viewport.
        if (at >= LiveScroll.ScrollY && at + lineH <= LiveScroll.ScrollY + viewport) return; // ظاهر كويس
        await LiveScroll.ScrollToAsync(0, System.Math.Max(0, at - viewport / 3), true);
    }

    // السطور اللي اتضافت/اتغيرت: مقارنة بالسطور اللي مش موجودة قبل كده (LCS) —
    // أرخص من فرق الحروف وأكفي: متسطّر باللون ده سطر جديد فعلاً.
    private static System.Collections.Generic.HashSet<int> NewLines(string[] before, string[] after)
    {
        // dp[i,j] holds the LCS length of before[i..] and after[j..], filled from the end
        // backwards.
        int n = before.Length, m = after.Length;
        var dp = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = before[i] == after[j] ? dp[i + 1, j + 1] + 1 : System.Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var kept = new System.Collections.Generic.HashSet<int>();
        int oldAt = 0, newAt = 0;
        while (oldAt < n && newAt < m)
        {
            // Walks the table forward. Equal lines are matched; on a tie the old line is skipped
            // first, so a new line counts as added only when skipping it keeps more common lines.
            // Example: before [a,b], after [a,x,b] gives {1}.
            if (before[oldAt] == after[newAt]) { oldAt++; newAt++; }
            else if (dp[oldAt + 1, newAt] >= dp[oldAt, newAt + 1]) oldAt++;
            else kept.Add(newAt++);
        }
        while (newAt < m) kept.Add(newAt++);
        // Returns indexes into after; trailing new lines past the last match are all counted as
        // added.
        return kept;
    }

    private static Microsoft.Maui.Controls.FormattedString RenderCode(string[] lines, System.Collections.Generic.HashSet<int> changed)
    {
        var fs = new Microsoft.Maui.Controls.FormattedString();
        int gutter = lines.Length.ToString().Length;
        // depth carries across lines, so bracket colours follow nesting through the whole sketch,
        // not just one line.
        int depth = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            bool mark = changed.Contains(i);
            var bg = mark ? Theme.LedSoft : null;
            fs.Spans.Add(new Microsoft.Maui.Controls.Span
            {
                Text = (i + 1).ToString().PadLeft(gutter) + "  ",
                TextColor = mark ? Theme.Led : Theme.SilkscreenFaint,
                BackgroundColor = bg,
            });
            var line = lines[i];
            // Tokens are coloured by which regex group matched: group 1 faint italic, 2 copper, 3
            // teal, 4 amber, 5 words, 6 brackets. Any other match stays in the default colour.
            foreach (System.Text.RegularExpressions.Match tok in CodeToken.Matches(line))
            {
                Microsoft.Maui.Graphics.Color color = Theme.Silkscreen;
                Microsoft.Maui.Controls.FontAttributes attr = Microsoft.Maui.Controls.FontAttributes.None;
                if (tok.Groups[1].Success)                { color = Theme.SilkscreenFaint; attr = Microsoft.Maui.Controls.FontAttributes.Italic; }
                else if (tok.Groups[2].Success)           color = Theme.Copper;
                else if (tok.Groups[3].Success)           color = Theme.Teal;
                else if (tok.Groups[4].Success)           color = Theme.Amber;
                else if (tok.Groups[5].Success)
                {
                    string word = tok.Value;
                    // A word counts as a call only when "(" comes immediately after it; "foo ("
                    // with a space does not.
                    bool isCall = tok.Index + tok.Length < line.Length && line[tok.Index + tok.Length] == '(';
                    // The order decides overlaps: the constant set wins over keywords, and
                    // keywords win over types.
                    if (Constants.Contains(word))         color = Theme.Amber;
                    else if (Keywords.Contains(word))     color = Theme.Teal;
                    else if (Types.Contains(word))        { color = Theme.Teal; attr = Microsoft.Maui.Controls.FontAttributes.Italic; }
                    else if (word == "Serial" || word == "lcd" || word == "bluetooth") color = Theme.Teal;
                    else if (isCall)                      color = Theme.Led;
                }
                else if (tok.Groups[6].Success)
                {
                    string b = tok.Value;
                    // An opener takes the colour for the current depth and then goes deeper. A
                    // closer first steps back, never below 0, and takes that colour, so "(" and
                    // its ")" share a colour.
                    if (b == "(" || b == "{" || b == "[") { color = BracketColors[depth % 3]; depth++; }
                    else                                  { depth = System.Math.Max(0, depth - 1); color = BracketColors[depth % 3]; }
                }
                fs.Spans.Add(new Microsoft.Maui.Controls.Span { Text = tok.Value, TextColor = color, FontAttributes = attr, BackgroundColor = bg });
            }
            // السطر المتعلّم بياخد شوية مسافة زيادة بنفس الخلفية.
            if (mark) fs.Spans.Add(new Microsoft.Maui.Controls.Span { Text = "   ", BackgroundColor = bg });
            // No newline after the last line, so the text has no empty trailing row.
            if (i < lines.Length - 1) fs.Spans.Add(new Microsoft.Maui.Controls.Span { Text = "\n" });
        }
        return fs;
    }

    /// <summary>
    /// Joins code, compatibility and pin-wiring analysis. ToList runs inside the try, so exceptions
    /// thrown during lazy enumeration are also logged and turned into an empty list.
    /// </summary>
    private List<AnalysisIssue> CollectAnalysisIssues()
    {
        try
        {
            return CodeAnalyzer.AnalyzeCode(_blocks)
                .Concat(CodeAnalyzer.AnalyzeCompatibility(_blocks, _controller.Components))
                .Concat(CodeAnalyzer.AnalyzePinWiring(_blocks, _controller.Components))
                .ToList();
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CollectAnalysisIssues", ex);
            return new List<AnalysisIssue>();
        }
    }

    /// <summary>
    /// Records an attempt for skill tracking; failures are logged and never reach the caller.
    /// </summary>
    private async System.Threading.Tasks.Task ObserveAttemptForMasteryAsync(
        CircuitChallenge cc, bool passed, System.Collections.Generic.IReadOnlyList<AnalysisIssue> issues)
    {
        try { await SkillMasteryService.Instance.ObserveAttemptAsync(cc, passed, issues); }
        catch (Exception ex) { CrashLogger.Write("ObserveAttemptForMastery", ex); }
    }

    /// <summary>
    /// The pass is recorded before a celebration is requested, so TakeCelebrationAsync sees this
    /// attempt.
    /// </summary>
    private async System.Threading.Tasks.Task ObserveThenCelebrateAsync(CircuitChallenge cc)
    {
        await ObserveAttemptForMasteryAsync(cc, true, null);
        await CelebrateMasteryIfAnyAsync();
    }

    /// <summary>
    /// Waits 2.6 s before speaking and 3.2 s before hiding the bubble. Both steps check the page is
    /// still on the navigation stack, so a page the user has left shows nothing.
    /// </summary>
    private async System.Threading.Tasks.Task CelebrateMasteryIfAnyAsync()
    {
        try
        {
            var skillId = await SkillMasteryService.Instance.TakeCelebrationAsync();
            if (skillId == null) return;
            var name = SkillMap.NameOf(skillId);
            if (string.IsNullOrEmpty(name)) return;

            await System.Threading.Tasks.Task.Delay(2600); // فُسحة لفرحة "بقي مظبوط"
            if (!Navigation.NavigationStack.Contains(this)) return;
            ShowMascotSpeech("عاش! 🎉 " + name + " بقى مظبوط معاك خلاص.");
            await System.Threading.Tasks.Task.Delay(3200);
            if (Navigation.NavigationStack.Contains(this)) ShowMascotSpeech(null);
        }
        catch (Exception ex) { CrashLogger.Write("CelebrateMastery", ex); }
    }

    /// <summary>
    /// Speaks about a weak skill at most once per page instance.
    /// </summary>
    private async System.Threading.Tasks.Task SpeakWeakSkillIfAnyAsync()
    {
        if (_weakSkillSpoken) return;
        try
        {
            await SkillMasteryService.Instance.EnsureLoadedAsync();
            var skillId = SkillMasteryService.Instance.PickWeakSkill();
            if (skillId == null) return;
            var name = SkillMap.NameOf(skillId);
            if (string.IsNullOrEmpty(name)) return;

            // The flag is set only once a named skill is found, so a call with nothing to say
            // leaves the next call free to try.
            _weakSkillSpoken = true;
            ShowMascotSpeech("واخد بالي إن «" + name + "» بيلخبطك شوية — خلّي بالك منها النهاردة 👀");
            await System.Threading.Tasks.Task.Delay(3400);
            if (Navigation.NavigationStack.Contains(this)) ShowMascotSpeech(null);
            // The skill is marked as spoken only after the bubble time has passed; an exception
            // earlier leaves it unmarked.
            await SkillMasteryService.Instance.MarkSpokenAsync(skillId);
        }
        catch (Exception ex) { CrashLogger.Write("SpeakWeakSkill", ex); }
    }

    /// <summary>
    /// Looks for the first issue with a RuleId for which the catalog returns a question, given the
    /// ids already asked, and opens a sheet for it. Returns false when there is no such issue or on
    /// error; in that case onAnswered is not called here.
    /// </summary>
    private bool TryShowDialogueSheet(
        System.Collections.Generic.IReadOnlyList<AnalysisIssue> issues, System.Action onAnswered, bool record = true)
    {
        try
        {
            foreach (var issue in issues)
            {
                if (string.IsNullOrEmpty(issue.RuleId)) continue;
                var question = DialogueCatalog.Instance.Pick(issue.RuleId, _askedDialogueIds);
                if (question == null) continue;
                // The id is recorded before the sheet is built, so it goes into the set passed to
                // later Pick calls.
                _askedDialogueIds.Add(question.Id);
                BuildDialogueSheet(question, issue.PinRef, onAnswered, record);
                return true;
            }
        }
        catch (Exception ex) { CrashLogger.Write("TryShowDialogueSheet", ex); }
        return false;
    }

    private void BuildDialogueSheet(DialogueQuestion q, string pin, System.Action onAnswered, bool record)
    {
        // Removes any sheet already open, so at most one is shown.
        HideDialogueSheet();

        const double FPrompt = 14, FChoice = 13.5, MaxBody = 280;
        var pad = new Microsoft.Maui.Thickness(14, 11);

        var body = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 6 };

        var rows = new System.Collections.Generic.List<(Microsoft.Maui.Controls.Border Frame,
            Microsoft.Maui.Controls.Label Label, DialogueChoice Choice)>();
        // Shared by every choice tap and the close button, so only the first action goes on: a
        // choice goes through OnDialogueAnswered, while closing unanswered calls onAnswered
        // directly.
        bool answered = false;

        var header = new Microsoft.Maui.Controls.Grid();
        header.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star));
        header.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        var partner = new Microsoft.Maui.Controls.Label
        {
            Text = "Braralin",
            TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A9CC2"),
            FontFamily = "Mono",
            FontSize = 10,
        };
        var closeBtn = new Microsoft.Maui.Controls.Button
        {
            Text = "✕",
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#44000000"),
            FontSize = 12,
            CornerRadius = 13,
            WidthRequest = 26,
            HeightRequest = 26,
            Padding = new Microsoft.Maui.Thickness(0),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
        };
        header.Add(partner, 0, 0);
        header.Add(closeBtn, 1, 0);
        body.Children.Add(header);

        // The prompt and each choice are rendered with the issue's pin reference filled in.
        body.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = CylaRex.Services.ErrorDialogueBank.Render(q.PromptAr, pin),
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            FontFamily = "Tajawal",
            FontSize = FPrompt,
            LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
        });

        foreach (var c in q.Choices)
        {
            var label = new Microsoft.Maui.Controls.Label
            {
                Text = CylaRex.Services.ErrorDialogueBank.Render(c.TextAr, pin),
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#EAF0FA"),
                FontFamily = "Tajawal",
                FontSize = FChoice,
                LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
            };
            var frame = new Microsoft.Maui.Controls.Border
            {
                BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#660D2047"),
                Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#1A3263"),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
                Padding = new Microsoft.Maui.Thickness(10, 8),
                MinimumHeightRequest = 40,
                Content = label,
            };
            var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                if (answered) return;
                answered = true;
                OnDialogueAnswered(q, c, pin, rows, body, onAnswered, record);
            };
            frame.GestureRecognizers.Add(tap);
            // rows keeps each frame, label and choice together so OnDialogueAnswered can get at
            // every option after a tap.
            rows.Add((frame, label, c));
            body.Children.Add(frame);
        }

        closeBtn.Clicked += (_, _) =>
        {
            HideDialogueSheet();
            if (!answered) onAnswered();
        };

        // Right-to-left flow for the Arabic text; the ScrollView caps the body at 280 so long
        // questions scroll instead of growing the sheet.
        var panel = new Microsoft.Maui.Controls.Border
        {
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#E6071638"),
            Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#4BE6EC"),
            StrokeThickness = 1.5,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Padding = pad,
            Margin = new Microsoft.Maui.Thickness(10, 0, 10, 12),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            FlowDirection = Microsoft.Maui.FlowDirection.RightToLeft,
            Content = new Microsoft.Maui.Controls.ScrollView
            {
                MaximumHeightRequest = MaxBody,
                Content = body,
            },
        };
        _dlgSheet = panel;
        // Row 0 with a span of 99 lets the sheet cover every row of the page grid, and End
        // alignment pins it to the bottom.
        _dlgSheet.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
        _dlgSheet.SetValue(Microsoft.Maui.Controls.Grid.RowSpanProperty, 99);
        ((Microsoft.Maui.Controls.Grid)Content).Children.Add(_dlgSheet);
    }
}
