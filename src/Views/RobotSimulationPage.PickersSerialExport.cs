/*
 * Builds the small controls that code blocks embed and runs the page's serial monitor, Arduino
 * export and upload flow, toasts, achievement popups and motor/collision sounds. Each control
 * writes the user's choice straight back into its CodeBlock and then calls NotifyCodeModified.
 * Serial output comes in through OnSerialDataReceived, which moves onto the main thread and
 * appends to one accumulated string; sent input is echoed back through the same path. Copy, save
 * and upload all read _exportedCode, which only OnExportArduino sets in this file. The flags
 * _panelAnimating and _uploadInProgress block re-entry while awaits are pending, and _toastCts
 * lets a newer toast cut short an older one.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using CylaRex.Engine;
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Text.Json;

#pragma warning disable CS0436

namespace CylaRex.Views;

public partial class RobotSimulationPage : ContentPage
{
    // ── Pin Pickers ──────────────────────────────────────
    private static string SlotShortLabel(SlotPosition pos) => pos switch
    {
        SlotPosition.FrontFarLeft  => "FFL",
        SlotPosition.FrontLeft     => "FL",
        SlotPosition.FrontCenter   => "FC",
        SlotPosition.FrontRight    => "FR",
        SlotPosition.FrontFarRight => "FFR",
        _ => pos.ToString(),
    };

    // US block: the UltrasonicTrigPin/EchoPin values on the block CARRY the
    // selected sensor (no separate field needed) — the picker lists every
    // installed, non-fixed US slot, labelled by its physical position so the
    // user knows which direction they're looking at.
    private View UsSensorPicker(CodeBlock block)
    {
        // List order becomes the picker's index order, so usSlots[idx] maps a picker selection
        // back to its slot everywhere below.
        var usSlots = _config.Slots
            .Where(s => s.ComponentType == "Ultrasonic" && !s.IsFixed
                     && RobotConfig.IsSensorSlot(s.Position))
            .ToList();

        // Rounded dark-blue border + clip instead of the flat native
        // Picker chrome.
        var border = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#1565C0"),
            StrokeThickness = 0,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };

        // On this path the block's pins are left as they were, and no picker or handler is
        // created.
        if (usSlots.Count == 0)
        {
            // No sensor installed — nothing to pick, but keep block
            // readable (and un-crashable) instead of an empty Picker.
            border.BackgroundColor = Color.FromArgb("#333333");
            border.Content = new Label
            {
                Text          = "— no US sensor installed —",
                TextColor     = Color.FromArgb("#888888"),
                FontSize      = 11,
                VerticalOptions = LayoutOptions.Center,
                Padding       = new Thickness(4, 0)
            };
            return border;
        }

        var pk = new Picker
        {
            TextColor       = Colors.White,
            FontSize        = 11,
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill
        };
        foreach (var s in usSlots)
        {
            // PinsFor returns three values: the first is ignored here, the second is trig and the
            // third is echo. A FrontLeft slot on pins 7 and 8 would show as "FL  (7 / 8)".
            var (_, trig, echo) = _config.PinsFor(s.Position);
            pk.Items.Add($"{SlotShortLabel(s.Position)}  ({trig} / {echo})");
        }

        // Pre-select the slot matching the block's CURRENT pins (switching
        // from an old project/hardware carries whatever the block defaulted
        // to — usually sensor 0 — so fall back to index 0 if no match).
        int current = usSlots.FindIndex(s => _config.PinsFor(s.Position).UsTrig == block.UltrasonicTrigPin);
        // The match compares only the trig pin; echo is not checked. FindIndex returns -1 when
        // nothing matches, and that falls back to the first slot.
        pk.SelectedIndex = current >= 0 ? current : 0;

        // Defensive re-anchor in case the block carried pins that don't
        // match any installed slot at all (e.g. project saved on a
        // model/slot the user has since changed).
        if (pk.SelectedIndex >= 0 && pk.SelectedIndex < usSlots.Count)
        {
            // usSlots is non-empty here, so the index is always valid. The pins are written
            // without NotifyCodeModified, so rebuilding the picker quietly realigns the block with
            // the slot it shows.
            var (_, t, e) = _config.PinsFor(usSlots[pk.SelectedIndex].Position);
            block.UltrasonicTrigPin = t;
            block.UltrasonicEchoPin = e;
        }

        pk.SelectedIndexChanged += (_, _) =>
        {
            int idx = pk.SelectedIndex;
            // The check ignores a -1 selection, such as when the picker is cleared, so usSlots is
            // never indexed out of range.
            if (idx < 0 || idx >= usSlots.Count) return;
            var (_, t, e) = _config.PinsFor(usSlots[idx].Position);
            block.UltrasonicTrigPin = t;
            block.UltrasonicEchoPin = e;
            NotifyCodeModified();
        };

        border.Content = pk;
        return border;
    }
    // ── Generic Pin Picker ────────────────────────────────
    private View StatePicker(CodeBlock block,
        System.Func<CodeBlock, PinState> getter,
        System.Action<CodeBlock, PinState> setter)
    {
        var border = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#7A3800"),
            StrokeThickness = 0,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var pk = new Picker
        {
            TextColor         = Colors.White,
            FontSize          = BlkFont,
            BackgroundColor   = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill
        };
        pk.Items.Add("HIGH");
        pk.Items.Add("LOW");
        // An underlying value of 0 shows as HIGH (index 0), and any other value shows as LOW. The
        // handler maps index 0 and 1 back to PinState.High and PinState.Low explicitly.
        pk.SelectedIndex = (int)getter(block) == 0 ? 0 : 1;
        pk.SelectedIndexChanged += (_, _) =>
        {
            setter(block, pk.SelectedIndex == 0 ? PinState.High : PinState.Low);
            NotifyCodeModified();
        };
        border.Content = pk;
        return border;
    }

    // ── Number Entry ──────────────────────────────────────
    // دوال مساعدة لحقل الرقم + مفتاح متغير — تتكرر في ~15 موضع
    private View NumberEntry(int initialValue,
                             Action<int> onChanged,
                             string bgColor)
    {
        var border = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb(bgColor),
            StrokeThickness = 0,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var entry = new Entry
        {
            Text                = initialValue.ToString(),
            TextColor           = Colors.White,
            FontSize            = BlkFont,
            Keyboard            = Keyboard.Numeric,
            BackgroundColor     = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        entry.TextChanged += (_, e) =>
        {
            // Only text that parses as a non-negative int reaches onChanged. Empty text, "-",
            // letters or values too large for int keep the last valid value while the entry keeps
            // showing the text. Typing "12" sends 1 and then 12; deleting back to "1" sends 1;
            // clearing the field leaves the block at 1.
            if (int.TryParse(e.NewTextValue, out int v) && v >= 0)
            {
                onChanged(v);
                NotifyCodeModified();
            }
        };
        border.Content = entry;
        return border;
    }

    // يُنشئ زوج (رقم ثابت | خانة اسم متغير) + "متغير" Switch جانبي —
    // استخدمه بعد إضافة بلوك يحوي قيمة رقمية تدعم متغيراً بدلاً من الثابت.
    private (View NumView, View VarView, Switch ToggleSwitch) ValueOrVarControls(
        CodeBlock block, int initialValue, Action<int> onLiteralChanged,
        string bgColor)
    {
        // The literal view and the variable-name view share one slot in the layout, and visibility
        // below decides which one is shown.
        var numView = NumberEntry(initialValue, onLiteralChanged, bgColor);

        var varBorder = new Border
        {
            Padding         = new Thickness(4, 0),
            BackgroundColor = Color.FromArgb("#2A1840"),
            StrokeThickness = 0,
            StrokeShape     = new RoundRectangle { CornerRadius = 6 }
        };
        var nameEntry = new Entry
        {
            Text                    = block.ValueVariableName,
            TextColor               = Color.FromArgb("#BB86FC"),
            FontSize                = 11,
            Placeholder             = "var",
            PlaceholderColor        = Theme.SilkscreenFaint,
            BackgroundColor         = Colors.Transparent,
            HorizontalTextAlignment = TextAlignment.Center
        };
        nameEntry.TextChanged += (_, e) =>
        {
            // Null text becomes "myVar", but an empty string is stored as it is.
            block.ValueVariableName = e.NewTextValue ?? "myVar";
            NotifyCodeModified();
        };
        varBorder.Content = nameEntry;

        // Exactly one of the two views is visible, and it follows block.UseVariableForValue.
        numView.IsVisible   = !block.UseVariableForValue;
        varBorder.IsVisible = block.UseVariableForValue;

        var sw = new Switch
        {
            IsToggled         = block.UseVariableForValue,
            OnColor           = Color.FromArgb("#BB86FC"),
            ThumbColor        = Colors.White,
            VerticalOptions   = LayoutOptions.Center,
            ScaleX            = 0.70f, ScaleY = 0.70f   // أنحف لتوفير عرض الكتلة
        };
        // Toggling changes only the flag and visibility, so both the literal value and the
        // variable name survive switching back and forth.
        sw.Toggled += (_, e) =>
        {
            block.UseVariableForValue = e.Value;
            numView.IsVisible   = !e.Value;
            varBorder.IsVisible = e.Value;
            NotifyCodeModified();
        };
        // The three views are returned unplaced, so the caller must add all of them to its layout.
        return (numView, varBorder, sw);
    }

    // ════════════════════════════════════════════════════════
    // Toolbar pill button that opens / closes the Serial
    // Monitor panel with a slide animation.
    // ════════════════════════════════════════════════════════
    private async void OnToggleSerialMonitor(object? s, EventArgs e)
    {
        // A tap during the slide is ignored entirely, and the open state is not flipped.
        if (_panelAnimating) return;
        _panelAnimating = true;
        _serialPanelOpen = !_serialPanelOpen;

        // When opening, the panel is made visible before it slides up to translation 0. When
        // closing, it slides down 280 units first and is hidden only after that finishes.
        if (_serialPanelOpen)
        {
            SerialMonitorPanel.IsVisible = true;
            SerialBtn.BackgroundColor    = Color.FromArgb("#1565C0");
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

    // ════════════════════════════════════════════════════════
    // Serial event handlers
    // ════════════════════════════════════════════════════════

    private void OnSerialDataReceived(string text)
    {
        // UI work is queued onto the main thread, so this handler can be invoked from any thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The full history stays in one string and is reassigned to the label on every chunk,
            // so the label holds all output since the last clear.
            _serialOutputText += text;
            SerialOutputLabel.Text = _serialOutputText;
            // Scrolling to double.MaxValue pins the view to the bottom without animation.
            await SerialOutputScroll.ScrollToAsync(0, double.MaxValue, false);
        });
    }

    private void OnSerialClear(object? s, EventArgs e)
    {
        _serialOutputText        = "";
        SerialOutputLabel.Text   = "";
        // Clearing also discards the engine's pending serial input, not just the displayed text.
        _engine.ClearSerialInput();
    }

    private void OnSerialSend(object? s, EventArgs e)
    {
        string input = SerialInputEntry.Text?.Trim() ?? "";
        // Whitespace-only input trims to empty and is not sent.
        if (string.IsNullOrEmpty(input)) return;
        _engine.SendSerialInput(input);
        SerialInputEntry.Text = "";
        // The echo is prefixed with "> " and goes through the same queued path as engine output.
        OnSerialDataReceived("> " + input + "\n");
    }

    private void OnExportArduino(object sender, EventArgs e)
    {
        // The code is regenerated from the current blocks and hardware every time, so the overlay
        // never shows a stale sketch.
        _exportedCode = ArduinoExporter.Export(_blocks,
            robot: _config.Hardware);
        ExportCodeLbl.Text  = _exportedCode;
        ExportOverlay.IsVisible = true;
    }

    private void OnExportClose(object sender, EventArgs e)
    {
        ExportOverlay.IsVisible = false;
    }

    private async void OnExportCopy(object sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(_exportedCode);
        // The button label changes for 1.5 seconds and is then restored. Each tap schedules its
        // own restore.
        ExportCopyBtn.Text = "✅ تم النسخ!";
        await Task.Delay(1500);
        ExportCopyBtn.Text = "📋 نسخ الكود";
    }

    private async void OnExportSaveFile(object sender, EventArgs e)
    {
        try
        {
            // The timestamp is precise to the second, so two saves within the same second get the
            // same name.
            string filename = $"ArdSim_sketch_{DateTime.Now:yyyyMMdd_HHmmss}.ino";
            string? written = await FileSaverService.SaveTextFileAsync(_exportedCode, filename);
            // A null result is treated as the user cancelling. Any exception during the save shows
            // the failure toast.
            if (written != null)
                await ShowToastAsync("💾", $"تم حفظ الملف بنجاح!", "#1F6FEB", 2200);
            else
                await ShowToastAsync("ℹ️", "تم الإلغاء", "#4A6080", 2200);
        }
        catch
        {
            await ShowToastAsync("⚠️", "فشل حفظ الملف", "#F44336", 2200);
        }
    }

    /// <summary>
    /// زر "⬆️ رفع" في النافذة العائمة: يرفع _exportedCode للوحة أردوينو
    /// الحقيقية، أو يجهّز اللوحة للأندرويد حسب اختيار المستخدم.
    /// </summary>
    private async void OnExportUpload(object sender, EventArgs e)
    {
        // A second tap while an upload is running returns at once.
        if (_uploadInProgress) return;

        string mode = await DisplayActionSheetAsync("رفع للوحة Arduino", "إلغاء", null,
            "⬆️ رفع الكود الحالي", "📲 تجهيز اللوحة للأندرويد (مرة واحدة)");
        // The sheet returns null when it is dismissed without a choice.
        if (mode == null || mode == "إلغاء") return;
        // The two options are told apart by the leading emoji, so any edit to the option strings
        // must keep that prefix.
        bool flashFirmware = mode.StartsWith("📲");

        // The flag is set only after a choice is made, so cancelling the sheet never leaves the
        // button locked.
        _uploadInProgress = true;
        string originalText = ExportUploadBtn.Text;
        ExportUploadBtn.IsEnabled = false;
        try
        {
            // Returning here still runs the finally block, which restores the button.
            if (!await ArduinoSetupPage.EnsureAsync(this))
                return;

            // Progress<T> created on the UI thread posts each report back to that thread, so each
            // progress message can be shown directly as the button text.
            var progress = new Progress<string>(msg => ExportUploadBtn.Text = msg);
            ArduinoUploadResult result = flashFirmware
                ? await ArduinoUploadService.FlashAndroidFirmwareAsync(progress)
                : await ArduinoUploadService.UploadAsync(_exportedCode, progress);

            // There are three outcomes: a success toast, a prompt to tap again when the tools
            // setup is incomplete, or an alert with the message and any details.
            if (result.Success)
            {
                await ShowToastAsync("✅", result.Message, "#3FB950", 3500);
            }
            else if (result.NeedsCli)
            {
                await DisplayAlertAsync("أدوات الرفع مش جاهزة",
                    "التجهيز ما اكتملش. اضغط زر الرفع تاني عشان نكمّله.", "حسناً");
            }
            else
            {
                // When details are present, they are appended after a blank line.
                string msg = string.IsNullOrEmpty(result.Details)
                    ? result.Message
                    : result.Message + "\n\n" + result.Details;
                await DisplayAlertAsync("فشل الرفع", msg, "حسناً");
            }
        }
        finally
        {
            ExportUploadBtn.Text = originalText;
            ExportUploadBtn.IsEnabled = true;
            _uploadInProgress = false;
        }
    }

    /// <summary>تتحقق من الإنجازات (تحدي كامل/مصمم/تجاوز) بعد عرض النتيجة.</summary>
    private async Task CheckAndShowAchievementsAsync(float timeSec, int timeLimitSec,
        int circuitScore, int builderScore)
    {
        try
        {
            var engine = AchievementService.Instance;
            // Each unlocked achievement's popup is awaited in full before the next one starts. Any
            // exception in evaluation or display is swallowed, so achievements never break the
            // caller.
            var unlocked = await engine.EvaluateAsync(
                ChallengeProgressService.Instance, timeSec, timeLimitSec, circuitScore, builderScore);

            foreach (var ach in unlocked)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await ShowAchievementPopupAsync(ach);
                });
            }
        }
        catch { }
    }

    /// <summary>نافذة منبثقة جميلة للإنجاز.</summary>
    private async Task ShowAchievementPopupAsync(AchievementDef ach)
    {
        AchievementIcon.Text   = ach.Icon;
        AchievementTitle.Text  = ach.TitleAr;
        AchievementDesc.Text   = ach.DescAr;

        // ColorHex tints both the border stroke and the shadow, when a shadow exists.
        var col = Color.FromArgb(ach.ColorHex);
        AchievementPopup.Stroke = new SolidColorBrush(col);
        if (AchievementPopup.Shadow is { } shadow)
            shadow.Brush = new SolidColorBrush(col);

        // تأثير الظهور
        AchievementPopup.CancelAnimations();
        // Opacity and scale are reset before showing, so a popup that was cut short starts its
        // entrance again from the beginning.
        AchievementPopup.Opacity  = 0;
        AchievementPopup.Scale    = 0.6;
        AchievementPopup.IsVisible = true;

        // The popup grows slightly past full size and then settles to 1.0. Entrance, hold and exit
        // take about 300 + 150 + 2500 + 350 = 3300 ms.
        await Task.WhenAll(
            AchievementPopup.FadeToAsync(1, 300, Easing.CubicOut),
            AchievementPopup.ScaleToAsync(1.05, 300, Easing.CubicOut));
        await AchievementPopup.ScaleToAsync(1.0, 150, Easing.CubicIn);

        // انتظر 2.5 ثانية
        await Task.Delay(2500);

        // تأثير الاختفاء
        await Task.WhenAll(
            AchievementPopup.FadeToAsync(0, 350, Easing.CubicIn),
            AchievementPopup.ScaleToAsync(0.8, 350, Easing.CubicIn));

        AchievementPopup.IsVisible = false;
    }

    /// <summary>نافذة منبثقة سريعة تظهر من الأعلى وتختفي تلقائياً.</summary>
    private async Task ShowToastAsync(string icon, string message,
        string accentHex = "#3FB950", int durationMs = 2200)
    {
        // Cancelling the previous token ends that toast's wait early, and CancelAnimations stops
        // its fades.
        _toastCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _toastCts = cts;

        ToastBorder.CancelAnimations();
        ToastIcon.Text = icon;
        ToastText.Text = message;
        ToastBorder.Stroke = new SolidColorBrush(Color.FromArgb(accentHex));

        // ابدأ من الشفافية والمسافة فوق المكان
        ToastBorder.Opacity    = 0;
        ToastBorder.IsVisible  = true;
        ToastBorder.TranslationY = -12;

        try
        {
            await Task.WhenAll(
                ToastBorder.FadeToAsync(1, 180, Easing.CubicOut),
                ToastBorder.TranslateToAsync(0, 0, 180, Easing.CubicOut));

            // Only this wait observes the token, so a newer toast interrupts an older one here.
            await Task.Delay(durationMs, cts.Token);

            await Task.WhenAll(
                ToastBorder.FadeToAsync(0, 240, Easing.CubicIn),
                ToastBorder.TranslateToAsync(0, -8, 240, Easing.CubicIn));
        }
        catch (TaskCanceledException) { }
        finally
        {
            // Only a toast that was not superseded hides the border; a cancelled one leaves it
            // visible for the newer toast.
            if (!cts.IsCancellationRequested)
                ToastBorder.IsVisible = false;
        }
    }

    private void CheckSoundEffects()
    {
        // With no robot state, no sound changes are made and the remembered flags stay as they
        // were.
        var state = _bridge.RobotState;
        if (state == null)
            return;

        // Wheel speeds within 0.01 of zero count as stopped.
        bool motorsRunning = MathF.Abs(state.LeftWheelSpeed) > 0.01f
                          || MathF.Abs(state.RightWheelSpeed) > 0.01f;
        // The loop starts or stops only when the running state changes between calls, so repeated
        // calls do not restart it.
        if (motorsRunning && !_motorsWereRunning)
            SoundService.StartMotorLoop();
        else if (!motorsRunning && _motorsWereRunning)
            SoundService.StopMotorLoop();
        _motorsWereRunning = motorsRunning;

        // The collision sound plays once, when HasCollided goes from false to true.
        if (state.HasCollided && !_prevCollided)
            SoundService.PlayCollision();
        _prevCollided = state.HasCollided;
    }

    /// <summary>
    /// This is a thin wrapper around SoundService.PlayBloop.
    /// </summary>
    private static void PlaySnapSound()
        => SoundService.PlayBloop();


}
