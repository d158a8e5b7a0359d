/*
 * Shows a modal editor over a private copy of a list of guided review steps and hands the final
 * list back through an awaited task. EditAsync builds the page, pushes it modally and waits on the
 * task completion source, which only Complete fills. Save passes the edited list, or null when
 * every step was deleted; cancel and the back button pass null. Every edit, delete, arrow move or
 * drag-and-drop changes the list and then calls RefreshList, which clears and rebuilds all rows,
 * so each row's captured index matches its current position. _dragIndex carries the dragged row's
 * index from that row's drag start to the row it is dropped on.
 */
using CylaRex.Models;

namespace CylaRex.Views;

/// <summary>
/// محرّر قائمة خطوات المراجعة الموجّهة للتحدي (ميزة «الماسكوت بيمشي مع الطالب»).
/// يبدأ من الخطوات المقترحة ويسمح
/// بتعديل نص أي خطوة، حذفها، أو تغيير ترتيبها (أزرار ▲▼ / سحب ونفض). الحفظ يرجع القائمة
/// النهائية للمستدعي.
/// </summary>
public sealed class GuidedStepsEditorPage : ContentPage
{
    /// <summary>
    /// Working copy built in the constructor from new GuidedStep objects; edits and moves change
    /// only this list, and on save this same list is returned.
    /// </summary>
    private readonly List<GuidedStep> _steps;
    private VerticalStackLayout _list;
    /// <summary>
    /// Completed once by Complete; EditAsync awaits it, so the caller resumes with the edited list
    /// or null.
    /// </summary>
    private readonly TaskCompletionSource<List<GuidedStep>> _tcs = new();
    /// <summary>
    /// Set before the modal pop starts, so a second tap on save or cancel, or a back press, during
    /// the pop is ignored.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Index of the row being dragged, or -1 when no drag is in progress; each drop resets it.
    /// </summary>
    private int _dragIndex = -1;

    /// <summary>
    /// Copies each step, including a new ExpectedWiring dictionary, so cancelling leaves the
    /// caller's steps untouched; a null list or a null ExpectedWiring throws here.
    /// </summary>
    private GuidedStepsEditorPage(List<GuidedStep> steps)
    {
        // نشتغل على نسخة مستقلة (تعديلات مؤقتة لحد الحفظ/الإلغاء)
        _steps = steps.Select(s => new GuidedStep
        {
            Kind = s.Kind,
            Instruction = s.Instruction,
            Target = s.Target,
            ExpectedWiring = new Dictionary<string, string>(s.ExpectedWiring)
        }).ToList();
        Title = "خطوات المراجعة الموجّهة";
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Color.FromArgb("#080D1E");
        BuildUi();
    }

    /// <summary>
    /// Returns only after the page closes; suggested is not modified, and the result is null on
    /// cancel, on back, or when saving an empty list.
    /// </summary>
    public static async Task<List<GuidedStep>> EditAsync(INavigation navigation, List<GuidedStep> suggested)
    {
        var page = new GuidedStepsEditorPage(suggested);
        await navigation.PushModalAsync(page);
        return await page._tcs.Task;
    }

    private void BuildUi()
    {
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };

        root.Add(new VerticalStackLayout
        {
            Spacing = 4, Padding = new Thickness(18, 18, 18, 8),
            Children =
            {
                new Label { Text = "🚶 خطوات المراجعة الموجّهة", TextColor = Colors.White, FontSize = 18, FontAttributes = FontAttributes.Bold },
                new Label { Text = "الماسكوت هيمشي مع الطالب بالترتيب ده. عدّل نص أي خطوة أو احذفها،\nواسحب الخطوة ⠿ (بضغطة مطوّلة) أو استخدم ▲▼ لتغيير ترتيبها.", TextColor = Color.FromArgb("#8B949E"), FontSize = 12 }
            }
        }, 0, 0);

