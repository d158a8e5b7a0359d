/*
 * Drives the teacher side of a challenge page: turning challenge shortfalls into tutor-mascot
 * debugger balloons, showing a dismissable bottom error banner, and publishing the canvas solution
 * as a tournament draft for a chosen skill level. BuildChallengeIssues gathers part shortfalls,
 * failed code checks and shared debugger diagnostics into one list capped at eight.
 * RunDebuggerForChallenge then hands that list to the mascot, and FlattenDebugReport turns it into
 * text for the banner. Publishing runs as a chain of prompts: any cancel stops it, and the result
 * is stored only after every answer has been collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Models;
using CylaRex.Services;
using Microsoft.Maui.ApplicationModel;

namespace CylaRex.Views
{
    public partial class SimulationPage2 : ContentPage
    {
        /// <summary>Opens the mascot debugger with the given issues.</summary>
        private void RunDebuggerForChallenge(List<DebugIssue> issues)
        {
            // The debugger needs an active mascot, so it is switched on first; if the toggle still
            // leaves it inactive, the issues are dropped rather than pushed into an inactive
            // mascot.
            if (!_controller.IsMascotActive)
            {
                OnToggleMascot(null, EventArgs.Empty);
                if (!_controller.IsMascotActive) return;
            }
            // Un-pauses and stops teaching so that debugging is the only mascot mode running when
            // ActivateDebugger is called.
            if (_mascotPaused) OnMascotPause(null, EventArgs.Empty);
            if (_controller.Mascot.IsTeaching) _controller.Mascot.StopTeaching();
            SetTeacherButtonActive(false);
            // Clearing before AddRange replaces the previous run's balloons instead of adding to
            // them.
            _controller.Mascot.DebugIssues.Clear();
            _controller.Mascot.DebugIssues.AddRange(issues);
            _controller.Mascot.ActivateDebugger();
            // Mirrors the mascot's actual state, so the button stays off if ActivateDebugger did
            // not start debugging.
            SetDebuggerButtonActive(_controller.Mascot.IsDebugging);
        }

        // ---------- Test-mode error overlay ----------

        private void ShowClassErrorOverlay(string title, params string[] cols)
        {
            // The banner is built lazily on first use and reused afterwards. Its column count is
            // fixed by the number of texts in that first call, with a minimum of one.
            if (_classErrorOverlay == null)
            {
                _classErrorTitle = new Label
                {
                    TextColor = Color.FromArgb("#FF8A80"), FontAttributes = FontAttributes.Bold,
                    FontSize = BlkBtnFnt, LineBreakMode = LineBreakMode.WordWrap,
                };
                var dismiss = new Button
                {
                    Text = "✕", TextColor = Colors.White,
                    BackgroundColor = Color.FromArgb("#44000000"), FontSize = BlkFont,
                    CornerRadius = 13, WidthRequest = 26, HeightRequest = 26,
                    Padding = new Thickness(0), HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Start,
                };
                // Dismissing only hides the banner; the next call shows the same instance again
                // with new text.
                dismiss.Clicked += (_, _) => HideClassErrorOverlay();
                var titleRow = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                };
                titleRow.Add(_classErrorTitle, 0, 0);
                titleRow.Add(dismiss, 1, 0);

                // With no column texts, one empty column is still created so that _classErrorCols
                // is never empty.
                int n = Math.Max(1, cols.Length); _classErrorCols = new Label[n];
                var colsRow = new Grid { ColumnSpacing = 6 };
                for (int i = 0; i < n; i++)
                {
                    colsRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    _classErrorCols[i] = new Label
                    {
                        TextColor = Color.FromArgb("#ECE3E0"), FontSize = BlkFont,
                        LineBreakMode = LineBreakMode.WordWrap,
                    };
                    colsRow.Add(_classErrorCols[i], i, 0);
                }
                var bodyStack = new VerticalStackLayout { Spacing = 4 };
                bodyStack.Children.Add(titleRow);
                // Column text taller than 120 units scrolls inside the banner instead of
                // stretching it over the page.
                bodyStack.Children.Add(new ScrollView { MaximumHeightRequest = 120, Content = colsRow });

                _classErrorOverlay = new Border
                {
                    BackgroundColor = Color.FromArgb("#C01B1014"),
                    Stroke = Color.FromArgb("#CCFF5C5C"), StrokeThickness = 1.5,
                    StrokeShape = new RoundRectangle { CornerRadius = 14 },
                    Padding = new Thickness(12, 8),
                    Margin = new Thickness(10, 0, 10, 12),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.End,
                    FlowDirection = FlowDirection.RightToLeft,
                    Content = bodyStack,
                };
                // Starting at row 0 and spanning 99 rows lets it cover every row of the page grid,
                // while VerticalOptions.End pins it to the bottom. The cast requires the page
                // Content to be a Grid.
                Grid.SetRow(_classErrorOverlay, 0);
                Grid.SetRowSpan(_classErrorOverlay, 99);
                ((Grid)Content).Children.Add(_classErrorOverlay);
            }
            _classErrorTitle!.Text = title;
            // Columns beyond the supplied texts are blanked so that text from an earlier call does
            // not linger.
            for (int i = 0; i < _classErrorCols!.Length; i++)
                _classErrorCols[i].Text = i < cols.Length ? cols[i] : "";
            _classErrorOverlay!.IsVisible = true;
        }

        private void HideClassErrorOverlay()
        {
            if (_classErrorOverlay != null) _classErrorOverlay.IsVisible = false;
        }

        // ---------- Test-mode helpers ----------

        /// <summary>Flattens the debugger issue texts into one line each for the overlay.</summary>
        private string FlattenDebugReport(List<DebugIssue> issues)
        {
            // An empty list gives an empty string rather than a blank line.
            if (issues.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            // Only the first eight issues are shown, matching the cap in BuildChallengeIssues.
            foreach (var i in issues.Take(8))
            {
                // Each issue becomes one line: carriage returns turn into spaces and newlines into
                // dash separators, so "A\nB" becomes "A — B".
                var line = i.ExplanationAr.Replace("\r", " ").Replace("\n", " — ").Trim();
                // Errors get a red marker and all other issues a yellow one.
                sb.AppendLine((i.IsError ? "🔴 " : "🟡 ") + line);
            }
            return sb.ToString().Trim();
        }

        /// <summary>Builds the challenge DebugIssue list: missing parts, missing code + debugger diagnostics.</summary>
        private List<DebugIssue> BuildChallengeIssues(CircuitChallenge cc, CircuitChallengeEvaluator.CodeScoreResult code)
        {
            // Issues are added in priority order of parts, then code, then debugger diagnostics,
            // so the cap of eight at the end drops debugger diagnostics first.
            var issues = new List<DebugIssue>();

            // Reference target for "missing part" balloons; may be absent.
            var arduinoTarget = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");

            // Required components the student did not place — point at the existing component of that type
            // when present (qty short), otherwise at the Arduino with an "add this" message.
            foreach (var (typeName, reqCount) in cc.RequiredComponents)
            {
                // The Arduino is skipped here because it serves as the fallback target rather than
                // as a part to report.
                if (typeName == "ArduinoComponent") continue;
                int have = _controller.Components.Count(c => c.GetType().Name == typeName);
                if (have >= reqCount) continue;
                // The balloon points at an existing component of the type when the count is short,
                // otherwise at the Arduino. If neither exists, the requirement is not reported at
                // all.
                var target = _controller.Components.FirstOrDefault(c => c.GetType().Name == typeName) ?? arduinoTarget;
                if (target == null) continue;
                string name = FriendlyComponentName(typeName);
                // The wording depends on the count: with 3 required and 1 placed, the second
                // message reports 3 wanted against 1 present; with none placed, the first asks for
                // the part to be added.
                string msg = have == 0
                    ? $"🐞 محتاج {name}\nالتحدي بيطلب {name} وهو مش موجود في دائرتك.\n💡 ضيفه من قائمة المكونات ووصّله صح."
                    : $"🐞 ناقص {name}\nالتحدي بيطلب {reqCount}× {name} وعندك {have} بس.\n💡 ضيف الباقي.";
                issues.Add(new DebugIssue { Target = target, ExplanationAr = msg, IsError = true });
            }

            // Missing code requirements — balloon on the Arduino.
            if (arduinoTarget != null && cc.ExpectedBehavior.Count == 0)
            {
                foreach (var (label, ok) in code.Checks)
                {
                    if (ok) continue;
                    issues.Add(new DebugIssue
                    {
                        Target = arduinoTarget,
                        ExplanationAr = $"🐞 ينقصك في الكود: {label}\n💡 ضيف الأمر ده في منطقة الأكواد وجرّب تاني.",
                        IsError = true,
                    });
                }
            }

            // Diagnostics from the shared debugger.
            issues.AddRange(GetDebuggerIssues());
            // Cut to eight after the diagnostics are appended, so part and code issues keep their
            // places.
            if (issues.Count > 8) issues = issues.Take(8).ToList();
            return issues;
        }

        /// <summary>
        /// Maps component type names to the display names used in balloons. Unknown types drop the
        /// "Component" suffix, so "FooComponent" shows as "Foo".
        /// </summary>
        private static string FriendlyComponentName(string typeName) => typeName switch
        {
            "LedComponent" => "LED (ليد)",
            "RgbLedComponent" => "RGB LED",
            "ResistorComponent" => "مقاومة",
            "DcMotorComponent" => "موتور DC",
            "L298DriverComponent" => "درايفر L298N",
            "UltrasonicComponent" => "حساس مسافة HC-SR04",
            "Battery9VComponent" => "بطارية 9V",
            "ButtonComponent" => "زرار",
            "BuzzerComponent" => "صفّارة Buzzer",
            "ServoComponent" => "سيرفو",
            "PotentiometerComponent" => "بوتانشومتر",
            "LightSensorComponent" => "حساس ضوء LDR",
            "QtrSensorComponent" => "حساس خط QTR-8",
            "InfraredComponent" => "حساس IR",
            "SmokeSensorComponent" => "حساس دخان",
            "DhtSensorComponent" => "حساس DHT",
            "LcdDisplayComponent" => "شاشة LCD",
            "RelayComponent" => "ريلاي",
            "BluetoothComponent" => "وحدة بلوتوث HC-05",
            _ => typeName.Replace("Component", ""),
        };

        /// <summary>
        /// Teacher publish entry: saves solution edits when editing a challenge, otherwise asks whether to
        /// publish a classroom task or a public tournament.
        /// </summary>
        private async void OnTeacherPublishTapped(object? sender, EventArgs e)
        {
            // Only teachers can publish; for anyone else the tap does nothing.
            if (!ClassroomService.Instance.IsTeacher) return;
            // In edit mode the tap saves changes to the solution of the challenge being edited and
            // never offers the publish choices.
            if (_editTarget != null) { await SaveChallengeSolutionEditsAsync(); return; }

            var which = await DisplayActionSheetAsync("نشر الحل كـ…", "إلغاء",
                null, "🎓 تحدي لطلاب فصلي", "🏆 بطولة عامة");
            // Cancelling or closing the sheet matches neither option, so nothing happens.
            if (which == "🎓 تحدي لطلاب فصلي") OnSaveAsClassChallenge(sender, e);
            else if (which == "🏆 بطولة عامة") await PublishAsTournamentAsync();
        }

        /// <summary>Publishes the current canvas circuit + blocks as a new public tournament.</summary>
        private async Task PublishAsTournamentAsync()
        {
            var svc = TournamentService.Instance;
            // Requirements are derived from the parts on the canvas. A canvas holding nothing, or
            // only an Arduino, counts as empty and stops the publish.
            var comps = DeriveComponentRequirements();
            if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
            {
                await DisplayAlertAsync("الدائرة فارغة",
                    "ابنِ الحل النموذجي للبطولة على الكانفاس أولاً،\nوالتطبيق هيستنتج المتطلبات منه تلقائياً.", "حسناً");
                return;
            }
            var blocks = CircuitChallengeEvaluator.CountBlocks(_blocks);
            // The stored artifact IS the teacher's ideal — default-input idle trace, switched
            // scenarios, AND timed-event sample points — so a mode change later doesn't invalidate it.
            var reference = TraceReferenceBehavior();
            // If the teacher does not confirm that the traced reference can be graded, the publish
            // stops before any prompt is shown.
            if (!await ConfirmReferenceIsGradableAsync(reference)) return;

            // المعلم هو اللي بيحدد البطولة لأي مستوى.
            var levelNames = CylaRex.Models.SkillLevels.All.Select(l => CylaRex.Models.SkillLevels.NameAr(l)).ToArray();
            var lvlCh = await DisplayActionSheetAsync("البطولة لأي مستوى؟", "إلغاء", null, levelNames);
            // The level is found by the position of its display name, which relies on levelNames
            // keeping the order of SkillLevels.All. Cancel returns a string that is not in the
            // array, giving -1 and stopping the publish.
            int lvlIdx = Array.IndexOf(levelNames, lvlCh);
            if (lvlIdx < 0) return;
            var level = CylaRex.Models.SkillLevels.All[lvlIdx];

            // Each level has at most one tournament, so an existing one, draft or live, must be
            // confirmed for replacement and is archived just before the new one is published.
            var existing = await svc.GetActiveTournamentAsync(true, level);
            if (existing != null)
            {
                // Only one public tournament at a time — publishing a new one REPLACES the current.
                string which = existing.IsDraft ? "المسودة الحالية" : "البطولة الحالية";
                if (!await DisplayAlertAsync("فيه بطولة موجودة بالفعل",
                        which + " «" + existing.Title + "» هتتمسح وتتبدل بالجديدة. تكمّل؟" +
                        (existing.IsDraft ? "" : "\n(لو فيها نتائج هتتسجل في «بطولات سابقة» 🏅.)"),
                        "نعم، استبدل", "إلغاء"))
                    return;
            }
            string? title = await DisplayPromptAsync("🏆 بطولة جديدة", "اسم البطولة (مثلاً: بطولة الإشارة الضوئية):", "التالي", "إلغاء", maxLength: 50);
            // A blank or cancelled title stops the publish. An empty description is allowed, but
            // cancelling the description stops it.
            if (string.IsNullOrWhiteSpace(title)) return;
            string? desc = await DisplayPromptAsync("وصف التحدي", "اكتب المطلوب من الطالب بكلماتك:", "التالي", "إلغاء", maxLength: 800);
            if (desc == null) return;

            // Optional prize and hint inputs for tournament creation.
            string prize = await DisplayPromptAsync("الجائزة (اختياري)", "الجائزة اللي الطلاب بيتنافسوا عليها — سيبها فاضية لو مفيش:", "التالي", "بدون", maxLength: 120) ?? "";
            string hint = await DisplayPromptAsync("تلميح (اختياري)", "تلميح يظهر للطالب لو طلبه:", "التالي", "بدون تلميح", maxLength: 250) ?? "";

            var durCh = await DisplayActionSheetAsync("مدة البطولة", "إلغاء", null,
                "⏱ مدة مخصّصة (ساعات/دقائق)", "يوم واحد", "3 أيام", "أسبوع", "أسبوعين", "شهر");
            if (durCh == null || durCh == "إلغاء") return;
            TimeSpan duration;
            if (durCh.StartsWith("⏱"))
            {
                // A custom duration of zero or less, which AskCustomDurationAsync may return on
                // cancel, stops the publish.
                duration = await AskCustomDurationAsync();
                if (duration <= TimeSpan.Zero) return;
            }
            else
            {
                // Preset choices are converted to days, for example two weeks gives 14 days; a
                // month is always counted as 30 days.
                int days = durCh switch { "يوم واحد" => 1, "3 أيام" => 3, "أسبوع" => 7, "أسبوعين" => 14, "شهر" => 30, _ => 7 };
                duration = TimeSpan.FromDays(days);
            }

            int curBuild = TournamentService.AppBuild;
            var minBuildTxt = await DisplayPromptAsync(
                "⬆️ أقل إصدار مسموح",
                "رقم الإصدار (Build) اللي لازم يكون عند الطالب عشان يدخل البطولة.\n" +
                $"نسختك: {curBuild} — سيبه زي ما هو، أو اكتب 0 لإلغاء الشرط.\n" +
                "⚠️ اتأكد إن الإصدار ده متاح فعلًا على Google Play وعلى صفحة التحميل، " +
                "وإلا الطالب مش هيلاقي تحديث. اللي نسخته أقدم هيتبلّغ قبل البداية.",
                "التالي", "إلغاء", maxLength: 4, keyboard: Keyboard.Numeric, initialValue: curBuild.ToString());
            if (minBuildTxt == null) return;
            // The prompt starts filled with the running build. A non-numeric entry fails TryParse
            // and leaves minBuild at 0, the same as typing 0.
            int.TryParse(minBuildTxt.Trim(), out int minBuild);

            bool lockBlocks = false;
            // The block-lock choice is offered only for the Advanced level; at other levels blocks
            // stay unlocked. Cancelling that dialog returns null and stops the publish.
            if (level == CylaRex.Models.SkillLevel.Advanced)
            {
                var ch = await AskLockBlocksAsync(this, false);
                if (ch == null) return; lockBlocks = ch.Value;
            }

            var now = DateTime.UtcNow;
            // The id is "t_" followed by the UTC time in fourteen digits down to the second, and
            // it is used for both the tournament and its challenge.
            var id = "t_" + now.ToString("yyyyMMddHHmmss");
            // DurationMinutes comes from the same duration as EndUtc, so three days gives 4320 and
            // a custom 1 h 30 gives 90. Math.Max keeps a negative minimum build at 0.
            var tournament = new TournamentService.Tournament
            {
                Id = id, Title = title.Trim(), Desc = desc.Trim(),
                Prize = prize.Trim(), StartUtc = now.ToString("O"), EndUtc = now.Add(duration).ToString("O"),
                // Draft-first: schedulable, but invisible to students until published.
                IsDraft = true, DurationMinutes = (int)duration.TotalMinutes, MinBuild = Math.Max(0, minBuild),
                SolutionKey = SolutionVault.MyPublicKey(),
                Challenge = new CircuitChallenge
                {
                    Id = id, Title = title.Trim(), Desc = desc.Trim(),
                    Hint = hint.Trim(), MaxGrade = 100,
                    RequiredComponents = comps, RequiredBlocks = blocks,
                    ExpectedBehavior = reference.Idle,
                    ExpectedBehaviorActive = reference.Active,
                    ExpectedTimings = reference.Timings,
                    ExpectedBehaviorByGamepad = reference.Gamepad,
                    ExpectedInputChannels = reference.Inputs.Channels,
                    ExpectedBehaviorByInputs = InputScenarioGrader.ToStored(reference.Inputs),
                    TraceVersion = 6, TournamentId = id, LockBlocks = lockBlocks,
                },
            };
            var outcome = await svc.PublishTournamentDetailedAsync(tournament, level);
            // Only an Ok outcome reports success, and only then is the replaced tournament
            // archived. Saving the reference snapshot runs afterwards and is only logged if it
            // throws, so a snapshot failure does not undo a draft that has already been published.
            if (outcome == TournamentService.PublishOutcome.Ok)
            {
                if (existing != null) await svc.ArchiveTournamentAsync(existing);
                try { await ProjectService.Instance.SaveChallengeReferenceAsync(id, CaptureReferenceSnapshot(tournament.Title)); }
                catch (Exception ex) { CrashLogger.Write("SaveChallengeReference", ex); }
                // Builds the requirement summary: counts above one get a multiplier, so two LEDs
                // and one resistor read "Led×2، Resistor".
                string comSum = string.Join("، ", comps.Select(kv => (kv.Value > 1 ? $"{kv.Key.Replace("Component", "")}×{kv.Value}" : kv.Key.Replace("Component", ""))));
                // Durations of a day or more show whole days only, so 36 hours shows as 1 day.
                // Shorter ones show hours with any extra minutes, so 90 minutes shows as 1 hour
                // and 30 minutes, or minutes alone when under an hour.
                string durTxt = duration.TotalDays >= 1 ? $"{(int)duration.TotalDays} يوم"
                              : (duration.Hours > 0 ? $"{duration.Hours} ساعة" + (duration.Minutes > 0 ? $" و{duration.Minutes} دقيقة" : "")
                              : $"{duration.Minutes} دقيقة");
                string summary = $"المتطلبات اتحسبت من حلّك:\n🔧 {comSum}\n🧩 {blocks.Count} نوع بلوك";
                await DisplayAlertAsync("اتحفظت كمسودة 🧪", $"«{tournament.Title}» متسجّلة بس لسه مخفية تمامًا عن الطلاب.\n\n{summary}\n⏱ المدة: {durTxt}\n\nمن صفحة البطولة 🏆:\n1️⃣ جرّبها بنفسك «🧪 بروفة»\n2️⃣ حدد موعدها «🗓 جدولة»\n3️⃣ ولما تطمئن «🚀 نشر للطلاب».", "تمام");
            }
            else
            {
                // The service's last error text is attached to the rejected and unexpected-failure
                // messages. The no-network message leaves it out and tells the teacher that the
                // circuit and code are still there.
                string lastErr = svc.LastPublishError;
                var (hdr, msg) = outcome switch
                {
                    TournamentService.PublishOutcome.NoNetwork =>
                        ("مفيش اتصال 📡", "الجهاز مش قادر يوصل للسيرفر، فالبطولة ما اتبعتتش.\n\n" +
                         "• اتأكد إن الواي فاي أو البيانات شغّالة وفيها إنترنت فعلاً\n" +
                         "• لو على واي فاي مدرسة، جرّب بيانات الموبايل\n" +
                         "• اقفل الـVPN لو شغّال\n\n" +
                         "الدايرة والكود بتوعك زي ما هما — اضغط نشر تاني بعد ما النت يرجع."),
                    TournamentService.PublishOutcome.Rejected =>
                        ("الخادم رفض النشر 🚫", "الاتصال وصل بس الكتابة اترفضت — قاعدة Firebase على tournaments/current مش سامحة بالكتابة.\n\n" +
                         "تفاصيل: " + lastErr),
                    _ =>
                        ("تعذّر النشر", "حصل خطأ غير متوقّع أثناء الإرسال. حاول تاني.\n\n" +
                         "تفاصيل: " + lastErr),
                };
                await DisplayAlertAsync(hdr, msg, "حسناً");
            }
        }
    }
}
