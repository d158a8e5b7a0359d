using CylaRex.Canvas.Robot;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;

using System.Timers;
using Timer = System.Timers.Timer;

#if WINDOWS
using WinKey = Windows.System.VirtualKey;
using Microsoft.UI.Xaml.Input;
#endif

namespace CylaRex.Views
{
    public partial class RobotSimulationPage : ContentPage
    {
        // ── HUD / Goals ───────────────────────────────────────────────
        private void CheckGoals()
        {
            if (_challenge == null || GoalOverlay.IsVisible) return;
            var state = _arenaCtrl.RobotState; if (state == null) return;

            if (!_hasLeftStart && state.TotalDistanceCm >= 5f) _hasLeftStart = true;

            bool allMet = true;
            foreach (var goal in _challenge.Goals)
            {
                bool met = goal.Type switch
                {
                    GoalType.ReachGoalZone    => _hasLeftStart && _arena.GoalZone.HasValue && _arena.GoalZone.Value.Contains(new Microsoft.Maui.Graphics.PointF(state.X, state.Y)),
                    GoalType.DriveDistance    => state.TotalDistanceCm >= goal.Value,
                    GoalType.AvoidObstacles   => !state.HasCollided,
                    GoalType.CompleteInTime   => state.ElapsedSeconds <= _challenge.TimeLimitSeconds,
                    _                         => true
                };
                if (!met) { allMet = false; break; }
            }

            bool zoneOk = !_challenge.Goals.Any(g => g.Type == GoalType.ReachGoalZone) ||
                          (_hasLeftStart && _arena.GoalZone.HasValue && _arena.GoalZone.Value.Contains(new Microsoft.Maui.Graphics.PointF(state.X, state.Y)));

            if (allMet && zoneOk)
            {
                _arenaCtrl.MarkGoalReached(); OnStop(null!, EventArgs.Empty);
                int stars = CalculateStars(state.ElapsedSeconds, _challenge.TimeLimitSeconds);
                _ = ChallengeProgressService.Instance.SaveResultAsync(_challenge.Id, state.ElapsedSeconds, true, stars, _circuitScore, _builderScore);
                _ = ClassroomService.Instance.SubmitResultAsync(_challenge.Id, _circuitScore, _builderScore, stars, state.ElapsedSeconds);
                _ = ClassroomService.Instance.RecordAttemptAsync(_challenge.Id, _circuitScore, _builderScore, stars, state.ElapsedSeconds, true);
                string sTxt = ""; for (int i = 0; i < 3; i++) sTxt += i < stars ? "⭐" : "☆";
                GoalTitleLbl.Text      = "🎉 أنجزت التحدي!"; GoalTitleLbl.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#4CAF50");
                GoalStarsLbl.Text      = sTxt;
                GoalTimeLbl.Text       = $"الوقت: {state.ElapsedSeconds:F1}s  |  المسافة: {state.TotalDistanceCm:F0}cm";
                GoalXpLbl.Text         = $"+{_challenge.XpReward} XP";
                GoalScoresLbl.Text     = _circuitScore > 0 || _builderScore > 0
                    ? $"① الدائرة: {_circuitScore}/10  |  ② الروبوت: {_builderScore}/10  |  ③ الأداء: {sTxt}"
                    : "";
                GoalBackBtn.Text       = "التحديات ✓";
                GoalOverlay.IsVisible  = true;
                _ = CheckAndShowAchievementsAsync(state.ElapsedSeconds, _challenge.TimeLimitSeconds, _circuitScore, _builderScore);
                _ = OnChallengeSuccessAsync();
            }

            if (state.ElapsedSeconds > _challenge.TimeLimitSeconds && !GoalOverlay.IsVisible)
            {
                OnStop(null!, EventArgs.Empty);
                _ = ChallengeProgressService.Instance.SaveResultAsync(_challenge.Id, state.ElapsedSeconds, false, 0, _circuitScore, _builderScore);
                _ = ClassroomService.Instance.RecordAttemptAsync(_challenge.Id, _circuitScore, _builderScore, 0, state.ElapsedSeconds, false);
                GoalTitleLbl.Text = "⏱ انتهى الوقت!"; GoalTitleLbl.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#F44336");
                GoalStarsLbl.Text = ""; GoalTimeLbl.Text = "حاول مجدداً — عدّل الكود!"; GoalXpLbl.Text = "";
                GoalScoresLbl.Text = ""; GoalBackBtn.Text = "التحديات"; GoalOverlay.IsVisible = true;
            }
        }

        /// <summary>⭐ star rating: fast = 3 stars, ok = 2 stars, just completed = 1 star.</summary>
        private static int CalculateStars(float elapsedSec, int timeLimitSec)
        {
            float ratio = elapsedSec / timeLimitSec;
            if (ratio <= 0.4f) return 3;
            if (ratio <= 0.7f) return 2;
            return 1;
        }

