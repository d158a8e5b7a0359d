/*
 * A modal page lets a teacher pick which classes a challenge is published to, and hands the chosen
 * class codes back to the awaiting caller. PickAsync builds the page, pushes it modally and awaits
 * a TaskCompletionSource. Taps on cards and the select-all button change the shared _selected map
 * and then call RefreshRows, which redraws every card and the publish button from that map.
 * Publish, Cancel and the system back button all go through Complete, which pops the page and then
 * sets the result.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Helpers;
using CylaRex.Services;

namespace CylaRex.Views;

/// <summary>
/// شاشة اختيار عدة فصول لنشر التحدي في وقت واحد (طلب "نشر لعدة فصول").
/// كل الفصول مُفعّلة افتراضياً — تقدر تشيل من اللي مش عايز تنشر له.
/// ترجع قائمة أكواد الفصول المختارة، أو null لو المدرس إلغى.
/// </summary>
public sealed class MultiClassPickerPage : ContentPage
{
    /// <summary>
    /// Selection state keyed by class code; every entry starts as true, so a new page opens with
    /// all classes checked.
    /// </summary>
    readonly Dictionary<string, bool> _selected;
    readonly List<ClassroomService.MyClass> _classes;
    /// <summary>
    /// Completed once by Complete, either with the chosen codes or with null on cancel; PickAsync
    /// awaits its Task.
    /// </summary>
    readonly TaskCompletionSource<List<string>?> _tcs = new();
    Button _publishBtn = null!;
    bool _closing;
    /// <summary>
    /// Links each code to its check label and card so RefreshRows can restyle them without
    /// rebuilding the UI.
    /// </summary>
    readonly List<(string Code, Label Check, Border Card)> _rows = new();

    MultiClassPickerPage(string challengeTitle, List<ClassroomService.MyClass> classes)
    {
        _classes = classes;
        // ToDictionary throws ArgumentException if two classes share a Code, so codes must be
        // unique.
        _selected = classes.ToDictionary(c => c.Code, _ => true); // الكل مُفعّل افتراضياً
        Title = "نشر لعدة فصول";
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Theme.BoardDeep;
        BuildUi(challengeTitle);
    }

    /// <summary>يفتح الصفحة ويرجع قائمة أكواد الفصول المختارة (أو null لو أُلغي).</summary>
    public static async Task<List<string>?> PickAsync(INavigation navigation,
        string challengeTitle, List<ClassroomService.MyClass> classes)
    {
        var page = new MultiClassPickerPage(challengeTitle, classes);
        await navigation.PushModalAsync(page);
        // Resumes only after Complete sets the result, which happens after the modal pop has been
        // attempted.
        return await page._tcs.Task;
    }

    void BuildUi(string challengeTitle)
    {
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        // العنوان
        var header = new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(18, 18, 18, 8),
            Children =
            {
                new Label { Text = "🚀 نشر لعدة فصول", TextColor = Colors.White, FontSize = 18, FontAttributes = FontAttributes.Bold },
                new Label { Text = $"تحدي «{challengeTitle}» — اختر الفصول اللي هينزل لها:",
                    TextColor = Theme.SilkscreenDim, FontSize = 12 }
            }
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // قائمة الفصول (كروت قابلة للضغط)
        var list = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(14, 4, 14, 12) };

        var selAllBtn = new Button
        {
            Text = "تحديد / إلغاء الكل",
            FontSize = 12,
            HeightRequest = 36,
            CornerRadius = 10,
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardSurface,
            Margin = new Thickness(0, 0, 0, 4)
        };
        selAllBtn.Clicked += (_, _) =>
        {
            // If any class is unchecked, all classes get checked; only when every class is already
            // checked are all cleared. For example, with 3 classes and 1 unchecked, target is true
            // and all 3 end up checked.
            var target = _selected.Values.Any(v => !v);
            foreach (var c in _classes) _selected[c.Code] = target;
            RefreshRows();
        };
        list.Children.Add(selAllBtn);

        foreach (var c in _classes)
        {
            var check = new Label { Text = "✅", FontSize = 20, VerticalOptions = LayoutOptions.Center };
            var names = new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = c.Name, TextColor = Colors.White, FontSize = 14, FontAttributes = FontAttributes.Bold },
                    new Label { Text = $"كود {c.Code}", TextColor = Theme.SilkscreenDim, FontSize = 11 }
                }
            };
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 12
            };
            Grid.SetColumn(check, 0); grid.Children.Add(check);
            Grid.SetColumn(names, 1); grid.Children.Add(names);

            var card = new Border
            {
                Padding = new Thickness(14, 12),
                StrokeThickness = 1,
                Stroke = Theme.Led,
                BackgroundColor = Theme.BoardSurface,
                Content = grid,
                StrokeShape = new RoundRectangle { CornerRadius = 12 }
            };
            var code = c.Code;
            var tap = new TapGestureRecognizer();
            // Flips only this card's code, then redraws every row so the button label and count
            // stay in sync.
            tap.Tapped += (_, _) => { _selected[code] = !_selected[code]; RefreshRows(); };
            card.GestureRecognizers.Add(tap);

            _rows.Add((code, check, card));
            list.Children.Add(card);
        }

        var scroll = new ScrollView { Content = list };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // أزرار أسفل
        var foot = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 8, 16, 20) };
        _publishBtn = new Button
        {
            Text = "🚀 نشر للفصول المحددة",
            HeightRequest = 50,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = Colors.White,
            BackgroundColor = Theme.Led
        };
        _publishBtn.Clicked += (_, _) =>
        {
            var chosen = _selected.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            // An empty selection does nothing here; the button text already asks the teacher to
            // pick at least one class.
            if (chosen.Count == 0) return;
            Complete(chosen);
        };
        var cancel = new Button
        {
            Text = "إلغاء",
            HeightRequest = 44,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardSurface
        };
        cancel.Clicked += (_, _) => Complete(null);
        foot.Children.Add(_publishBtn);
        foot.Children.Add(cancel);
        Grid.SetRow(foot, 2);
        root.Children.Add(foot);

        Content = root;
        // Must run after _publishBtn is assigned above, because RefreshRows writes to it.
        RefreshRows();
    }

    void RefreshRows()
    {
        foreach (var (code, check, card) in _rows)
        {
            // A code missing from the map counts as unchecked instead of throwing.
            var on = _selected.TryGetValue(code, out var v) && v;
            check.Text = on ? "✅" : "⬜";
            card.Stroke = Color.FromArgb(on ? "#5FE3A6" : "#1A3263");
            card.BackgroundColor = Color.FromArgb(on ? "#071638" : "#010C29");
            card.Opacity = on ? 1 : 0.6;
        }
        var count = _selected.Count(kv => kv.Value);
        // Count 0 gives the pick-at-least-one prompt, 1 uses the singular wording, and for example
        // 3 shows "🚀 نشر لـ 3 فصول".
        _publishBtn.Text = count switch
        {
            0 => "اختر فصلاً واحداً على الأقل",
            1 => "🚀 نشر لفصل واحد",
            _ => $"🚀 نشر لـ {count} فصول"
        };
        _publishBtn.BackgroundColor = Color.FromArgb(count == 0 ? "#10352B" : "#5FE3A6");
    }

    async void Complete(List<string>? result)
    {
        // Publish, Cancel and the back button can all fire, so only the first call proceeds; later
        // calls return at once.
        if (_tcs.Task.IsCompleted || _closing) return;
        // Set before the await, so a second tap while the pop animation runs is already ignored.
        _closing = true;
        // A failed pop is swallowed, so the caller still receives a result below.
        try { await Navigation.PopModalAsync(); } catch { /* الصفحة مقفولة أصلاً */ }
        // TrySetResult does not throw if the task is somehow already complete.
        _tcs.TrySetResult(result);
    }

    // زر الرجوع في النظام = إلغاء (يرجع null)
    protected override bool OnBackButtonPressed()
    {
        Complete(null);
        // Returning true stops the default back navigation, because Complete has already started
        // its own modal pop.
        return true;
    }
}
