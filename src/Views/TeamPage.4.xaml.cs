/*
 * Builds and drives the team hub page: entering a cup race, registering for or leaving a cup,
 * refreshing and summarising each role's submitted work, and opening a role's lane. It also
 * provides the code-built visuals for jerseys, role lanes, the three-step timeline and info rows.
 * Handlers read `_team`, `_match` and `_cup` into locals before awaiting, so later field changes
 * do not affect a run already in progress. `_parts` is the cached per-role work, stamped by
 * `_partsAt` and checked through `Check()`. `_busy` and `_entering` block overlapping taps.
 */
using Microsoft.Maui.Controls.Shapes;
using CylaRex.Layout;
using CylaRex.Models.Robot;
using CylaRex.Models.Sensors;
using CylaRex.Models.Parts;
using CylaRex.Simulation;
using CylaRex.Services;
using CylaRex.Views;

namespace CylaRex.Views;

/// <summary>
/// مدرّب الفريق — مركز المشروع المشترك.
///
/// الكباتن يشوف حالة الفريق ويختار المهام. كل عضو يشوف شغله ويفتحه من هنا.
/// </summary>
public partial class TeamPage : ContentPage
{
    /// <summary>يدخل الفريق السباق — الحالة تتحقّق مرة أخرى قبل أي انتقال.</summary>
    private async void OnEnterRaceClicked(object? s, EventArgs e)
    {
        // Snapshots taken once, so every step after an await uses the same team, match and cup.
        var team = _team;
        var m = _match;
        var cup = _cup;
        if (_entering || team is null || m?.Room is null || cup?.Maze is null || !IsPageLive) return;
        // Set before any await and cleared only in finally, so a second tap during the reload or
        // navigation returns at the guard above.
        _entering = true;
        EnterRaceBtn.IsEnabled = false;
        try
        {
            // نعيد قراءة الشغل: لو حد غيّر حاجة من آخر قراءة، الفحص يتحسب بالمعطيات الحالية.
            _parts = await TeamBuildService.Instance.GetAllAsync(team.Code);
            // Clearing `_check` after the fresh load makes `Check()` below run against the new
            // parts instead of a result from the previous read.
            _partsAt = DateTime.UtcNow;
            _check = null;
            var chk = Check();

            if (!chk.Complete)
            {
                // المشاكل اللي لسه في الفحص هي اللي مانعة دخول السباق
                var missing = chk.Stations.SelectMany(x => x.Findings)
                                  .Where(f => f.Level == TeamService.Problem)
                                  .Select(f => "• " + f.Text).Take(4).ToList();
                // The check can be incomplete with no Problem-level finding, for example when a
                // role has not submitted yet, so the alert always lists at least one line.
                if (missing.Count == 0) missing.Add("• لسه في دور ما بعتش شغله للفريق.");
                await DisplayAlertAsync("الفحص الفني لسه مش جاهز",
                    "مينفعش تدخلوا السباق قبل ما الختم يبقى «جاهز للسباق»:\n"
                    + string.Join("\n", missing), "حسناً");
                // Re-rendering shows the freshly loaded parts and check even though entry was
                // refused; the finally block still re-enables the button.
                Render(team);
                return;
            }

            // أحدث كود للكودر من بيانات الفريق المُحمّلة (قبل الدخول للسباق)
            var coderPart = TeamBuildService.Read<TeamBuildService.CoderPart>(_parts.GetValueOrDefault("coder"));
            // Read-only session under the coder role, so the simulation page can run the team's
            // code but not edit it.
            var session = new TeamBuildSession
            {
                Team = team.Code, Role = "coder", CanEdit = false, OwnerName = "السباق",
            };
            var page = RobotSimulationPage.ForTeam(
                session, TeamBuildService.Assemble(_parts), coderPart,
                cup.Maze.ToArena());
            // The page is pushed before joining the room; if the join throws, the pushed page is
            // closed again and the catch below shows a status line here.
            await Navigation.PushAsync(page);
            try { await page.JoinCupRaceAsync(m.Room, team.Name, team.Code); }
            catch
            {
                // The pop happens only if the pushed page is still on top, so a page the user has
                // already left, or another page above it, is not removed. Rethrowing sends control
                // to the outer catch for the status message.
                if (Navigation.NavigationStack.LastOrDefault() == page) await Navigation.PopAsync();
                throw;
            }
        }
        catch
        {
            // Catches every failure in the try, including the parts reload and the alert as well
            // as the join, and reports all of them with the same connection message.
            ShowStatus("تعذّر دخول السباق. تأكّد من الإنترنت.");
        }
        finally { _entering = false; EnterRaceBtn.IsEnabled = true; }
    }

