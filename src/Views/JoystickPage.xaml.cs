/*
 * Turns touch input from a D-pad, a drag stick and action buttons into shared integer fields,
 * which a 100 ms dispatcher timer reads and sends. Without a stadium room the timer sends a
 * comma-separated GP line over the Bluetooth link; with a room it sends stick and kick input to
 * that room instead. Direction flags and stick axes are kept in step: D-pad presses derive the
 * axes, and stick drags derive the flags once past a deadzone. In both modes input goes out only
 * when it changes or after an idle stretch. In stadium mode the tick also polls score, clock and
 * membership, and the page pops itself if the team is removed.
 */
using CylaRex.Helpers;
using CylaRex.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System.Linq;

namespace CylaRex.Views;

// Virtual joystick with two drive modes: arrows and stick.
// Runs on a 100 ms tick and only sends when the command changes or as a keep-alive.
public partial class JoystickPage : ContentPage
{
    /// <summary>
    /// The page owns this link; its ConnectionChanged event drives the status area, and the link is
    /// disconnected whenever the page leaves the navigation stack.
    /// </summary>
    readonly BluetoothJoystickLink _link = new();
    bool _arrowsMode = true;             // true = arrows, false = stick
    private IDispatcherTimer? _sendTimer;
    private bool _connectBusy;
    /// <summary>
    /// Each flag is 0 or 1. In arrows mode the flags are the source and the axes are derived from
    /// them; in stick mode the axes are the source and the flags are derived.
    /// </summary>
    int _up, _down, _left, _right;
    /// <summary>
    /// These go out as 0/1 fields of the GP line; in stadium mode a press also bumps the kick
    /// counter.
    /// </summary>
    int _triangle, _circle, _cross, _square;
    int _start, _select;
    /// <summary>
    /// Range -100..100, with positive X to the right and positive Y up.
    /// </summary>
    int _stickX, _stickY;

    public JoystickPage()
    {
        InitializeComponent();
        // Must follow InitializeComponent because it touches the named XAML elements; it puts the
        // page in arrows mode with all inputs zeroed.
        ApplyDriveMode();
        _link.ConnectionChanged += OnLinkConnectionChanged;
        // Starts in the disconnected look; on an unsupported platform the status and hint are then
        // overwritten with a notice.
        UpdateConnectionUi(false, null);
        if (!BluetoothJoystickLink.IsSupported)
        {
            StatusLbl.Text = "غير مدعوم هنا";
            HintLbl.Text = "متاح على أندرويد فقط";
        }
    }

    // Stadium mode: steering goes to the room; any of the four action buttons counts as a kick.
    // Back button = leave the stadium (not just pop the page).
    readonly StadiumLink? _stadium;
    /// <summary>
    /// _kick is cumulative: every press adds one and nothing resets it, so each press changes the
    /// sent command. _stadiumTicks counts timer ticks and sets the keep-alive and poll cadence.
    /// </summary>
    int _kick, _stadiumTicks;
    string _lastStadiumSent = "";
    /// <summary>
    /// _stadiumPolling stops polls from overlapping; _stadiumLeft is set once and from then on
    /// stops all sending and polling.
    /// </summary>
    bool _stadiumPolling, _stadiumLeft;

    /// <summary>
    /// Chains to the parameterless constructor so the UI and link are set up first, then shows the
    /// team in its side colour (side 0 teal, any other side copper).
    /// </summary>
    public JoystickPage(StadiumLink stadium) : this()
    {
        _stadium = stadium;
        TitleLbl.Text = "الاستاد";
        StatusDot.Fill = stadium.Side == 0 ? Theme.Teal : Theme.Copper;
        StatusLbl.Text = stadium.TeamName;
        StatusLbl.TextColor = Colors.White;
        LogoGlowBorder.Stroke = stadium.Side == 0 ? Theme.Teal : Theme.Copper;
        HintLbl.FontSize = 13;
        HintLbl.HorizontalTextAlignment = TextAlignment.Center;
        HintLbl.Text = (stadium.Side == 0 ? "مرماكم على الشمال" : "مرماكم على اليمين")
                       + "\nأي زرار من الأربعة = ركلة";
    }

