/*
 * Runs the account transfer screen in one of two modes. In Send mode, `OnStartClicked` gets a code
 * from `AccountTransferService` and shows it. `PollAsync` then ticks once a second: it refreshes
 * the expiry countdown and asks the service for the handoff state. On Done it retires this device
 * and exits; on Gone, or on expiry before any receiving was seen, it resets the panel. In Receive
 * mode, the typed or pasted code is fetched and the user confirms the overwrite; after
 * `ApplyAsync` the app exits. `_busy` is shared across handlers to stop overlapping operations,
 * and `_pollCts` keeps at most one poll loop alive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// نقل الحساب. القديم: «اعمل كود نقل» ويستنّى لحد ما الجديد
/// يسحب. الجديد: بيكتب الكود ويستلم الحساب بعد التأكيد.
/// </summary>
public partial class AccountTransferPage : ContentPage
{
    /// <summary>
    /// Fixed at construction; only Receive rewrites the layout, Send keeps the XAML defaults apart
    /// from the body text.
    /// </summary>
    public enum Mode { Send, Receive }

    private readonly AccountTransferService _svc = AccountTransferService.Instance;
    private readonly Mode _mode;
    /// <summary>
    /// Non-null only while a code issued by this device is live; `PollAsync` compares its captured
    /// copy against this field to notice a cancel or a reissue.
    /// </summary>
    private AccountTransferService.IssuedCode _issued;
    /// <summary>
    /// Holds only the newest loop's source; `StartPolling` cancels the previous one before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource _pollCts;
    /// <summary>
    /// Checked by the start, receive, cancel-code and back handlers so none of them run while an
    /// operation is in progress.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards against a second back tap popping the page again while the first pop is awaited.
    /// </summary>
    private bool _closing;

    public AccountTransferPage(Mode mode)
    {
        InitializeComponent();
        _mode = mode;

        if (mode == Mode.Receive)
        {
            // Sets the code entry's keyboard to capitalize each character.
            CodeEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
            SendPanel.IsVisible = false;
            ReceivePanel.IsVisible = true;
            HeroGlyph.Text = "\uF3CD";
            HeroSilk.Text = "RECEIVE";
            HeroTitle.Text = "استلم حسابك من جهاز تاني";
            HeroBody.Text = "اكتب كود النقل اللي ظاهر على جهازك القديم، وكل حاجة هتنزل هنا — تقدّمك وفصلك والبطولات.";
        }
        else
        {
            HeroBody.Text = "هنعمل لك كود تكتبه على الجهاز الجديد، وحسابك كله هيتنقل عليه.";
        }
    }

    // ==================================================================
    // دورة الحياة
    // ==================================================================

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // رجعنا للصفحة وعندنا طرف مستنّي → نبدأ نسأل تاني.
        if (_issued != null) StartPolling();
    }

    protected override void OnDisappearing()
    {
        // Only the loop stops; `_issued` survives, so `OnAppearing` resumes polling the same code.
        base.OnDisappearing();
        // مش بنلغي الكود هنا: التطبيق ممكن ينتقل لحاجة تانية بس. الإلغاء نظيف من
        // زرار «إلغاء الكود» أو بانتهاء الصلاحية.
        _pollCts?.Cancel();
    }

    // ==================================================================
    // الرجوع (زي صفحات الملف الشخصي)
    // ==================================================================

    private async void OnBackTapped(object sender, TappedEventArgs e)
    {
        if (_busy || _closing) return;
        _closing = true;
        try
        {
            var ms = Navigation.ModalStack;
            // Pops modally only when this page is the top modal; otherwise it pops the navigation
            // stack, and only when a page lies beneath.
            if (ms.Count > 0 && ReferenceEquals(ms[^1], this))
            {
                await Navigation.PopModalAsync();
                return;
            }
            if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
        }
        catch (InvalidOperationException) { }
        finally { _closing = false; }
    }

    // ==================================================================
    // الجهاز القديم: نعمل الكود
    // ==================================================================

    private async void OnStartClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        SetBusy(true, "بنجهّز…");

        try
        {
            // The `Progress<string>` is created on the UI thread, so its callbacks are posted back
            // there and can write `BusyLbl` directly.
            var progress = new Progress<string>(s => BusyLbl.Text = s);
            _issued = await _svc.StartAsync(progress);

            // The label shows the display form of the code, while the copy button puts the raw
            // `_issued.Code` on the clipboard.
            CodeLbl.Text = AccountTransferService.Display(_issued.Code);
            CodeCard.IsVisible = true;
            StartBtn.IsVisible = false;
            CancelCodeBtn.IsVisible = true;
            StartPolling();
        }
        catch (TransferException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError("حصلت مشكلة غير متوقعة: " + ex.Message);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    private async void OnCopyClicked(object sender, EventArgs e)
    {
        if (_issued == null) return;
        try
        {
            await Clipboard.Default.SetTextAsync(_issued.Code);
            WaitLbl.Text = "اتنسخ الكود ✓ — مستنيين الجهاز الجديد…";
        }
        catch { /* ميزة مكملة */ }
    }

    private async void OnCancelCodeClicked(object sender, EventArgs e)
    {
        if (_issued == null || _busy) return;
        // Stopping the loop first keeps it from reacting to the Gone state that this cancel
        // produces.
        _pollCts?.Cancel();
        await _svc.CancelAsync(_issued.Code);
        _issued = null;
        CodeCard.IsVisible = false;
        CancelCodeBtn.IsVisible = false;
        StartBtn.IsVisible = true;
    }

    private void StartPolling()
    {
        // Ensures a restart never leaves two loops updating the same labels.
        _pollCts?.Cancel();
        var cts = _pollCts = new CancellationTokenSource();
        _ = PollAsync(cts.Token);
    }

    private async Task PollAsync(CancellationToken ct)
    {
        // Snapshot of the code being watched, so a later change to `_issued` can be detected after
        // each await.
        var issued = _issued;
        if (issued == null) return;

        int tick = 0;
        bool receiving = false;
        while (!ct.IsCancellationRequested)
        {
            // العدّاد بيمشي كل ثانية بالوقت السيرفر.
            var left = issued.ExpiresUtc - ServerClock.UtcNow;
            // Example: 125 seconds left gives "02:05", which `Theme.Digits` then formats; at or
            // past expiry the label is cleared.
            ExpiryLbl.Text = left > TimeSpan.Zero
                ? "الكود صالح لمدة " + Theme.Digits(left.ToString(@"mm\:ss"))
                : "";

            // `tick` is 0, 3, 6… on those passes, so the state is queried on the first pass and
            // then about every third second.
            if (tick++ % 3 == 0)          // الحالة كل ٣ ثواني
            {
                var state = await _svc.GetStateAsync(issued.Code);
                // The loop quits if it was cancelled or the code was cleared or replaced while the
                // request was in flight.
                if (ct.IsCancellationRequested || !ReferenceEquals(issued, _issued)) return;

                switch (state)
                {
                    case AccountTransferService.HandoffState.Done:
                        await RetireAsync(issued.Code);       // الطرف التاني خلص ✓
                        return;
                    case AccountTransferService.HandoffState.Receiving:
                        receiving = true;
                        WaitLbl.Text = "الجهاز الجديد بيستلم حسابك… متقفلش التطبيق.";
                        break;
                    case AccountTransferService.HandoffState.Gone:
                        CodeExpired("الكود اتلغى.");
                        return;
                }
            }

            // انتهت الصلاحية والجهاز التاني لسه مسحبش خالص (لو كان بيسحب بنكمّل).
            if (left <= TimeSpan.Zero && !receiving)
            {
                await _svc.CancelAsync(issued.Code);
                CodeExpired("الكود انتهت صلاحيته. اعمل كود جديد.");
                return;
            }

            // `Task.Delay` throws when the token is cancelled; that exception ends the loop.
            try { await Task.Delay(1000, ct); } catch { return; }
        }
    }

    /// <summary>
    /// Returns the Send panel to its starting state and shows the reason.
    /// </summary>
    private void CodeExpired(string message)
    {
        _issued = null;
        CodeCard.IsVisible = false;
        CancelCodeBtn.IsVisible = false;
        StartBtn.IsVisible = true;
        ShowError(message);
    }

    private async Task RetireAsync(string code)
    {
        // Left set so no handler runs during shutdown; the device is retired before the dialog,
        // and a dialog failure still reaches `ExitApp`.
        _busy = true;
        await _svc.RetireThisDeviceAsync(code);

        try
        {
            await DisplayAlertAsync("اتنقل حسابك ✓",
                "حسابك دلوقتي على الجهاز الجديد، واتمسح من الجهاز ده.\n\nالتطبيق هيتقفل دلوقتي.", "تمام");
        }
        catch { }

        AccountTransferService.ExitApp();
    }

    // ==================================================================
    // الجهاز الجديد: بنكتب الكود
    // ==================================================================

    private void OnCodeTextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing hides any earlier error.
        ErrorLbl.IsVisible = false;
    }

    private async void OnPasteClicked(object sender, EventArgs e)
    {
        try
        {
            string text = await Clipboard.Default.GetTextAsync();
            // Pasted text is normalized and then reformatted for display, so the entry shows the
            // same form as the sender's label.
            if (!string.IsNullOrWhiteSpace(text))
                CodeEntry.Text = AccountTransferService.Display(AccountTransferService.Normalize(text));
        }
        catch { }
    }

    private async void OnReceiveClicked(object sender, EventArgs e)
    {
        if (_busy) return;
        CodeEntry.Unfocus();          // يخفي الكيبورد قبل التأكيد
        SetBusy(true, "بندوّر على الكود…");

        try
        {
            var status = new Progress<string>(s => BusyLbl.Text = s);
            // The raw entry text is passed through; normalizing and validating it is left to
            // `FetchAsync`.
            var incoming = await _svc.FetchAsync(CodeEntry.Text, status);

            // تأكيد الخطوة الأخيرة: هيتحط فوق حساب موجود فممسوح بالكامل
            // (زي سلوك واتساب لما تنقل الرقم لموبايل تاني).
            SetBusy(false, "");
            var m = incoming.Manifest;
            // Falls back to generic wording when the manifest has no username.
            string who = string.IsNullOrEmpty(m.Username) ? "حسابك" : "حساب «" + m.Username + "»";
            // The name of the account being overwritten is the signed-in username if it is
            // non-empty, otherwise the classroom student name; if both are empty, a generic wipe
            // warning is used.
            string existing = AuthService.Instance.CurrentUsername is { Length: > 0 } un
                ? un : ClassroomService.Instance.StudentName;
            string wipe = string.IsNullOrEmpty(existing)
                ? "أي بيانات على الجهاز ده هتتمسح."
                : "الحساب الحالي «" + existing + "» على الجهاز ده هيتمسح بالكامل.";

            // Declining returns here, and the finally block still clears the busy state.
            if (!await DisplayAlertAsync("نستلم الحساب؟",
                    $"هيتنقل {who} على الجهاز ده.\n\n{wipe}\n\nوالجهاز القديم هيخرج من الحساب.",
                    "استلم", "إلغاء"))
                return;

            SetBusy(true, "بنستلم حسابك…");
            await _svc.ApplyAsync(incoming, status);

            // التطبيق هيتقفل عشان يتفتح تاني من الصفر على الحساب المنقول.
            await DisplayAlertAsync("وصل حسابك ✓",
                "كل بياناتك اتنقلت على الجهاز ده.\n\nالتطبيق هيتقفل دلوقتي — افتحه تاني وكمّل من مكانك.", "تمام");
            AccountTransferService.ExitApp();
        }
        catch (TransferException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError("حصلت مشكلة غير متوقعة: " + ex.Message);
        }
        finally
        {
            SetBusy(false, "");
        }
    }

    // ==================================================================
    // حالة الانشغال / الخطأ
    // ==================================================================

    private void SetBusy(bool busy, string text = "")
    {
        // `CancelCodeBtn` is not disabled here; its handler relies on the `_busy` check instead.
        _busy = busy;
        BusyRow.IsVisible = busy;
        BusyLbl.Text = text;
        bool enabled = !busy;
        StartBtn.IsEnabled = ReceiveBtn.IsEnabled = PasteBtn.IsEnabled = enabled;
        CodeEntry.IsEnabled = enabled;
        // Clears a stale error when a new operation begins.
        if (busy) ErrorLbl.IsVisible = false;
    }

    private void ShowError(string message)
    {
        // The error stays visible until the next busy start or the next edit of the code entry.
        ErrorLbl.Text = message;
        ErrorLbl.IsVisible = true;
    }
}