        // ── On challenge success: capture screenshot + save project ──
        private async Task OnChallengeSuccessAsync()
        {
            // Capture screenshot FIRST
            var ssPath = await CaptureScreenAsync();

            // ALWAYS save project, even if screenshot failed
            await SaveChallengeProjectAsync(ssPath);

            if (ssPath != null)
            {
                _latestScreenshotPath = ssPath;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ScreenshotHeaderLbl.Text = "📸 آخر لقطة";
                    ShowScreenshotPanel(ssPath);
                    _ = ShowToastAsync("📸", "تم الحفظ وحفظ الصورة!", "#A371F7");
                });
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                    _ = ShowToastAsync("✅", "تم حفظ المشروع!", "#3FB950"));
            }
        }

        // ── Screenshot capture — 2D and 3D ────────────────────────────
        private async Task<string?> CaptureScreenAsync()
        {
            try
            {
                string dir  = Path.Combine(FileSystem.AppDataDirectory, "Screenshots");
                Directory.CreateDirectory(dir);
                string name = $"{_challenge?.Id ?? "free"}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                string path = Path.Combine(dir, name);

                // ── 3D mode ── read _view3d directly ──
                if (_is3D && _view3d != null)
                {
                    var bytes3d = await MainThread.InvokeOnMainThreadAsync(_view3d.SnapshotAsync);
                    if (bytes3d == null) return null;
                    await File.WriteAllBytesAsync(path, bytes3d);
                    return path;
                }

                // ── 2D mode → Maui CaptureAsync ──
                if (_arenaView == null) return null;
#pragma warning disable CA1416
                var screen = await _arenaView.CaptureAsync();
                if (screen == null) return null;
                using var stream = await screen.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100);
                using var fs     = File.Create(path);
                await stream.CopyToAsync(fs);
#pragma warning restore CA1416
                return path;
            }
            catch
            {
                return null;
            }
        }

        // ── Save challenge project ────────────────────────────────────
        private async Task SaveChallengeProjectAsync(string? screenshotPath)
        {
            if (_challenge == null) return;
            var proj = new Project
            {
                Id            = "challenge_" + _challenge.Id,
                Name          = _challenge.TitleAr,
                ChallengeId    = _challenge.Id,
                ChallengeTitle = _challenge.TitleAr,
                CodeBlocks     = _blocks.Where(b => b.BlockType != CodeBlockType.WhenRun).ToList(),
                ElseAdded      = _elseAdded.ToList(),
                ScreenshotPath = screenshotPath,
                RobotConfig    = _config.Clone(),
            };
            await ProjectService.Instance.SaveAsync(proj);
        }

        // ── Screenshot button ─────────────────────────────────────────
        private async void OnScreenshot(object? s, EventArgs e)
        {
            var path = await CaptureScreenAsync();
            if (path is null)
            {
                await ShowToastAsync("⚠\uFE0F", "التقاط الصورة غير مدعوم", "#F44336");
                return;
            }
            _latestScreenshotPath = path;
            ScreenshotHeaderLbl.Text = "📸 آخر لقطة";
            ShowScreenshotPanel(path);
            await ShowToastAsync("📸", "تم حفظ الصورة!", "#A371F7");
        }

        // ── Screenshot panel show / close / delete ───────────────────
        private void ShowScreenshotPanel(string path)
        {
            ScreenshotImg.Source  = ImageSource.FromFile(path);
            ScreenshotPanel.IsVisible = true;
        }

        private void OnCloseScreenshot(object? s, EventArgs e)
        {
            ScreenshotPanel.IsVisible = false;
        }

        private void OnDeleteScreenshot(object? s, EventArgs e)
        {
            try { if (_latestScreenshotPath != null && File.Exists(_latestScreenshotPath)) File.Delete(_latestScreenshotPath); } catch { }
            _latestScreenshotPath     = null;
            ScreenshotImg.Source      = null;
            ScreenshotPanel.IsVisible = false;
        }

        // Circuit reference image
        private void ShowCircuitRefPanel(string path)
        {
            CircuitRefImg.Source     = ImageSource.FromFile(path);
            CircuitRefPanel.IsVisible = true;
        }

        private void OnCloseCircuitRef(object? s, EventArgs e)
        {
            CircuitRefPanel.IsVisible = false;
        }

        // ── Navigation ────────────────────────────────────────────────

        private async void OnBackClicked(object? s, EventArgs e)
        {
            OnStop(s!, e);
            await Navigation.PopAsync();
        }

        private void OnRetryClicked(object? s, EventArgs e)
        {
            GoalOverlay.IsVisible = false;
            _arenaCtrl.ResetRobot(); _hasLeftStart = false;
            UpdateHUD(); RunBtn.IsEnabled = true; StopBtn.IsEnabled = false;
        }

        private async void OnBackToChallenges(object? s, EventArgs e)
        {
            OnStop(s!, e);

            // With three or more pages on the stack, also drop the page below this one.
            var nav = Navigation;
            if (nav.NavigationStack.Count >= 3)
            {
                var listPage = nav.NavigationStack[nav.NavigationStack.Count - 2];
                nav.RemovePage(listPage);
            }
            await nav.PopAsync();
        }

        // ── KeyDown / KeyUp — Windows only, wired lazily ──────────────

        protected override void OnAppearing()
        {
            base.OnAppearing();
            PrewarmCodeDrawer();
#if WINDOWS
            if (Window?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window win) return;

            _keyDownHnd ??= OnKeyDown;
            _keyUpHnd   ??= OnKeyUp;

            win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, _keyDownHnd);
            win.Content.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent,   _keyUpHnd);
            win.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent,   _keyDownHnd, handledEventsToo: true);
            win.Content.AddHandler(Microsoft.UI.Xaml.UIElement.KeyUpEvent,     _keyUpHnd,   handledEventsToo: true);
