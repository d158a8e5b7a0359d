/*
 * Code-behind for a maze lab page where a robot solves a generated maze in one of three modes:
 * flood fill, wall follow or net drive. ShowLevel is the central reset. It stops any run, stores
 * the level, shows or hides controls and rebuilds column layouts for that level, clears edit and
 * training state, generates a fresh maze and picks a starting mode. Handlers that change the maze
 * or mode return early while _busy is set, and they call StopAll before changing _maze or _mode. A
 * collapsible lesson panel is built in code only for teachers.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Maze;
using CylaRex.Services;

namespace CylaRex.Views;

// CaldeLix — Maze: three engines on a generated maze.
//   Flood fill, wall follow, and a neural-net drive mode.
//
// Lab levels
// ----------
//   Explorer: 4x4 maze, wall follow only.
//   Trainer:  6x6 maze, flood fill and wall follow.
//   Engineer: 8x8 maze, all three engines and the wall editor.
public partial class MazeLabPage : ContentPage
{
    // Teacher's Maze Lab lesson bubbles, built from CaldeLixLessons.Maze.
    // Students never see this panel.
    private void BuildTeacherLessons()
    {
        // Nothing is built for non-teachers, so MazeLessonsHost stays empty for them.
        if (!ClassroomService.Instance.IsTeacher) return;
        // The body starts hidden, and the chevron glyph is swapped by ToggleBody so it tracks the
        // open or closed state.
        var body = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 0, 16, 16), IsVisible = false }; var chevron = new Label { Style = (Style)Resources["IconGlyph"], FontSize = 14, Text = "\uF078", TextColor = Res("Mute"), VerticalOptions = LayoutOptions.Center };
        var head = new Grid { Padding = new Thickness(16, 14), ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        head.Add(new Border { Style = (Style)Resources["IconChip"], WidthRequest = 36, HeightRequest = 36,
            BackgroundColor = Res("TealSoft"), VerticalOptions = LayoutOptions.Center,
            Content = new Label { Style = (Style)Resources["IconGlyph"], FontSize = 15, Text = "\uF51C", TextColor = Res("Teal") } }, 0, 0);
        head.Add(new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children =
        {
            new Label { Style = (Style)Resources["SectionTitle"], Text = "الشرح النظري" },
            new Label { Style = (Style)Resources["SilkLabel"], Text = "TEACHER · MAZE THEORY" },
        } }, 1, 0);
        head.Add(chevron, 2, 0);
        // This local function captures body and chevron, so each tap flips the visibility and the
        // glyph together.
        void ToggleBody(){ body.IsVisible = !body.IsVisible; chevron.Text = body.IsVisible ? "\uF077" : "\uF078"; }
        head.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(ToggleBody) });
        body.Add(new BoxView { HeightRequest = 1, Color = Res("TraceLine") });
        body.Add(new Label { Style = (Style)Resources["BodyText"], FontSize = 12.5,
            Text = "دروس تشرحها للطلاب قبل التجربة. اضغط على أي درس عشان يتفتح. الطلاب مش بيشوفوا التاب ده." });
        // The counter is incremented before use, so badges number the lessons from 1 in
        // enumeration order.
        int n = 0;
        foreach (var l in CaldeLixLessons.Maze)
        {
            n++;
            var text = new VerticalStackLayout { Spacing = 8, IsVisible = false, Padding = new Thickness(0, 6, 0, 0) };
            foreach (var para in l.Paragraphs)
                text.Children.Add(new Label
                {
                    Style = (Style)Resources["BodyText"],
                    FontSize = 14,
                    TextColor = Res("Ink"),
                    Text = para
                });
            // The formula box is added only when the lesson's Formula is non-null. Its label
            // forces left-to-right flow so the formula reads the same whatever the surrounding
            // layout direction is.
            if (l.Formula is { } code)
                text.Children.Add(new Border
                {
                    BackgroundColor = Res("BoardRaised"),
                    Stroke = Res("TraceLine"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                    Padding = new Thickness(12, 10),
                    Content = new Label
                    {
                        Style = (Style)Resources["MonoData"],
                        FontSize = 13,
                        TextColor = Res("Ink"),
                        FlowDirection = FlowDirection.LeftToRight,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Text = code,
                    }
                });
            var row = new Grid { ColumnSpacing = 12,
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
            row.Add(new Border { Style = (Style)Resources["IconChip"], WidthRequest = 34, HeightRequest = 34,
                BackgroundColor = Res("BoardRaised"), VerticalOptions = LayoutOptions.Center,
                Content = new Label { Style = (Style)Resources["MonoData"], FontSize = 13, TextColor = Res("Ink"),
                    Text = n.ToString(), HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center } }, 0, 0);
            row.Add(new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children =
            {
                new Label { Style = (Style)Resources["TileTitle"], FontSize = 14.5, Text = l.Title },
                new Label { Style = (Style)Resources["SilkLabel"], Text = l.Code },
            } }, 1, 0);
            // A HeightRequest of -1 clears any fixed height from the style, so the button grows
            // when its text expands.
            var ib = new Border
            {
                Style = (Style)Resources["MazeButton"],
                HeightRequest = -1,
                Padding = new Thickness(12, 10),
                Content = new VerticalStackLayout { Spacing = 0, Children = { row, text } },
            };
            // Each closure captures that iteration's own text stack, so tapping a lesson opens or
            // closes only that lesson.
            ib.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { text.IsVisible = !(text).IsVisible; }) });
            body.Children.Add(ib);
        }
        // Each call adds a new card, so calling this twice would show two lesson panels.
        MazeLessonsHost.Children.Add(new Border
        {
            Style = (Style)Resources["Surface"],
            Padding = 0,
            Content = new VerticalStackLayout { Spacing = 0, Children = { head, body } }
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // _level is set by ShowLevel, so returning to the page keeps the current level and maze
        // instead of resolving them again.
        if (_level.HasValue) return;
        try
        {
            // Level precedence is the class-assigned level, then the saved choice, then Trainer.
            var fromClass = await CaldeLixLevels.FromClassAsync();
            ShowLevel(fromClass ?? CaldeLixLevels.SavedChoice ?? CaldeLixLevel.Trainer);
        }
        catch (Exception ex)
        {
            // Any failure while resolving the level is logged, and the page still falls back to
            // Trainer so a maze is shown.
            CrashLogger.Write("MazeLabPage.OnAppearing", ex);
            ShowLevel(CaldeLixLevel.Trainer);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page cancels any run and stops the timer so nothing keeps driving the hidden
        // view.
        StopAll();
        _timer.Stop();
    }

    private async void OnBackClicked(object sender, TappedEventArgs e)
    {
        StopAll();
        // The page pops only when there is a page beneath it on the stack.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    private void ShowLevel(CaldeLixLevel level)
    {
        StopAll();
        _level = level;
        LevelNameLbl.Text = level switch
        {
            CaldeLixLevel.Explorer => "الروبوت وإيده على العائق",
            CaldeLixLevel.Trainer => "خريطة وأرقام",
            _ => "القاعدة والشبكة",
        };
        LevelCodeLbl.Text = "CALDELIX · MAZE · " + CaldeLixLevels.Code(level);
        FrameBtn(DbgExplorerBtn, level == CaldeLixLevel.Explorer);
        FrameBtn(DbgTrainerBtn, level == CaldeLixLevel.Trainer);
        FrameBtn(DbgEngineerBtn, level == CaldeLixLevel.Engineer);
        bool explorer = level == CaldeLixLevel.Explorer;
        bool engineer = level == CaldeLixLevel.Engineer;
        ModeTabs.IsVisible = !explorer;
        NetTab.IsVisible = engineer;
        // WallTab's span is reset to one column each time. The tab columns are rebuilt as three
        // equal columns for Engineer, where NetTab is visible, and two otherwise.
        Grid.SetColumnSpan(WallTab, 1);
        ModeTabs.ColumnDefinitions = engineer
            ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star))
            : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star));
        IslandBtn.IsVisible = !explorer;
        EditBtn.IsVisible = engineer;
        // The maze buttons get three columns for Engineer (edit and island buttons shown), one for
        // Explorer (neither shown) and two for Trainer (island only).
        MazeRow.ColumnDefinitions = engineer
            ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star))
            : explorer
                ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
                : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star));
        OrderBox.IsVisible = !explorer;
        PathBox.IsVisible = !explorer;
        ShortenRow.IsVisible = !explorer;
        RealCard.IsVisible = !explorer;
        // Reset the seed to 1, turn edit mode off and drop the collected examples and the net, so
        // every level switch starts from the same clean state.
        _seed = 1;
        _order = RuleOrder;
        _editing = false;
        EditLbl.Text = "عدّل العوائق";
        _examples.Clear();
        _net = null;
        _brainNet = false;
        // The maze is generated before SetMode, so the mode's ResetRun works on the new maze. If
        // _busy is set, SetMode returns early and the previous mode stays.
        NewMaze();
        // Explorer hides the mode tabs, so it is put straight into wall follow. The other levels
        // start in flood fill.
        SetMode(explorer ? Mode.Wall : Mode.Flood);
    }

    /// <summary>
    /// Maze side length: Explorer 4, Trainer 6, and anything else, including Engineer, 8.
    /// </summary>
    private int Size => _level switch
    {
        CaldeLixLevel.Explorer => 4,
        CaldeLixLevel.Trainer => 6,
        _ => 8,
    };

    /// <summary>
    /// The selected button gets a teal two-pixel stroke and a soft fill. Unselected buttons get a
    /// one-pixel trace-line stroke and the board surface colour.
    /// </summary>
    private static void FrameBtn(Border b, bool on)
    {
        b.Stroke = MazeOrderChip.Res(on ? "Teal" : "TraceLine");
        b.StrokeThickness = on ? 2 : 1;
        b.BackgroundColor = MazeOrderChip.Res(on ? "TealSoft" : "BoardSurface");
    }

    private void OnDebugExplorer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Explorer);
    private void OnDebugTrainer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Trainer);
    private void OnDebugEngineer(object s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Engineer);

    private void OnFloodTab(object s, TappedEventArgs e) => SetMode(Mode.Flood);
    private void OnWallTab(object s, TappedEventArgs e) => SetMode(Mode.Wall);
    private void OnNetTab(object s, TappedEventArgs e) => SetMode(Mode.Net);
    private void OnTryFlood(object s, TappedEventArgs e) => SetMode(Mode.Flood);

    private void SetMode(Mode m)
    {
        // Mode changes are ignored while _busy is set.
        if (_busy) return;
        StopAll();
        _mode = m;
        FrameBtn(FloodTab, m == Mode.Flood);
        FrameBtn(WallTab, m == Mode.Wall);
        FrameBtn(NetTab, m == Mode.Net);
        FloodPanel.IsVisible = m == Mode.Flood;
        WallPanel.IsVisible = m == Mode.Wall;
        NetPanel.IsVisible = m == Mode.Net;
        // The run controls are hidden in Net mode, which uses its own panel instead.
        RunRow.IsVisible = m != Mode.Net;
        ShowMazeFlows();
        SceneSilk.Text = m switch
        {
            Mode.Flood => "SCENE · MAZE · FLOOD FILL",
            Mode.Wall => "SCENE · MAZE · WALL FOLLOW",
            _ => "SCENE · MAZE · DRIVE",
        };
        ResetRun();
    }

    private void NewMaze()
    {
        _maze = MazeGrid.Generate(Size, Size, _seed);
        // The island seed is derived from the maze seed. For example, seed 3 gives 21, and
        // OnAddIsland pre-increments it, so its first call uses 22 and later calls keep counting
        // up.
        _islandSeed = _seed * 7;
        _scene.Maze = _maze;
    }

    private void OnNewMaze(object s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        _seed++;
        NewMaze();
        ResetRun();
    }

    private void OnAddIsland(object s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        // Three islands are added at size 8 and two at the smaller sizes. Then the run resets so
        // it sees the changed walls.
        _maze.AddIslands(Size >= 8 ? 3 : 2, ++_islandSeed);
        ResetRun();
        StatusLbl.Text = "شِلت عوائق من جوّه المتاهة: دلوقتي فيه عائق واقف لوحده (جزيرة). جرّب الطريقتين.";
    }

    private void OnEditToggle(object s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        _editing = !_editing;
        EditLbl.Text = _editing ? "خلصت" : "عدّل العوائق";
        FrameBtn(EditBtn, _editing);
        // Entering edit mode only shows the hint. Leaving it calls ResetRun, so the next run uses
        // the edited walls.
        if (_editing)
        {
            StatusLbl.Text = "المس أي عائق من جوّه عشان تشيله، أو مكان فاضي بين خانتين عشان تبني عائق.";
            return;
        }
        ResetRun();
    }

    private void OnMazeTapped(object s, TappedEventArgs e)
    {
        // Taps do nothing outside edit mode or when no position relative to MazeView is available.
        if (!_editing || e.GetPosition(MazeView) is not { } p) return;
        // WallAt maps the tap to a wall triple or null. The triple is passed straight to HasWall
        // and SetWall, so each tap flips that wall's presence.
        if (_scene.WallAt((float)p.X, (float)p.Y) is not { } wall) return;
        _maze.SetWall(wall.Item1, wall.Item2, wall.Item3, !_maze.HasWall(wall.Item1, wall.Item2, wall.Item3));
        MazeView.Invalidate();
    }

    private void OnSceneCardSizeChanged(object s, EventArgs e)
    {
        // Subtract 20 from the card width, then make the maze square up to a 560 cap. For example,
        // a 400-wide card gives 380, and an 800-wide card gives 560.
        double w = SceneCard.Width - 20;
        if (w > 0)
            MazeView.HeightRequest = Math.Min(w, 560);
    }

    /// <summary>
    /// Clears the running flag, cancels and discards the token source, drops the playback and
    /// comparison state, then refreshes the run button. It leaves _busy untouched.
    /// </summary>
    private void StopAll()
    {
        _running = false;
        _cts?.Cancel();
        _cts = null;
        _playback = null;
        _cmpRule = _cmpNet = null;
        UpdateRunButton();
    }
}
