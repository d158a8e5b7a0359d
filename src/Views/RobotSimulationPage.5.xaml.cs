/*
 * Builds the inline controls that edit code blocks: an ultrasonic slot picker, a HIGH/LOW picker,
 * a numeric entry, and a switch between a number and a variable. Each control writes straight into
 * its CodeBlock and then calls NotifyCodeModified. The same code runs the serial monitor panel,
 * the export overlay (copy, save and upload all act on _exportedCode, which OnExportArduino must
 * set first), achievement popups, auto-hiding toasts, and motor and collision sounds. The sounds
 * fire only when the robot state changes. Shared fields such as _config, _engine, _bridge and
 * several busy flags tie these pieces together.
 */
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics;
using System.Threading;

namespace CylaRex.Views;

/// <summary>
/// صفحة تشغيل الروبوت ثنائي العجلات
/// Robot Simulation Page
/// </summary>
public partial class RobotSimulationPage : ContentPage
{
    // ── Helper: slot side label in Arabic ─────────────────────────────────────
    private static string UsSide(SlotPosition pos) => pos switch
    {
        SlotPosition.FrontFarLeft  => "أقصى اليسار",
        SlotPosition.FrontLeft     => "يسار",
        SlotPosition.FrontCenter   => "أمام",
        SlotPosition.FrontRight    => "يمين",
        SlotPosition.FrontFarRight => "أقصى اليمين",
        _ => ""
    };

    // ── US sensor picker ──────────────────────────────────────────────────────
    // Short code for a sensor slot position, used as the visible label in the
    // ultrasonic pin dropdown.
    private static string SlotShortLabel(SlotPosition pos) => pos switch
    {
        SlotPosition.FrontFarLeft  => "FFL",
        SlotPosition.FrontLeft     => "FL",
        SlotPosition.FrontCenter   => "FC",
        SlotPosition.FrontRight    => "FR",
        SlotPosition.FrontFarRight => "FFR",
        _ => pos.ToString()
    };

    // Single dropdown listing only slots with a movable Ultrasonic installed —
    // never an arbitrary pin; "no sensor" degrades to a read-only notice. Pin
    // labels "(Trig / Echo)" come from RobotConfig.PinsFor.
    private View UsSensorPicker(CodeBlock block)
    {
        // Keeps only installed, movable Ultrasonic parts in sensor positions, in the order of
        // _config.Slots. Picker item i therefore always maps to usSlots[i].
        var usSlots = _config.Slots
            .Where(s => s.ComponentType == "Ultrasonic"
                     && !s.IsFixed
                     && RobotConfig.IsSensorSlot(s.Position))
            .ToList();

        var wrapper = new Border
        {
            BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(4, 0)
        };

        // With no sensor the block gets a grey read-only label, and its stored trig/echo pins are
        // left exactly as they were.
        if (usSlots.Count == 0)
        {
            wrapper.BackgroundColor = Color.FromArgb("#333333");
            wrapper.Content = new Label
            {
                Text = "— no US sensor installed —",
                TextColor = Color.FromArgb("#888888"),
                FontSize = 11,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(4, 0)
            };
            return wrapper;
        }

        var pk = new Picker
        {
            TextColor = Colors.White,
            FontSize = 11,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill
        };

        foreach (var s in usSlots)
        {
            // PinsFor returns three values; the first is unused here, the second is the trig pin
            // and the third is the echo pin.
            var (_, trig, echo) = _config.PinsFor(s.Position);
            pk.Items.Add($"{SlotShortLabel(s.Position)}  ({trig} / {echo})");
        }

        // Finds the current selection by matching the block's stored trig pin against each slot's
        // trig pin. If none match (for example the sensor was moved), the picker falls back to the
        // first slot.
        int idx = usSlots.FindIndex(s => _config.PinsFor(s.Position).Item2 == block.UltrasonicTrigPin);
        pk.SelectedIndex = idx >= 0 ? idx : 0;

        // Writes the selected slot's pins into the block straight away, so the block always names
        // a listed sensor. Example: the block holds trig 7, but the only slot has trig 9, so index
        // 0 is chosen and the block becomes 9 plus that slot's echo pin. NotifyCodeModified is not
        // called for this.
        if (pk.SelectedIndex >= 0 && pk.SelectedIndex < usSlots.Count)
        {
            var (_, trig, echo) = _config.PinsFor(usSlots[pk.SelectedIndex].Position);
            block.UltrasonicTrigPin = trig;
            block.UltrasonicEchoPin = echo;
        }

        pk.SelectedIndexChanged += (_, _) =>
        {
            int i = pk.SelectedIndex;
            // SelectedIndex can be -1 when nothing is selected, so out-of-range indexes are
            // ignored before usSlots is indexed.
            if (i < 0 || i >= usSlots.Count) return;
            var (_, trig, echo) = _config.PinsFor(usSlots[i].Position);
            block.UltrasonicTrigPin = trig;
            block.UltrasonicEchoPin = echo;
            NotifyCodeModified();
        };

        wrapper.Content = pk;
        return wrapper;
    }

