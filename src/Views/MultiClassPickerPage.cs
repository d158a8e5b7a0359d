/*
 * Shows a modal list of classes, each pre-selected, and hands the chosen class codes back to the
 * caller through an awaitable task. PickAsync pushes the page and awaits a TaskCompletionSource
 * that only Complete settles. Every tap or select-all press edits the _selected map, then calls
 * RefreshRows, which repaints rows and the publish button from that map. Publish yields the
 * selected codes, while cancel and the back button yield null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.Helpers;
using CylaRex.Services;
using Ls = CylaRex.Services.ClassroomService;

namespace CylaRex.Views;

/// <summary>
/// Modal — pick one or many classes to publish a weekly challenge to.
///
/// Every class is pre-checked by default. Toggle individual rows or the
/// “Select / Deselect all” chip. The publish button switches to one-class
/// vs N-class wording live as the count changes. On 0 selected we
/// `return` so the dialog never finishes with an empty list.
/// </summary>
public sealed class MultiClassPickerPage : ContentPage
{
    /// <summary>
    /// Single source of truth for selection, keyed by class code; the rows and the publish button
    /// are repainted from it rather than holding their own state.
    /// </summary>
    private readonly Dictionary<string, bool> _selected;
    private readonly List<Ls.MyClass> _classes;
    /// <summary>
    /// Settled exactly once, with the chosen codes or with null; PickAsync's caller is blocked on
    /// its Task until then.
    /// </summary>
    private readonly TaskCompletionSource<List<string>?> _tcs = new();

    // Per-row controls so RefreshRows can update colours/checkmarks without
    // rebuilding the whole tree (which would reset the ScrollView position).
    private readonly List<(string Code, Label Check, Border Card)> _rows = new();
    /// <summary>
    /// Assigned inside BuildUi before the first RefreshRows call, so RefreshRows must not run
    /// before BuildUi.
    /// </summary>
    private Button _publishBtn = null!;
    private bool _closing;

    /// <summary>
    /// Private so the page can only be used through PickAsync. ToDictionary throws if two classes
    /// share a Code, so codes must be unique.
    /// </summary>
    private MultiClassPickerPage(string challengeTitle, List<Ls.MyClass> classes)
    {
        _classes = classes;
        _selected = classes.ToDictionary(c => c.Code, _ => true);
        Title = "نشر لعدة فصول";
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Theme.BoardDeep;
        BuildUi(challengeTitle);
    }

    /// <summary>
    /// Resolves only after the page finishes: null on cancel or back, otherwise the list of
    /// selected class codes. An empty class list leaves publish inert, so only cancel or back can
    /// finish it.
    /// </summary>
    public static async Task<List<string>?> PickAsync(INavigation navigation, string challengeTitle, List<Ls.MyClass> classes)
    {
        var page = new MultiClassPickerPage(challengeTitle, classes);
        await navigation.PushModalAsync(page);
        return await page._tcs.Task;
    }

    private void BuildUi(string challengeTitle)
    {
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };

        // ---------- Header ----------
        var header = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(18, 18, 18, 8) };
        header.Children.Add(new Label
        {
            Text = "🚀 نشر لعدة فصول",
            TextColor = Colors.White,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
        });
        header.Children.Add(new Label
        {
            Text = "تحدي «" + challengeTitle + "» — اختر الفصول اللي هينزل لها:",
            TextColor = Theme.SilkscreenDim,
            FontSize = 12,
        });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // ---------- Class list ----------
        var list = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(14, 4, 14, 12) };

        var toggleAllBtn = new Button
        {
            Text = "تحديد / إلغاء الكل",
            FontSize = 12,
            HeightRequest = 36,
            CornerRadius = 10,
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardSurface,
            Margin = new Thickness(0, 0, 0, 4),
        };
        toggleAllBtn.Clicked += (_, _) =>
        {
            // True when any class is unselected. In that case every class becomes selected; only
            // when all are already selected are they all cleared. For example, 2 of 3 selected
            // leads to all 3 selected, and a second press clears all 3.
            var anyOn = _selected.Values.Any(v => !v);
            foreach (var c in _classes)
            {
                _selected[c.Code] = anyOn;
            }
            RefreshRows();
        };
        list.Children.Add(toggleAllBtn);

        foreach (var c in _classes)
        {
            var check = new Label
            {
                Text = "✅",
                FontSize = 20,
                VerticalOptions = LayoutOptions.Center,
            };
            var textStack = new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center,
            };
            textStack.Children.Add(new Label
            {
                Text = c.Name,
                TextColor = Colors.White,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
            });
            textStack.Children.Add(new Label
            {
                Text = "كود " + c.Code,
                TextColor = Theme.SilkscreenDim,
                FontSize = 11,
            });
            var rowInner = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 12,
            };
            Grid.SetColumn(check, 0);
            rowInner.Children.Add(check);
            Grid.SetColumn(textStack, 1);
            rowInner.Children.Add(textStack);

            var card = new Border
            {
                BackgroundColor = Theme.BoardSurface,
                Padding = new Thickness(14, 12),
                Content = rowInner,
                StrokeThickness = 1,
                Stroke = Theme.Led,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            };
            // The code is captured so each row's tap handler flips its own entry in _selected.
            var code = c.Code;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                // The indexer is safe here because every class code was seeded into _selected by
                // the constructor.
                _selected[code] = !_selected[code];
                RefreshRows();
            };
            card.GestureRecognizers.Add(tap);

            // The row's controls are kept so RefreshRows can restyle them in place.
            _rows.Add((code, check, card));
            list.Children.Add(card);
        }

        var scrollView = new ScrollView { Content = list };
        Grid.SetRow(scrollView, 1);
        root.Children.Add(scrollView);

        // ---------- Footer (publish + cancel) ----------
        var footer = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 8, 16, 20) };
        _publishBtn = new Button
        {
            Text = "🚀 نشر للفصول المحددة",
            HeightRequest = 50,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = Colors.White,
            BackgroundColor = Theme.Led,
        };
        _publishBtn.Clicked += (_, _) =>
        {
            // Collects the codes whose value is true. For example, {A: true, B: false, C: true}
            // gives [A, C].
            var ids = _selected.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            if (ids.Count == 0)
            {
                // Never finish with an empty list (the dialog returns null
                // on cancel, so an empty list would lead the caller to publish
                // to ZERO classes and look like a successful no-op).
                return;
            }
            Complete(ids);
        };

        var cancelBtn = new Button
        {
            Text = "إلغاء",
            FontSize = 14,
            HeightRequest = 44,
            CornerRadius = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.SilkscreenDim,
            BackgroundColor = Theme.BoardSurface,
        };
        cancelBtn.Clicked += (_, _) => Complete(null);

        footer.Children.Add(_publishBtn);
        footer.Children.Add(cancelBtn);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        Content = root;
        // This first pass replaces the placeholder publish text with the count-based wording. It
        // also applies the selected styling to every row.
        RefreshRows();
    }

    private void RefreshRows()
    {
        foreach (var (code, check, card) in _rows)
        {
            // A missing code counts as unselected instead of throwing.
            var on = _selected.TryGetValue(code, out var v) && v;
            check.Text = on ? "✅" : "⬜";
            // Selected rows get the LED stroke and surface background. Unselected ones get the
            // trace-line stroke, the deep background and 60% opacity.
            card.Stroke = Color.FromArgb(on ? Theme.Hex.Led : Theme.Hex.TraceLine);
            card.BackgroundColor = Color.FromArgb(on ? Theme.Hex.BoardSurface : Theme.Hex.BoardDeep);
            card.Opacity = on ? 1.0 : 0.6;
        }
        var count = _selected.Values.Count(v => v);
        // Zero selected shows a prompt instead of a publish label, one uses singular wording, and
        // any other count is inserted into the text. For example, 3 selected reads as publishing
        // to 3 classes.
        _publishBtn.Text = count switch
        {
            0 => "اختر فصلاً واحداً على الأقل",
            1 => "🚀 نشر لفصل واحد",
            _ => $"🚀 نشر لـ {count} فصول",
        };
        // The softer colour marks the zero state, in which the click handler returns without
        // finishing.
        _publishBtn.BackgroundColor = Color.FromArgb(count == 0 ? Theme.Hex.LedSoft : Theme.Hex.Led);
    }

    private async void Complete(List<string>? result)
    {
        // Once a result has been delivered, later calls from publish, cancel or back do nothing.
        if (_closing || _tcs.Task.IsCompleted) return;
        _closing = true;
        // If the pop throws, the exception is swallowed so the awaiting caller still receives the
        // result below.
        try { await Navigation.PopModalAsync(); }
        catch { }
        _tcs.TrySetResult(result);
    }

    protected override bool OnBackButtonPressed()
    {
        Complete(null);
        // Returning true consumes the back press so the platform does not pop the page itself;
        // Complete performs the pop and delivers null.
        return true;
    }
}
