/*
 * A modal page that blocks uploads until the upload toolchain is installed. It runs
 * ArduinoUploadService.EnsureToolchainAsync and mirrors its progress in a three-step UI.
 * EnsureAsync pushes the page and awaits _done, which CloseAsync or OnDisappearing completes with
 * the current _ready, so the caller gets true only if a run succeeded before the page left. Every
 * button, header and back handler checks _running first and cancels through _cts; otherwise _ready
 * or _manualMode decides its role. After one success, a static flag skips both the readiness
 * checks and the page for the rest of the process.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// Modal first-run gate: downloads Arduino-CLI + the AVR core, showing
/// progress, until the device is ready to detect and upload.
/// Open via <see cref="EnsureAsync"/>.
///
/// The flow is deliberately linear — download → extract → core → done — so
/// the user always sees where the multi-megabyte downloads are going.
/// </summary>
public partial class ArduinoSetupPage : ContentPage
{
    /// <summary>
    /// Created for each run in RunAsync and disposed and nulled once the service call returns. Null
    /// means no run is in flight, hence the ?. on every Cancel.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// _closing stops CloseAsync re-entering while a pop is awaited. _running blocks a second run
    /// and turns close actions into cancels. _ready records success and is the value handed to
    /// _done. _manualMode makes the secondary button open the install page instead of closing.
    /// </summary>
    bool _closing, _running, _ready, _manualMode;
    /// <summary>
    /// Static so it outlives the page instance: once set, later EnsureAsync calls return true
    /// without asking the service again.
    /// </summary>
    static bool _verifiedThisSession;
    /// <summary>
    /// Both CloseAsync and OnDisappearing complete this with TrySetResult, so whichever runs first
    /// decides the result and the other call is a no-op.
    /// </summary>
    readonly TaskCompletionSource<bool> _done = new();

    public ArduinoSetupPage()
    {
        InitializeComponent();
    }

    /// <summary>True once the toolchain is verified ready to upload.</summary>
    public static async Task<bool> EnsureAsync(Page host)
    {
        if (_verifiedThisSession)
            return true;

        // Fast path: if the CLI and the AVR core already check as ready, no page is shown at all.
        if (ArduinoUploadService.IsCliReady && await ArduinoUploadService.IsAvrCoreReadyAsync())
        {
            _verifiedThisSession = true;
            return true;
        }

        var page = new ArduinoSetupPage();
        await host.Navigation.PushModalAsync(page);

        // Resumes only when the page completes _done, with whatever _ready held at that moment.
        var ok = await page._done.Task;
        // On false (closed early or setup failed) the flag stays unset, so the next call checks
        // again and may show the gate again.
        if (ok)
            _verifiedThisSession = true;
        return ok;
    }

    /// <summary>
    /// The main button: "Start setup" before anything runs, "Upload now" once
    /// the toolchain is ready.
    /// </summary>
    private async void OnPrimaryClicked(object? sender, EventArgs e)
    {
        // Ignored while a run is active; the button is also disabled then. When ready, closing
        // completes _done with true.
        if (_running)
            return;
        if (_ready)
            await CloseAsync();
        else
            await RunAsync();
    }

    /// <summary>The ✕ in the header: close the gate (cancel a running setup first).</summary>
    private async void OnHeaderClose(object? sender, EventArgs e)
    {
        if (_running)
        {
            // Cancelling only signals the token; the page stays open, and RunAsync redraws the UI
            // once the service call returns.
            _cts?.Cancel();
            return;
        }
        await CloseAsync();
    }

    /// <summary>
    /// The secondary button, which changes role per state:
    /// cancel → cancel setup · manual mode → open the vendor page · later → close.
    /// </summary>
    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        if (_running)
        {
            _cts?.Cancel();
            return;
        }

        if (_manualMode)
        {
            // Errors from opening the browser are swallowed, so the page stays usable and in
            // manual mode.
            try
            {
                await Launcher.Default.OpenAsync(
                    "https://arduino.github.io/arduino-cli/latest/installation/");
            }
            catch
            {
                /* ignore */
            }
            return;
        }

        await CloseAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        if (_running)
        {
            _cts?.Cancel();
            return true;
        }
        // Returning true suppresses the default back navigation. Closing goes through CloseAsync
        // so _done gets completed; it is fire-and-forget because this override is synchronous.
        _ = CloseAsync();
        return true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers dismissal that bypasses CloseAsync, so the await in EnsureAsync still completes.
        _done.TrySetResult(_ready);
    }

    // ------------------------------------------------------------------

    async Task CloseAsync()
    {
        if (_closing)
            return;

        _closing = true;
        try
        {
            var modals = Navigation.ModalStack;
            // Pops only when this page is on top of the modal stack, so another modal is never
            // removed. An InvalidOperationException from navigation is swallowed, and finally
            // still runs.
            if (modals.Count > 0 && modals[^1] == this)
                await Navigation.PopModalAsync();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // Reset so a later close attempt can proceed, for example when the pop was skipped.
            _closing = false;
            _done.TrySetResult(_ready);
        }
    }

    async Task RunAsync()
    {
        _running = true;
        _cts = new CancellationTokenSource();
        _manualMode = false;

        // Disabled for the whole run; OnPrimaryClicked also checks _running.
        PrimaryBtn.IsEnabled = false;
        PrimaryBtn.Text = "⏳ جارٍ التجهيز...";
        PrimaryBtn.BackgroundColor = Color.FromArgb("#DB6D28");

        // ✕ doubles as "cancel" while a run is in flight; the secondary
        // button carries the same cancel role with clearer wording.
        SecondaryBtn.Text = "إلغاء";
        SecondaryBtn.IsVisible = true;

        StatusPanel.IsVisible = true;
        StatusPanel.Stroke = new SolidColorBrush(Color.FromArgb("#DB6D28"));
        HeroBadge.Stroke = new SolidColorBrush(Color.FromArgb("#DB6D28"));
        HeroBadge.BackgroundColor = Color.FromArgb("#1B1207");
        Bar.ProgressColor = Color.FromArgb("#DB6D28");
        HintLbl.IsVisible = false;

        HeroIcon.Text = "📥";
        HeadlineLbl.Text = "بجهّز أدوات الرفع";
        SubheadLbl.Text = "سيبها تخلص — ممكن تاخد كام دقيقة حسب سرعة النت.";
        SetStep(1, StepState.Active);

        // Progress<T> captures the current synchronization context, so OnProgress is posted back
        // to the UI thread and can touch controls directly.
        var progress = new Progress<ArduinoUploadService.SetupProgress>(OnProgress);
        var result = await ArduinoUploadService.EnsureToolchainAsync(progress, _cts.Token);

        // Run state is cleared as soon as the service call returns, before either outcome branch
        // updates the UI.
        _running = false;
        _cts.Dispose();
        _cts = null;
        // Hidden whatever the outcome, since an indeterminate stage in OnProgress may have left it
        // spinning.
        Spinner.IsRunning = Spinner.IsVisible = false;

        if (result.Success)
        {
            // From now on the primary button closes the page, and _done resolves true.
            _ready = true;
            SetStep(1, StepState.Done);
            SetStep(2, StepState.Done);
            SetStep(3, StepState.Done);

            HeroIcon.Text = "✅";
            HeroBadge.Stroke = new SolidColorBrush(Color.FromArgb("#3FB950"));
            HeroBadge.BackgroundColor = Color.FromArgb("#0C1A11");
            HeadlineLbl.Text = "تمام! جهازك جاهز";
            SubheadLbl.Text = "وصّل اللوحة بكابل USB (كابل بيانات مش شحن) واضغط زر الرفع.";

            StatusLbl.Text = result.Message;
            PercentLbl.Text = "100%";
            Bar.IsVisible = true;
            Bar.Progress = 1;
            Bar.ProgressColor = Color.FromArgb("#3FB950");
            StatusPanel.Stroke = new SolidColorBrush(Color.FromArgb("#2A6B3B"));

            PrimaryBtn.Text = "يلا نرفع 🚀";
            PrimaryBtn.BackgroundColor = Color.FromArgb("#238636");
            PrimaryBtn.IsEnabled = true;
            // Only the primary button and the header ✕ remain as ways out, and both close with
            // success.
            SecondaryBtn.IsVisible = false;
        }
        else
        {
            HeroIcon.Text = "⚠️";
            HeadlineLbl.Text = "التجهيز ما اكتملش";
            SubheadLbl.Text = "تقدر تجرب تاني — اللي اتحمّل مش هيتحمّل من الأول.";
            StatusLbl.Text = result.Message;
            PercentLbl.Text = "";
            Bar.IsVisible = false;

            if (!string.IsNullOrWhiteSpace(result.Details))
            {
                HintLbl.Text = result.Details;
                HintLbl.IsVisible = true;
            }

            // Steps 1 and 2 return to their numbered Pending look; step 3 keeps whatever state it
            // had.
            SetStep(1, StepState.Pending);
            SetStep(2, StepState.Pending);

            PrimaryBtn.Text = "🔄 حاول تاني";
            PrimaryBtn.IsEnabled = true;
            // When the service reports the CLI itself is missing, the secondary button becomes a
            // link to manual installation; otherwise it just closes.
            _manualMode = result.NeedsCli;
            SecondaryBtn.Text = _manualMode ? "تنزيل يدوي من موقع Arduino" : "لاحقاً";
        }
    }

    void OnProgress(ArduinoUploadService.SetupProgress p)
    {
        StatusLbl.Text = p.Message;

        switch (p.Stage)
        {
            case ArduinoUploadService.SetupStage.Download:
            case ArduinoUploadService.SetupStage.Extract:
                HeroIcon.Text = "📥";
                SetStep(1, StepState.Active);
                break;
            case ArduinoUploadService.SetupStage.Core:
                HeroIcon.Text = "📦";
                SetStep(1, StepState.Done);
                SetStep(2, StepState.Active);
                break;
            case ArduinoUploadService.SetupStage.Ready:
                SetStep(1, StepState.Done);
                SetStep(2, StepState.Done);
                SetStep(3, StepState.Done);
                break;
        }

        // A negative Fraction means indeterminate: the bar and percentage are hidden and the
        // spinner shown. For 0.437 the cast truncates, giving "43%".
        var hasFraction = p.Fraction >= 0;
        Bar.IsVisible = hasFraction;
        Bar.Progress = hasFraction ? p.Fraction : 0;
        PercentLbl.Text = hasFraction ? $"{(int)(p.Fraction * 100)}%" : "";
        Spinner.IsVisible = Spinner.IsRunning = !hasFraction;
    }

    enum StepState
    {
        Pending,
        Active,
        Done
    }

    void SetStep(int index, StepState state)
    {
        // Any index other than 1 or 2 falls through to step 3.
        var (card, dot, mark, title, label) = index switch
        {
            1 => (Step1Card, Step1Dot, Step1Mark, Step1Title, "1"),
            2 => (Step2Card, Step2Dot, Step2Mark, Step2Title, "2"),
            _ => (Step3Card, Step3Dot, Step3Mark, Step3Title, "3")
        };
        switch (state)
        {
            case StepState.Active:
                card.Stroke = new SolidColorBrush(Color.FromArgb("#DB6D28"));
                card.BackgroundColor = Color.FromArgb("#171208");
                dot.Stroke = new SolidColorBrush(Color.FromArgb("#DB6D28"));
                dot.BackgroundColor = Color.FromArgb("#2D1E10");
                mark.Text = "⏳";
                mark.TextColor = Color.FromArgb("#F0883E");
                title.TextColor = Color.FromArgb("#F0883E");
                break;
            case StepState.Done:
                card.Stroke = new SolidColorBrush(Color.FromArgb("#2A6B3B"));
                card.BackgroundColor = Color.FromArgb("#0C1A11");
                dot.Stroke = new SolidColorBrush(Color.FromArgb("#3FB950"));
                dot.BackgroundColor = Color.FromArgb("#10261A");
                mark.Text = "✓";
                mark.TextColor = Color.FromArgb("#3FB950");
                title.TextColor = Color.FromArgb("#3FB950");
                break;
            default:
                card.Stroke = new SolidColorBrush(Color.FromArgb("#0D2047"));
                card.BackgroundColor = Color.FromArgb("#071638");
                dot.Stroke = new SolidColorBrush(Color.FromArgb("#1A3263"));
                dot.BackgroundColor = Color.FromArgb("#071638");
                // Pending restores the step number as the mark, replacing a ⏳ or ✓ left by an
                // earlier state.
                mark.Text = label;
                mark.TextColor = Color.FromArgb("#6E7681");
                title.TextColor = Color.FromArgb("#C9D1D9");
                break;
        }
    }
}
