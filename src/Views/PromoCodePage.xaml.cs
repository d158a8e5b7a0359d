/*
 * A modal page takes a code and sends it to the shared subscription service, as an invite code or
 * a promo code depending on the constructor flag. Activation trims the input and rejects it if
 * empty. It then disables the input while awaiting the service and shows the returned message. On
 * success it waits 1.5 seconds and then closes itself.
 */
namespace CylaRex.Views;

using CylaRex.Helpers;
using CylaRex.Services;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PromoCodePage : ContentPage
{
    private readonly SubscriptionService _sub = SubscriptionService.Instance;
    private readonly bool _isInviteCode;
    /// <summary>
    /// Set while a pop is being awaited, so a second close request arriving meanwhile returns at
    /// once; the finally block clears it.
    /// </summary>
    private bool _closing;

    public PromoCodePage(bool isInviteCode = false)
    {
        InitializeComponent();
        _isInviteCode = isInviteCode;
        if (isInviteCode)
        {
            TitleLbl.Text = "كود دعوة المنهج";
            DescLbl.Text  = "أدخل كود الدعوة الخاص بك لفتح المنهج والساحة.";
        }
    }

    private async void OnActivate(object sender, EventArgs e)
    {
        var code = CodeEntry.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(code)) { ShowStatus("الرجاء إدخال الكود", true); return; }

        SetLoading(true);
        ClearStatus();

        var (success, message) = _isInviteCode
            ? await _sub.ApplyInviteCodeAsync(code)
            : await _sub.ApplyPromoCodeAsync(code);

        SetLoading(false);

        if (success)
        {
            ShowStatus(message, false);
            await Task.Delay(1500);
            await CloseAsync();
        }
        else
        {
            ShowStatus(message, true);
        }
    }

    private async void OnClose(object sender, EventArgs e)
        => await CloseAsync();

    private async Task CloseAsync()
    {
        if (_closing) return;
        _closing = true;
        try
        {
            var stack = Navigation.ModalStack;
            // Pops only when this page is topmost, so if the close button already removed it
            // during the success delay, no other modal is popped.
            if (stack.Count > 0 && ReferenceEquals(stack[stack.Count - 1], this))
                await Navigation.PopModalAsync();
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            _closing = false;
        }
    }

    private void SetLoading(bool loading)
    {
        LoadingIndicator.IsRunning = loading;
        LoadingIndicator.IsVisible = loading;
        ActivateBtn.IsEnabled      = !loading;
        CodeEntry.IsEnabled        = !loading;
    }

    private void ShowStatus(string msg, bool isError)
    {
        StatusLbl.Text      = msg;
        // Errors show in Copper, success in Led.
        StatusLbl.TextColor = isError ? Theme.Copper : Theme.Led;
        StatusLbl.IsVisible = true;
    }

    private void ClearStatus()
    {
        StatusLbl.IsVisible = false;
        StatusLbl.Text      = "";
    }
}
