/*
 * Keeps the sketch text in the code editor and the visual blocks in step, and shows a live,
 * highlighted view of the code the blocks export. Editor messages arrive as JSON on any thread and
 * are handled on the main thread; typed text is parsed after a 450 ms pause, or at once when a run
 * or load flushes it. A successful parse replaces the blocks only if its export differs from the
 * current one, and every parse refreshes the status bar and the editor's error and warning marks.
 * While the live pane is open outside code mode, a 350 ms timer re-exports the blocks, finds newly
 * added lines with a longest-common-subsequence diff, and colours them for 1.8 s.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Timers;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using CylaRex.Engine;
using CylaRex.Models.Components;
using QRCoder;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models.Components;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using CylaRex.Services;
using CylaRex.Services;
using System.Text;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;

namespace CylaRex.Views;

public partial class SimulationPage2 : ContentPage
    {
        /// <summary>
        /// Sorting the else-added ids means the same set always serializes to the same string,
        /// whatever order the set yields.
        /// </summary>
        string BlocksSig() => JsonSerializer.Serialize(new BlocksSnapshot
        {
            Blocks = _blocks,
            ElseAdded = _elseAdded.OrderBy(x => x).ToList()
        });

        /// <summary>الكود الحالي (من البلوكات أو من المحرر) كما سيُحمَّل على اللوحة.</summary>
        string ExportCurrent() => ArduinoExporter.Export(_blocks, _engine.IsButtonOnGround,
            false, CircuitHardware(), CurrentBoard, HasBtModule, MatrixPins);

        // على ويندوز وأندرويد الأسطر ممكن تيجي \r\n — لازم نوحّد
        static string NormalizeNewlines(string s) => s.Replace("\r\n", "\n").Replace('\r', '\n');

        /// <summary>
        /// The parser only ever sees text with bare \n line breaks, whatever the editor sent.
        /// </summary>
        CodeParseResult ParseNow(string text) =>
            ArduinoCodeParser.Parse(NormalizeNewlines(text), _engine.IsButtonOnGround, CurrentBoard);

        // تأخير بسيط عشان مانحللش الكود مع كل حرف
        void ScheduleParse()
        {
            // Each keystroke cancels the pending delay, so typing three characters 100 ms apart
            // gives one parse, 450 ms after the last one.
            _parseCts?.Cancel();
            // The continuation keeps its own token source and compares it with the field later.
            var cts = _parseCts = new CancellationTokenSource();
            Task.Delay(450, cts.Token).ContinueWith(t =>
            {
                // The continuation runs on the default scheduler, off the UI thread.
                if (t.IsCanceled) return;
                // RunParse updates controls, so it must run on the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A newer ScheduleParse or a flush may have replaced or cleared the field
                    // between the delay ending and this dispatch, and a stale timer must not parse
                    // a second time.
                    if (cts.IsCancellationRequested || cts != _parseCts) return;
                    // A null field means no parse is pending, so a later flush does nothing.
                    _parseCts = null;
                    RunParse();
                });
            }, TaskScheduler.Default);
        }

        // قبل تحميل/تشغيل — منستناش الـ 450ms
        void FlushPendingParse()
        {
            // With no pending delay, there is nothing to flush and no parse runs.
            if (_parseCts == null) return;
            _parseCts.Cancel();
            _parseCts = null;
            RunParse();
        }

        /// <summary>
        /// A failed parse keeps the error for the status bar but leaves the current blocks
        /// unchanged.
        /// </summary>
        void RunParse()
        {
            if (!_codeMode) return;
            var text = _codeText;
            // The page is marked dirty only when the text differs from what was last parsed, not
            // on every parse.
            if (text != _textLastParsed) { _textLastParsed = text; MarkDirty(); }
            var r = ParseNow(text);
            _lastParse = r;
            ShowParseStatus();
            if (r.Ok) ApplyParsed(r);
        }

        // سطر التاريخ بيتغيّر مع كل تصدير — منقارنش بيه
        static string StripDate(string sketch) =>
            string.Join("\n", sketch.Split('\n').Where(l => !l.StartsWith("// Date", StringComparison.Ordinal)));

        /// <summary>
        /// If the parsed blocks export to the same sketch as the current blocks, the method returns
        /// with no undo snapshot and no block changes. A whitespace-only edit is one such case.
        /// </summary>
        void ApplyParsed(CodeParseResult r)
        {
            // نقارن بالتصدير الفعلي
            var current   = StripDate(ExportCurrent());
            var parsedExp = StripDate(ArduinoExporter.Export(r.Blocks, _engine.IsButtonOnGround,
                false, CircuitHardware(), CurrentBoard, HasBtModule, MatrixPins));
            if (current == parsedExp) return;

            // An undo snapshot is pushed only while the flag is unset, so later applied edits add
            // to that one snapshot until something clears the flag.
            if (!_codeUndoPushed) { PushBlocksUndoSnapshot(); _codeUndoPushed = true; }

            // The list and the set are refilled in place, keeping the same instances the rest of
            // the page holds.
            _blocks.Clear();
            _blocks.AddRange(r.Blocks);
            _elseAdded.Clear();
            foreach (var id in r.ElseAdded) _elseAdded.Add(id);
            // Motor references are resolved only after the whole list is in place.
            CodeBlock.ResolveMotorReferences(_blocks);
            // Records the signature of the blocks that came from the text.
            _codeTextBlocksSig = BlocksSig();

            // واجهة البلوكات محتاجة تتبني من جديد
            _blocksUiStale = true;

            // Runs after the blocks, the signature and the stale flag are all updated.
            NotifyCodeModified();
        }

        /// <summary>
        /// Outside code mode this always allows running. In code mode it flushes first, so the
        /// check covers the newest text.
        /// </summary>
        bool CodeReadyToRun()
        {
            if (!_codeMode) return true;
            FlushPendingParse();
            if (_lastParse is { Ok: false } r)   // الخطأ الأول — مش الآخر
            {
                // The error with the lowest line number is shown and selected.
                var first = r.Errors.OrderBy(e => e.Line).First();
                DisplayAlertAsync("صلّح الخطأ الأول", "سطر " + Theme.Digits(first.Line) + ": " + first.Message, "حاضر");
                SelectEditorLine(first.Line);
                return false;
            }
            return true;
        }

        // ── editor bridge ──

        void SendToEditor(object msg)
        {
            // Messages sent before the editor reports ready are dropped. The ready handler then
            // resends the font, the text and the marks.
            if (!_codeWebReady) return;
            CodeWeb.SendRawMessage(JsonSerializer.Serialize(msg));
        }

        void SetEditorText(string text)
        {
            // The field is set even when the editor is not ready, so the ready handler can send it
            // later.
            _codeText = text;
            SendToEditor(new { cmd = "set", text = NormalizeNewlines(text) });
        }

        // الرسالة ممكن تيجي على thread تاني — نرجع للـ main thread
        void OnCodeWebMessage(object sender, HybridWebViewRawMessageReceivedEventArgs e)
        {
            var raw = e.Message;
            if (string.IsNullOrEmpty(raw)) return;
            // The raw string is captured before the hop to the main thread.
            MainThread.BeginInvokeOnMainThread(() => HandleEditorMessage(raw));
        }

        void HandleEditorMessage(string raw)
        {
            JsonElement m;
            // Messages that are not valid JSON or have no type are ignored.
            JsonDocument doc;
            try { doc = JsonDocument.Parse(raw); } catch { return; }
            using var ownedDoc = doc;
            m = doc.RootElement;
            if (!m.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                // Brings a freshly loaded editor up to the page's font, text and marks.
                case "ready":
                    _codeWebReady = true;
                    SendToEditor(new { cmd = "fontSize", px = _codeFontPx });
                    SendToEditor(new { cmd = "set", text = NormalizeNewlines(_codeText) });
                    SendMarks();
                    break;

                case "text":                    // المستخدم كتب في المحرر
                    // Typed text is ignored outside code mode.
                    if (!_codeMode) break;
                    _codeText = m.GetProperty("text").GetString() ?? "";
                    ScheduleParse();
                    break;

                case "zoom":
                    // A zoom message without a step counts as step 0, which resets to the default
                    // size.
                    ZoomCode(m.TryGetProperty("step", out var st) ? st.GetInt32() : 0);
                    break;

                case "focus":
                    // The focus flag is true only when "on" is present and true.
                    _codeWebFocused = m.TryGetProperty("on", out var f) && f.GetBoolean();
                    break;
            }
        }

        // نعلّم أول سطر فيه خطأ وأول سطر فيه تحذير
        void SendMarks()
        {
            int errLine = _lastParse != null && !_lastParse.Ok ? _lastParse.Errors.Min(e => e.Line) : 0;
            // Warnings are marked only when the parse succeeded, so a failed parse shows its error
            // mark alone.
            int warnLine = _lastParse is { Ok: true, Warnings: { Count: > 0 } w } ? w.Min(x => x.Line) : 0;
            SendToEditor(new { cmd = "marks", error = errLine, warn = warnLine });
        }

        void SelectEditorLine(int line) => SendToEditor(new { cmd = "selectLine", line });

        /// <summary>
        /// Sets one of three states (error, warning or clean), and errors take priority over
        /// warnings.
        /// </summary>
        void ShowParseStatus()
        {
            var r = _lastParse;
            if (r == null) return;
            SendMarks();
            if (!r.Ok)
            {
                var first = r.Errors.OrderBy(e => e.Line).First();
                CodeStatusIcon.Text = "\uF057";
                CodeStatusIcon.TextColor = Theme.Copper;
                CodeStatus.Stroke = Theme.Copper;
                CodeStatusLbl.Text = "سطر " + Theme.Digits(first.Line) + ": " + first.Message
                    + (r.Errors.Count > 1 ? "   (+" + Theme.Digits(r.Errors.Count - 1) + ")" : "");
            }
            else if (r.Warnings.Count > 0)
            {
                var first = r.Warnings.OrderBy(e => e.Line).First();
                CodeStatusIcon.Text = "\uF071";
                CodeStatusIcon.TextColor = Theme.Amber;
                CodeStatus.Stroke = Theme.TraceLine;
                CodeStatusLbl.Text = "شغّال في المحاكي — بس على الأردوينو الحقيقي: سطر " + Theme.Digits(first.Line) + ": " + first.Message
                    + (r.Warnings.Count > 1 ? "   (+" + Theme.Digits(r.Warnings.Count - 1) + ")" : "");
            }
            else                                  // ✔ أخضر = الكود سليم
            {
                CodeStatusIcon.Text = "\uF058";
                CodeStatusIcon.TextColor = Theme.Led;
                CodeStatus.Stroke = Theme.TraceLine;
                CodeStatusLbl.Text = "الكود سليم — والبلوكات اتحدّثت معاه";
            }
        }

        /// <summary>
        /// Flushes first, so the tap reflects the latest text. With an error it only jumps to the
        /// first error line. With warnings it lists them all, then selects the first.
        /// </summary>
        async void OnCodeStatusTapped(object s, TappedEventArgs e)
        {
            FlushPendingParse();
            var r = _lastParse;
            if (r == null) return;
            if (!r.Ok)
            {
                SelectEditorLine(r.Errors.OrderBy(x => x.Line).First().Line);
                return;
            }
            if (r.Warnings.Count == 0) return;
            // Warnings are sorted by line and separated by blank lines.
            var lines = string.Join("\n\n", r.Warnings.OrderBy(x => x.Line).Select(w => "• سطر " + Theme.Digits(w.Line) + ": " + w.Message));
            await DisplayAlertAsync("ملاحظات للأردوينو الحقيقي",
                "الكود شغّال في المحاكي، بس اللوحة الحقيقية مش بتسامح زيه:\n\n" + lines, "تمام");
            SelectEditorLine(r.Warnings.OrderBy(x => x.Line).First().Line);
        }

        // ── toolbox ──

        // 14 على سطح المكتب و 12 على الموبايل
        static int DefaultCodeFont => DeviceInfo.Idiom == DeviceIdiom.Desktop ? 14 : 12;

        void OnCodeFontSmaller(object s, TappedEventArgs e) => ZoomCode(-1);
        void OnCodeFontBigger(object s, TappedEventArgs e) => ZoomCode(1);

        void ZoomCode(int step)
        {
            // Only the sign of the step counts, so a step of 5 still moves 2 px, and step 0 resets
            // to the default. For example, 14 px zoomed in becomes 16, clamped to MaxCodeFont.
            int next = step == 0 ? DefaultCodeFont : Math.Clamp(_codeFontPx + 2 * Math.Sign(step), MinCodeFont, MaxCodeFont);
            // If the size is already at a limit or already the default, nothing is saved or sent.
            if (next == _codeFontPx) return;
            _codeFontPx = next;
            // The size is saved under "code_font_px".
            Preferences.Default.Set("code_font_px", next);
            SendToEditor(new { cmd = "fontSize", px = next });
            ApplyLiveFont();
        }

        /// <summary>
        /// The live view follows the editor's offset from its default size. On desktop, 14 px gives
        /// 11 and 18 px gives 15, and the view never goes below 8.
        /// </summary>
        void ApplyLiveFont() => LiveCodeLbl.FontSize = Math.Max(8, 11 + _codeFontPx - DefaultCodeFont);

        /// <summary>
        /// The host is cleared first, so rebuilding does not add duplicate keys.
        /// </summary>
        void BuildCodeKeys()
        {
            var host = CodeKeysHost;
            host.Children.Clear();

            // Undo and redo are forwarded to the editor, and the font keys go through ZoomCode, so
            // they clamp and save the size.
            host.Children.Add(KeyButton("\uF2EA", icon: true, () => SendToEditor(new { cmd = "undo" }), "تراجع"));
            host.Children.Add(KeyButton("\uF2F9", icon: true, () => SendToEditor(new { cmd = "redo" }), "إعادة"));
            host.Children.Add(KeyButton("\uF010", icon: true, ()   => ZoomCode(-1), "تصغير الخط"));
            host.Children.Add(KeyButton("\uF00E", icon: true, ()  => ZoomCode(1),  "تكبير الخط"));

            // Each entry pairs a label with the text to insert and a caret number sent along with
            // it. For example, 1 for "()" sits between the parentheses, 4 for "if () {" sits
            // inside the parentheses, and 20 is the full length of the pinMode line.
            foreach (var (label, ins, caret) in new[]
            {
                ("{ }", "{\n  \n}", 4), ("( )", "()", 1), (";", ";", 1), ("\" \"", "\"\"", 1),
                ("=", " = ", 3), ("==", " == ", 4), ("<", " < ", 3), (">", " > ", 3),
                ("&&", " && ", 4), ("||", " || ", 4), ("!", "!", 1), ("⇥", "  ", 2),
                ("pinMode", "pinMode(13, OUTPUT);", 20), ("digitalWrite", "digitalWrite(13, HIGH);", 23),
                ("digitalRead", "digitalRead(2)", 14), ("analogRead", "analogRead(A0)", 14),
                ("delay", "delay(1000);", 12), ("if", "if () {\n  \n}", 4),
                ("else", "else {\n  \n}", 9), ("for", "for (int i = 0; i < 10; i++) {\n  \n}", 33),
                ("Serial.println", "Serial.println();", 15)
            })
            {
                // Each closure captures that iteration's own insert text and caret.
                host.Children.Add(KeyButton(label, icon: false,
                    () => SendToEditor(new { cmd = "insert", text = ins, caret })));
            }
        }

        // نفس شكل زرار الشريط — إطار مدوّر
        static View KeyButton(string text, bool icon, Action tap, string tip = null)
        {
            // Icon keys use the FA font and the LED colour, and text keys use the mono font.
            var lbl = new Label
            {
                Text = text,
                FontFamily = icon ? "FA" : "Mono",
                FontSize = BlkFont,
                TextColor = icon ? Theme.Led : Theme.Silkscreen,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            var btn = new Border
            {
                Content = lbl,
                HeightRequest = BlkBtn,
                MinimumWidthRequest = 36,
                Padding = new Thickness(10, 0),
                BackgroundColor = Theme.BoardRaised,
                Stroke = Theme.TraceLine,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 7 }
            };
            // A tooltip is added only when a tip is given. The quick-insert keys pass none.
            if (tip != null) ToolTipProperties.SetText(btn, tip);
            var tapper = new TapGestureRecognizer();
            tapper.Tapped += (_, _) => tap();
            btn.GestureRecognizers.Add(tapper);
            return btn;
        }

        // ── panel sizing ──

        void OnToggleLivePane(object s, TappedEventArgs e)
        {
            // The open state is saved under "code_live_open".
            _liveOpen = !_liveOpen;
            Preferences.Default.Set("code_live_open", _liveOpen);
            ApplyLiveOpen();
            // The timer must follow the pane's new state.
            UpdateLiveTimer();
        }

        void ApplyLiveOpen()
        {
            LiveScroll.IsVisible = _liveOpen;
            LiveChevron.Text = _liveOpen ? "\uF078" : "\uF077";
            SizeLivePane();
        }

        void SizeLivePane()
        {
            // Before layout the grid height is 0, and sizing is skipped.
            if (CodePanelGrid.Height <= 0) return;
            double frac = DeviceInfo.Idiom == DeviceIdiom.Phone ? 0.30 : 0.36;
            // For example, a 600 px tall grid on a tablet gives 216. A 200 px phone grid gives 60,
            // raised to 90. A 1200 px desktop grid gives 432, capped at 340.
            LiveScroll.HeightRequest = Math.Clamp(CodePanelGrid.Height * frac, 90, 340);
        }

        // ── live syntax-highlighted view of the CURRENT code (updated every block change) ──

        // بيشتغل بس لما الشريط مفتوح والعرض المباشر مفتوح — مفيش حاجة بتحسب وهو مقفول
        void UpdateLiveTimer()
        {
            // The timer runs only when the panel is open, the page is not in code mode and the
            // live pane is open. Any other state stops it.
            if (!_codePanelOpen || _codeMode || !_liveOpen) { _liveTimer?.Stop(); return; }
            // Makes sure the code UI exists before the live label is used.
            EnsureCodeUi();
            if (_liveTimer == null)
            {
                // Created once and reused on every later start.
                _liveTimer = Dispatcher.CreateTimer();
                _liveTimer.Interval = TimeSpan.FromMilliseconds(350);
                _liveTimer.Tick += (_, _) => RefreshLive();
            }
            if (!_liveTimer.IsRunning) _liveTimer.Start();
            // Refreshes at once instead of waiting for the first tick.
            RefreshLive();
        }

        void StopLiveTimer() => _liveTimer?.Stop();   // بنسيبه عايش — يموت مع الصفحة

        /// <summary>
        /// For example, the lines ["// ====", "// info", "// ====", "", "void setup() {"] lose the
        /// three header lines (close = 2), then the leading blank line.
        /// </summary>
        static string[] SketchBody(string sketch)
        {
            var lines = sketch.Replace("\r", "").Split('\n').ToList();

            // نشيل الهيدر اللي بين سطرين بيبدأوا بـ // ====
            if (lines.Count > 0 && lines[0].StartsWith("// ====", StringComparison.Ordinal))
            {
                int close = lines.FindIndex(1, l => l.StartsWith("// ====", StringComparison.Ordinal));
                // If there is no closing marker line, the header is kept.
                if (close > 0) lines.RemoveRange(0, close + 1);
            }
            while (lines.Count > 0 && lines[0].Trim().Length == 0) lines.RemoveAt(0);
            while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines.ToArray();
        }

        // بيطبع الكود السطر بسطر — أي سطر اتغيّر عن التحديث اللي فات بيتلوّن
        void RefreshLive()
        {
            string sketch;
            // If the export throws, the previous view stays as it was.
            try { sketch = ExportCurrent(); } catch { return; }
            var lines = SketchBody(sketch);
            // For unchanged code, the only work is clearing the highlight once its time has
            // passed.
            if (lines.SequenceEqual(_liveLines))
            {
                if (_liveHighlightUntil is { } u && DateTime.UtcNow > u)
                { _liveHighlightUntil = null; LiveCodeLbl.FormattedText = RenderCode(lines, new HashSet<int>()); }  // نطفي التلوين بعد ما الوقت يخلص
                return;
            }

            // The first render highlights nothing, because there is no earlier version to compare
            // with.
            var changed = _liveLines.Length == 0 ? new HashSet<int>() : NewLines(_liveLines, lines);
            _liveLines = lines;
            LiveCodeLbl.FormattedText = RenderCode(lines, changed);
            // A later tick that sees the same lines clears the highlight after 1.8 s.
            _liveHighlightUntil = changed.Count > 0 ? DateTime.UtcNow.AddSeconds(1.8) : null;

            // The scroll is not awaited.
            if (changed.Count > 0) _ = ScrollLiveToAsync(changed.Min(), lines.Length);
        }

        // بينزل لأول سطر اتغيّر — الأسطر تقريباً نفس الارتفاع فالتقدير بيظبط المكان
        async Task ScrollLiveToAsync(int line, int total)
        {
            await Task.Delay(60);                                       // نستنى الـ layout الأول
            // Line height is estimated as the label height divided by the line count, with 16 when
            // the label has no height yet.
            double lineH = LiveCodeLbl.Height > 0 && total > 0 ? LiveCodeLbl.Height / total : 16;
            double y = line * lineH;
            double view = LiveScroll.Height;
            if (view <= 0) return;
            // Nothing scrolls if the line is already fully visible.
            if (y >= LiveScroll.ScrollY && y + lineH <= LiveScroll.ScrollY + view) return;   // ظاهر أصلاً
            // Puts the line about a third of the way down the view, never above the top.
            await LiveScroll.ScrollToAsync(0, Math.Max(0, y - view / 3), true);
        }

        // أسطر جديدة = Longest Common Subsequence | اللي ماكنش في النسخة القديمة وبقى في الجديدة
        static HashSet<int> NewLines(string[] a, string[] b)
        {
            // d[i, j] holds the common-subsequence length of a[i..] and b[j..], filled from the
            // ends backwards.
            int n = a.Length, m = b.Length;
            var d = new int[n + 1, m + 1];
            for (var i = n - 1; i >= 0; i--)
                for (var j = m - 1; j >= 0; j--)
                    d[i, j] = a[i] == b[j] ? d[i + 1, j + 1] + 1 : Math.Max(d[i + 1, j], d[i, j + 1]);

            var added = new HashSet<int>();
            int x = 0, y = 0;
            // Matching lines advance both sides. Otherwise an old line is dropped when that keeps
            // the common length at least as long, and if not, b[y] counts as new. For example, a =
            // [p, q] and b = [p, r, q] mark index 1.
            while (x < n && y < m)
                if (a[x] == b[y]) { x++; y++; }
                else if (d[x + 1, y] >= d[x, y + 1]) x++;
                else added.Add(y++);
            while (y < m) added.Add(y++);
            return added;
        }

        // الرقم بيفضل ثابت العرض | الأسطر اللي اتغيرت بتتلون والسطر كله بياخد خلفية باهتة
        static FormattedString RenderCode(string[] lines, HashSet<int> changed)
        {
            var fs = new FormattedString();
            int digits = lines.Length.ToString().Length;
            // Depth carries across lines, so bracket colours follow nesting through the whole
            // sketch.
            int depth = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                bool isNew = changed.Contains(i);
                Color bg = isNew ? Theme.LedSoft : null;      // الخلفية تربط الرقم بالكود
                fs.Spans.Add(new Span
                {
                    Text = (i + 1).ToString().PadLeft(digits) + "  ",
                    TextColor = isNew ? Theme.Led : Theme.SilkscreenFaint,
                    BackgroundColor = bg
                });

                var line = lines[i];
                // The colour depends on the first capture group that matched. Text between matches
                // gets no span.
                foreach (Match mm in CodeToken.Matches(line))
                {
                    Color color = Theme.Silkscreen;
                    FontAttributes attrs = FontAttributes.None;
                    if (mm.Groups[1].Success) { color = Theme.SilkscreenFaint; attrs = FontAttributes.Italic; }
                    else if (mm.Groups[2].Success) color = Theme.Copper;
                    else if (mm.Groups[3].Success) color = Theme.Teal;
                    else if (mm.Groups[4].Success) color = Theme.Amber;
                    else if (mm.Groups[5].Success)
                    {
                        var word = mm.Value;
                        // It counts as a call only if "(" follows immediately, so "foo (" with a
                        // space does not.
                        bool isCall = mm.Index + mm.Length < line.Length && line[mm.Index + mm.Length] == '(';
                        // Checks run in order (constants, keywords, types, the three object names,
                        // then calls), and the first hit wins.
                        if (Constants.Contains(word)) color = Theme.Amber;
                        else if (Keywords.Contains(word)) color = Theme.Teal;
                        else if (Types.Contains(word)) { color = Theme.Teal; attrs = FontAttributes.Italic; }
                        else if (word is "Serial" or "lcd" or "bluetooth") color = Theme.Teal;
                        else if (isCall) color = Theme.Led;
                    }
                    else if (mm.Groups[6].Success)
                    {
                        var ch = mm.Value;
                        bool open = ch is "(" or "{" or "[";
                        // A closer lowers the depth before picking its colour, so it matches its
                        // opener. For example, "{(" get colours 0 and 1, and ")}" get 1 and 0. A
                        // stray closer stays at depth 0.
                        if (!open) depth = Math.Max(0, depth - 1);
                        color = BracketColors[depth % 3];
                        if (open) depth++;
                    }
                    fs.Spans.Add(new Span { Text = mm.Value, TextColor = color, FontAttributes = attrs, BackgroundColor = bg });
                }

                // Extra padding widens the tint behind a changed line.
                if (isNew) fs.Spans.Add(new Span { Text = "   ", BackgroundColor = bg });      // يطوّل الخلفية لآخر السطر
                // No newline follows the last line.
                if (i < lines.Length - 1) fs.Spans.Add(new Span { Text = "\n" });
            }
            return fs;
        }
}
