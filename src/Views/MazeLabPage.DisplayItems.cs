/*
 * Supplies the display pieces of the maze lab page: static helpers that turn resource keys, wall
 * flags and follow outcomes into UI values, bindable chip and situation-row objects, and a preview
 * canvas. Chips and rows raise PropertyChanged for the derived properties that bindings read, so
 * only those refresh. The preview redraws whenever Maze is set. It paints the floor, start pad,
 * checkered goal, obstacles and border in arena units, scaled to fit the view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CylaRex.CaldeLix.Maze;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Graphics;

namespace CylaRex.Views;

public partial class MazeLabPage : ContentPage
{
    /// <summary>
    /// Goes through MazeOrderChip.Res, so a missing or non-Color resource yields gray instead of
    /// failing.
    /// </summary>
    internal static Color ResColor(string k) => MazeOrderChip.Res(k);
    /// <summary>
    /// Unlike ResColor there is no fallback: a missing key or a value that is not a Style throws.
    /// </summary>
    internal static Style ResStyle(string k) => (Style)Application.Current!.Resources[k];
    internal static string WallText(bool wall) => wall ? "عائق" : "مفتوح";
    /// <summary>
    /// Any outcome other than the three compared here falls through to the last text.
    /// </summary>
    internal static string OutcomeText(FollowOutcome o) => o == FollowOutcome.ReachedGoal ? "وصل"
          : o == FollowOutcome.Loop ? "لفّ للأبد" : o == FollowOutcome.Bumped ? "اختار اتجاه فيه عائق" : "وقف";

    private enum Mode { Flood, Wall, Net }
    /// <summary>
    /// Holds one MazeRobotView's starting and target position and angle, plus a start stamp.
    /// </summary>
    private sealed class Tween
    {
        public required MazeRobotView View;
        public double FromX, FromY, FromA, ToX, ToY, ToA;
        public long Start;
    }
}

public sealed class MazeOrderChip : INotifyPropertyChanged
{
    private bool _selected;
    public MazeOrderChip(string order) { EngineOrder = order; Guaranteed = WallFollower.IsGuaranteed(order); }
    public string EngineOrder { get; }
    public bool Guaranteed { get; }
    public string Order => MazeLabPage.ArabicMoves(EngineOrder);

    /// <summary>
    /// Non-guaranteed orders get the first label. A guaranteed order starting with 'L' is labelled
    /// left-hand; every other guaranteed order is labelled right-hand.
    /// </summary>
    public string Note => !Guaranteed ? "تجربة"
          : EngineOrder[0] != 'L' ? "اليد اليمين · مضمون" : "اليد الشمال · مضمون";

    public bool Selected
    {
        get => _selected;
        // Returns early on an unchanged value, so repeated assignments raise no events. It
        // notifies the two stroke properties because they are the ones bound to Selected.
        set { if (_selected == value) return; _selected = value; OnChanged(nameof(ChipStroke)); OnChanged(nameof(ChipStrokeWidth)); }
    }

    public Color ChipStroke => Res(Selected ? "Teal" : "TraceLine");
    public double ChipStrokeWidth => Selected ? 2 : 1;
    /// <summary>
    /// Falls back to gray when there is no current Application, the key is absent, or the value is
    /// not a Color.
    /// </summary>
    internal static Color Res(string key)
        => Application.Current?.Resources.TryGetValue(key, out object v) == true && v is Color c ? c : Colors.Gray;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

public sealed class MazeSituationRow : INotifyPropertyChanged
{
    private int _count;
    private string _net = "", _mark = "";
    public MazeSituationRow(int index, Move rule)
    {
        Index = index;
        var s = Sensors.FromIndex(index);
        // Lists left, front and right walls as 1 or 0. For example, a wall only on the left gives
        // "1 0 0".
        Pattern = $"{(s.Left ? 1 : 0)} {(s.Front ? 1 : 0)} {(s.Right ? 1 : 0)}";
        RuleText = MazeLabPage.ArabicMoves(Moves.Letter(rule).ToString());
        Rule = rule;
    }
    public int Index { get; }
    public Move Rule { get; }
    public string Pattern { get; }
    public string RuleText { get; }
    /// <summary>
    /// Notifies CountText, not Count, and does so on every assignment, even when the value is
    /// unchanged.
    /// </summary>
    public int Count { get => _count; set { _count = value; OnChanged(nameof(CountText)); } }
    public string CountText => Count.ToString();
    /// <summary>
    /// CallerMemberName makes these two setters notify under their own property names.
    /// </summary>
    public string NetText { get => _net; set { _net = value; OnChanged(); } }
    public string MarkGlyph { get => _mark; set { _mark = value; OnChanged(); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

public sealed class MazePreviewView : GraphicsView, IDrawable
{
    private static readonly Color Floor = Color.FromArgb("#867B64");
    private static readonly Color Wall = Color.FromArgb("#161F33");
    private static readonly Color StartPad = Color.FromArgb("#33010C29");
    private static readonly Color CheckDark = Color.FromArgb("#1D2230");
    private static readonly Color CheckLight = Color.FromArgb("#AEA385");
    private CylaRex.Services.StadiumMaze? _maze;

    public MazePreviewView()
    {
        Drawable = this;
        // Lets touches pass through to the controls underneath the preview.
        InputTransparent = true;
        BackgroundColor = Colors.Transparent;
    }

    public StadiumMaze? Maze
    {
        get => _maze;
        set { _maze = value; Invalidate(); }
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        var maze = _maze;
        // Draws nothing while there is no maze or the view is too narrow to show one.
        if (maze is null || rect.Width < 10f) return;

        Arena arena = maze.ToArena();
        // Fits the arena inside the rect minus a 4-unit margin on each side while keeping its
        // aspect ratio. For a 408x308 rect and an 800x400 arena, scale = min(0.5, 0.75) = 0.5,
        // offsetX = 4 and offsetY = 54.
        float scale = System.Math.Min((rect.Width - 8f) / arena.Width, (rect.Height - 8f) / arena.Height);
        float offsetX = (rect.Width - arena.Width * scale) / 2f;
        float offsetY = (rect.Height - arena.Height * scale) / 2f;

        canvas.SaveState();
        canvas.Translate(offsetX, offsetY);
        canvas.Scale(scale, scale);

        canvas.FillColor = Floor;
        canvas.FillRectangle(0f, 0f, arena.Width, arena.Height);

        canvas.FillColor = StartPad;
        // The start pad is the top-left cell, inset by 4 units on every side.
        canvas.FillRectangle(4f, 4f, maze.Cell - 8f, maze.Cell - 8f);

        // The goal is the bottom-right cell, split into 8x8 tiles colored by (col + row) parity,
        // so its top-left tile is light.
        float goalX = (maze.Cols - 1) * maze.Cell;
        float goalY = (maze.Rows - 1) * maze.Cell;
        float tile = maze.Cell / 8f;
        for (int row = 0; row < 8; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                canvas.FillColor = (col + row) % 2 == 0 ? CheckLight : CheckDark;
                canvas.FillRectangle(goalX + col * tile, goalY + row * tile, tile, tile);
            }
        }

        canvas.FillColor = Wall;
        foreach (ArenaObstacle obstacle in arena.Obstacles)
            canvas.FillRectangle(obstacle.X, obstacle.Y, obstacle.Width, obstacle.Height);

        canvas.StrokeColor = Wall;
        canvas.StrokeSize = maze.Wall;
        float half = maze.Wall / 2f;
        // The stroke is centered on a rectangle pushed out by half a wall. Its inner edge
        // therefore lies on the arena edge, and the border adds a full wall width outside.
        canvas.DrawRectangle(-half, -half, arena.Width + maze.Wall, arena.Height + maze.Wall);

        // Undoes the translate and scale so later drawing uses view coordinates again.
        canvas.RestoreState();
    }
}
