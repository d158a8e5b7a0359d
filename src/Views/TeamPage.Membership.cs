/*
 * Runs the team screen: creating or joining a team, picking a crest, assigning roles, removing
 * members, leaving, and sharing the code. Most actions go through the shared _svc service, then
 * reload the team with RefreshAsync. Views are built in code from theme tokens and styles looked
 * up in the app resources. A single _busy flag makes tap handlers mutually exclusive, so only one
 * service call or dialog is in flight at a time. Handlers check IsPageLive and catch exceptions so
 * that a dialog closing with its page cannot crash the app.
 */
using CylaRex.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace CylaRex.Views;

public partial class TeamPage : ContentPage
{
    /// <summary>
    /// Optimistic crest change: the new emblem shows at once with a pending frame and is reverted
    /// to the previous emblem if the save returns an error. Picking the emblem already shown just
    /// closes the picker without a service call.
    /// </summary>
    async Task PickLogoAsync(int logo)
    {
        if (_busy || _team == null) return;
        int before = Crest.Emblem;
        if (logo == before) { LogoPicker.IsVisible = false; return; }
        _busy = true;
        _logoPending = logo;                  // the border frame does the showing —
        Crest.Emblem = logo;                  // no more flashing "جارٍ الحفظ" banner on every tap
        BuildLogoRow();
        try
        {
            var err = await _svc.SetLogoAsync(logo);
            if (err != null)
            {
                // Rolls back both the pending marker and the crest, so the row and the crest agree
                // on the old logo.
                _logoPending = null; Crest.Emblem = before;
                BuildLogoRow(); // clear the pending frame before showing the failure
                ShowStatus(err); return;
            }
            LogoPicker.IsVisible = false;
        }
        finally { _busy = false; }
        await RefreshAsync();                 // save confirmed → show it straight away
        // Clearing _logoPending only after RefreshAsync keeps the optimistic emblem showing until
        // fresh team data is loaded, so the crest never briefly shows the old logo.
        _logoPending = null;                  // only now drop the optimistic override
        if (_team != null) Crest.Emblem = _team.Logo;
    }

    /// <summary>
    /// Two-letter initials: "Ahmed Ali" gives "AA" (first letter of each of the first two words),
    /// "Omar" gives "OM", and a one-letter word is returned as is. Blank or space-only names give
    /// "؟".
    /// </summary>
    static string Initials(string name)
    {
        // With two or more words, each contributes its first code point, so a surrogate pair
        // counts as one character.
        var w = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "؟";
        string r = w.Length > 1 ? char.ConvertFromUtf32(char.ConvertToUtf32(w[0], 0)) + char.ConvertFromUtf32(char.ConvertToUtf32(w[1], 0)) : w[0].Length > 1 ? w[0].Substring(0, 2) : w[0];
        return r.ToUpperInvariant();
    }

    // One seat: jersey with its number, name, and a role line.
    static View Jersey(int seat, string name, string sub, Color? fill)
    {
        // The shirt grid is pinned to LeftToRight so its path and number are laid out the same
        // whatever direction the page uses.
        var shirt = new Grid { WidthRequest = 86, HeightRequest = 82, HorizontalOptions = LayoutOptions.Center, FlowDirection = FlowDirection.LeftToRight };
        var body = new Path { Data = (Geometry?)new PathGeometryConverter().ConvertFromInvariantString(JerseyPath)!, StrokeThickness = 2 };
        // A null fill means an empty seat: a dashed, semi-transparent outline with a dimmed number
        // instead of a filled jersey.
        if (fill is null) { body.Stroke = Token("PitchInk").WithAlpha(0.75f); body.StrokeDashArray = new DoubleCollection { 4, 3 }; }
        else { body.Fill = fill; body.Stroke = Token("JerseyInk"); }
        shirt.Children.Add(body);
        shirt.Children.Add(new Label { Text = seat.ToString(), FontFamily = "Mono", FontSize = 24,
            Margin = new Thickness(0, 22, 0, 0), TextColor = fill is null ? Token("PitchInk").WithAlpha(.8f) : Token("JerseyInk"),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center });
        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Children.Add(shirt);
        stack.Children.Add(new Label { Text = name, FontFamily = "TajawalBold", FontSize = 14, TextColor = Token("PitchInk"), HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation });
        stack.Children.Add(new Label { Text = sub, FontFamily = "Tajawal", FontSize = 11.5, TextColor = Token("PitchInkDim"), HorizontalTextAlignment = TextAlignment.Center, MaxLines = 2 });
        return stack;
    }