#endif
        }

#if WINDOWS
        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            var key = e.Key;
            if (key == WinKey.Control || key == WinKey.LeftControl || key == WinKey.RightControl)
            { _ctrlDown = true; return; }

            if (e.Key == WinKey.Delete && _selectedIds.Count > 0)
            { DeleteSelectedBlock(); e.Handled = true; return; }
            if (_ctrlDown && e.Key == WinKey.C) { CopySelectedBlock(); e.Handled = true; return; }
            if (_ctrlDown && e.Key == WinKey.V) { PasteBlock();        e.Handled = true; return; }
        }

        private void OnKeyUp(object sender, KeyRoutedEventArgs e)
        {
            var key = e.Key;
            if (key == WinKey.Control || key == WinKey.LeftControl || key == WinKey.RightControl)
                _ctrlDown = false;
        }
#endif

        // ── Hot Reload ────────────────────────────────────────────────

        private void OnToggleHotReload(object? sender, EventArgs e)
        {
            _hotReloadEnabled = !_hotReloadEnabled;
            HotReloadBtn.BackgroundColor = _hotReloadEnabled
                ? Microsoft.Maui.Graphics.Color.FromArgb("#1565C0") : Theme.BoardRaised;
        }

        private async void NotifyCodeModified()
        {
            if (!_running || !_hotReloadEnabled) return;
            _hrDebounce?.Cancel();
            _hrDebounce = new CancellationTokenSource();
            var token   = _hrDebounce.Token;
            try
            {
                await Task.Delay(500, token);
                if (!token.IsCancellationRequested) OnRun(null!, EventArgs.Empty);
            }
            catch (OperationCanceledException) { }
        }

        private void RebuildAndNotify()
        {
            RebuildCodeUI();
            NotifyCodeModified();
        }

        // ── Code panel: pre-warm then slide open/closed ───────────────

        private void PrewarmCodeDrawer()
        {
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(700), PrimeCodeDrawer);
        }

        private async void OnToggleCodePanel(object? s, EventArgs e)
        {
            if (_panelAnimating) return;
            _panelAnimating = true;
            _codePanelOpen  = !_codePanelOpen;

            if (_codePanelOpen)
            {
                CodeDrawer.IsVisible = true;
                CodeToggleBtn.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#1565C0");
                await CodeDrawer.TranslateToAsync(0, 0, 270, Easing.CubicOut);
            }
            else
            {
                CodeToggleBtn.BackgroundColor = Theme.BoardRaised;
                await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            }
            _panelAnimating = false;
        }

        private async void OnCloseCodePanel(object? s, EventArgs e)
        {
            if (_panelAnimating || !_codePanelOpen) return;
            _panelAnimating = true;
            _codePanelOpen  = false;
            CodeToggleBtn.BackgroundColor = Theme.BoardRaised;
            await CodeDrawer.TranslateToAsync(DrawerWidth, 0, 210, Easing.CubicIn);
            _panelAnimating = false;
        }

        private void OnDynamicBlocksSizeChanged(object? sender, EventArgs e)
        {
            double w = Math.Clamp(DynamicBlocks.Width + 10 + BlkBtnFnt, MinDrawerWidth, MaxDrawerWidth);
            if (Math.Abs(w - CodeDrawer.WidthRequest) < 2) return;
            CodeDrawer.WidthRequest = w;
            if (!_codePanelOpen) CodeDrawer.TranslationX = w;
        }

        private void OnAddBlock(object? s, EventArgs e)
        {
            // If a block is selected, insert after it at its level
            if (_selectedIds.Count == 1)
            {
                var loc = FindBlockLocation(_selectedIds.First(), _blocks);
                if (loc != null && loc.Value.list[loc.Value.idx].BlockType != CodeBlockType.WhenRun)
                {
                    ShowAddBlockPanel(loc.Value.list, loc.Value.idx + 1);
                    return;
                }
            }
            ShowAddBlockPanel(_blocks);
        }

        private (List<CodeBlock> list, int idx)? FindBlockLocation(string id, List<CodeBlock> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id) return (list, i);
                var branch = list[i].Children;
                if (branch is { Count: > 0 })
                { var r = FindBlockLocation(id, branch); if (r != null) return r; }
                var elseBranch = list[i].ElseChildren;
                if (elseBranch is { Count: > 0 })
                { var r = FindBlockLocation(id, elseBranch); if (r != null) return r; }
            }
            return null;
        }
    }
}