    /// <summary>
    /// Outside a stadium this does nothing, so action buttons only set their own flags.
    /// </summary>
    void Kick() { if (_stadium != null) _kick++; }

    void StadiumTick()
    {
        // Only reached from OnSendTick when _stadium is set, so the null-forgiving operator holds.
        var svc = _stadium!;
        if (_stadiumLeft) return;
        _stadiumTicks++;
        string cmd = $"{_stickX},{_stickY},{_kick}";
        // Resends unchanged input every 5 ticks, which is 0.5 s at the 100 ms interval.
        if (cmd != _lastStadiumSent || _stadiumTicks % 5 == 0)
        {
            _lastStadiumSent = cmd;
            svc.SendInput(_stickX, _stickY, _kick);
        }
        // Polls every 5 ticks and checks membership every 30 ticks; for example, tick 30 does
        // both. The call is not awaited, and a poll that is still running makes the next one
        // return early.
        if (_stadiumTicks % 5 == 0)
            _ = PollStadiumAsync(svc, _stadiumTicks % 30 == 0);
    }

    async Task PollStadiumAsync(StadiumLink link, bool checkMembership)
    {
        if (_stadiumPolling) return;
        _stadiumPolling = true;
        try
        {
            // Status line doubles as a scoreboard — player sees the score on the phone too
            var snap = await link.GetLiveAsync();
            // Checked again after the await because the player may have left while the request was
            // in flight.
            if (_stadiumLeft) return;
            if (snap != null)
            {
                // An ended match shows its own message when it has one; otherwise the state maps
                // to a phase text.
                string phase = snap.State == "ended" && snap.Message.Length > 0
                    ? snap.Message
                    : StadiumLink.PhaseText(snap.State);
                string board = $"{snap.ScoreA} - {snap.ScoreB}   {StadiumLink.FormatClock(snap.ClockSec)}";
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // U+2066 and U+2069 isolate the score and clock as left-to-right text inside
                    // the right-to-left hint.
                    HintLbl.Text = phase + "\n\u2066" + board + "\u2069";
                });
            }
            // The explicit comparison with false means only a definite "not in room" ends the
            // session.
            if (checkMembership && await link.StillInRoomAsync() == false && !_stadiumLeft)
            {
                // Set before Close so ticks that are already queued stop sending.
                _stadiumLeft = true;
                link.Close();
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        await ShowAlertAsync("خرجتم من الملعب", "المدرّب طلّع فريقكم أو قفل الغرفة.", "حسناً");
                        // Pops only when this page is still on top, so no other page gets removed.
                        if (IsPageLive && Navigation.NavigationStack.LastOrDefault() == this)
                            await Navigation.PopAsync();
                    }
                    catch { /* page or app no longer hosting navigation */ }
                });
            }
        }
        catch { /* transient network — poll again next cycle */ }
        finally { _stadiumPolling = false; }
    }

    void LeaveStadium()
    {
        // Idempotent: the back button, the OS back gesture and the leave confirmation can all
        // reach this, but only the first call sends a leave.
        if (_stadium == null || _stadiumLeft) return;
        _stadiumLeft = true;
        _ = _stadium.LeaveAsync(); // fire-and-forget
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The timer is reused across appearances; removing the handler before adding it keeps
        // repeated OnAppearing calls from stacking handlers.
        _sendTimer ??= Dispatcher.CreateTimer();
        _sendTimer.Interval = TimeSpan.FromMilliseconds(100);
        _sendTimer.Tick -= OnSendTick;
        _sendTimer.Tick += OnSendTick;
        _sendTimer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // With the timer stopped, nothing is sent while the page is hidden.
        _sendTimer?.Stop();
        // OS back gesture bypasses OnBackClicked — treat that as disconnecting and leaving the room too
        if (!Navigation.NavigationStack.Contains(this))
        {
            _link.Disconnect();
            LeaveStadium();
        }
    }

    async void OnBackClicked(object? sender, EventArgs e)
    {
        _link.Disconnect();
        LeaveStadium();
        try { await Navigation.PopAsync(); } catch { }
    }

    async void OnConnectTapped(object? sender, EventArgs e)
    {
        // Guards against a second tap while an alert, scan or connect is still pending.
        if (_connectBusy) return;
        if (_stadium != null)
        {
            // Tapping the robot image inside the stadium = leave (with confirm),
            // not open the device picker.
            _connectBusy = true;
            try
            {
                if (!IsPageLive) return;
                // Liveness is checked again after the alert, because the page may have closed
                // while it was open.
                if (await DisplayAlertAsync("الخروج من الملعب؟", "مكان فريقكم هيفضى وفريق تاني يقدر يدخل.", "خروج", "إلغاء")
                    && IsPageLive)
                {
                    LeaveStadium();
                    await Navigation.PopAsync();
                }
            }
            catch { /* nav or alert failed (iOS/page gone) — never throw from tap */ }
            finally { _connectBusy = false; }
            return;
        }

        _connectBusy = true;
        try { await RunConnectFlowAsync(); }
        catch { /* never throw from tap */ }
        finally { _connectBusy = false; }
    }

    /// <summary>
    /// The page counts as live while it is attached to a window or a parent.
    /// </summary>
    bool IsPageLive => Window != null || Parent != null;

    /// <summary>
    /// When the page is not live, the alert is skipped and a completed task is returned.
    /// </summary>
    Task ShowAlertAsync(string title, string message, string cancel) =>
        IsPageLive ? DisplayAlertAsync(title, message, cancel) : Task.CompletedTask;

    async Task RunConnectFlowAsync()
    {
        // The same tap toggles: when connected, it disconnects.
        if (_link.IsConnected)
        {
            _link.Disconnect();
            return;
        }

        if (!BluetoothJoystickLink.IsSupported)
        {
            await ShowAlertAsync("غير مدعوم", "الاتصال بالبلوتوث متاح على أندرويد فقط حالياً.", "حسناً");
            return;
        }

        if (!await _link.EnsurePermissionAsync())
        {
            await ShowAlertAsync("إذن مطلوب", "التطبيق محتاج إذن البلوتوث عشان يتصل بالروبوت.", "حسناً");
            return;
        }

        StatusLbl.Text = "جارِ البحث...";
        var devices = await _link.ListDevicesAsync(4000);
        if (!IsPageLive) return;
        // Clears the searching text before either the no-device alert or the picker.
        UpdateConnectionUi(false, null);
        if (devices.Count == 0)
        {
            await ShowAlertAsync(
                "لا يوجد جهاز",
                "لم يتم العثور على أي وحدة بلوتوث.\n\n" +
                "• وحدة HC-05/HC-06: اقرنها من إعدادات البلوتوث أولاً.\n" +
                "• وحدة BLE (JDY-33 / HM-10): مش محتاجة إقران — تأكد إنها مضيّة وقريبة.",
                "حسناً");
            return;
        }

        var labels = devices.Select(d => d.Label).ToArray();
        if (!IsPageLive) return;
        var choice = await DisplayActionSheetAsync("اختر جهاز الروبوت", "إلغاء", null, labels);
        // An empty result or the cancel label both mean no choice was made.
        if (string.IsNullOrEmpty(choice) || choice == "إلغاء") return;

        // Matching is by label, so if labels repeat the first device with that label is used.
        var picked = devices.FirstOrDefault(d => d.Label == choice);
        if (picked == null) return;

        StatusLbl.Text = "جارِ الاتصال...";
        // On success, ConnectionChanged updates the UI, so only failure is handled here.
        bool ok = await _link.ConnectAsync(picked);
        if (!ok)
        {
            UpdateConnectionUi(false, null);
            await ShowAlertAsync(
                "فشل الاتصال",
                $"تعذّر الاتصال بـ {picked.Name}.\n\n" +
                "• تأكد إن الوحدة مضيّة ومتوصلة بالكهرباء.\n" +
                "• لو الوحدة SPP (HC-05): لازم تكون مقترنة من إعدادات البلوتوث.\n" +
                "• لو مفيش استجابة، اقفل الوحدة وشغّلها تاني وجرّب.",
                "حسناً");
        }
    }

    void OnLinkConnectionChanged(bool connected)
    {
        // The event may fire off the UI thread, so the update is marshalled to the main thread.
        MainThread.BeginInvokeOnMainThread(() => UpdateConnectionUi(connected, _link.ConnectedDeviceName));
    }

    void UpdateConnectionUi(bool connected, string? deviceName)
    {
        StatusDot.Fill = connected ? Colors.LimeGreen : Theme.SilkscreenDim;
        StatusLbl.Text = connected ? deviceName ?? "متصل" : "غير متصل";
        LogoGlowBorder.Stroke = connected ? Color.FromArgb("#3FB950") : Theme.TraceLive;
        HintLbl.Text = connected ? "اضغط لفصل الاتصال" : "اضغط للاتصال";
    }

    // === Drive Mode (Arrows ↔ Stick) ===
    static readonly Color ModeActiveBg = Color.FromArgb("#1565C0");
    static readonly Color ModeIdleText = Theme.SilkscreenDim;

    void OnStickModeTapped(object s, EventArgs e) => SetDriveMode(false);
    void OnArrowsModeTapped(object s, EventArgs e) => SetDriveMode(true);

    void SetDriveMode(bool arrows)
    {
        // Re-tapping the active mode returns early and does not reset inputs.
        if (_arrowsMode == arrows) return;
        _arrowsMode = arrows;
        ApplyDriveMode();
    }

    void ApplyDriveMode()
    {
        bool a = _arrowsMode;

        // Stop all movement + reset both input sources
        _up = _down = _left = _right = 0;
        // Zeroing both sources keeps a held direction from carrying over into the new mode.
        _stickX = _stickY = 0;
        StickThumb.CancelAnimations();
        StickThumb.TranslationX = 0;
        StickThumb.TranslationY = 0;

        // Crossfade visibility
        StickPad.IsVisible = !a;
        DpadPad.IsVisible = a;

        // Toggle highlight
        StickModeBtn.BackgroundColor = a ? Colors.Transparent : ModeActiveBg;
        ArrowsModeBtn.BackgroundColor = a ? ModeActiveBg : Colors.Transparent;
        StickModeLbl.TextColor = a ? ModeIdleText : Colors.White;
        ArrowsModeLbl.TextColor = a ? Colors.White : ModeIdleText;
    }

    void RecomputeDpadAxes()
    {
        // Opposite presses cancel out: left plus right gives X 0, and up alone gives Y 100.
        _stickX = (_left == 1 ? -100 : 0) + (_right == 1 ? 100 : 0);
        _stickY = (_up == 1 ? 100 : 0) + (_down == 1 ? -100 : 0);
    }

    // === D-Pad ===
    void OnDpadUpPressed(object s, EventArgs e) { _up = 1; RecomputeDpadAxes(); }
    void OnDpadUpReleased(object s, EventArgs e) { _up = 0; RecomputeDpadAxes(); }
    void OnDpadDownPressed(object s, EventArgs e) { _down = 1; RecomputeDpadAxes(); }
    void OnDpadDownReleased(object s, EventArgs e) { _down = 0; RecomputeDpadAxes(); }
    void OnDpadLeftPressed(object s, EventArgs e) { _left = 1; RecomputeDpadAxes(); }
    void OnDpadLeftReleased(object s, EventArgs e) { _left = 0; RecomputeDpadAxes(); }
    void OnDpadRightPressed(object s, EventArgs e) { _right = 1; RecomputeDpadAxes(); }
    void OnDpadRightReleased(object s, EventArgs e) { _right = 0; RecomputeDpadAxes(); }

    // === Stick pan ===
    const double StickMaxRadius = 77;
    const int StickDeadzone = 30;

    void OnStickPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                StickThumb.CancelAnimations();
                break;
            case GestureStatus.Running:
                double x = e.TotalX;
                double y = e.TotalY;
                double dist = Math.Sqrt(x * x + y * y);
                // Clamps the drag to the radius. A drag of (100, 0) has distance 100 > 77, so x
                // becomes 77 and X becomes 100. A drag of (30, -40) has distance 50, giving X 39
                // and Y 52; both exceed the deadzone of 30, so up and right are both set.
                if (dist > StickMaxRadius)
                {
                    x = x / dist * StickMaxRadius;
                    y = y / dist * StickMaxRadius;
                }
                StickThumb.TranslationX = x;
                StickThumb.TranslationY = y;
                _stickX = (int)Math.Round(x / StickMaxRadius * 100);
                _stickY = (int)Math.Round(-y / StickMaxRadius * 100); // up = +
                _up = _stickY > StickDeadzone ? 1 : 0;
                _down = _stickY < -StickDeadzone ? 1 : 0;
                _left = _stickX < -StickDeadzone ? 1 : 0;
                _right = _stickX > StickDeadzone ? 1 : 0;
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // Releasing or cancelling the drag zeroes everything, so the next tick sends a
                // stop.
                _stickX = _stickY = 0;
                _up = _down = _left = _right = 0;
                SpringThumbBack();
                break;
        }
    }

    void SpringThumbBack()
    {
        StickThumb.CancelAnimations();
        // Swallow any failure (page disposed mid-pan, etc.) so the callback never
        // propagates an unhandled exception into the MAUI gesture recognizer on iOS.
        _ = SafeSpringBackAsync();
    }

    async Task SafeSpringBackAsync()
    {
        // Animates back to the centre over 150 ms.
        try { await StickThumb.TranslateToAsync(0, 0, 150, Easing.SpringOut); } catch { }
    }

    // === Action buttons ===
    void OnTrianglePressed(object s, EventArgs e) { _triangle = 1; Kick(); }
    void OnTriangleReleased(object s, EventArgs e) { _triangle = 0; }

    void OnCirclePressed(object s, EventArgs e) { _circle = 1; Kick(); }
    void OnCircleReleased(object s, EventArgs e) { _circle = 0; }

    void OnCrossPressed(object s, EventArgs e) { _cross = 1; Kick(); }
    void OnCrossReleased(object s, EventArgs e) { _cross = 0; }

    void OnSquarePressed(object s, EventArgs e) { _square = 1; Kick(); }
    void OnSquareReleased(object s, EventArgs e) { _square = 0; }

    /// <summary>
    /// Start and Select are plain flags and do not count as kicks.
    /// </summary>
    void OnStartPressed(object s, EventArgs e) => _start = 1;
    void OnStartReleased(object s, EventArgs e) => _start = 0;

    void OnSelectPressed(object s, EventArgs e) => _select = 1;
    void OnSelectReleased(object s, EventArgs e) => _select = 0;

    // === Send tick ===
    string _lastSentLine = "";
    /// <summary>
    /// Counts consecutive ticks whose line matched the last one sent.
    /// </summary>
    int _idleTicks;
    const int KeepAliveTicks = 50; // 5 s at 10 Hz: resend the last line so the robot still sees us

    void OnSendTick(object? sender, EventArgs e)
    {
        if (_stadium != null) { StadiumTick(); return; }
        if (!_link.IsConnected) return;

        // Field order is up, left, right, down, then the four action buttons, start, select and
        // the two axes.
        var line = $"GP,{_up},{_left},{_right},{_down},{_triangle},{_circle},{_cross},{_square},{_start},{_select},{_stickX},{_stickY}";

        // Only transmit when the command actually changes (or as a 5 s keep-alive).
        if (line == _lastSentLine && ++_idleTicks < KeepAliveTicks)
            return;

        // After a send, 49 unchanged ticks are skipped and the 50th resends, because ++_idleTicks
        // then reaches 50. A changed line short-circuits the check and sends at once.
        _idleTicks = 0;
        _lastSentLine = line;
        _link.Send(line);

        // Replaces the connect hint with a send counter, a failure count when there are failures,
        // and a short characteristic id.
        HintLbl.Text = _link.TxFailCount > 0
            ? $"📡 {_link.TxCount} · ⚠️{_link.TxFailCount} · {ShortUuid(_link.BleCharacteristic)}"
            : $"📡 {_link.TxCount} · {ShortUuid(_link.BleCharacteristic)}";
    }

    /// <summary>
    /// Empty or null gives "spp". An id starting with "0000" gives characters 4 to 7, so
    /// "0000ffe1-…" becomes "ffe1". Any other id gives up to its first 8 characters.
    /// </summary>
    static string ShortUuid(string? uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return "spp";
        if (uuid.StartsWith("0000", StringComparison.OrdinalIgnoreCase) && uuid.Length >= 8)
            return uuid.Substring(4, 4);
        return uuid.Substring(0, Math.Min(8, uuid.Length));
    }
}