    private async void OnCupRegisterClicked(object? s, EventArgs e)
    {
        var team = _team;
        // `_busy` is shared with the leave handler and lane taps, so only one of these runs at a
        // time.
        if (_busy || team is null) return;
        _busy = true;
        ShowStatus("جارِ التسجيل…");
        CupRegisterBtn.IsEnabled = false;   // يمنع الضغط المزدوج ريثما ينتهي الطلب
        try
        {
            // A null entry text is sent as an empty code. The service's returned message, or an
            // empty string, becomes the status line.
            var msg = await CupService.Instance.RegisterAsync(
                CupCodeEntry.Text ?? "", team);
            ShowStatus(msg ?? "");
            _cupAt = DateTime.MinValue;           // أجبر إعادة القراءة
            await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); }
        finally
        {
            _busy = false;
            CupRegisterBtn.IsEnabled = true;
        }
    }

    private async void OnCupLeaveTapped(object? s, TappedEventArgs e)
    {
        var team = _team;
        // Leaving only makes sense when the team has a cup code. An empty `Cup` returns before any
        // dialog.
        if (_busy || team is null || team.Cup.Length == 0 || !IsPageLive) return;
        _busy = true;
        try
        {
            // Cancelling the confirmation returns from inside the try, so the finally still clears
            // `_busy`.
            if (!await DisplayAlertAsync("الغي التسجيل؟",
                "الفريق هيخرج من البطولة دي.", "الغي", "رجوع")) return;
            var msg = await CupService.Instance.UnregisterAsync(team.Cup, team);
            ShowStatus(msg ?? "");
            await RefreshAsync();
        }
        catch (Exception ex) { ShowStatus("حصل خطأ: " + ex.Message); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Reloads every role's part for the team at most once every 8 seconds and only one load at a
    /// time. It then redraws with whatever team is current when the load finishes.
    /// </summary>
    private async Task RefreshPartsAsync(TeamService.TeamState team)
    {
        if (_partsLoading) return;                          // منع التحميل المزدوج في نفس الوقت
        // Throttle: if the last successful load was under 8 seconds ago, nothing is fetched. Code
        // that needs fresh data sets `_partsAt` itself after its own load, as the race entry does.
        if ((DateTime.UtcNow - _partsAt) < TimeSpan.FromSeconds(8)) return;
        _partsLoading = true;                               // نعلّم إن التحميل جاري
        try
        {
            _parts = await TeamBuildService.Instance.GetAllAsync(team.Code);
            _partsAt = DateTime.UtcNow;
            // Renders `_team` as it is now, not the `team` argument, and does nothing if the team
            // was cleared during the await.
            if (_team is { } live) Render(live);
        }
        catch { }
        finally
        {
            _partsLoading = false;                          // نشيلها علامة التحميل
        }
    }

    // ───────────────────────── تفاصيل الشغل ─────────────────────────
    private string PartStatus(string role)
    {
        // A role with no entry in `_parts` gets the not-sent text, with no author, age or check
        // segments.
        if (!_parts.TryGetValue(role, out var p)) return "لسه ما اتبعتش";
        // A submitter whose id no longer maps to a name is shown with the former-member label.
        var name = _team?.NameOf(p.By) is { Length: > 0 } n ? n : "عضو سابق";
        var what = role switch
        {
            "wiring" => TeamBuildService.Read<TeamBuildService.WiringPart>(p) is { } w
                ? Digits(w.Circuit.Components.Count) + " قطعة": "",
            "builder" => TeamBuildService.Read<RobotConfig>(p) is { } c
                ? Digits(c.Slots.Count(x => x.ComponentType is not null)) + " مكوّن" : "",
            _ => TeamBuildService.Read<TeamBuildService.CoderPart>(p) is { } k
                ? Digits(k.Blocks.Count) + " بلوك" : "",
        };
        // Wiring is judged together with the link station: its error count is wiring plus link
        // errors. For example, 1 wiring error and 2 link errors gives 3. Its pending state is
        // taken from link alone.
        var errs = role == "wiring" ? Check().ErrorsOf("wiring")
                 + Check().ErrorsOf("link") : Check().ErrorsOf(role);
        // Builds "name · age · amount · check", for example name · age · ٥ قطعة · sound check. The
        // amount segment is dropped when the part could not be read as that role's type.
        return name + " · " + TeamBuildService.Ago(p.At)
             + (what.Length > 0 ? " · " + what : "")
             + (errs > 0 ? " · " + Problems(errs) + " في الفحص"
                         : Check().PendingOf(role == "wiring" ? "link" : role)
                             ? " · الفحص مستني باقي الشغل" : " · الفحص سليم");
    }

    private async Task OnLaneTapped(string role)
    {
        var team = _team;
        // Lane taps do not set `_busy`; they only give way while a register or leave call holds
        // it.
        if (_busy || team is null || !IsPageLive) return;
        // الكابتن يقدر يغيّر المسؤول بالضغط ع الدور
        if (team.IsCaptain(_svc.MyUid) && !team.Locked)
        {
            string act;
            try
            {
                act = await DisplayActionSheetAsync(TeamService.RoleTitle(role), "إلغاء", null,
                    "افتح الشغل", "غيّر المسؤول");
            }
            catch { return; }
            if (act == "غيّر المسؤول") { await OnRoleTapped(role); return; }
            // Cancel or dismissing the sheet yields neither option and returns here.
            if (act != "افتح الشغل") return;
        }
        await OpenPartAsync(team, role);
    }
    // ───────────────────────── عناصر البناء البرمجية ─────────────────────────

    private static string Initials(string name)
    {
        // Splits on spaces and drops empty pieces. "sara ali" gives "SA", a single word "sara"
        // gives "SA" from its first two letters, and a one-letter word gives that letter. A blank
        // name gives the question-mark placeholder.
        var w = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        if (w.Length == 0) return "؟";
        string s = w.Length > 1 ? $"{w[0][0]}{w[1][0]}" : w[0].Length > 1 ? w[0][..2] : w[0];
        return s.ToUpperInvariant();
    }

    /// <summary>الاسم + رقم المقعد — فانيلة رياضية فوق لوحة الخشب.</summary>
    private static View Jersey(int seat, string name, string sub, Color? fill)
    {
        var shirt = new Grid
        {
            WidthRequest = 86, HeightRequest = 82,
            HorizontalOptions = LayoutOptions.Center,
            FlowDirection = FlowDirection.LeftToRight,
        };
        var body = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(JerseyPath)!,
            StrokeThickness = 2,
        };
        // A null fill marks an empty seat: the jersey is a dashed white outline with a faded
        // number. Otherwise it is filled and outlined in the ScoreBody colour.
        if (fill is null)
        {
            // مقعد فاضي: فانيلة منقّطة بدون لون
            body.Stroke = Colors.White.WithAlpha(0.75f);
            body.StrokeDashArray = new DoubleCollection { 4, 3 };
        }
        else
        {
            body.Fill = fill;
            body.Stroke = Token("ScoreBody");
        }
        shirt.Children.Add(body);
        shirt.Children.Add(new Label
        {
            Text = seat.ToString(), FontFamily = "Mono", FontSize = 24,
            Margin = new Thickness(0, 22, 0, 0),
            TextColor = fill is null ? Colors.White.WithAlpha(0.8f) : Token("ScoreBody"),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        });

        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Children.Add(shirt);
        stack.Children.Add(new Label
        {
            Text = name, FontFamily = "TajawalBold", FontSize = 14, TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation,
        });
        stack.Children.Add(new Label
        {
            Text = sub, FontFamily = "Tajawal", FontSize = 11.5, TextColor = Colors.White.WithAlpha(0.85f),
            HorizontalTextAlignment = TextAlignment.Center, MaxLines = 2,
        });
        return stack;
    }

    /// <summary>صف دور: أيقونة الدور + المهمة والمسؤول + خط موصّل.</summary>
    private static View Lane(string glyph, Color color, Color soft, string task, string who, bool mine, string status = "")
    {
        var icon = new Border
        {
            WidthRequest = 42, HeightRequest = 42,
            StrokeThickness = mine ? 2 : 0,
            Stroke = color,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            BackgroundColor = soft,
            Padding = 0,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = glyph, FontFamily = "FA", FontSize = 17, TextColor = color,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            },
        };

        var texts = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        texts.Children.Add(new Label { Text = task, Style = Style("TileTitle"), FontSize = 15 });
        texts.Children.Add(new Label
        {
            Text = mine ? who + " · دورك" : who,
            Style = Style("BodyText"), FontSize = 12.5,
            TextColor = mine ? color : Token("SilkscreenDim"),
        });
        // The status line is added only when non-empty. The leading right-to-left mark makes it
        // start in right-to-left direction even when it begins with digits or Latin text.
        if (status.Length > 0)
            texts.Children.Add(new Label
            {
                Text = "\u200F" + status,
                Style = Style("BodyText"), FontSize = 11.5,
                TextColor = Token("SilkscreenFaint"),
            });

        var trace = new Line
        {
            X1 = 0, Y1 = 0, X2 = 22, Y2 = 0,
            Stroke = Token("TraceLive"), StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            VerticalOptions = LayoutOptions.Center,
        };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(46),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(24),
            },
            ColumnSpacing = 10,
            Padding = new Thickness(0, 7),
            MinimumHeightRequest = 56,
        };
        row.Add(icon, 0, 0);
        row.Add(texts, 1, 0);
        row.Add(trace, 2, 0);
        return row;
    }

    // ───────────────────────── الخط الزمني ─────────────────────────
    private void RenderTimeline(int reached)
    {
        TimelineGrid.Children.Clear();
        var ink = Token("TicketInk");
        var done = Token("TicketDone");
        // Three dots in grid columns 0, 2 and 4 with connectors in columns 1 and 3. A dot is lit
        // when its index is at most `reached`, and a connector is lit when its index is below
        // `reached`. For example, reached = 1 lights dots 0 and 1 and only the first connector,
        // while -1 lights nothing.
        for (int i = 0; i < 3; i++)
        {
            bool on = i <= reached;
            TimelineGrid.Add(new Ellipse
            {
                WidthRequest = 14, HeightRequest = 14,
                StrokeThickness = 2,
                Stroke = on ? done : ink,
                Fill = on ? done : Token("TicketPaper"),
                VerticalOptions = LayoutOptions.Center,
            }, i * 2, 0);
            if (i < 2)
                TimelineGrid.Add(new BoxView
                {
                    HeightRequest = 3,
                    BackgroundColor = i < reached ? done : ink,
                    VerticalOptions = LayoutOptions.Center,
                }, i * 2 + 1, 0);
        }
    }

    /// <summary>صف معلومات: دائرة بأيقونة + عنوان ووصف + وسم، وتحته فاصل.</summary>
    private static Grid Row(string glyph, string title, string subtitle, string tag, Color tint, bool glyphIsText = false)
    {
        var badge = new Grid
        {
            WidthRequest = 36, HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        };
        badge.Children.Add(new Ellipse { Stroke = tint, StrokeThickness = 1.6, Fill = Token("BoardDeep") });
        badge.Children.Add(new Label
        {
            Text = glyph, TextColor = tint,
            FontSize = glyphIsText ? 14 : 15,
            FontFamily = glyphIsText ? "TajawalBold" : "FA",
            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
        });

        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        texts.Children.Add(new Label { Text = title, Style = Style("TileTitle"), FontSize = 15 });
        texts.Children.Add(new Label { Text = subtitle, Style = Style("BodyText"), FontSize = 12.5 });

        // The second row, 1 unit tall, holds the divider spanning all three columns. Its left
        // margin of 48 matches the badge column width, so the line starts under the texts.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(48),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(1),
            },
            ColumnSpacing = 8,
            MinimumHeightRequest = 58,
            Padding = new Thickness(0, 8, 14, 0),
        };
        row.Add(badge, 0, 0);
        row.Add(texts, 1, 0);
        row.Add(new Label
        {
            Text = tag, Style = Style("MonoData"), FontSize = 11,
            TextColor = Token("Amber"), VerticalOptions = LayoutOptions.Center,
        }, 2, 0);

        var divider = new BoxView
        {
            BackgroundColor = Token("TraceLine"),
            Margin = new Thickness(48, 0, 14, 0),
        };
        row.Add(divider, 0, 1);
        Grid.SetColumnSpan(divider, 3);
        return row;
    }

    /// <summary>
    /// Looks up an app resource colour. Falls back to white when there is no app, the key is
    /// missing, or the value is not a Color, so callers never get null.
    /// </summary>
    private static Color Token(string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) == true
            && v is Color c) return c;
        return Colors.White;
    }
    /// <summary>
    /// Returns null when the key is missing or is not a Style, which leaves the label with its
    /// default styling.
    /// </summary>
    private static Style? Style(string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var v) != true) return null;
        return v as Style;
    }


    /// <summary>
    /// Converts each decimal character to the Arabic-Indic digit at 0x0660 plus its value. For
    /// example, 12 becomes ١٢.
    /// </summary>
    private static string Digits(int n) => new string(n.ToString()
        .Select(c => (char)(0x0660 + (c - '0'))).ToArray());
}
