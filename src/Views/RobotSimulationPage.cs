/*
 * Runs the challenge flow of the robot page. CheckGoals tests the robot state against every
 * challenge goal and the time limit, then stops the run, scores stars, records the result and
 * fills the result overlay. Success or a manual request captures the 2D or 3D arena to a PNG file,
 * and success also saves the blocks as a project. The rest wires window-level keyboard shortcuts,
 * debounced re-runs after code edits, the sliding code drawer, and finding a block's place in the
 * nested block tree for insertion.
 */
using Microsoft.Maui.Graphics;
using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Creator;
using CylaRex.Models.Robot;
using CylaRex.Services;

namespace CylaRex.Views
{
    public partial class RobotSimulationPage : ContentPage
    {
        /// <summary>
        /// Tests the current robot state once; any later call returns at the first check once the
        /// overlay is showing, so a result is recorded at most once per run.
        /// </summary>
        private void CheckGoals()
        {
            if (_challenge == null || GoalOverlay.IsVisible) return;
            var state = _arenaCtrl.RobotState;
            if (state == null) return;

            // The 5 cm threshold means a robot that starts inside the goal zone does not win at
            // once. It must first drive at least 5 cm, and the flag stays set until a retry clears
            // it.
            if (!_hasLeftStart && state.TotalDistanceCm >= 5f) _hasLeftStart = true;

            bool allGoalsMet = true;
            foreach (var goal in _challenge.Goals)
            {
                // Goals are ANDed and the loop breaks at the first failure. Goal types without a
                // case count as met, so a challenge with no goals passes this step.
                bool thisGoalMet = goal.Type switch
                {
                    GoalType.ReachGoalZone => _hasLeftStart && _arena.GoalZone.HasValue && _arena.GoalZone.Value.Contains(new PointF(state.X, state.Y)),
                    GoalType.DriveDistance => state.TotalDistanceCm >= goal.Value,
                    GoalType.AvoidObstacles => !state.HasCollided,
                    GoalType.CompleteInTime => state.ElapsedSeconds <= _challenge.TimeLimitSeconds,
                    _ => true
                };
                if (!thisGoalMet) { allGoalsMet = false; break; }
            }

            // The goal-zone test is repeated outside the loop and only applies when some goal is
            // ReachGoalZone. Otherwise it is true.
            bool goalZoneMet = _challenge.Goals.Any(g => g.Type == GoalType.ReachGoalZone)
                ? (_hasLeftStart && _arena.GoalZone.HasValue &&
                   _arena.GoalZone.Value.Contains(new PointF(state.X, state.Y)))
                : true;

            // Success runs before the time-out check below. Because it sets GoalOverlay visible, a
            // run that wins and is past the limit in the same call is not reported as a time-out.
            if (allGoalsMet && goalZoneMet)
            {
                _arenaCtrl.MarkGoalReached();
                OnStop(null, EventArgs.Empty);

                // Stars come from elapsed time against the limit. The success result then goes to
                // local progress and to both classroom calls, which are not awaited.
                int stars = CalculateStars(state.ElapsedSeconds, _challenge.TimeLimitSeconds);
                ChallengeProgressService.Instance.SaveResultAsync(
                    _challenge.Id, state.ElapsedSeconds, true, stars, _circuitScore, _builderScore);
                _ = ClassroomService.Instance.SubmitResultAsync(
                    _challenge.Id, _circuitScore, _builderScore, stars, state.ElapsedSeconds);
                _ = ClassroomService.Instance.RecordAttemptAsync(
                    _challenge.Id, _circuitScore, _builderScore, stars, state.ElapsedSeconds, true);

                // Always three symbols. For stars = 2 the loop gives filled, filled, empty.
                string starStr = "";
                for (int i = 0; i < 3; i++)
                    starStr += i < stars ? "⭐" : "☆";

                GoalTitleLbl.Text = "🎉 أنجزت التحدي!";
                GoalTitleLbl.TextColor = Color.FromArgb("#4CAF50");
                GoalStarsLbl.Text = starStr;
                GoalTimeLbl.Text = $"الوقت: {state.ElapsedSeconds:F1}s  |  المسافة: {state.TotalDistanceCm:F0}cm";
                GoalXpLbl.Text = $"+{_challenge.XpReward} XP";
                // The per-stage score line shows only when the circuit or builder score is above
                // zero. Otherwise it is blanked.
                GoalScoresLbl.Text = (_circuitScore > 0 || _builderScore > 0)
                    ? $"① الدائرة: {_circuitScore}/10  |  ② الروبوت: {_builderScore}/10  |  ③ الأداء: {starStr}"
                    : "";
                GoalBackBtn.Text = "التحديات ✓";
                GoalOverlay.IsVisible = true;

                // ── إنجازات ──────────────────────────────
                _ = CheckAndShowAchievementsAsync(
                    state.ElapsedSeconds, _challenge.TimeLimitSeconds,
                    _circuitScore, _builderScore);
                // Screenshot capture and project saving run in the background. This call is not
                // awaited, so the overlay is already visible when they finish.
                OnChallengeSuccessAsync();
            }

            // Time-out applies only while no overlay is up. It records a failed attempt with zero
            // stars and shows the retry text.
            if (state.ElapsedSeconds > _challenge.TimeLimitSeconds && !GoalOverlay.IsVisible)
            {
                OnStop(null, EventArgs.Empty);
                ChallengeProgressService.Instance.SaveResultAsync(_challenge.Id, state.ElapsedSeconds, false, 0, _circuitScore, _builderScore);
                _ = ClassroomService.Instance.RecordAttemptAsync(_challenge.Id, _circuitScore, _builderScore, 0, state.ElapsedSeconds, false);

                GoalTitleLbl.Text = "⏱ انتهى الوقت!";
                GoalTitleLbl.TextColor = Color.FromArgb("#F44336");
                GoalStarsLbl.Text = "";
                GoalTimeLbl.Text = "حاول مجدداً — عدّل الكود!";
                GoalXpLbl.Text = "";
                GoalScoresLbl.Text = "";
                GoalBackBtn.Text = "التحديات";
                GoalOverlay.IsVisible = true;
            }
        }
        /// <summary>
        /// Scores by the fraction of the time limit used. For example, with a 30 s limit, 12 s
        /// gives 0.4 and 3 stars, 20 s gives about 0.67 and 2 stars, and 25 s gives 1 star.
        /// </summary>
        private static int CalculateStars(float elapsedSec, int timeLimitSec)
        {
            // With a zero limit the float division gives infinity, or NaN at zero elapsed. Both
            // fail the comparisons below and yield 1 star.
            float ratio = elapsedSec / timeLimitSec;
            if (ratio <= 0.4f) return 3;
            if (ratio <= 0.7f) return 2;
            return 1;
        }

