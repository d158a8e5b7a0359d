/*
 * Reports gaps between the circuit and a CircuitChallenge, and publishes the teacher's canvas as a
 * tournament draft. BuildChallengeIssues compares component counts and failed code checks with the
 * challenge and returns at most eight DebugIssue items. RunDebuggerForChallenge hands those items
 * to the mascot's debugger, and FlattenDebugReport turns them into text for the red overlay that
 * ShowClassErrorOverlay builds once and then reuses. PublishAsTournamentAsync works out
 * requirements and a reference trace from the canvas, then collects metadata through a chain of
 * dialogs, where cancelling most of them aborts. It publishes a draft and archives the previous
 * tournament only after the publish succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Canvas;
using CylaRex.Engine;
using CylaRex.Services;
using CylaRex.Models;

namespace CylaRex.Views
{
    public partial class SimulationPage2 : ContentPage
    {
        /// <summary>
        /// The debugger needs an active mascot, so the mascot is switched on first. Pausing and
        /// teaching are then cleared so that the debugger runs alone. If the mascot still cannot be
        /// activated, the method returns before any issues are stored.
        /// </summary>
        private void RunDebuggerForChallenge(List<DebugIssue> issues)
        {
            if (!_controller.IsMascotActive)
            {
                // The toggle handler is called with a null sender, and the state is checked again
                // because the toggle may not leave the mascot active.
                OnToggleMascot(null!, EventArgs.Empty);
                if (!_controller.IsMascotActive) return;
            }
            // The pause handler runs only when _mascotPaused is set, so here it serves as the way
            // out of the paused state.
            if (_mascotPaused) OnMascotPause(null!, EventArgs.Empty);
            if (_controller.Mascot.IsTeaching)
                _controller.Mascot.StopTeaching();
            // The teacher button is switched off to match the StopTeaching call above.
            SetTeacherButtonActive(false);

            // Clear followed by AddRange replaces the issues from an earlier run instead of adding
            // to them. The mascot keeps its own list, so later changes to the issues argument do
            // not reach it.
            _controller.Mascot.DebugIssues.Clear();
            _controller.Mascot.DebugIssues.AddRange(issues);
            _controller.Mascot.ActivateDebugger();
            // The button follows the real IsDebugging value after activation instead of assuming
            // the debugger turned on.
            SetDebuggerButtonActive(_controller.Mascot.IsDebugging);
        }

        /// <summary>
        /// The overlay is built lazily on the first call, and that call fixes the number of column
        /// labels. A later call with more texts than labels drops the extras, and one with fewer
        /// blanks the rest. For example, if the first call passes three columns, a later call with
        /// two sets the third label to an empty string.
        /// </summary>
        private void ShowClassErrorOverlay(string title, params string[] cols)
        {
            if (_classErrorOverlay is null)
            {
                _classErrorTitle = new Label
                {
                    TextColor = Color.FromArgb("#FF8A80"),
                    FontAttributes = FontAttributes.Bold,
                    FontSize = BlkBtnFnt,
                    LineBreakMode = LineBreakMode.WordWrap
                };
                var closeBtn = new Button
                {
                    Text = "✕",
                    TextColor = Colors.White,
                    BackgroundColor = Color.FromArgb("#44000000"),
                    FontSize = BlkFont,
                    CornerRadius = 13,
                    WidthRequest = 26, HeightRequest = 26,
                    Padding = 0,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Start
                };
                // Closing only hides the overlay; the views stay in place for the next
                // ShowClassErrorOverlay call.
                closeBtn.Clicked += (_, __) => HideClassErrorOverlay();

                // The Star column gives the title all remaining width, and the Auto column holds
                // the 26-pixel close button.
                var header = new Grid();
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                header.Add(_classErrorTitle, 0, 0);
                header.Add(closeBtn, 1, 0);

                // استوعب أي عدد أعمدة، ولو النص طويل يطلع سكرول بدل ما يخرج
                // بره الشاشة.
                int colCount = Math.Max(1, cols.Length);
                // colCount is at least 1, so a call with no columns still creates one label, which
                // stays empty.
                _classErrorCols = new Label[colCount];
                // مسافات بين الأعمدة — عشان لو نصّ طويل ونكسر سطره في اللي قبله
                // بالغلط، كل عمود لازم يبان إنه خانة مستقلة مش امتداد للي جنبه.
                var colsGrid = new Grid { ColumnSpacing = 6 };
                // Every column gets an equal Star share, so the texts split the width evenly
                // however many there are.
                for (int ci = 0; ci < colCount; ci++)
                {
                    colsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    _classErrorCols[ci] = new Label
                    {
                        TextColor = Color.FromArgb("#ECE3E0"),
                        FontSize = BlkFont,
                        LineBreakMode = LineBreakMode.WordWrap
                    };
                    colsGrid.Add(_classErrorCols[ci], ci, 0);
                }

                var content = new VerticalStackLayout { Spacing = 4 };
                content.Children.Add(header);
                // MaximumHeightRequest of 120 keeps long column text inside a scrolling area
                // instead of growing the overlay.
                content.Children.Add(new ScrollView
                {
                    MaximumHeightRequest = 120,
                    Content = colsGrid
                });

                // RightToLeft mirrors the layout for Arabic text, so the title column shows on the
                // right and the close button on the left.
                _classErrorOverlay = new Border
                {
                    BackgroundColor = Color.FromArgb("#C01B1014"),
                    Stroke = Color.FromArgb("#CCFF5C5C"),
                    StrokeThickness = 1.5,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = BlkBtnFnt },
                    Padding = new Thickness(BlkFont, 8),
                    Margin = new Thickness(10, 0, 10, 12),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.End,
                    FlowDirection = FlowDirection.RightToLeft,
                    Content = content
                };
                // Row 0 with RowSpan 99 lets the overlay span every row of the page's root Grid.
                // VerticalOptions.End then pins it to the bottom of the whole page, and adding it
                // last draws it above the earlier children.
                _classErrorOverlay.SetValue(Grid.RowProperty, 0);
                _classErrorOverlay.SetValue(Grid.RowSpanProperty, 99);
                ((Grid)Content).Children.Add(_classErrorOverlay);
            }

            // Once the first call has run, the title, column labels and overlay are all set, which
            // is why the null-forgiving operator is used here.
            _classErrorTitle!.Text = title;
            // The loop runs over the labels that were created, not over cols, so surplus texts are
            // ignored and missing ones become empty.
            for (int i = 0; i < _classErrorCols.Length; i++)
                _classErrorCols[i].Text = i < cols.Length ? cols[i] : "";
            _classErrorOverlay.IsVisible = true;
        }

        private void HideClassErrorOverlay()
        {
            if (_classErrorOverlay is not null) _classErrorOverlay.IsVisible = false;
        }

        /// <summary>⚡ يرجع التقرير كنص واحد جاهز للعرض في ShowClassErrorOverlay.
        /// كل مشكلة تبقى في سطر مستقل بتعبر بوضوح إن ده خطأ مستقل عن
        /// الباقي.</summary>
        private string FlattenDebugReport(List<DebugIssue> issues)
        {
            // An empty list gives an empty string rather than an empty report.
            if (issues.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            // Only the first eight issues are shown, the same cap BuildChallengeIssues applies.
            foreach (var issue in issues.Take(8))
            {
                // Line breaks inside an explanation become dashes so each issue fits on one line;
                // for example, "A\nB" becomes "A — B". Carriage returns become spaces.
                var clean = issue.ExplanationAr.Replace("\r", " ").Replace("\n", " — ").Trim();
                // Errors get a red marker and warnings a yellow one.
                sb.AppendLine((issue.IsError ? "🔴 " : "🟡 ") + clean);
            }
            // The final Trim removes the newline that AppendLine leaves after the last issue.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Missing components come first, then failed code checks, then the general debugger
        /// issues, and the list is cut to eight. This order means challenge-specific problems
        /// survive the cut.
        /// </summary>
        private List<DebugIssue> BuildChallengeIssues(CircuitChallenge cc, CircuitChallengeEvaluator.CodeScoreResult code)
        {
            var issues = new List<DebugIssue>();
            // Components are matched by runtime type name, and the Arduino found here becomes the
            // fallback target for issues.
            var arduino = _controller.Components.FirstOrDefault(c => c.GetType().Name == "ArduinoComponent");

            foreach (var (typeName, needCount) in cc.RequiredComponents)
            {
                // The Arduino is skipped as a requirement because it serves as the fallback
                // anchor.
                if (typeName == "ArduinoComponent") continue;
                int have = _controller.Components.Count(c => c.GetType().Name == typeName);
                // A requirement that is met or exceeded produces no issue.
                if (have >= needCount) continue;
                // An issue points at an existing component of the missing type, or at the Arduino
                // if there is none. When neither exists, nothing can anchor the issue, so the
                // requirement is not reported.
                var comp = _controller.Components.FirstOrDefault(c => c.GetType().Name == typeName) ?? arduino;
                if (comp is null) continue;
                string name = FriendlyComponentName(typeName);
                // Zero copies give a "needed" message. A partial count gives a "short" message
                // with both numbers; for example, needing two LEDs with one present reports 2× and
                // 1.
                string msg = have == 0
                    ? $"🐞 محتاج {name}\nالتحدي بيطلب {name} وهو مش موجود في دائرتك.\n💡 ضيفه من قائمة المكونات ووصّله صح."
                    : $"🐞 ناقص {name}\nالتحدي بيطلب {needCount}× {name} وعندك {have} بس.\n💡 ضيف الباقي.";
                issues.Add(new DebugIssue { Target = comp, ExplanationAr = msg, IsError = true });
            }

            // Code checks turn into issues only when an Arduino exists and the challenge lists no
            // expected behaviour.
            if (arduino is not null && cc.ExpectedBehavior.Count == 0)
            {
                foreach (var (check, ok) in code.Checks)
                {
                    // Only failed checks are reported, and each one names the missing code item.
                    if (ok) continue;
                    issues.Add(new DebugIssue
                    {
                        Target = arduino,
                        ExplanationAr = $"🐞 ينقصك في الكود: {check}\n💡 ضيف الأمر ده في منطقة الأكواد وجرّب تاني.",
                        IsError = true
                    });
                }
            }

            issues.AddRange(GetDebuggerIssues());
            if (issues.Count > 8) issues = issues.Take(8).ToList();
            return issues;
        }

        /// <summary>
        /// Known type names map to display names. Any other name just loses the "Component" suffix,
        /// so "FooComponent" becomes "Foo".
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
            _ => typeName.Replace("Component", "")
        };

        /// <summary>
        /// This is an async void event handler that only teachers can use. If _editTarget is set,
        /// the tap saves the solution edits and skips the publish menu.
        /// </summary>
        private async void OnTeacherPublishTapped(object sender, EventArgs e)
        {
            if (!ClassroomService.Instance.IsTeacher) return;
            if (_editTarget is not null)
            {
                await SaveChallengeSolutionEditsAsync();
                return;
            }

            const string classOption = "🎓 تحدي لطلاب فصلي";
            const string tournamentOption = "🏆 بطولة عامة";
            // Cancelling the sheet returns a value that matches neither option, so nothing
            // happens.
            var choice = await DisplayActionSheetAsync("نشر الحل كـ…", "إلغاء", null, classOption, tournamentOption);
            if (choice == classOption)
                OnSaveAsClassChallenge(sender, e);
            else if (choice == tournamentOption)
                await PublishAsTournamentAsync();
        }

        private async Task PublishAsTournamentAsync()
        {
            var svc = TournamentService.Instance;
            var comps = DeriveComponentRequirements();
            // An empty canvas, or one holding only an Arduino, has no requirements to grade, so
            // publishing stops here.
            if (comps.Count == 0 || (comps.Count == 1 && comps.ContainsKey("ArduinoComponent")))
            {
                await DisplayAlertAsync("الدائرة فارغة",
                    "ابنِ الحل النموذجي للبطولة على الكانفاس أولاً،\nوالتطبيق هيستنتج المتطلبات منه تلقائياً.",
                    "حسناً");
                return;
            }

            // Block counts and the reference trace are taken before any prompt, and a trace that
            // the teacher does not confirm as gradable ends the flow.
            var blocks = CircuitChallengeEvaluator.CountBlocks(_blocks);
            var reference = TraceReferenceBehavior();
            if (!await ConfirmReferenceIsGradableAsync(reference)) return;

            var levelNames = SkillLevels.All.Select(l => SkillLevels.NameAr(l)).ToArray();
            var levelPick = await DisplayActionSheetAsync("البطولة لأي مستوى؟", "إلغاء", null, levelNames);
            // The chosen name is mapped back to its index in SkillLevels.All. Cancelling gives -1,
            // which aborts.
            int levelIndex = Array.IndexOf(levelNames, levelPick);
            if (levelIndex < 0) return;
            var level = SkillLevels.All[levelIndex];

            var existing = await svc.GetActiveTournamentAsync(true, level);
            if (existing is not null)
            {
                string what = existing.IsDraft ? "المسودة الحالية" : "البطولة الحالية";
                // Before replacing, the teacher is asked to confirm. The note about keeping
                // results is added only when the existing tournament is not a draft.
                bool replace = await DisplayAlertAsync("فيه بطولة موجودة بالفعل",
                    what + " «" + existing.Title + "» هتتمسح وتتبدل بالجديدة. تكمّل؟"
                    + (existing.IsDraft ? "" : "\n(لو فيها نتائج هتتسجل في «بطولات سابقة» 🏅.)"),
                    "نعم، استبدل", "إلغاء");
                if (!replace) return;
            }

            var title = await DisplayPromptAsync("🏆 بطولة جديدة", "اسم البطولة (مثلاً: بطولة الإشارة الضوئية):",
                "التالي", "إلغاء", null, 50, null, "");
            // A blank title aborts. The description below may be empty and aborts only on cancel.
            if (string.IsNullOrWhiteSpace(title)) return;

            var desc = await DisplayPromptAsync("وصف التحدي", "اكتب المطلوب من الطالب بكلماتك:",
                "التالي", "إلغاء", null, 800, null, "");
            if (desc is null) return;

            // Cancelling the prize or hint prompt does not abort; either one becomes an empty
            // string.
            var prize = await DisplayPromptAsync("الجائزة (اختياري)", "الجائزة اللي الطلاب بيتنافسوا عليها — سيبها فاضية لو مفيش:",
                "التالي", "بدون", null, 120, null, "") ?? "";

            var hint = await DisplayPromptAsync("تلميح (اختياري)", "تلميح يظهر للطالب لو طلبه:",
                "التالي", "بدون تلميح", null, 250, null, "") ?? "";

            var durationPick = await DisplayActionSheetAsync("مدة البطولة", "إلغاء", null,
                "⏱ مدة مخصّصة (ساعات/دقائق)", "يوم واحد", "3 أيام", "أسبوع", "أسبوعين", "شهر");
            if (durationPick is null || durationPick == "إلغاء") return;

            TimeSpan duration;
            if (durationPick.StartsWith("⏱"))
            {
                duration = await AskCustomDurationAsync();
                // A zero or negative custom duration counts as a cancel.
                if (duration <= TimeSpan.Zero) return;
            }
            else
            {
                // Each preset label maps to a number of days; the fallback of 7 only covers labels
                // not listed here.
                int days = durationPick switch
                {
                    "يوم واحد" => 1,
                    "3 أيام" => 3,
                    "أسبوع" => 7,
                    "أسبوعين" => 14,
                    "شهر" => 30,
                    _ => 7
                };
                duration = TimeSpan.FromDays(days);
            }

            int appBuild = TournamentService.AppBuild;
            var buildText = await DisplayPromptAsync("⬆\uFE0F أقل إصدار مسموح",
                "رقم الإصدار (Build) اللي لازم يكون عند الطالب عشان يدخل البطولة.\n"
                + $"نسختك: {appBuild} — سيبه زي ما هو، أو اكتب 0 لإلغاء الشرط.\n"
                + "⚠\uFE0F اتأكد إن الإصدار ده متاح فعلًا على Google Play وعلى صفحة التحميل، وإلا الطالب مش هيلاقي تحديث. اللي نسخته أقدم هيتبلّغ قبل البداية.",
                "التالي", "إلغاء", null, 4, Keyboard.Numeric, appBuild.ToString());
            if (buildText is null) return;
            // A failed parse leaves minBuild at 0, which the prompt describes as no requirement.
            // Negative values are clamped to 0 when the tournament is built; for example, both
            // "abc" and "-5" end up as 0.
            int.TryParse(buildText.Trim(), out int minBuild);

            bool lockBlocks = false;
            // Only Advanced tournaments ask about locking blocks, and a null answer means cancel.
            if (level == SkillLevel.Advanced)
            {
                var lockPick = await AskLockBlocksAsync(this, false);
                if (!lockPick.HasValue) return;
                lockBlocks = lockPick.Value;
            }

            var now = DateTime.UtcNow;
            // The id comes from UTC time to the second, such as "t_" followed by 14 digits. The
            // same id is used for both the tournament and its challenge.
            string id = "t_" + now.ToString("yyyyMMddHHmmss");
            // The tournament is created as a draft. DurationMinutes truncates any fraction of a
            // minute, and the expected behaviours come from the reference trace taken before the
            // prompts.
            var tournament = new TournamentService.Tournament
            {
                Id = id,
                Title = title.Trim(),
                Desc = desc.Trim(),
                Prize = prize.Trim(),
                StartUtc = now.ToString("O"),
                EndUtc = now.Add(duration).ToString("O"),
                IsDraft = true,
                DurationMinutes = (int)duration.TotalMinutes,
                MinBuild = Math.Max(0, minBuild),
                SolutionKey = SolutionVault.MyPublicKey(),
                Challenge = new CircuitChallenge
                {
                    Id = id,
                    Title = title.Trim(),
                    Desc = desc.Trim(),
                    Hint = hint.Trim(),
                    MaxGrade = 100,
                    RequiredComponents = comps,
                    RequiredBlocks = blocks,
                    ExpectedBehavior = reference.Idle,
                    ExpectedBehaviorActive = reference.Active,
                    ExpectedTimings = reference.Timings,
                    ExpectedBehaviorByGamepad = reference.Gamepad,
                    ExpectedInputChannels = reference.Inputs.Channels,
                    ExpectedBehaviorByInputs = InputScenarioGrader.ToStored(reference.Inputs),
                    TraceVersion = 6,
                    TournamentId = id,
                    LockBlocks = lockBlocks
                }
            };

            var outcome = await svc.PublishTournamentDetailedAsync(tournament, level);
            if (outcome == TournamentService.PublishOutcome.Success)
            {
                // The existing tournament is archived only now, once the new one is published.
                if (existing is not null) await svc.ArchiveTournamentAsync(existing);
                // The publish is already done at this point, so a failure to save the reference
                // snapshot is only logged.
                try
                {
                    await ProjectService.Instance.SaveChallengeReferenceAsync(id, CaptureReferenceSnapshot(tournament.Title));
                }
                catch (Exception ex)
                {
                    CrashLogger.Write("SaveChallengeReference", ex);
                }

                // Requirements are listed without the "Component" suffix, with a count only when
                // it is above one; for example, two LEDs and one resistor show as "Led×2،
                // Resistor".
                string compsText = string.Join("، ", comps.Select(kv => kv.Value > 1
                    ? $"{kv.Key.Replace("Component", "")}×{kv.Value}"
                    : kv.Key.Replace("Component", "")));
                // A duration of one day or more shows whole days only, so 36 hours reads as 1 day.
                // Shorter durations show hours and minutes; for example, 90 minutes gives 1 hour
                // and 30 minutes.
                string durationText = duration.TotalDays >= 1
                    ? $"{(int)duration.TotalDays} يوم"
                    : duration.Hours > 0
                        ? $"{duration.Hours} ساعة" + (duration.Minutes > 0 ? $" و{duration.Minutes} دقيقة" : "")
                        : $"{duration.Minutes} دقيقة";
                string requirementsText = $"المتطلبات اتحسبت من حلّك:\n🔧 {compsText}\n🧩 {blocks.Count} نوع بلوك";

                await DisplayAlertAsync("اتحفظت كمسودة 🧪",
                    $"«{tournament.Title}» متسجّلة بس لسه مخفية تمامًا عن الطلاب.\n\n{requirementsText}\n⏱ المدة: {durationText}\n\n"
                    + "من صفحة البطولة 🏆:\n1\uFE0F⃣ جرّبها بنفسك «🧪 بروفة»\n2\uFE0F⃣ حدد موعدها «🗓 جدولة»\n3\uFE0F⃣ ولما تطمئن «🚀 نشر للطلاب».",
                    "تمام");
            }
            else
            {
                // LastPublishError is added to the rejected and unexpected-error messages, but not
                // to the no-network one.
                string details = svc.LastPublishError;
                var (errorTitle, errorMessage) = outcome switch
                {
                    TournamentService.PublishOutcome.NoNetwork => ("مفيش اتصال 📡",
                        "الجهاز مش قادر يوصل للسيرفر، فالبطولة ما اتبعتتش.\n\n• اتأكد إن الواي فاي أو البيانات شغّالة وفيها إنترنت فعلاً\n• لو على واي فاي مدرسة، جرّب بيانات الموبايل\n• اقفل الـVPN لو شغّال\n\nالدايرة والكود بتوعك زي ما هما — اضغط نشر تاني بعد ما النت يرجع."),
                    TournamentService.PublishOutcome.Rejected => ("الخادم رفض النشر 🚫",
                        "الاتصال وصل بس الكتابة اترفضت — قاعدة Firebase على tournaments/current مش سامحة بالكتابة.\n\nتفاصيل: " + details),
                    _ => ("تعذّر النشر",
                        "حصل خطأ غير متوقّع أثناء الإرسال. حاول تاني.\n\nتفاصيل: " + details)
                };
                await DisplayAlertAsync(errorTitle, errorMessage, "حسناً");
            }
        }

    }
}
