/*
 * Drives the maze lab page. Teachers get a collapsible panel of theory lessons. A level (explorer,
 * trainer or engineer) sets which controls show, the maze size and a fresh starting state. A mode
 * (flood fill, wall follow or drive) picks the working panel, and the maze can be regenerated,
 * given islands or edited by tapping walls. Almost every action calls StopAll first and is ignored
 * while _busy is set, so nothing keeps running against a maze or mode that has just changed.
 */
using CylaRex.CaldeLix;
using CylaRex.CaldeLix.Maze;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

/// <summary>
/// Develop a maze-solving model on a <b>generated maze with islands</b>.
/// The maze sits on the desk as a scene: the learner watches the robot drive it.
/// </summary>
public partial class MazeLabPage : ContentPage
{
    /// <summary>
    /// The teacher's own view of the maze lab: the theory lessons, one
    /// collapsible step each. A student never sees this at all.
    /// </summary>
    void BuildTeacherLessons()
    {
        // Non-teachers return before anything is built, so MazeLessonsHost stays empty for them.
        if (!CylaRex.Services.ClassroomService.Instance.IsTeacher) return;

        // The body starts hidden; tapping the head toggles it and swaps the chevron between its
        // closed and open glyphs.
        var body = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 0, 16, 16), IsVisible = false };
        var chevron = new Label
        {
            Style      = ResStyle("IconGlyph"),
            FontSize   = 14,
            Text       = "\uF078",
            TextColor  = ResColor("Mute"),
            VerticalOptions = LayoutOptions.Center,
        };
        var head = new Grid
        {
            Padding = new Thickness(16, 14), ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        head.Add(new Border
        {
            Style = ResStyle("IconChip"), WidthRequest = 36, HeightRequest = 36,
            BackgroundColor = ResColor("TealSoft"),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Style = ResStyle("IconGlyph"), FontSize = 15,
                Text = "\uF51C", TextColor = ResColor("Teal"),
            },
        }, 0, 0);
        head.Add(new VerticalStackLayout
        {
            Spacing = 1, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Style = ResStyle("SectionTitle"), Text = "الشرح النظري" },
                new Label { Style = ResStyle("SilkLabel"), Text = "TEACHER · MAZE THEORY" },
            },
        }, 1, 0);
        head.Add(chevron, 2, 0);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            body.IsVisible = !body.IsVisible;
            chevron.Text   = body.IsVisible ? "\uF077" : "\uF078";
        };
        head.GestureRecognizers.Add(tap);

        body.Children.Add(new BoxView { HeightRequest = 1, Color = ResColor("TraceLine") });
        body.Children.Add(new Label
        {
            Style    = ResStyle("BodyText"), FontSize = 12.5,
            Text     = "دروس تشرحها للطلاب قبل التجربة. اضغط على أي درس عشان يتفتح. الطلاب مش بيشوفوا التاب ده.",
        });

        // The lesson number is incremented before it is shown, so the first lesson's chip reads 1.
        int mi = 0;
        foreach (var lesson in CylaRex.CaldeLix.CaldeLixLessons.Maze)
        {
            mi++;
            var text = new VerticalStackLayout
            {
                Spacing = 8, IsVisible = false,
                Padding = new Thickness(0, 6, 0, 0),
            };
            // Each paragraph becomes its own label, and the labels keep the lesson's order.
            foreach (var para in lesson.Paragraphs)
                text.Children.Add(new Label
                {
                    Style = ResStyle("BodyText"), FontSize = 14, TextColor = ResColor("Ink"), Text = para,
                });
            // The formula box is added only when the lesson has one, and it is forced
            // left-to-right so the formula reads correctly inside the right-to-left page.
            if (lesson.Formula != null)
                text.Children.Add(new Border
                {
                    BackgroundColor = ResColor("BoardRaised"), Stroke = (Brush)ResColor("TraceLine"),
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    Padding = new Thickness(12, 10),
                    Content = new Label
                    {
                        Style = ResStyle("MonoData"), FontSize = 13, TextColor = ResColor("Ink"),
                        FlowDirection = FlowDirection.LeftToRight,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Text = lesson.Formula,
                    },
                });

            var step = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
            };
            step.Add(new Border
            {
                Style = ResStyle("IconChip"), WidthRequest = 34, HeightRequest = 34,
                BackgroundColor = ResColor("BoardRaised"),
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Style = ResStyle("MonoData"), FontSize = 13, TextColor = ResColor("Ink"),
                    Text = mi.ToString(),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions   = LayoutOptions.Center,
                },
            }, 0, 0);
            step.Add(new VerticalStackLayout
            {
                Spacing = 1, VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Style = ResStyle("TileTitle"), FontSize = 14.5, Text = lesson.Title },
                    new Label { Style = ResStyle("SilkLabel"), Text = lesson.Code },
                },
            }, 1, 0);

            // HeightRequest -1 clears any fixed height from the MazeButton style, so the card can
            // grow when its lesson text opens.
            var header = new Border
            {
                Style = (Style)Resources["MazeButton"], HeightRequest = -1,
                Padding = new Thickness(12, 10),
                Content = new VerticalStackLayout { Spacing = 0, Children = { step, text } },
            };
            var stepTap = new TapGestureRecognizer();
            // Each lesson toggles on its own, and opening one does not close the others.
            stepTap.Tapped += (_, _) => text.IsVisible = !text.IsVisible;
            header.GestureRecognizers.Add(stepTap);
            body.Children.Add(header);
        }

        MazeLessonsHost.Children.Add(new Border
        {
            Style = ResStyle("Surface"), Padding = 0,
            Content = new VerticalStackLayout { Spacing = 0, Children = { head, body } },
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // After the first appearance a level is already set, so returning from another page keeps
        // the current level instead of choosing again.
        if (_level.HasValue) return;
        // A named class has already chosen its level, from its own settings —
        // it wins over whatever tile was opened last.
        try
        {
            // Any failure while reading the class level is logged and falls back to Trainer. A
            // class level wins over the saved choice, and Trainer is used when neither exists.
            var inClass = await CaldeLixLevels.FromClassAsync();
            ShowLevel(inClass ?? CaldeLixLevels.SavedChoice ?? CaldeLixLevel.Trainer);
        }
        catch (Exception ex) { Services.CrashLogger.Write("MazeLabPage.OnAppearing", ex); ShowLevel(CaldeLixLevel.Trainer); }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The timer is stopped as well, because OnTick otherwise keeps running while the
        // simulation is marked as running.
        StopAll();
        _timer.Stop();
    }

    async void OnBackClicked(object sender, TappedEventArgs e)
    {
        StopAll();
        // Pops only when this page is not the root of the stack.
        if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
    }

    // ── Three steps: explorer (Wall Follow) -> trainer (Flood Fill) ->
    //    engineer (Drive). The tile the visitor came from says
    //    how much they know; the controls inside each level say the rest. ────

    void ShowLevel(CaldeLixLevel level)
    {
        // StopAll runs first, so a running robot or playback cannot continue on the maze that is
        // about to be replaced.
        StopAll();
        _level = level;
        LevelNameLbl.Text = level switch
        {
            CaldeLixLevel.Explorer => "الروبوت وإيده على العائق",   // the math's own name: Wall Follow
            CaldeLixLevel.Trainer  => "خريطة وأرقام",
            _                   => "القاعدة والشبكة",
        };
        LevelCodeLbl.Text = "CALDELIX · MAZE · " + CaldeLixLevels.Code(level);

        // The tier switch IS the nav: explorer / trainer / engineer.
        FrameBtn(DbgExplorerBtn, level == CaldeLixLevel.Explorer);
        FrameBtn(DbgTrainerBtn,  level == CaldeLixLevel.Trainer);
        FrameBtn(DbgEngineerBtn, level == CaldeLixLevel.Engineer);

        bool explorer = level == CaldeLixLevel.Explorer;
        bool engineer = level == CaldeLixLevel.Engineer;

        // Explorer has no mode tabs at all, and only engineer shows the drive (network) tab.
        ModeTabs.IsVisible = !explorer;
        NetTab.IsVisible   = engineer;
        // Reset the span before re-arranging the columns.
        Grid.SetColumnSpan(WallTab, 1);
        // The column count follows the visible tabs: three for engineer and two for trainer.
        ModeTabs.ColumnDefinitions =
            engineer ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)) :
                       new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star));

        IslandBtn.IsVisible = !explorer;
        EditBtn.IsVisible   = engineer;           // Engineer owns the maze
        // MazeRow gets three columns when the edit button shows (engineer), one for explorer
        // because the island button is hidden, and two for trainer.
        MazeRow.ColumnDefinitions = engineer
            ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star))
            : (explorer
                ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
                : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)));
        // Explorer hides the order, path, shortening and real-robot sections.
        OrderBox.IsVisible   = !explorer;
        PathBox.IsVisible    = !explorer;
        ShortenRow.IsVisible = !explorer;
        RealCard.IsVisible   = !explorer;

        // Every level switch restarts from seed 1 with the default rule order, editing off, and
        // the training examples and network cleared. Because of this, the network brain cannot
        // stay selected across levels.
        _seed = 1;
        _order = RuleOrder;
        _editing = false;
        EditLbl.Text = "عدّل العوائق";
        _examples.Clear();
        _net = null; _brainNet = false;

        // NewMaze has to run after _level is set, because Size reads it. Explorer then starts in
        // wall follow and the other levels in flood fill.
        NewMaze();
        SetMode(explorer ? Mode.Wall : Mode.Flood);
    }

    /// <summary>
    /// The maze is 4×4 for explorer, 6×6 for trainer, and 8×8 for engineer or when no level is set.
    /// </summary>
    int Size => _level switch { CaldeLixLevel.Explorer => 4, CaldeLixLevel.Trainer => 6, _ => 8 };

    static void FrameBtn(Border b, bool on)
    {
        // A selected button gets a teal stroke of 2 and a soft teal fill; an unselected one gets a
        // stroke of 1 on the board surface colour.
        b.Stroke          = MazeOrderChip.Res(on ? "Teal" : "TraceLine");
        b.StrokeThickness = on ? 2 : 1;
        b.BackgroundColor = MazeOrderChip.Res(on ? "TealSoft" : "BoardSurface");
    }

    void OnDebugExplorer(object? s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Explorer);
    void OnDebugTrainer (object? s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Trainer);
    void OnDebugEngineer(object? s, TappedEventArgs e) => ShowLevel(CaldeLixLevel.Engineer);

    void OnFloodTab(object? s, TappedEventArgs e) => SetMode(Mode.Flood);
    void OnWallTab (object? s, TappedEventArgs e) => SetMode(Mode.Wall);
    void OnNetTab  (object? s, TappedEventArgs e) => SetMode(Mode.Net);
    /// <summary>
    /// The "try flood fill" link does the same thing as the flood tab.
    /// </summary>
    void OnTryFlood(object? s, TappedEventArgs e) => SetMode(Mode.Flood);

    void SetMode(Mode m)
    {
        // Mode changes are ignored while _busy is set, for example during a real-robot upload.
        if (_busy) return;
        StopAll();
        _mode = m;
        FrameBtn(FloodTab, m == Mode.Flood);
        FrameBtn(WallTab,  m == Mode.Wall);
        FrameBtn(NetTab,   m == Mode.Net);
        FloodPanel.IsVisible = m == Mode.Flood;
        WallPanel.IsVisible  = m == Mode.Wall;
        NetPanel.IsVisible   = m == Mode.Net;
        // In drive mode the run row is hidden.
        RunRow.IsVisible     = m != Mode.Net;     // training runs in its own box
        ShowMazeFlows();
        SceneSilk.Text = m switch
        {
            Mode.Flood => "SCENE · MAZE · FLOOD FILL",
            Mode.Wall  => "SCENE · MAZE · WALL FOLLOW",
            _          => "SCENE · MAZE · DRIVE",
        };
        // ResetRun comes last, so it sees the new mode and the updated panels.
        ResetRun();
    }

    void NewMaze()
    {
        _maze = MazeGrid.Generate(Size, Size, _seed);
        // The island seed comes from the maze seed, so each maze starts its own island sequence.
        // For example, seed 2 gives 14, and the first island press uses 15 because of the
        // pre-increment.
        _islandSeed = _seed * 7;
        _scene.Maze = _maze;
    }

    void OnNewMaze(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        // Each press moves on to the next seed. The sequence restarts at 1 only when the level
        // changes.
        _seed++;
        NewMaze();
        ResetRun();
    }

    void OnAddIsland(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        // Three islands are added on the 8×8 maze and two on smaller ones. Pre-incrementing the
        // seed makes every press add different islands.
        _maze.AddIslands(Size >= 8 ? 3 : 2, ++_islandSeed);
        ResetRun();
        StatusLbl.Text = "شِلت عوائق من جوّه المتاهة: دلوقتي فيه عائق واقف لوحده (جزيرة). جرّب الطريقتين.";
    }

    void OnEditToggle(object? s, TappedEventArgs e)
    {
        if (_busy) return;
        StopAll();
        // Entering edit mode only shows the hint. Leaving it calls ResetRun, so the next run
        // starts on the edited maze.
        _editing = !_editing;
        EditLbl.Text = _editing ? "خلصت" : "عدّل العوائق";
        FrameBtn(EditBtn, _editing);
        if (_editing)
            StatusLbl.Text = "المس أي عائق من جوّه عشان تشيله، أو مكان فاضي بين خانتين عشان تبني عائق.";
        else
            ResetRun();
    }

    /// <summary>Build/erase the wall nearest the tap, and write it immediately
    /// — no apply step.</summary>
    void OnMazeTapped(object? s, TappedEventArgs e)
    {
        // Taps on the maze do nothing outside edit mode.
        if (!_editing) return;
        // The position is taken relative to MazeView, in the same coordinates that WallAt uses.
        if (e.GetPosition(MazeView) is not Point p) return;
        // Returns when WallAt finds no wall position for the tap. Otherwise cx and cy are the cell
        // and d is the side of the wall.
        if (_scene.WallAt((float)p.X, (float)p.Y) is not var (cx, cy, d)) return;

        // Flips the wall: an existing wall is removed and a gap is filled. The run is not reset
        // here, only when editing ends.
        _maze.SetWall(cx, cy, d, !_maze.HasWall(cx, cy, d));
        // Paint now.
        MazeView.Invalidate();
    }

    void OnSceneCardSizeChanged(object? s, EventArgs e)
    {
        // The card width minus 20 sets a square maze height, capped at 560. For example, a width
        // of 400 gives 380, and a width of 700 gives 560. A zero or smaller width is skipped.
        double w = SceneCard.Width - 20;
        if (w > 0) MazeView.HeightRequest = Math.Min(w, 560);
    }

    /// <summary>Stop the robot and cancel anything running.</summary>
    void StopAll()
    {
        // Clearing _running lets OnTick stop the timer once its tweens finish. Cancelling and then
        // dropping _cts means a later StopAll has nothing left to cancel.
        _running = false;
        _cts?.Cancel();
        _cts = null;
        _playback = null;
        // Clearing both comparison followers makes CompareStep return false from now on.
        _cmpRule = _cmpNet = null;
        UpdateRunButton();
    }
}