        //Start challenge success stuff

        private async Task OnChallengeSuccessAsync()
        {
            // التقاط صورة ثم حفظها وعرض القائمة
            var path = await CaptureScreenAsync();
            // حفظ المشروع تلقائياً مع مسار الصورة إن وجدت
            await SaveChallengeProjectAsync(path);

            // عرض سطر النجاح مع الصورة إن وجدت
            if (path != null)
            {
                // Saves the path only when the capture worked, so a later delete acts on this
                // file.
                _latestScreenshotPath = path;
                // The UI updates are posted to the main thread because this continuation may
                // resume on another thread after the awaits.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ScreenshotHeaderLbl.Text = "📸 آخر لقطة";
                    ShowScreenshotPanel(path);
                    _ = ShowToastAsync("📸", "تم الحفظ وحفظ الصورة!", "#A371F7");
                });
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() => _ = ShowToastAsync("✅", "تم حفظ المشروع!", "#3FB950"));
            }
        }
        // ── لقطة الشاشة ────────────────────────────────────────
        // يلتقط المشهد ويحفظ PNG في AppDataDirectory/Screenshots/
        // يُرجع المسار الكامل أو null عند الفشل.
        private async Task<string?> CaptureScreenAsync()
        {
            // Any failure in folder creation, capture or writing is caught and turned into null.
            // Callers treat null as "no image".
            try
            {
                var dir = Path.Combine(FileSystem.AppDataDirectory, "Screenshots");
                Directory.CreateDirectory(dir);
                // The name combines the challenge Id, or "free" when there is no challenge, with a
                // timestamp down to the second.
                var fileName = $"{_challenge?.Id ?? "free"}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                var path = Path.Combine(dir, fileName);

                // In 3D mode the 3D view's snapshot is used. If _view3d is null, the code falls
                // through to the 2D arena capture below.
                if (_is3D)
                {
                    var v3d = _view3d;
                    if (v3d != null)
                    {
                        // SnapshotAsync is started on the main thread. A null byte array means no
                        // image and no file is written.
                        byte[]? data2 = await MainThread.InvokeOnMainThreadAsync(() => v3d.SnapshotAsync());
                        if (data2 == null) return null;
                        await File.WriteAllBytesAsync(path, data2);
                        return path;
                    }
                }

                if (_arenaView == null) return null;
                var screenshot = await _arenaView.CaptureAsync();
                if (screenshot == null) return null;
                // The 2D capture is streamed out as PNG into a new file at the chosen path.
                using var stream = await screenshot.OpenReadAsync(ScreenshotFormat.Png);
                using var fs = File.Create(path);
                await stream.CopyToAsync(fs);
                return path;
            }
            catch { return null; }
        }
        /// <summary>
        /// Every success for one challenge builds the same project Id, "challenge_" plus the
        /// challenge Id. The RootStart block is left out of the saved blocks, and the else list and
        /// robot config are copied rather than shared.
        /// </summary>
        private async Task SaveChallengeProjectAsync(string? screenshotPath)
        {
            if (_challenge == null) return;
            var project = new Project
            {
                Id = $"challenge_{_challenge.Id}",
                Name = _challenge.TitleAr,
                ChallengeId = _challenge.Id,
                ChallengeTitle = _challenge.TitleAr,
                CodeBlocks = _blocks.Where(b => b.BlockType != BlockType.RootStart).ToList(),
                ElseAdded = _elseAdded.ToList(),
                ScreenshotPath = screenshotPath ?? null,  // ← مسار الصورة
                RobotConfig = _config.Clone(),
            };
            await ProjectService.Instance.SaveAsync(project);
        }

        /// <summary>
        /// Manual screenshot button. A null path is reported as a failure toast, and the success
        /// path shows the same panel as a challenge win.
        /// </summary>
        private async void OnScreenshot(object? s, EventArgs e)
        {
            var path = await CaptureScreenAsync();
            if (path == null)
            {
                await ShowToastAsync("⚠️", "التقاط الصورة غير مدعوم", "#F44336");
                return;
            }
            _latestScreenshotPath = path;
            ScreenshotHeaderLbl.Text = "📸 آخر لقطة";
            ShowScreenshotPanel(path);
            await ShowToastAsync("📸", "تم حفظ الصورة!", "#A371F7");
        }
        private void ShowScreenshotPanel(string path)
        {
            ScreenshotImg.Source = ImageSource.FromFile(path);
            ScreenshotPanel.IsVisible = true;
        }
        private void OnCloseScreenshot(object? s, EventArgs e) => ScreenshotPanel.IsVisible = false;
        /// <summary>
        /// Deletes the latest screenshot file if it exists and ignores any IO error. The path,
        /// image and panel are cleared either way.
        /// </summary>
        private void OnDeleteScreenshot(object? s, EventArgs e)
        {
            try
            {
                if (_latestScreenshotPath != null && File.Exists(_latestScreenshotPath))
                    File.Delete(_latestScreenshotPath);
            }
            catch { }
            _latestScreenshotPath = null;
            ScreenshotImg.Source = null;
            ScreenshotPanel.IsVisible = false;
        }

        // ── Circuit Reference Panel ───────────────────────────────                                        
        private void ShowCircuitRefPanel(string path)
        {
            CircuitRefImg.Source = ImageSource.FromFile(path);
            CircuitRefPanel.IsVisible = true;
        }
        private void OnCloseCircuitRef(object? s, EventArgs e) => CircuitRefPanel.IsVisible = false;


        private async void OnBackClicked(object? sender, EventArgs e)
        {
            OnStop(sender, e);
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Hides the result overlay and resets the robot. It also clears _hasLeftStart, so the
        /// robot must again drive 5 cm before the goal zone counts.
        /// </summary>
        private void OnRetryClicked(object? sender, EventArgs e)
        {
            GoalOverlay.IsVisible = false;
            _arenaCtrl.ResetRobot();
            _hasLeftStart = false;
            UpdateHUD();
            SetRunVisual(RunVisual.Idle);
            StopBtn.IsEnabled = false;
        }

        /// <summary>
        /// When the stack holds at least three pages, the page just below this one is removed
        /// first. The pop then lands one level further back.
        /// </summary>
        private async void OnBackToChallenges(object? sender, EventArgs e)
        {
            OnStop(sender, e);
            var nav = Navigation;
            if (nav.NavigationStack.Count >= 3)
            {
                var parent = nav.NavigationStack[nav.NavigationStack.Count - 2];
                nav.RemovePage(parent);
            }
            await nav.PopAsync();
        }

        /// <summary>
        /// Preparing the drawer happens on every appearance. The keyboard hookup runs only when the
        /// platform view is a WinUI window and returns early otherwise.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            PrewarmCodeDrawer();
            // Register keyboard on the window root — works regardless of which child has focus
            if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window uiWindow) return;

            // The delegates are created once and reused, so RemoveHandler gets the same instances
            // that AddHandler registered earlier.
            _keyDownHnd ??= OnKeyDown;
            _keyUpHnd ??= OnKeyUp;

            // Remove first to avoid duplicate subscriptions
            uiWindow.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
            // Removing before adding keeps one subscription per event when the page appears more
            // than once. handledEventsToo lets shortcuts through even after a focused child has
            // handled the key.
            uiWindow.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd);
            uiWindow.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd, handledEventsToo: true);
            uiWindow.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent, _keyUpHnd, handledEventsToo: true);
        }

        /// <summary>
        /// Ctrl state is tracked through the _ctrlDown flag set here and cleared in OnKeyUp, since
        /// only the key code is read. Ctrl+C, Ctrl+V and Delete act on the selected blocks.
        /// </summary>
        private void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // ← اسحب إشارة Ctrl إن ضُغط (L/R) أو (vk 162/163)
            var k = e.Key;
            if (k == Windows.System.VirtualKey.Control || k == Windows.System.VirtualKey.LeftControl || k == Windows.System.VirtualKey.RightControl)
            {
                _ctrlDown = true;
                return;
            }
            // ← إذا Blockly جاهز ومركّز، لا نعالج الاختصارات (نسخ/لصق/حذف أصليّة)
            if (_useBlockly && (_blockly?.HasFocus ?? false))
                return;
            // Delete acts only when some block is selected. Each matched shortcut marks the event
            // handled.
            if (e.Key == Windows.System.VirtualKey.Delete && _selectedIds.Count > 0)
            {
                DeleteSelectedBlock();
                e.Handled = true;
            }
            else if (_ctrlDown && e.Key == Windows.System.VirtualKey.C)
            {
                CopySelectedBlock();
                e.Handled = true;
            }
            else if (_ctrlDown && e.Key == Windows.System.VirtualKey.V)
            {
                PasteBlock();
                e.Handled = true;
            }
        }


        /// <summary>
        /// Clears the Ctrl flag on release of either Ctrl key, so a later C or V alone does not
        /// copy or paste.
        /// </summary>
        private void OnKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            var k = e.Key;
            if (k == Windows.System.VirtualKey.Control || k == Windows.System.VirtualKey.LeftControl || k == Windows.System.VirtualKey.RightControl)
                _ctrlDown = false;
        }

        // ── Hot Reload ────────────────────────────────────────────────
        private void OnToggleHotReload(object? s, EventArgs e)
        {
            // Toggles re-run on edit and shows the state through the button color.
            _hotReloadEnabled = !_hotReloadEnabled;
            HotReloadBtn.BackgroundColor = _hotReloadEnabled
                ? Color.FromArgb("#1565C0")
                : Theme.BoardRaised;
        }

        /// <summary>
        /// Every edit saves the room draft. Only a running program with hot reload on is re-run.
        /// </summary>
        private async void NotifyCodeModified()
        {
            SaveRoomDraft();
            if (!_running || !_hotReloadEnabled) return;
            // Each edit cancels the previous wait, so only the last edit in a burst runs. For
            // edits at 0 ms and 300 ms, the first wait is cancelled and OnRun fires near 800 ms.
            _hrDebounce?.Cancel();
            _hrDebounce = new CancellationTokenSource();
            var token = _hrDebounce.Token;
            try
            {
                // Cancellation during the delay throws OperationCanceledException, which is
                // swallowed below.
                await Task.Delay(500, token);
                if (!token.IsCancellationRequested)
                    OnRun(null, EventArgs.Empty);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Redraws the block UI and then starts the save and debounced re-run path.
        /// </summary>
        private void RebuildAndNotify()
        {
            RebuildCodeUI();
            NotifyCodeModified();
        }

        // ── درج الرسم المبدئي للدرج أثناء فترة الهدوء الأولي ──
        private void PrewarmCodeDrawer()
        {
            // تأخير بالميلي ثانية بعد التحميل — وقت كافٍ ليتوقف وميض الخرائط الجماعي
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(700), () =>
            {
                // After 700 ms the block content becomes visible without sliding the drawer in. If
                // the drawer was already opened, it is left as is.
                if (!_codePanelOpen)
                    DynamicBlocks.Opacity = 1; // إظهار الرسم دون تحريك الدرج
            });
        }
        /// <summary>
        /// _panelAnimating drops taps that arrive during a slide, so open and close animations
        /// never overlap.
        /// </summary>
        private async void OnToggleCodePanel(object? s, EventArgs e)
        {
            if (_panelAnimating) return;
            _panelAnimating = true;
            _codePanelOpen = !_codePanelOpen;
            if (_codePanelOpen)
            {
                CodeDrawer.IsVisible = true;
                SetCodeBtnOpen(true);
                await CodeDrawer.TranslateToAsync(0, 0, 270, Easing.CubicOut);
            }
            else
            {
                SetCodeBtnOpen(false);
                // Closing slides the drawer right by DrawerWidth, off screen. It stays visible
                // rather than being hidden.
                await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            }
            _panelAnimating = false;
        }

        private async void OnCloseCodePanel(object? s, EventArgs e)
        {
            // Does nothing when the drawer is already closed or still moving.
            if (_panelAnimating || !_codePanelOpen) return;
            _panelAnimating = true;
            _codePanelOpen = false;
            SetCodeBtnOpen(false);
            await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            _panelAnimating = false;
        }

        /// <summary>
        /// Sizes the drawer to the block content in the non-Blockly editor only.
        /// </summary>
        private void OnDynamicBlocksSizeChanged(object? sender, EventArgs e)
        {
            if (_useBlockly) return; // Blockly يأخذ عرضه من Dock لا من هنا
            // مطابقة عرض الدرج لعرض المحتوى + padding + الأزرار
            double neededWidth = DynamicBlocks.Width + 10 + BlkBtnFnt;
            // The needed width is the content width plus 10 plus BlkBtnFnt, kept between
            // MinDrawerWidth and MaxDrawerWidth. With 300 of content the drawer asks for 310 plus
            // BlkBtnFnt.
            double clampedWidth = Math.Clamp(neededWidth, MinDrawerWidth, MaxDrawerWidth);
            // Changes under 2 units are ignored, so small size jitter does not reassign the width.
            if (Math.Abs(clampedWidth - CodeDrawer.WidthRequest) < 2) return;
            // A closed drawer is moved off screen by the new width, so a wider drawer does not
            // peek into view.
            CodeDrawer.WidthRequest = clampedWidth;

            // إبقاء الدرج مخفياً خارج الشاشة إذا لم يكن مفتوحاً
            if (!_codePanelOpen)
                CodeDrawer.TranslationX = clampedWidth;
        }
        /// <summary>
        /// With exactly one selected block that is not RootStart, the panel gets that block's own
        /// list, which may be a nested child or else list, and the index just after it. In every
        /// other case it gets the top-level list and -1.
        /// </summary>
        private void OnAddBlock(object? s, EventArgs e)
        {
            if (_selectedIds.Count == 1)
            {
                var loc = FindBlockLocation(_selectedIds.First(), _blocks);
                if (loc != null && loc.Value.list[loc.Value.idx].BlockType != BlockType.RootStart)
                {
                    ShowAddBlockPanel(loc.Value.list, loc.Value.idx + 1);
                    return;
                }
            }
            ShowAddBlockPanel(_blocks, -1);
        }

        /// <summary>
        /// Depth-first search over the block tree. It checks each block, then its Children, then
        /// its ElseChildren, and returns the containing list and the index in it, or null when the
        /// Id is absent.
        /// </summary>
        private (List<CodeBlock> list, int idx)? FindBlockLocation(string id, List<CodeBlock> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id) return (list, i);
                if (list[i].Children?.Count > 0)
                {
                    var f = FindBlockLocation(id, list[i].Children);
                    if (f != null) return f;
                }
                if (list[i].ElseChildren?.Count > 0)
                {
                    var f = FindBlockLocation(id, list[i].ElseChildren);
                    if (f != null) return f;
                }
            }
            return null;
        }
    }
}