    // ── علامة HIGH/LOW بألوان مميزة ───────────────────────────────────────────
    private View StatePicker(CodeBlock block, Func<CodeBlock, PinState> getter, Action<CodeBlock, PinState> setter)
    {
        var wrapper = new Border
        {
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(4, 0)
        };

        var pk = new Picker
        {
            TextColor = Colors.White,
            FontSize = BlkFont,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill
        };
        pk.Items.Add("HIGH");
        pk.Items.Add("LOW");
        // Any state other than High is shown as LOW.
        pk.SelectedIndex = getter(block) == PinState.High ? 0 : 1;

        pk.SelectedIndexChanged += (_, _) =>
        {
            // Index 0 means HIGH and index 1 means LOW, matching the order the items were added.
            setter(block, pk.SelectedIndex == 0 ? PinState.High : PinState.Low);
            NotifyCodeModified();
        };

        wrapper.Content = pk;
        return wrapper;
    }

    // ── صندوق إدخال رقمي بخلفية ملونة ────────────────────────────────────────
    private View NumberEntry(int initialValue, Action<int> onChanged, string bgColor)
    {
        var wrapper = new Border
        {
            BackgroundColor = Color.FromArgb(bgColor),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(4, 0)
        };

        var entry = new Entry
        {
            Text = initialValue.ToString(),
            TextColor = Colors.White,
            FontSize = BlkFont,
            Keyboard = Keyboard.Numeric,
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        // Only text that parses as a non-negative int reaches onChanged. For "", "-3" or "abc" the
        // block keeps its last value while the entry still shows the typed text.
        entry.TextChanged += (_, e) =>
        {
            if (int.TryParse(e.NewTextValue, out int val) && val >= 0)
            {
                onChanged(val);
                NotifyCodeModified();
            }
        };

        wrapper.Content = entry;
        return wrapper;
    }

    // ── Value input that can be switched between a number literal and a user-
    // declared variable. The switch state comes from the block's
    // UseVariableForValue. Returns (numView, varHolder, switchToggle) so the
    // caller can add all three to its layout. ───────────────────────────────
    private (View numView, View varHolder, Microsoft.Maui.Controls.Switch toggle) ValueOrVarControls(
        CodeBlock block, int initialValue, Action<int> onLiteralChanged, string bgColor)
    {
        // Both the literal entry and the variable entry are always built; switching only changes
        // which is visible, so the literal value survives a round trip through variable mode.
        var numView = NumberEntry(initialValue, onLiteralChanged, bgColor);

        // Variable name entry (hidden when variable mode is off)
        var varEntry = new Entry
        {
            Text = block.ValueVariableName,
            TextColor = Color.FromArgb("#BB86FC"),
            FontSize = 11,
            Placeholder = "var",
            PlaceholderColor = Theme.SilkscreenFaint,
            BackgroundColor = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        varEntry.TextChanged += (_, e) =>
        {
            // A null text becomes "myVar", but an empty string is stored as empty.
            block.ValueVariableName = e.NewTextValue ?? "myVar";
            NotifyCodeModified();
        };

        var varBorder = new Border
        {
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(4, 0),
            Content = varEntry
        };

        // Exactly one of the two inputs is visible, chosen by the block's current flag.
        numView.IsVisible    = !block.UseVariableForValue;
        varBorder.IsVisible  = block.UseVariableForValue;

        var toggle = new Microsoft.Maui.Controls.Switch
        {
            IsToggled = block.UseVariableForValue,
            OnColor = Color.FromArgb("#BB86FC"),
            ThumbColor = Colors.White,
            ScaleX = 0.7,
            ScaleY = 0.7,
            VerticalOptions = LayoutOptions.Center
        };
        // The switch updates the block flag and swaps the two inputs' visibility together, keeping
        // them consistent with UseVariableForValue.
        toggle.Toggled += (_, e) =>
        {
            block.UseVariableForValue = e.Value;
            numView.IsVisible   = !e.Value;
            varBorder.IsVisible = e.Value;
            NotifyCodeModified();
        };

        return (numView, varBorder, toggle);
    }

    // ── Serial Monitor ────────────────────────────────────────────────────────

    private async void OnToggleSerialMonitor(object? s, EventArgs e)
    {
        // Clicks during a slide are ignored. The flag is cleared only after the awaited animation
        // ends, so an open and a close can never overlap.
        if (_panelAnimating) return;
        _panelAnimating = true;

        // The open/closed state flips before animating, so the branch below runs the opening or
        // the closing animation accordingly.
        _serialPanelOpen = !_serialPanelOpen;

        if (_serialPanelOpen)
        {
            // On opening, the panel is made visible before it slides to offset 0. On closing, it
            // slides down 280 and is hidden only afterwards, so it stays visible while it moves.
            SerialMonitorPanel.IsVisible = true;
            SerialBtn.BackgroundColor = Color.FromArgb("#1565C0");
            await SerialMonitorPanel.TranslateToAsync(0, 0, 270, Easing.CubicOut);
        }
        else
        {
            SerialBtn.BackgroundColor = Theme.BoardRaised;
            await SerialMonitorPanel.TranslateToAsync(0, 280, 210, Easing.CubicIn);
            SerialMonitorPanel.IsVisible = false;
        }

        _panelAnimating = false;
    }

    private void OnSerialDataReceived(string text)
    {
        // Output is marshalled to the UI thread and appended to the accumulated text. The whole
        // text is reassigned to the label, then the view scrolls to the bottom by asking for the
        // largest possible offset.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            _serialOutputText += text;
            SerialOutputLabel.Text = _serialOutputText;
            await SerialOutputScroll.ScrollToAsync(0, double.MaxValue, false);
        });
    }

