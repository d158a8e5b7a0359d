/*
 * Shows a modal page with a code entry and waits on a TaskCompletionSource until the user
 * confirms, cancels or presses back. AskAsync pushes the page and awaits that task, while Complete
 * pops the modal once and then sets the trimmed code, or null for cancel or blank input.
 */
namespace CylaRex.Views;

/// <summary>
/// Modal prompt for a room code: returns the typed code, or null when cancelled.
/// </summary>
public sealed class CodePromptPage : ContentPage
{
    private readonly TaskCompletionSource<string?> _tcs = new();
    private readonly Entry _entry;
    private bool _closing;

    private CodePromptPage(string title, string message, string initial)
    {
        Title = title;
        FlowDirection = FlowDirection.RightToLeft;
        _entry = new Entry { Text = initial, Placeholder = "الكود" };
        _entry.Completed += (_, _) => Complete(_entry.Text);
        var ok = new Button { Text = "دخول" };
        ok.Clicked += (_, _) => Complete(_entry.Text);
        var cancel = new Button { Text = "إلغاء" };
        cancel.Clicked += (_, _) => Complete(null);
        Content = new VerticalStackLayout
        {
            Spacing = 10, Padding = new Thickness(20),
            Children = { new Label { Text = title, FontAttributes = FontAttributes.Bold }, new Label { Text = message }, _entry, ok, cancel }
        };
    }

    public static async Task<string?> AskAsync(INavigation navigation, string title, string message, string initial = "")
    {
        var page = new CodePromptPage(title, message, initial);
        await navigation.PushModalAsync(page);
        return await page._tcs.Task;
    }

    private async void Complete(string? code)
    {
        if (_closing || _tcs.Task.IsCompleted) return;
        // Set before the await, so a second tap during the pending pop returns early instead of
        // popping twice.
        _closing = true;
        // Pop errors are swallowed so the result below is still set and the awaiting caller does
        // not hang.
        try { await Navigation.PopModalAsync(); } catch { }
        // A blank entry counts as no code.
        _tcs.TrySetResult(string.IsNullOrWhiteSpace(code) ? null : code.Trim());
    }

    protected override bool OnBackButtonPressed()
    {
        Complete(null);
        // Returning true stops the default back navigation, since Complete already pops the page.
        return true;
    }
}
