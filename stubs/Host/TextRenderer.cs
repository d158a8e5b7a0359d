// Stand-in for the Windows platform host: a plain text renderer. Prints a page as
// its visible texts, in tree order, one element a line.
using System.Text;

namespace CylaRex.Host;

public static class TextRenderer
{
    public static string Render(Page page)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"[{page.GetType().Name}] {page.Title}");
        Walk(page, 1, sb);
        return sb.ToString();
    }

    static void Walk(Element e, int depth, StringBuilder sb)
    {
        if (e is VisualElement { IsVisible: false }) return;
        string? text = e switch
        {
            Label l => l.Text ?? (l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : null),
            Button b => $"[{b.Text}]",
            Entry en => $"<{(string.IsNullOrEmpty(en.Text) ? en.Placeholder : en.Text)}>",
            Editor ed => $"<{(string.IsNullOrEmpty(ed.Text) ? ed.Placeholder : ed.Text)}>",
            CheckBox c => c.IsChecked ? "[x]" : "[ ]",
            Switch s => s.IsToggled ? "(on)" : "(off)",
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(text)) sb.Append(' ', depth * 2).AppendLine(text.Trim());
        foreach (var child in ((IElementController)e).LogicalChildren) Walk(child, depth + 1, sb);
    }
}