    private void OnSerialClear(object? s, EventArgs e)
    {
        _serialOutputText = "";
        SerialOutputLabel.Text = "";
        // Clears the shown output and also the input the engine has queued.
        _engine.ClearSerialInput();
    }

    private void OnSerialSend(object? s, EventArgs e)
    {
        // Input is trimmed, so whitespace-only text sends nothing. Sent text is echoed into the
        // output with a "> " prefix.
        var input = SerialInputEntry.Text?.Trim();
        if (string.IsNullOrEmpty(input)) return;
        _engine.SendSerialInput(input);
        SerialInputEntry.Text = "";
        // Echo sent text to output
        OnSerialDataReceived($"> {input}\n");
    }

    // ── Arduino Export & Upload ───────────────────────────────────────────────

    private void OnExportArduino(object? sender, EventArgs e)
    {
        // The exporter uses the hardware configuration this page already built.
        _exportedCode = ArduinoExporter.Export(_blocks, hardware: _config.Hardware);
        // The export is a snapshot. Copy, save and upload use _exportedCode, so block edits made
        // after this point are not included until export is pressed again.
        ExportCodeLbl.Text = _exportedCode;
        ExportOverlay.IsVisible = true;
    }

    private void OnExportClose(object? sender, EventArgs e)
    {
        ExportOverlay.IsVisible = false;
    }

    private async void OnExportCopy(object? sender, EventArgs e)
    {
        // After copying, the button shows a confirmation for 1.5 seconds and then restores its
        // label.
        await Clipboard.Default.SetTextAsync(_exportedCode);
        ExportCopyBtn.Text = "✅ تم النسخ!";
        await Task.Delay(1500);
        ExportCopyBtn.Text = "📋 نسخ الكود";
    }