    // One lane: glyph tile · task · who · status.
    static View Lane(string glyph, Color color, Color soft, string task, string who, bool mine, string status = "")
    {
        // The tile gets a 2-pixel border in the role colour only when the seat is the current
        // user's. Otherwise its stroke thickness is zero.
        var tile = new Border
        {
            WidthRequest = 42, HeightRequest = 42,
            StrokeThickness = mine ? 2 : 0, Stroke = color,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            BackgroundColor = soft, Padding = 0, VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = glyph, FontFamily = "FA", FontSize = 17, TextColor = color,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center },
        };
        var col = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        col.Children.Add(new Label { Text = task, Style = (Style?)Style("TileTitle"), FontSize = 15 });
        col.Children.Add(new Label { Text = mine ? who + " · دورك" : who, Style = (Style?)Style("BodyText"),
            FontSize = 12.5, TextColor = mine ? color : Token("SilkscreenDim") });
        // The status line is added only when non-empty. The leading U+200F right-to-left mark
        // keeps mixed Arabic and Latin status text ordered right to left.
        if (status.Length > 0)
            col.Children.Add(new Label { Text = "\u200F" + status, Style = (Style?)Style("BodyText"), FontSize = 11.5, TextColor = Token("SilkscreenFaint") });
        var line = new Line { X1 = 0, Y1 = 0, X2 = 22, Y2 = 0, Stroke = Token("TraceLive"), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 3 }, VerticalOptions = LayoutOptions.Center };
        var g = new Grid
        {
            ColumnDefinitions = new()
            {
                new ColumnDefinition { Width = 46 },      // trace gutter
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = 24 },
            },
            ColumnSpacing = 10, Padding = new Thickness(0, 7), MinimumHeightRequest = 56,
        };
        // The dashed line in the third, 24-wide column is the lane's trace stub.
        g.Add(tile, 0, 0); g.Add(col, 1, 0); g.Add(line, 2, 0);
        return g;
    }

    // The three-step timeline: a node is inked once reached, and so is the
    // link after it when the next step is reached too.
    void RenderTimeline(int reached)
    {
        // Clears and rebuilds the grid on every call, so repeated renders never stack nodes. Nodes
        // sit in even columns (0, 2, 4) and links in odd columns (1, 3).
        TimelineGrid.Children.Clear();
        var ink = Token("TicketInk");
        var done = Token("TicketDone");
        for (int i = 0; i < 3; i++)
        {
            // With reached = 1, nodes 0 and 1 are inked. Link 0 is inked (0 < 1) and link 1 stays
            // plain. A negative reached inks nothing, and 2 or more inks everything.
            bool on = i <= reached;
            var node = new Ellipse { WidthRequest = 14, HeightRequest = 14, StrokeThickness = 2,
                Stroke = on ? done : ink, Fill = on ? done : Token("TicketPaper"),
                VerticalOptions = LayoutOptions.Center };
            TimelineGrid.Add(node, i * 2, 0);
            if (i < 2)
                TimelineGrid.Add(new BoxView { HeightRequest = 3, BackgroundColor = i < reached ? done : ink,
                    VerticalOptions = LayoutOptions.Center }, i * 2 + 1, 0);
        }
    }

    // A check row (glyph → title/subtitle → optional tag) over a trace line.
    static Grid Row(string glyph, string title, string subtitle, string tag, Color tint, bool glyphIsText = false)
    {
        var marker = new Grid { WidthRequest = 36, HeightRequest = 36, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        marker.Children.Add(new Ellipse { Stroke = tint, StrokeThickness = 1.6, Fill = Token("BoardDeep") });
        marker.Children.Add(new Label { Text = glyph, TextColor = tint, FontSize = glyphIsText ? 14 : 15,
            FontFamily = glyphIsText ? "TajawalBold" : "FA", HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center });
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Label { Text = title, Style = (Style?)Style("TileTitle"), FontSize = 15 });
        text.Children.Add(new Label { Text = subtitle, Style = (Style?)Style("BodyText"), FontSize = 12.5 });
        var grid = new Grid
        {
            ColumnDefinitions = new()
            {
                new ColumnDefinition { Width = 48 },      // trace + gap (right in RTL)
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            RowDefinitions = new()
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = 1 },
            },
            ColumnSpacing = 8, MinimumHeightRequest = 58, Padding = new Thickness(0, 8, 14, 0),
        };
        grid.Add(marker, 0, 0); grid.Add(text, 1, 0);
        // The tag label is always added, even when tag is empty, so the third column is present in
        // every row.
        grid.Add(new Label { Text = tag, Style = (Style?)Style("MonoData"), FontSize = 11, TextColor = Token("Amber"), VerticalOptions = LayoutOptions.Center }, 2, 0);
        // trace along the bottom, starting past the marker column
        var trace = new BoxView { BackgroundColor = Token("TraceLine"), Margin = new Thickness(48, 0, 14, 0) };
        // The one-pixel bottom row spans all three columns, and its 48-unit start margin skips the
        // marker column, so the trace starts after the glyph.
        grid.Add(trace, 0, 1); grid.SetColumnSpan(trace, 3);
        return grid;
    }

    // ---- Theme helpers ----

    // Theme-token colour (Colors.White fallback); per-use alpha via WithAlpha.
    static Color Token(string key) => Application.Current?.Resources.TryGetValue(key, out object? v) == true && v is Color c ? c : Colors.White;

    // App resource style by key (TileTitle / BodyText / MonoData / …).
    static Style? Style(string key) => Application.Current?.Resources.TryGetValue(key, out object? v) == true ? v as Style : null;

    // String with Western digits mapped to Arabic-Indic (١٢٣) for Arabic data text.
    static string Digits(int n) => new(n.ToString().Select(c => (char)('\u0660' + (c - '0'))).ToArray());

    void ShowStatus(string text)
    {
        StatusLbl.Text = text;
        // An empty string hides the label, so ShowStatus("") is how handlers clear an earlier
        // message.
        StatusLbl.IsVisible = text.Length > 0;
    }

    // Name from the entry, remembered for next time.
    string MyName()
    {
        var name = (MyNameEntry.Text ?? "").Trim();
        // Saves the trimmed name on every call, including an empty one, so the saved value always
        // matches what was last submitted.
        Preferences.Set("team_my_name", name);
        return name;
    }

    async void OnCreateClicked(object? s, EventArgs e)
    {
        if (_busy) { ShowStatus("لحظة… لسه بنفتح الفريق."); return; }
        _busy = true;
        ShowStatus("جارِ فتح الفريق…");
        CreateBtn.IsEnabled = false;
        try
        {
            var work = _svc.CreateAsync(TeamNameEntry.Text ?? "", MyName());
            // The call races a 20-second delay. On timeout the handler stops waiting and shows a
            // slow-network message, but the create task itself is not cancelled.
            if (await Task.WhenAny(work, Task.Delay(20000)) != work) { ShowStatus("الشبكة بطيئة — حاول تاني."); return; }
            // CreateAsync yields a tuple whose second item is the error message, null on success.
            var err = (await work).Item2;
            if (err != null) { ShowStatus(err); return; }
            ShowStatus(""); await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); Console.WriteLine("[Team] create " + ex); }
        finally { _busy = false; CreateBtn.IsEnabled = true; }
    }

    async void OnJoinClicked(object? s, EventArgs e)
    {
        if (_busy) { ShowStatus("لحظة…"); return; }
        _busy = true;
        ShowStatus("جارِ الانضمام…");
        JoinBtn.IsEnabled = false;
        try
        {
            var work = _svc.JoinAsync(JoinCodeEntry.Text ?? "", MyName());
            if (await Task.WhenAny(work, Task.Delay(20000)) != work) { ShowStatus("الشبكة بطيئة — حاول تاني."); return; }
            // Unlike CreateAsync, JoinAsync returns the error string directly, null on success.
            var err = await work;
            if (err != null) { ShowStatus(err); return; }
            ShowStatus(""); await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); Console.WriteLine("[Team] join " + ex); }
        finally { _busy = false; JoinBtn.IsEnabled = true; }
    }

    async void OnLeaveTapped(object? s, TappedEventArgs e)
    {
        if (_busy || _team == null) return;
        _busy = true;
        try
        {
            bool captain = _team.IsCaptain(_svc.MyUid);
            // A captain with other members hands the captaincy to the next member, a lone captain
            // deletes the team, and a non-captain frees their seat.
            var msg = captain && _team.Members.Count > 1
                ? "هتخرج والكابتنية هتروح للعضو اللي بعدك."
                : captain ? "الفريق هيتحذف." : "مكانك في الفريق هيفضى.";
            // Checking IsPageLive first avoids opening a dialog on a page that has already gone.
            if (!IsPageLive || !await DisplayAlertAsync("الخروج من الفريق؟", msg, "اخرج", "إلغاء")) return;
            var err = await _svc.LeaveAsync();
            if (err != null) { ShowStatus(err); return; }
            // Render(null) switches the page straight to its no-team state without a refresh.
            ShowStatus(""); Render(null);
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); Console.WriteLine("[Team] leave " + ex); }
        finally { _busy = false; }
    }

    async Task OnRoleTapped(string role)
    {
        // The team is captured locally so a refresh during the awaits below cannot swap the object
        // whose members are being matched.
        var team = _team;
        if (_busy || team == null || !IsPageLive) return;
        _busy = true;
        try
        {
            string[] names;
            try
            {
                // Candidates are team members; the dialog lists their names.
                names = team.Members.Select(m => m.Name).Append("بدون").ToArray();
                var pick = await DisplayActionSheetAsync("مين هيمسك «" + TeamService.RoleTitle(role) + "»؟", "إلغاء", null, names);
                if (pick == null || pick == "إلغاء") return;
                // Picks are matched by display name, so if two members share a name the first one
                // in Members gets the role.
                string? uid = pick == "بدون" ? null : team.Members.FirstOrDefault(m => m.Name == pick)?.Uid;
                var err = await _svc.AssignRoleAsync(role, uid);
                if (err != null) ShowStatus(err);
                // Refreshes after failures too, so the lanes show the server's current assignments
                // either way.
                await RefreshAsync();
            }
            catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); Console.WriteLine("[Team] role " + ex); }      // the dialog dies with its page — never let that take the app down
        }
        finally { _busy = false; }
    }

    async Task OnMemberTapped(TeamService.Member m)
    {
        var team = _team;
        if (_busy || team == null || !IsPageLive) return;            // same guard as OnRoleTapped — a tap can land after DisplayAlertAsync found its page gone
        _busy = true;
        try
        {
            if (!await DisplayAlertAsync("شيل " + m.Name + " من الفريق؟", "مكانه هيفضى ودوره هيتشال.", "شيله", "إلغاء")) return;
            var err = await _svc.RemoveMemberAsync(team, m);
            if (err != null) ShowStatus(err);
            // As with role assignment, the team is reloaded even when removal fails.
            await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); Console.WriteLine("[Team] remove " + ex); }              // same as the role tap: never let the dialog's early exit take the app down
        finally { _busy = false; }
    }

    async void OnShareTapped(object? s, TappedEventArgs e)
    {
        if (_team == null) return;
        try
        {
            // The shared text includes both the team name and the code, so a recipient can join
            // from the message alone.
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "كود فريقي",
                Text = $"انضم لفريق «{_team.Name}» في ArdSim: افتح «فريقي» واكتب الكود {_team.Code}"
            });
        }
        catch
        {
            // Share sheet unavailable → at least put the code on the clipboard.
            try { await Clipboard.Default.SetTextAsync(_team.Code); ShowStatus("الكود اتنسخ."); } catch {}
        }
    }

    async void OnBackTapped(object? s, TappedEventArgs e)
    {
        // A failed pop is swallowed, so the back tap never throws out of this async void handler.
        try { await Navigation.PopAsync(); } catch {}
    }
}
