/*
 * Builds the teacher hub's class cards and the collapsible archive drawer, and wires each card's
 * buttons to service calls. Two fields carry state across redraws: _archiveOpen holds whether the
 * drawer is open, and _expanded holds the codes of classes whose student list is shown. Archiving
 * or restoring calls _svc.SetClassArchived and then RebuildMyClassesList, so the cards are rebuilt
 * instead of edited in place. The level chip is repainted in place by PaintLevelChip, both when
 * the card is built and after ChangeClassLevelAsync saves. Most async handlers check Handler after
 * a dialog or network await before touching the page.
 */
using CylaRex.Helpers;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

// Teacher class cards on the hub, plus the collapsible archive.
public partial class ClassroomPage
{
    // The archive drawer: a header that toggles the list of archived classes.
    private Microsoft.Maui.Controls.View BuildArchiveSection(List<ClassroomService.MyClass> archived)
    {
        // The body's starting visibility comes from _archiveOpen, so a drawer the teacher opened
        // stays open when the list is rebuilt.
        var body = new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 8, 0, 0), IsVisible = _archiveOpen };
        foreach (var c in archived) body.Children.Add(BuildArchivedRow(c));

        // The caret glyph follows the same flag as the body. The tap handler below updates both so
        // they cannot disagree.
        var caret = new Label { Text = _archiveOpen ? "▾" : "▸", TextColor = Theme.SilkscreenFaint,
            FontSize = 13, VerticalOptions = LayoutOptions.Center };
        // The count is fixed when the section is built. It changes only when the section is
        // rebuilt, not when the drawer is toggled.
        var title = new Label { Text = $"📦  الأرشيف ({archived.Count})",
            TextColor = Theme.SilkscreenDim, FontSize = 13, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.EndAndExpand };
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 10),
        };
        Grid.SetColumn(caret, 0); Grid.SetColumn(title, 1);
        header.Children.Add(caret); header.Children.Add(title);

        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        // Toggling changes the field and the visible state directly without a rebuild. The field
        // keeps the choice for the next rebuild.
        tap.Tapped += (_, _) =>
        {
            _archiveOpen = !_archiveOpen;
            body.IsVisible = _archiveOpen;
            caret.Text = _archiveOpen ? "▾" : "▸";
        };
        // The recognizer sits on the whole header grid, so a tap on the caret, the title or the
        // padding all toggle the drawer.
        header.GestureRecognizers.Add(tap);

        var inner = new VerticalStackLayout { Spacing = 0 };
        inner.Children.Add(header);
        inner.Children.Add(body);
        return new Microsoft.Maui.Controls.Border
        {
            Stroke = Theme.TraceLine, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Theme.BoardDeep, Margin = new Thickness(0, 6, 0, 0), Padding = 0,
            Content = inner,
        };
    }

    // One archived class — name + code + "Restore".
    private Microsoft.Maui.Controls.View BuildArchivedRow(ClassroomService.MyClass c)
    {
        var restore = new Button
        {
            Text = "↩",
            BackgroundColor = Theme.TealSoft,
            TextColor = Theme.Teal, FontSize = 12, CornerRadius = 8,
            WidthRequest = 38, HeightRequest = 34, Padding = 0,
        };
        restore.Clicked += (_, _) =>
        {
            // A false return from the service leaves the row and drawer as they were, and no
            // message is shown.
            if (!_svc.SetClassArchived(c.Code, false)) return;
            _archiveOpen = true;   // keep the drawer open after the rebuild
            // The row is not moved by hand; the redrawn list is expected to reflect the class's
            // new archived state.
            RebuildMyClassesList();
        };
        var code = new Label { Text = c.Code, TextColor = Theme.SilkscreenFaint, FontSize = 12,
            FontFamily = "Mono", VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center };
        var name = new Label { Text = c.Name, TextColor = Theme.SilkscreenDim, FontSize = 13,
            MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End };
        // The restore button takes its natural width and the code gets a fixed 90 units. The name
        // takes the remaining width, and with MaxLines 1 a long name is cut with an ellipsis
        // instead of pushing the other columns.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(90)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 8, Padding = new Thickness(12, 4),
        };
        Grid.SetColumn(restore, 0); Grid.SetColumn(code, 1); Grid.SetColumn(name, 2);
        row.Children.Add(restore); row.Children.Add(code); row.Children.Add(name);
        return row;
    }

    /// <summary>
    /// Builds one class card with a title row (name, level chip, code), a row of action buttons,
    /// and a hidden student list below them.
    /// </summary>
    private Microsoft.Maui.Controls.View BuildClassCard(ClassroomService.MyClass c)
    {
        // Copy + analytics + students on one visible row; archive sits at the end.
        var code = new Label { Text = c.Code, TextColor = Theme.Led, FontSize = 14,
            FontAttributes = FontAttributes.Bold, FontFamily = "Consolas",
            VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
        var name = new Label { Text = c.Name, TextColor = Theme.Silkscreen, FontSize = 14,
            FontAttributes = FontAttributes.Bold, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Start };
        var levelLbl = new Microsoft.Maui.Controls.Label
        {
            FontFamily = "Mono", FontSize = 10, MaxLines = 1,
            LineBreakMode = LineBreakMode.NoWrap, HorizontalTextAlignment = TextAlignment.Center,
        };
        var levelChip = new Microsoft.Maui.Controls.Border
        {
            Padding = new Thickness(7, 2), StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Content = levelLbl,
        };
        // Parse may yield no level, and PaintLevelChip shows that as an explicit "no level" chip.
        PaintLevelChip(levelChip, levelLbl, SkillLevels.Parse(c.Level));
        var changeLevel = new Microsoft.Maui.Controls.TapGestureRecognizer();
        // The chip and its label are passed along so a successful change can repaint them without
        // rebuilding the card.
        changeLevel.Tapped += async (_, _) => await ChangeClassLevelAsync(c, levelChip, levelLbl);
        levelChip.GestureRecognizers.Add(changeLevel);

        var copyBtn = Btn("📋", "#0D2047", null);
        // After copying the code, the button shows a check mark for 1200 ms and then goes back to
        // the clipboard icon.
        copyBtn.Clicked += async (_, _) =>
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(c.Code);
            copyBtn.Text = "✅";
            await Task.Delay(1200);
            copyBtn.Text = "📋";
        };

        // The analytics dashboard.
        var dashBtn = Btn("📊", "#4BE6EC", null);
        // The dashboard page receives the same MyClass instance that this card shows.
        dashBtn.Clicked += async (_, _) => await Navigation.PushAsync(new ClassroomDashboardPage(c));

        var toggleBtn = Btn("👥", "#0D2047", null);

        // Archive: hides the class and keeps its data. Asks first; restorable from the archive drawer.
        var archBtn = Btn("📦", "#0D2047", "#8A9CC2");

        // Visibility comes from _expanded, so a card rebuilt after an archive or restore keeps its
        // student list open.
        var studentsBox = new VerticalStackLayout
        {
            Spacing = 8, Margin = new Thickness(0, 8, 0, 0), IsVisible = _expanded.Contains(c.Code),
        };
        // A card that starts expanded loads its students at once. The task is discarded so
        // building the card does not wait on the network.
        if (studentsBox.IsVisible) _ = LoadStudentsInlineAsync(c, studentsBox);

        toggleBtn.Clicked += async (_, _) =>
        {
            // Each time the list is shown, the students are fetched again through
            // LoadStudentsInlineAsync. Hiding only removes the code from _expanded.
            var show = !studentsBox.IsVisible;
            studentsBox.IsVisible = show;
            if (show) { _expanded.Add(c.Code); await LoadStudentsInlineAsync(c, studentsBox); }
            else _expanded.Remove(c.Code);
        };
        archBtn.Clicked += async (_, _) =>
        {
            // The confirm dialog returns false on cancel, and then nothing changes.
            if (!await DisplayAlertAsync("أرشفة " + c.Name + "؟",
                    "هيتشال من قائمتك بس. الطلاب ونتايجهم وكود الفصل كلهم زي ما هم، وتقدر ترجّعه من الأرشيف في أي وقت.",
                    "أرشِف", "إلغاء")) return;
            if (Handler == null) return;   // the page can pop while the dialog is up — nothing to update
            if (!_svc.SetClassArchived(c.Code, true)) return;
            // The code is dropped from _expanded so a class restored later comes back collapsed.
            _expanded.Remove(c.Code);
            RebuildMyClassesList();
        };

        // Row 1: name grows, level sits beside it, code last.
        var titleRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        // The name column stretches while the level chip and code take their natural widths, so a
        // long name wraps to two lines rather than crowding them out.
        Grid.SetColumn(name, 0); Grid.SetColumn(levelChip, 1); Grid.SetColumn(code, 2);
        titleRow.Children.Add(name); titleRow.Children.Add(levelChip); titleRow.Children.Add(code);

        // Row 2: the action buttons.
        var actions = new Microsoft.Maui.Controls.HorizontalStackLayout { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        // The base order is copy, dashboard, students, archive.
        actions.Children.Add(copyBtn);
        actions.Children.Add(dashBtn);
        actions.Children.Add(toggleBtn);
        actions.Children.Add(archBtn);

        // Verification key — only on the qualify classes.
        if (ExamService.QualifyClasses.Contains(c.Code))
        {
            var keyBtn = Btn("🔑", "#0D2047", null);
            keyBtn.Clicked += async (_, _) => await GenerateQualifyCodesAsync(c, keyBtn);
            // Index 3 puts the key button after the students button and before archive, so archive
            // stays last.
            actions.Children.Insert(3, keyBtn);
        }

        var inner = new VerticalStackLayout { Spacing = 0, Padding = new Thickness(12, 10) };
        inner.Children.Add(titleRow);
        inner.Children.Add(actions);
        inner.Children.Add(studentsBox);

        return new Microsoft.Maui.Controls.Border
        {
            Stroke = Theme.TraceLine, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Theme.BoardDeep,
            Content = inner, Padding = 0,
        };
    }

    // Hands out the verification keys for one class; existing codes are kept.
    private async Task GenerateQualifyCodesAsync(ClassroomService.MyClass c, Microsoft.Maui.Controls.Button btn)
    {
        if (!await DisplayAlertAsync("أكواد النظري — " + c.Name,
                "هيتعمل كود لكل طالب في الفصل مالوش كود، والأكواد القديمة زي ما هي. الكود بيظهر للطالب في بانر الصفحة الرئيسية، وهو نفسه للمراجعة والامتحان.",
                "اعمل الأكواد", "إلغاء")) return;
        if (Handler == null) return;

        // Disabling the button and showing an hourglass blocks a second run while this one is in
        // flight. The finally block restores it.
        btn.IsEnabled = false;
        btn.Text = "⏳";
        try
        {
            (var rows, var failed, var otherClass) =
                await new CylaRex.Services.ExamService().GenerateQualifyCodesAsync(c.Code);
            // The page may have been popped during the network call. If so, no dialog is shown,
            // but finally still resets the button.
            if (Handler == null) return;
            // All three results being empty is read as a class with no joined students.
            if (rows.Count == 0 && failed == 0 && otherClass.Count == 0)
            {
                await DisplayAlertAsync("مفيش طلاب", "الفصل لسه مفيهوش طلاب منضمين.", "تمام");
                return;
            }

            // Name + code together, copied as one list.
            var sb = new System.Text.StringBuilder();
            // A heading with the class name comes first, so the pasted text says which class the
            // codes belong to.
            sb.AppendLine($"أكواد النظري — {c.Name}");
            // Rows are sorted by name so the pasted list reads alphabetically; the New flag is
            // only used for the count below.
            foreach (var (name, code, _) in rows.OrderBy(r => r.Name))
                sb.AppendLine($"{name}: {code}");
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default
                .SetTextAsync(sb.ToString());

            // Only rows flagged New count as fresh. For example, 10 rows with 3 flagged give "10 …
            // (3 new)".
            var fresh = rows.Count(r => r.New);
            var msg = $"{rows.Count} طالب عندهم أكواد ({fresh} جديد).\nالقائمة كلها اتنسخت — الصقها في جروب الفصل.";
            // Students whose code failed are reported only as a count, with a prompt to press the
            // key button again.
            if (failed > 0) msg += $"\n\n⚠️ {failed} طالب ماتعملهمش كود (مشكلة اتصال) — اضغط 🔑 تاني.";
            // Students who already hold a code in another class are listed by name, one bullet
            // each.
            if (otherClass.Count > 0) msg += "\n\n⚠️ دول عندهم كود في فصل تاني (متسجّلين في فصلين) — ماتلمسوش عشان نتيجتهم ماتضيعش:\n• " + string.Join("\n• ", otherClass) + "\nشيلهم من الفصل الغلط الأول.";
            await DisplayAlertAsync("✅ الأكواد جاهزة", msg, "تمام");
        }
        catch
        {
            // Any exception from generation or the clipboard ends up here. The alert is shown only
            // if the page is still attached.
            if (Handler != null) await DisplayAlertAsync("تعذّر الاتصال", "اتأكد من الإنترنت وجرّب تاني.", "تمام");
        }
        finally
        {
            // The finally block also runs after the early returns inside try, so the button is
            // re-enabled in every path.
            btn.IsEnabled = true;
            btn.Text = "🔑";
        }
    }

    // Level chip paint. Shared by build and change.
    private static void PaintLevelChip(
        Microsoft.Maui.Controls.Border chip, Microsoft.Maui.Controls.Label label, SkillLevel? level)
    {
        // The property pattern unwraps the nullable level into l only when a value is present.
        if (level is { } l)
        {
            chip.BackgroundColor = Theme.LevelSoft(l);
            label.Text = SkillLevels.NameAr(l);
            label.TextColor = Theme.LevelAccent(l);
        }
        else
        {
            // A class with no level is shown as such, not as a default level.
            chip.BackgroundColor = Theme.BoardRaised;
            label.Text = "بلا مستوى";
            label.TextColor = Theme.SilkscreenFaint;
        }
    }

    // Looks up a Color resource by key; white when it is missing.
    private static Microsoft.Maui.Graphics.Color Token(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true
            && v is Microsoft.Maui.Graphics.Color c
        ? c : Microsoft.Maui.Graphics.Colors.White;

    // Change a class's level after creating it.
    private async Task ChangeClassLevelAsync(
        ClassroomService.MyClass c, Microsoft.Maui.Controls.Border chip, Microsoft.Maui.Controls.Label label)
    {
        // The names are built from SkillLevels.All in the same order, so the picked name's index
        // maps straight back to its level.
        var names = SkillLevels.All.Select(SkillLevels.NameAr).ToArray();
        var picked = await DisplayActionSheetAsync($"مستوى «{c.Name}»", "إلغاء", null, names);
        // Cancel or dismissal returns something that is not in names, so IndexOf gives -1 and the
        // method ends.
        var i = Array.IndexOf(names, picked);
        if (i < 0) return;

        var level = SkillLevels.All[i];
        // The level is saved first. On failure the local model and chip keep the old level.
        if (!await _svc.SetClassLevelAsync(c.Code, level))
        {
            await DisplayAlertAsync("تعذّر الحفظ",
                "مقدرتش أغيّر مستوى الفصل. اتأكد من الاتصال وجرّب تاني.", "حسناً");
            return;
        }
        // The model stores the level's id string, so a later rebuild that calls SkillLevels.Parse
        // shows the new level.
        c.Level = SkillLevels.Id(level);
        PaintLevelChip(chip, label, level);
    }

    private async Task LoadStudentsInlineAsync(
        ClassroomService.MyClass c, Microsoft.Maui.Controls.VerticalStackLayout box)
    {
        // Earlier contents are replaced by a loading label, since this runs again on every expand.
        box.Children.Clear();
        box.Children.Add(new Microsoft.Maui.Controls.Label
        {
            Text = "⏳ جارٍ تحميل الطلاب...", TextColor = Theme.SilkscreenDim, FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center,
        });

        // The four fetches run one after another. Only a null report is treated as a load failure,
        // and the other results are used as returned.
        var report = await _svc.GetClassReportAsync(c.Code);
        var assigned = await _svc.GetAssignedChallengesAsync(c.Code);
        var circuit = await _svc.GetCircuitChallengesAsync(c.Code);
        var ratings = await _svc.GetRatingsAsync(c.Code);

        box.Children.Clear();
        if (report == null)
        {
            box.Children.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "⚠️ تعذّر التحميل — تحقق من الإنترنت", TextColor = Theme.Copper,
                FontSize = 12, HorizontalTextAlignment = TextAlignment.Center,
            });
            return;
        }
        // An empty report shows the class code, so the teacher can share it.
        if (report.Count == 0)
        {
            box.Children.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "لسه مفيش طلاب — أعطِ طلابك الكود: " + c.Code, TextColor = Theme.SilkscreenDim,
                FontSize = 12, HorizontalTextAlignment = TextAlignment.Center,
            });
            return;
        }

        // The circuit challenge ids are gathered into a set once and given to every student row
        // along with the full list.
        var circuitIds = circuit.Select(x => x.Id).ToHashSet();
        foreach (var s in report)
        {
            // A student with no rating entry gets r's default value, not an error.
            ratings.TryGetValue(s.DeviceId, out var r);
            box.Children.Add(BuildStudentRow(c, s, assigned, circuit, circuitIds, r, box));
        }
    }
}