    private async void OnExportSaveFile(object? sender, EventArgs e)
    {
        try
        {
            // The file name uses local time to the second, so two saves in the same second get the
            // same name.
            var fileName = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}.ino";
            var path = await FileSaverService.SaveTextFileAsync(_exportedCode, fileName);
            // A null path is treated as the user cancelling; any exception shows a failure toast
            // instead.
            if (path != null)
            {
                await ShowToastAsync("💾", "تم حفظ الملف بنجاح!", "#1F6FEB");
            }
            else
            {
                await ShowToastAsync("ℹ️", "تم الإلغاء", "#4A6080");
            }
        }
        catch
        {
            await ShowToastAsync("⚠️", "فشل حفظ الملف", "#F44336");
        }
    }

    private async void OnExportUpload(object? sender, EventArgs e)
    {
        // Re-entry is blocked by this flag, and the button is also disabled during the upload.
        if (_uploadInProgress) return;

        // Offer normal upload or the one-time Android-board firmware setup.
        var choice = await DisplayActionSheetAsync(
            "رفع للوحة Arduino", "إلغاء", null,
            "⬆️ رفع الكود الحالي",
            "📲 تجهيز اللوحة للأندرويد (مرة واحدة)");
        // Dismissing the sheet or choosing cancel returns before any state changes, because the
        // busy flag is set only after this check.
        if (choice is null or "إلغاء") return;
        // The firmware option is recognised by its leading emoji, so that prefix must stay in sync
        // with the option text above.
        bool flashFirmware = choice.StartsWith("📲");

        _uploadInProgress = true;
        string originalText = ExportUploadBtn.Text;
        ExportUploadBtn.IsEnabled = false;

        // The finally block restores the button text, re-enables it and clears the flag on every
        // exit path, including when setup returns false early or a call throws.
        try
        {
            // ۱) SETUP — شاشة التجهيز الذكية (لوحة + منفذ + بدء)
            if (!await ArduinoSetupPage.EnsureAsync(this)) return;

            // Progress<string> posts reports through the synchronization context captured here on
            // the UI thread, so messages can update the button text directly.
            var progress = new Progress<string>(msg => ExportUploadBtn.Text = msg);
            var result = flashFirmware
                ? await ArduinoUploadService.FlashAndroidFirmwareAsync(progress)
                : await ArduinoUploadService.UploadAsync(_exportedCode, (IProgress<string>)progress);
            if (result.Success)
            {
                await ShowToastAsync("✅", result.Message, "#3FB950", 3500);
            }
            else
            {
                // A NeedsCli failure asks the user to press upload again. Other failures show the
                // message, with Details appended after a blank line when present.
                if (result.NeedsCli)
                {
                        await DisplayAlertAsync(
                        "أدوات الرفع مش جاهزة",
                        "التجهيز ما اكتملش. اضغط زر الرفع تاني عشان نكمّله.",
                        "حسناً");
                }
                else
                {
                    string body = string.IsNullOrEmpty(result.Details)
                        ? result.Message
                        : result.Message + "\n\n" + result.Details;
                    await DisplayAlertAsync("فشل الرفع", body, "حسناً");
                }
            }
        }
        finally
        {
            ExportUploadBtn.Text = originalText;
            ExportUploadBtn.IsEnabled = true;
            _uploadInProgress = false;
        }
    }



    // ── Achievement popup ─────────────────────────────────────────────────────

    private async Task CheckAndShowAchievementsAsync(float timeSec, int timeLimitSec, int circuitScore, int builderScore)
    {
        try
        {
            // Asks the achievement service for newly earned achievements, given challenge
            // progress, time against the limit, and the two scores.
            var newAchs = await AchievementService.Instance.EvaluateAsync(
                ChallengeProgressService.Instance,
                timeSec: timeSec,
                timeLimitSec: timeLimitSec,
                circuitScore: circuitScore,
                builderScore: builderScore);

            // Popups are shown one after another, each fully awaited: 300 + 150 + 2500 + 350 =
            // 3300 ms each, so two new achievements take about 6.6 seconds.
            foreach (var ach in newAchs)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await ShowAchievementPopupAsync(ach);
                });
            }
        }
        catch { }
    }

    private async Task ShowAchievementPopupAsync(AchievementDef ach)
    {
        AchievementIcon.Text        = ach.Icon;
        AchievementTitle.Text       = ach.TitleAr;
        AchievementDesc.Text        = ach.DescAr;
        var accentColor = Color.FromArgb(ach.ColorHex);
        AchievementPopup.Stroke     = new SolidColorBrush(accentColor);
        // The glow is recoloured only if the popup has a shadow.
        if (AchievementPopup.Shadow is { } shadow)
            shadow.Brush = new SolidColorBrush(accentColor);

        // Animate in
        AchievementPopup.CancelAnimations();
        // Resets to a hidden, shrunken start state, so a popup begins the same way even if the
        // previous one was interrupted.
        AchievementPopup.Opacity    = 0;
        AchievementPopup.Scale      = 0.6;
        AchievementPopup.IsVisible  = true;

        // Fades in while growing to 1.05, then settles back to 1.0 for a small bounce.
        await Task.WhenAll(
            AchievementPopup.FadeToAsync(1, 300, Easing.CubicOut),
            AchievementPopup.ScaleToAsync(1.05, 300, Easing.CubicOut));
        await AchievementPopup.ScaleToAsync(1.0, 150, Easing.CubicIn);

        // Hold
        await Task.Delay(2500);

        // Animate out
        await Task.WhenAll(
            AchievementPopup.FadeToAsync(0, 350, Easing.CubicIn),
            AchievementPopup.ScaleToAsync(0.8, 350, Easing.CubicIn));

        // Hidden only after the fade-out ends, so the next popup starts from a clean state.
        AchievementPopup.IsVisible = false;
    }

    // ── Toast/Notification (auto-hide) ────────────────────────────────────────

    private async Task ShowToastAsync(
        string icon,
        string message,
        string accentHex = "#3FB950",
        int durationMs = 2200)
    {
        // A new toast cancels the previous toast's wait. The older call's finally then sees
        // cancellation and does not hide the border the new toast is now using.
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;

        // Stops any running fade from the older toast so it cannot fight the new one's animations.
        ToastBorder.CancelAnimations();

        ToastIcon.Text = icon;
        ToastText.Text = message;
        ToastBorder.Stroke = new SolidColorBrush(Color.FromArgb(accentHex));

        ToastBorder.Opacity   = 0;
        ToastBorder.IsVisible = true;
        ToastBorder.TranslationY = -12;

        try
        {
            await Task.WhenAll(
                ToastBorder.FadeToAsync(1, 180, Easing.CubicOut),
                ToastBorder.TranslateToAsync(0, 0, 180, Easing.CubicOut));

            // Only this hold delay is cancellable. The fades do not use the token, so cancellation
            // interrupts the visible period rather than an animation.
            await Task.Delay(durationMs, cts.Token);

            await Task.WhenAll(
                ToastBorder.FadeToAsync(0, 240, Easing.CubicIn),
                ToastBorder.TranslateToAsync(0, -8, 240, Easing.CubicIn));
        }
        catch (TaskCanceledException) { }
        finally
        {
            if (!cts.IsCancellationRequested)
                ToastBorder.IsVisible = false;
        }
    }

    // ── Minimal SFX ───────────────────────────────────────────────────────────

    private void CheckSoundEffects()
    {
        // Sounds respond only to changes between calls; the previous motor and collision states
        // are kept in fields.
        var rs = _bridge.RobotState;
        if (rs == null) return;

        // The robot counts as moving if either wheel's absolute speed exceeds 0.01. For example,
        // left 0 and right -0.5 counts as moving.
        bool isRunning = MathF.Abs(rs.LeftWheelSpeed) > 0.01f || MathF.Abs(rs.RightWheelSpeed) > 0.01f;

        // The loop is started or stopped only on a transition, so repeated calls with the same
        // state never restart it.
        if (isRunning && !_motorsWereRunning)
            SoundService.StartMotorLoop();
        else if (!isRunning && _motorsWereRunning)
            SoundService.StopMotorLoop();

        _motorsWereRunning = isRunning;

        // Collision
        if (rs.HasCollided && !_prevCollided)
            SoundService.PlayCollision();
        // Stores the collision state so the sound plays once when a collision begins, not on every
        // call while it lasts.
        _prevCollided = rs.HasCollided;
    }

    // Block snap sound
    private static void PlaySnapSound() => SoundService.PlayBloop();
}