        _list = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(14, 4, 14, 12) };
        root.Add(new ScrollView { Content = _list }, 0, 1);

        var footer = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 8, 16, 20) };
        var save = new Button
        {
            Text = "💾 حفظ الخطوات", HeightRequest = 50, CornerRadius = 14,
            FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Colors.White, BackgroundColor = Color.FromArgb("#2EA043")
        };
        save.Clicked += async (_, _) =>
        {
            // The confirmation alert appears only when steps remain; saving with none skips it and
            // closes with null, the same result as cancel.
            if (_steps.Count > 0)
                await DisplayAlertAsync("✅ اتحفظت الخطوات",
                    $"{_steps.Count} خطوات جاهزة — هتترفع مع نشر التحدي وهتظهر للطالب في «🚶 راجع بخطوات».", "تمام");
            Complete(_steps.Count > 0 ? _steps : null);
        };
        var cancel = new Button
        {
            Text = "إلغاء (بدون خطوات)", HeightRequest = 44, CornerRadius = 14,
            FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = Color.FromArgb("#8B949E"), BackgroundColor = Color.FromArgb("#071638")
        };
        cancel.Clicked += (_, _) => Complete(null);
        footer.Add(save);
        footer.Add(cancel);
        root.Add(footer, 0, 2);

        Content = root;
        // Runs last because RefreshList fills _list, which must already be assigned above.
        RefreshList();
    }

    private void RefreshList()
    {
        // Rows are rebuilt from scratch on every change, so no handler keeps a stale position.
        _list.Children.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            var step = _steps[i];
            // Per-iteration copy captured by this row's handlers; it stays correct because any
            // change to _steps triggers a full rebuild.
            var index = i;

            // Kind picks both the badge text and the row's border colour; any value other than
            // wiring or code, including null, shows the component badge.
            var (badge, badgeColor) = step.Kind switch
            {
                "wiring" => ("🔌 توصيل", "#1F6FEB"),
                "code" => ("💻 كود", "#A855F7"),
                _ => ("🧩 مكوّن", "#2EA043")
            };

            var handle = new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label { Text = "⠿", TextColor = Color.FromArgb("#4A5568"), FontSize = 15, VerticalOptions = LayoutOptions.Center },
                    new Label { Text = $"خطوة {index + 1}", TextColor = Color.FromArgb("#8B949E"), FontSize = 11, VerticalOptions = LayoutOptions.Center },
                    new Label { Text = badge, TextColor = Color.FromArgb(badgeColor), FontSize = 11, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }
                }
            };

            var instruction = new Label { Text = step.Instruction, TextColor = Colors.White, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };

            var edit = new Button { Text = "✏️", WidthRequest = 42, HeightRequest = 38, Padding = new Thickness(0), CornerRadius = 10, BackgroundColor = Color.FromArgb("#0D2A55"), FontSize = 14 };
            edit.Clicked += async (_, _) =>
            {
                // DisplayPromptAsync returns null on cancel, so cancel and blank input both leave
                // the instruction unchanged; input is capped at 160 characters.
                var text = await DisplayPromptAsync("تعديل الخطوة", "اكتب ما يقوله الماسكوت للطالب:", "حفظ", "إلغاء", initialValue: step.Instruction, maxLength: 160);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // step is the same object held in _steps, so this updates the working copy
                    // before the rebuild redraws the text.
                    step.Instruction = text.Trim();
                    RefreshList();
                }
            };
            var del = new Button { Text = "🗑", WidthRequest = 42, HeightRequest = 38, Padding = new Thickness(0), CornerRadius = 10, BackgroundColor = Color.FromArgb("#3A1212"), FontSize = 14 };
            del.Clicked += (_, _) =>
            {
                // Removing shifts later steps up by one; the rebuild renumbers their labels.
                _steps.RemoveAt(index);
                RefreshList();
            };
            // The first row's up arrow and the last row's down arrow are disabled and dimmed, so
            // the arrows only ask MoveStep for an in-range target.
            var up = new Button { Text = "▲", WidthRequest = 38, HeightRequest = 38, Padding = new Thickness(0), CornerRadius = 10, TextColor = Color.FromArgb("#7FB0FF"), BackgroundColor = Color.FromArgb("#101A2E"), FontSize = 12, IsEnabled = index > 0, Opacity = index > 0 ? 1 : 0.35 };
            up.Clicked += (_, _) => MoveStep(index, index - 1);
            var down = new Button { Text = "▼", WidthRequest = 38, HeightRequest = 38, Padding = new Thickness(0), CornerRadius = 10, TextColor = Color.FromArgb("#7FB0FF"), BackgroundColor = Color.FromArgb("#101A2E"), FontSize = 12, IsEnabled = index < _steps.Count - 1, Opacity = index < _steps.Count - 1 ? 1 : 0.35 };
            down.Clicked += (_, _) => MoveStep(index, index + 1);

            var rowActions = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.End,
                Children = { up, down, edit, del }
            };

            var content = new VerticalStackLayout
            {
                Spacing = 6,
                Children = { handle, instruction, rowActions }
            };

            var border = new Border
            {
                BackgroundColor = Color.FromArgb("#0E1626"),
                Stroke = Color.FromArgb(badgeColor),
                StrokeThickness = 1,
                Padding = new Thickness(14, 12),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Content = content
            };

            // سحب ونفض لإعادة الترتيب (مسك الصف نفسه: ضغطة مطوّلة ثم سحب).
            var drag = new DragGestureRecognizer { CanDrag = true };
            // Records which row is being dragged; the drop handler reads and clears it.
            drag.DragStarting += (_, _) => _dragIndex = index;
            border.GestureRecognizers.Add(drag);
            var drop = new DropGestureRecognizer { AllowDrop = true };
            // Highlights a row only while a different row is dragged over it, not the dragged row
            // itself.
            drop.DragOver += (_, _) =>
            {
                if (_dragIndex >= 0 && _dragIndex != index)
                    border.Stroke = Color.FromArgb("#FFD54F");
            };
            drop.DragLeave += (_, _) => border.Stroke = Color.FromArgb(badgeColor);
            drop.Drop += (_, _) =>
            {
                // Reads and clears the drag index before moving, so a later drop cannot reuse it;
                // dropping a row on itself, or with no recorded drag, just restores the stroke
                // colour.
                int from = _dragIndex;
                _dragIndex = -1;
                if (from >= 0 && from < _steps.Count && from != index)
                    MoveStep(from, index);
                else
                    border.Stroke = Color.FromArgb(badgeColor);
            };
            border.GestureRecognizers.Add(drop);

            _list.Children.Add(border);
        }

        // Placeholder shown when every step was deleted.
        if (_steps.Count == 0)
        {
            _list.Children.Add(new Label
            {
                Text = "حذفت كل الخطوات — الحفظ هيلغي المراجعة الموجّهة.",
                TextColor = Color.FromArgb("#8B949E"), FontSize = 12, Margin = new Thickness(6, 8, 6, 0)
            });
        }
    }

    private void MoveStep(int from, int to)
    {
        if (from < 0 || from >= _steps.Count) return;
        var item = _steps[from];
        _steps.RemoveAt(from);
        // After removal the list is one shorter, so to is clamped to 0..Count; for A,B,C,
        // MoveStep(0, 2) removes A, keeps 2 and inserts at the end giving B,C,A, while MoveStep(2,
        // 0) gives C,A,B.
        to = Math.Clamp(to, 0, _steps.Count);
        _steps.Insert(to, item);
        RefreshList();
    }

    /// <summary>
    /// async void so it can be called from event handlers; the guard makes every call after the
    /// first a no-op.
    /// </summary>
    private async void Complete(List<GuidedStep> result)
    {
        if (_closing || _tcs.Task.IsCompleted) return;
        _closing = true;
        // Pop failures are swallowed, so the task is still completed and the awaiting caller
        // resumes.
        try { await Navigation.PopModalAsync(); } catch { }
        // The result is set after the pop, so the caller continues once the modal is gone.
        _tcs.TrySetResult(result);
    }

    /// <summary>
    /// Returning true stops the default back navigation; Complete pops the page itself and reports
    /// null.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Complete(null);
        return true;
    }
}
