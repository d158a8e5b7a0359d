/*
 * Builds the teacher-challenge banner on the simulation page, runs a per-challenge work timer, and
 * grades student traces. The banner goes into a new grid row just under row 0, and every existing
 * row below it moves down by one. A reopen chip and the timer chip are placed in that shifted
 * layout, and an intro overlay can cover the whole grid. Timer state is split between Preferences,
 * keyed by challenge Id (a started flag, a stopped flag and banked seconds), and the in-memory
 * session start. BankWorkTime folds the running session into the stored total, and the start,
 * stop, resume and reset methods toggle the flags and then let StartWorkClock decide whether the
 * clock runs. GradeAcrossScenarios builds expected/actual trace pairs and a per-input-mask trace
 * source, then hands both to InputScenarioGrader.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views
{
    public partial class SimulationPage2
    {
        /// <summary>
        /// Chooses between two grading modes. With no input-keyed expectations, the idle trace is
        /// compared against ExpectedBehavior, and the active trace, if given, against
        /// ExpectedBehaviorActive. With input-keyed expectations, those two pairs are left out, and
        /// ExploreInputScenarios supplies channels and traces per input mask instead. Gamepad pairs
        /// are included in both modes.
        /// </summary>
        private InputScenarioGrader.Result GradeAcrossScenarios(
            CircuitChallenge cc,
            List<string> studentIdle,
            List<string>? studentActive,
            IEnumerable<(List<string> expected, List<string> studentTrace)> gamepadPairs)
        {
            // A non-empty ExpectedBehaviorByInputs switches grading to scenario mode. An empty one
            // keeps the plain idle/active comparison.
            var hasUserInputExpectations = cc.ExpectedBehaviorByInputs.Count > 0;
            var pairs = new List<(List<string> expected, List<string> studentTrace)>();
            if (!hasUserInputExpectations)
            {
                pairs.Add((cc.ExpectedBehavior, studentIdle));
                // A null active trace means no active comparison is added at all.
                if (studentActive != null)
                    pairs.Add((cc.ExpectedBehaviorActive, studentActive));
            }
            pairs.AddRange(gamepadPairs);
            // In plain mode a freshly constructed ScenarioSet is passed instead of running
            // exploration.
            var student = hasUserInputExpectations
                ? ExploreInputScenarios()
                : new InputScenarioGrader.ScenarioSet();
            // For each mask the grader asks about, a trace already recorded during exploration is
            // reused. Otherwise a new one is produced by TraceBlocks, with channel overrides built
            // from that mask. The last delegate lets the grader ask the engine whether a
            // component's button counts as pressed while active.
            return InputScenarioGrader.Grade(
                cc.ExpectedBehaviorByInputs,
                cc.ExpectedInputChannels,
                student.Channels,
                mask => student.Traces.TryGetValue(mask, out var t)
                    ? t
                    : TraceBlocks(false, true, true, null, InputScenarioGrader.Overrides(student.Channels, mask)),
                pairs,
                comp => _engine.ButtonPressedWhenActive(comp));
        }

        /// <summary>
        /// Counts placed components per runtime type name, keeping only names found in
        /// ValidatableComponentTypes. Example: two components of one listed type plus one of an
        /// unlisted type yield a single entry with count 2. GetValueOrDefault returns 0 on the
        /// first sighting, so that sighting stores 1.
        /// </summary>
        private Dictionary<string, int> DeriveComponentRequirements()
        {
            var req = new Dictionary<string, int>();
            foreach (var c in _controller.Components)
            {
                var name = c.GetType().Name;
                if (ValidatableComponentTypes.Contains(name)) req[name] = req.GetValueOrDefault(name) + 1;
            }
            return req;
        }

        /// <summary>
        /// Returns at once when there is no class challenge. It requires the page Content to be a
        /// Grid, because the cast further down throws otherwise. Each call inserts another row and
        /// another banner.
        /// </summary>
        private void InjectClassChallengeBanner()
        {
            if (_classChallenge == null) return;
            var cc = _classChallenge;

            var banner = new Microsoft.Maui.Controls.Border
            {
                Padding = new Microsoft.Maui.Thickness(14, 10),
                StrokeThickness = 1,
                Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#D29922"),
                Margin = new Microsoft.Maui.Thickness(0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 },
                Background = new Microsoft.Maui.Controls.LinearGradientBrush
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                    EndPoint = new Microsoft.Maui.Graphics.Point(1, 0),
                    GradientStops =
                    {
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#2A2210"), 0f),
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#15100A"), 1f)
                    }
                }
            };

            // There are five columns. The Star column holds the text and takes the remaining
            // width. The Auto columns hold the text-size controls, the hint, submit (with help
            // when present) and collapse. An Auto column with no child takes no width, so a
            // missing hint leaves no gap beyond the spacing.
            var row = new Microsoft.Maui.Controls.Grid
            {
                ColumnDefinitions =
                {
                    new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star),
                    new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                    new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                    new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto),
                    new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            var textStack = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
            textStack.Children.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "\U0001F393 تحدي من معلمك",
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#D29922"),
                FontSize = 11
            });
            // One star is shown per difficulty point; for example, Difficulty 3 gives the title,
            // two spaces, then ★★★. A negative Difficulty makes new string throw.
            var titleLbl = new Microsoft.Maui.Controls.Label
            {
                Text = $"{cc.Title}  {new string('★', cc.Difficulty)}",
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                FontSize = BlkBtnFnt,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold
            };
            textStack.Children.Add(titleLbl);
            // Stays null when the challenge has no description, and ApplyScale then scales only
            // the title.
            Microsoft.Maui.Controls.Label? descLbl = null;
            if (!string.IsNullOrEmpty(cc.Desc))
            {
                // Wrapped (NoWrap cut long courses mid-phrase) and scrollable up
                // to a max height, so a very long description can't push the
                // stage out of view again — the banner grows to a point, then
                // the text scrolls inside it.
                descLbl = new Microsoft.Maui.Controls.Label
                {
                    Text = cc.Desc,
                    TextColor = Helpers.Theme.SilkscreenDim,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
                    FontSize = 11
                };
                textStack.Children.Add(new Microsoft.Maui.Controls.ScrollView
                {
                    Content = descLbl,
                    MaximumHeightRequest = 180
                });
            }
            row.Add(textStack, 0, 0);

            // The unscaled sizes are captured once, so every scale is applied to the original size
            // and never compounds. Example: a base of 14 at scale 1.2 gives 16.8.
            var titleBase = titleLbl.FontSize;
            var descBase = descLbl?.FontSize ?? 0;
            void ApplyScale(double s)
            {
                // The floors keep text legible at small scales. The description's base of 11 at
                // the 0.5 minimum would be 5.5, which is raised to 8. The title never drops below
                // 10.
                titleLbl.FontSize = Math.Max(10, titleBase * s);
                if (descLbl != null) descLbl.FontSize = Math.Max(8, descBase * s);
            }
            // The saved scale is applied when the banner is built; a missing preference defaults
            // to 1, which means unscaled.
            ApplyScale(Microsoft.Maui.Storage.Preferences.Get(ChallengeTextScaleKey, 1d));
            // ApplyScale is passed in so each size click updates this banner's labels immediately.
            row.Add(ChallengeTextSizeControls(ApplyScale), 1, 0);

            // The hint button appears only when a hint exists; otherwise column 2 stays empty.
            if (!string.IsNullOrEmpty(cc.Hint))
            {
                var hintBtn = new Microsoft.Maui.Controls.Button
                {
                    Text = "\U0001F4A1",
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#33000000"),
                    TextColor = Microsoft.Maui.Graphics.Colors.White,
                    FontSize = BlkBtnFnt,
                    CornerRadius = 15,
                    WidthRequest = 36,
                    HeightRequest = 36,
                    Padding = new Microsoft.Maui.Thickness(0),
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
                };
                hintBtn.Clicked += async (s, e) =>
                {
                    await DisplayAlertAsync("💡 تلميح", cc.Hint, "تمام");
                };
                row.Add(hintBtn, 2, 0);
            }
            var validateBtn = new Microsoft.Maui.Controls.Button
            {
                Text = "\u2713 تحقق وتسليم",
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                FontSize = 13,
                CornerRadius = 20,
                Padding = new Microsoft.Maui.Thickness(16, 8),
                Background = new Microsoft.Maui.Controls.LinearGradientBrush
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                    EndPoint = new Microsoft.Maui.Graphics.Point(1, 0),
                    GradientStops =
                    {
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#D29922"), 0f),
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#9E6A03"), 1f)
                    }
                }
            };
            // Clicks go through OnValidateClassChallenge, which drops repeat clicks while a
            // validation is still running.
            validateBtn.Clicked += OnValidateClassChallenge;
            // 🆘 contest help button (tournament challenges only), next to ✓
            if (cc.TournamentId != null && !cc.IsTestRun && !cc.TournamentEnded && !Services.ClassroomService.Instance.IsTeacher)
            {
                // The help button exists only for tournament challenges that are not test runs and
                // not ended, and only when the user is not a teacher. Its label shows the helps
                // remaining for this challenge Id. It is kept in a field, unlike the other
                // buttons, so it stays reachable after this method returns.
                _helpBtn = new Microsoft.Maui.Controls.Button
                {
                    Text = HelpButtonText(Services.TournamentService.HelpsUsed(cc.Id)),
                    TextColor = Microsoft.Maui.Graphics.Colors.White,
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#33000000"),
                    BorderColor = Microsoft.Maui.Graphics.Color.FromArgb("#D29922"),
                    BorderWidth = 1,
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                    FontSize = 13,
                    CornerRadius = 20,
                    Padding = new Microsoft.Maui.Thickness(BlkFont, 8)
                };
                _helpBtn.Clicked += OnClassHelp;
                // Help and submit share column 3 inside one horizontal stack; otherwise submit
                // sits alone in that column.
                row.Add(new Microsoft.Maui.Controls.HorizontalStackLayout
                {
                    Spacing = 6,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                    Children = { _helpBtn, validateBtn }
                }, 3, 0);
            }
            else
                row.Add(validateBtn, 3, 0);
            // This button collapses the banner through CollapseClassBanner, which hides it and
            // shows the reopen chip.
            var collapseTag = new Microsoft.Maui.Controls.Button
            {
                Text = "▲",
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFD54F"),
                BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#33000000"),
                FontSize = BlkFont,
                Padding = new Microsoft.Maui.Thickness(0),
                WidthRequest = 30,
                HeightRequest = 30,
                CornerRadius = 15,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
            };
            row.Add(collapseTag, 4, 0);
            banner.Content = row;

            var grid = (Microsoft.Maui.Controls.Grid)Content;
            // The new Auto row at index 1 places the banner directly under row 0 and sizes it to
            // the banner's content.
            grid.RowDefinitions.Insert(1, new Microsoft.Maui.Controls.RowDefinition(Microsoft.Maui.GridLength.Auto));
            // Every child in row 1 or below moves down one row, so it stays with its original row
            // definition; for example, a child in row 2 becomes row 3. Children in row 0 stay
            // where they are. The loop walks a copy of the children list.
            foreach (var child in new List<Microsoft.Maui.IView>(grid.Children))
                if (child is Microsoft.Maui.Controls.BindableObject b
                    && (int)b.GetValue(Microsoft.Maui.Controls.Grid.RowProperty) >= 1)
                    b.SetValue(Microsoft.Maui.Controls.Grid.RowProperty,
                        (int)b.GetValue(Microsoft.Maui.Controls.Grid.RowProperty) + 1);
            // The banner is given row 1 and added only after the shift, so the loop never moves
            // it.
            banner.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 1);
            grid.Children.Add(banner);
            // The chip starts hidden and is shown only while the banner is collapsed.
            _classReopenChip = new Microsoft.Maui.Controls.Button
            {
                Text = "\U0001F393 التحدي ▼",
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                FontSize = 11,
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                Padding = new Microsoft.Maui.Thickness(10, 4),
                CornerRadius = 14,
                IsVisible = false,
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
                Margin = new Microsoft.Maui.Thickness(0, 6, 10, 0),
                Background = new Microsoft.Maui.Controls.LinearGradientBrush
                {
                    StartPoint = new Microsoft.Maui.Graphics.Point(0, 0),
                    EndPoint = new Microsoft.Maui.Graphics.Point(1, 0),
                    GradientStops =
                    {
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#D29922"), 0f),
                        new Microsoft.Maui.Controls.GradientStop(Microsoft.Maui.Graphics.Color.FromArgb("#9E6A03"), 1f)
                    }
                }
            };
            // Row 2 is the row that was row 1 before the insert. Top-end alignment and the margin
            // put the chip at the upper right of that row.
            Microsoft.Maui.Controls.Grid.SetRow(_classReopenChip, 2);
            grid.Children.Add(_classReopenChip);
            // This is stored only after the chip exists; CollapseClassBanner does nothing while
            // either field is still null.
            _classBanner = banner;

            collapseTag.Clicked += (s, e) => CollapseClassBanner();
            // Reopening reverses CollapseClassBanner: the banner is shown again and the chip is
            // hidden.
            _classReopenChip.Clicked += (s, e) =>
            {
                if (_classBanner != null) _classBanner.IsVisible = true;
                _classReopenChip.IsVisible = false;
            };
        }

        // A-/A+ for the challenge banner text. Choice persists; each banner
        // opens scaled to the current setting.
        private static Microsoft.Maui.Controls.View ChallengeTextSizeControls(
            Action<double> apply)
        {
            // The scale is kept between 0.5 and 2.0 and moves in steps of 0.1.
            const double min = 0.5, max = 2.0;
            var row = new Microsoft.Maui.Controls.HorizontalStackLayout { Spacing = 4, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
            void Step(int dir)
            {
                // The saved value is reread on every click rather than cached, so all banners
                // share one setting. Example: from 1.0, three increases give about 1.3. From 1.95,
                // one increase gives 2.05, which is clamped to 2.0.
                var scale = Math.Max(min, Math.Min(max, Microsoft.Maui.Storage.Preferences.Get(ChallengeTextScaleKey, 1d) + dir * 0.1));
                // The value is saved before it is applied, so the next banner built opens at this
                // scale.
                Microsoft.Maui.Storage.Preferences.Set(ChallengeTextScaleKey, scale);
                apply(scale);
            }
            row.Add(Btn("\uF010", () => Step(-1), "تصغير خط التعليمات"));
            row.Add(Btn("\uF00E", () => Step(+1), "تكبير خط التعليمات"));
            return row;
        }

        /// <summary>
        /// Does nothing until both the banner and the chip have been created by
        /// InjectClassChallengeBanner.
        /// </summary>
        private void CollapseClassBanner()
        {
            if (_classBanner == null || _classReopenChip == null) return;
            _classBanner.IsVisible = false;
            _classReopenChip.IsVisible = true;
        }

        /// <summary>
        /// Each challenge Id gets its own banked-seconds key. The started and stopped flags use
        /// their own prefixes with the same Id. All three live in Preferences, so they persist
        /// across page loads.
        /// </summary>
        private static string WorkTimeKey(string ccId) => "cctime_" + ccId;
        /// <summary>
        /// False whenever there is no challenge, as is TimerStopped below.
        /// </summary>
        private bool ChallengeStarted => _classChallenge != null
            && Microsoft.Maui.Storage.Preferences.Get("ccstarted_" + _classChallenge.Id, false);
        private bool TimerStopped => _classChallenge != null
            && Microsoft.Maui.Storage.Preferences.Get("cctimerstop_" + _classChallenge.Id, false);

        // A started challenge gets the timer chip back; the clock runs again
        // unless the timer was stopped.
        private void StartWorkClock()
        {
            // Because the started flag is persisted, reopening an already-started challenge brings
            // its timer back here. Nothing is shown before the challenge starts.
            if (_classChallenge == null || !ChallengeStarted) return;
            ShowTimerChip();
            if (TimerStopped) return; // finished: display only, clock stays stopped
            // The session start marks the beginning of unbanked time; DateTime.MinValue means no
            // session is running. Time while the page was closed is never counted, only the banked
            // total.
            _workSessionStart = DateTime.UtcNow;
        }

        // ▶ Start challenge (rename-safe flag — no Text comparisons).
        private void BeginChallengeTimer()
        {
            if (_classChallenge == null) return;
            // The flag must be set before StartWorkClock, which returns early unless
            // ChallengeStarted is true.
            Microsoft.Maui.Storage.Preferences.Set("ccstarted_" + _classChallenge.Id, true);
            StartWorkClock();
        }

        // Validate-OK: freeze the timer; the first-pass time is stored only once.
        private void StopChallengeTimer()
        {
            // Returns if the timer is already stopped, so repeated successful validations neither
            // re-bank time nor rewrite flags.
            if (_classChallenge == null || TimerStopped) return;
            var k = CylaRex.Services.TournamentService.FirstPassTimeKey(_classChallenge.Id);
            // The first-pass time is written only when its key is absent, so later passes after a
            // resume keep the first value. BankWorkTime folds the running session into the total
            // before it is stored.
            var banked = BankWorkTime();
            if (!Microsoft.Maui.Storage.Preferences.ContainsKey(k))
                Microsoft.Maui.Storage.Preferences.Set(k, banked);
            Microsoft.Maui.Storage.Preferences.Set("cctimerstop_" + _classChallenge.Id, true);
            // Clearing the session start after banking stops UpdateTimerChip and later banking
            // from counting the same stretch twice.
            _workSessionStart = DateTime.MinValue;
            // The ticker is null if the timer chip was never shown.
            _solveTicker?.Stop();
            // A final refresh shows the frozen total with the check mark and the stopped colour.
            UpdateTimerChip();
        }

        // Un-validate: unfreeze; the banked time is kept.
        private void ResumeChallengeTimer()
        {
            if (_classChallenge == null) return;
            // The stop flag must be cleared first, or StartWorkClock would only display the time.
            // The banked total is untouched, so counting continues from it.
            Microsoft.Maui.Storage.Preferences.Set("cctimerstop_" + _classChallenge.Id, false);
            StartWorkClock();
        }

        // Fresh run: zero the work time, resume counting.
        private void ResetChallengeTimer()
        {
            if (_classChallenge == null) return;
            // The total is zeroed and the session start cleared, so time not yet banked is
            // discarded instead of being added to the new run.
            Microsoft.Maui.Storage.Preferences.Set(WorkTimeKey(_classChallenge.Id), 0.0);
            Microsoft.Maui.Storage.Preferences.Set("cctimerstop_" + _classChallenge.Id, false);
            _workSessionStart = DateTime.MinValue;
            StartWorkClock();
        }

        // Bank the stored work time up to now and return it (call before
        // reading WorkTimeKey at a handover so the value is current).
        private double BankWorkTime()
        {
            if (_classChallenge == null) return 0;
            var key = WorkTimeKey(_classChallenge.Id);
            double total = Microsoft.Maui.Storage.Preferences.Get(key, 0.0);
            // Example: with 120 s stored and a session started 30 s ago, this writes 150, restarts
            // the session at now, and returns 150. An immediate second call returns about 150, not
            // 180. With no running session, the stored value is returned and nothing is written.
            if (_workSessionStart != DateTime.MinValue)
            {
                total += (DateTime.UtcNow - _workSessionStart).TotalSeconds;
                Microsoft.Maui.Storage.Preferences.Set(key, total);
                _workSessionStart = DateTime.UtcNow;
            }
            return total;
        }

        private void ShowTimerChip()
        {
            // The chip is placed in the page's Grid; any other Content leaves it absent.
            if (_classChallenge == null || Content is not Microsoft.Maui.Controls.Grid grid)
                return;
            // The chip, its label and the ticker are created once, and later calls only reshow and
            // refresh them.
            if (_timerChip == null)
            {
                _timerLbl = new Microsoft.Maui.Controls.Label
                {
                    TextColor = Microsoft.Maui.Graphics.Colors.White,
                    FontSize = 13,
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold
                };
                _timerChip = new Microsoft.Maui.Controls.Border
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#CC10151D"),
                    Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#D29922"),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                    Padding = new Microsoft.Maui.Thickness(12, 5),
                    HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
                    Margin = new Microsoft.Maui.Thickness(10, 6, 0, 0),
                    InputTransparent = true, // overlays the canvas — never swallow taps
                    Content = _timerLbl
                };
                // The row is clamped to between 0 and the last row, aiming for row 2, the row just
                // below the banner once it is inserted. Examples: 4 rows give row 2, 2 rows give
                // row 1, and no rows give row 0.
                Microsoft.Maui.Controls.Grid.SetRow(_timerChip,
                    Math.Min(2, Math.Max(0, grid.RowDefinitions.Count - 1)));
                grid.Children.Add(_timerChip);
                // The dispatcher timer refreshes the label once per second on the page's
                // dispatcher.
                _solveTicker = Dispatcher.CreateTimer();
                _solveTicker.Interval = TimeSpan.FromSeconds(1);
                _solveTicker.Tick += (_, _) => UpdateTimerChip();
            }
            _timerChip.IsVisible = true;
            UpdateTimerChip();
            if (!TimerStopped) _solveTicker.Start(); // frozen displays don't tick
        }

        private void UpdateTimerChip()
        {
            if (_timerLbl == null || _classChallenge == null) return;
            // The shown time is the banked total plus the running session, computed without
            // writing to Preferences, unlike BankWorkTime.
            double total = Microsoft.Maui.Storage.Preferences.Get(WorkTimeKey(_classChallenge.Id), 0.0);
            if (_workSessionStart != DateTime.MinValue)
                total += (DateTime.UtcNow - _workSessionStart).TotalSeconds;
            // Negative totals are clamped to zero before formatting.
            var el = TimeSpan.FromSeconds(Math.Max(0, total));
            // Hours appear only from one hour up. Examples: 3725 s shows 1:02:05, and 125 s shows
            // 02:05.
            var t = el.TotalHours >= 1
                ? $"{(int)el.TotalHours}:{el.Minutes:00}:{el.Seconds:00}"
                : $"{el.Minutes:00}:{el.Seconds:00}";
            // A stopped timer gets the check mark prefix and the green colour; a running one shows
            // plain white.
            _timerLbl.Text = TimerStopped ? "✅ ⏱ " + t : "⏱ " + t;
            _timerLbl.TextColor = TimerStopped ? Microsoft.Maui.Graphics.Color.FromArgb("#3FB950") : Microsoft.Maui.Graphics.Colors.White;
        }

        // Blocks the workspace until the challenge is started.
        private void SetIntroBlocker(bool on)
        {
            // Turning the blocker on adds at most one overlay, and turning it off removes it; both
            // need the page's Grid.
            if (Content is not Microsoft.Maui.Controls.Grid grid) return;
            if (on)
            {
                if (_introBlocker != null) return;
                // The semi-transparent overlay's tap recognizer has no handler; it lets the
                // overlay receive taps without acting on them.
                _introBlocker = new Microsoft.Maui.Controls.Grid
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#59000000"),
                    GestureRecognizers = { new Microsoft.Maui.Controls.TapGestureRecognizer() }
                };
                _introBlocker.Children.Add(new Microsoft.Maui.Controls.Border
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#CC10151D"),
                    Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#D29922"),
                    StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                    Padding = new Microsoft.Maui.Thickness(14, 8),
                    HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
                    VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
                    Margin = new Microsoft.Maui.Thickness(16, 12, 16, 0),
                    Content = new Microsoft.Maui.Controls.Label
                    {
                        Text = "👂 اسمع Braralin الأول — زر «▶️ ابدأ التحدي» هو اللي بيفتح البناء",
                        TextColor = Microsoft.Maui.Graphics.Colors.White,
                        FontSize = 13,
                        FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                        HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center
                    }
                });
                // The overlay starts at row 0 and spans every row and column that exist at this
                // call. It is added after the existing children, so it draws over them.
                Microsoft.Maui.Controls.Grid.SetRow(_introBlocker, 0);
                Microsoft.Maui.Controls.Grid.SetRowSpan(_introBlocker, Math.Max(1, grid.RowDefinitions.Count));
                if (grid.ColumnDefinitions.Count > 1)
                    Microsoft.Maui.Controls.Grid.SetColumnSpan(_introBlocker, grid.ColumnDefinitions.Count);
                grid.Children.Add(_introBlocker);
            }
            else if (_introBlocker != null)
            {
                grid.Children.Remove(_introBlocker);
                // The field is cleared so a later call that turns the blocker on builds a fresh
                // overlay.
                _introBlocker = null;
            }
        }

        /// <summary>
        /// This async void click handler uses a flag to ignore clicks while a validation is in
        /// flight. The finally block resets the flag even when validation throws.
        /// </summary>
        private async void OnValidateClassChallenge(object? sender, EventArgs e)
        {
            if (_validatingChallenge) return;
            _validatingChallenge = true;
            try { await ValidateClassChallengeAsync(false); }
            finally { _validatingChallenge = false; }
        }

        // Button shows how many of the 3 helps are left.
        private static string HelpButtonText(int used) => $"🆘 مساعدة ({Math.Max(0, 3 - used)})";
    }
}
