namespace CylaRex.Views;

/// <summary>
/// The generative backdrop: a maze seen from above, with a little robot following
/// the path the generator took, one leg at a time.
///
/// The maze is grown by a walk that backtracks at dead ends, and the robot retraces
/// that walk, including the backtracking.
/// </summary>
public sealed class MazeBackdropView : GraphicsView, IDrawable
{
    public static readonly BindableProperty WallColorProperty = BindableProperty.Create(
        nameof(WallColor), typeof(Color), typeof(MazeBackdropView), Colors.Gray);
    public static readonly BindableProperty RobotColorProperty = BindableProperty.Create(
        nameof(RobotColor), typeof(Color), typeof(MazeBackdropView), Colors.LightGreen);
    public static readonly BindableProperty CellSizeProperty = BindableProperty.Create(
        nameof(CellSize), typeof(float), typeof(MazeBackdropView), 26f);

    public Color WallColor { get => (Color)GetValue(WallColorProperty); set => SetValue(WallColorProperty, value); }
    public Color RobotColor { get => (Color)GetValue(RobotColorProperty); set => SetValue(RobotColorProperty, value); }
    public float CellSize { get => (float)GetValue(CellSizeProperty); set => SetValue(CellSizeProperty, value); }

    private float Cell => Math.Max(8, CellSize);

    // A perfect maze is one spanning tree, so walls-as-bits is the honest representation:
    // a drawn wall exists exactly where the generator never opened a door. 1=N 2=E 4=S 8=W.
    private byte[] _walls = Array.Empty<byte>();
    private int _cols, _rows;
    private float _t;
    private List<(int X, int Y)> _tour = new();
    private IDispatcherTimer? _timer;
    private DateTime _last;

    // Pause keeps the animation stopped even when the view is loaded again; Resume lifts that.
    private bool _wantRunning = true;

    public MazeBackdropView()
    {
        Drawable = this;
        // The view lets touches pass through to whatever sits on top of it.
        InputTransparent = true;
        Loaded += (_, _) => { if (_wantRunning) Start(); };
        Unloaded += (_, _) => Stop();
    }

    public void Resume() { _wantRunning = true; Start(); }
    public void Pause() { _wantRunning = false; Stop(); }

    private void Start()
    {
        // Start does nothing if a timer is already running or no dispatcher is attached yet.
        if (_timer is not null || Dispatcher is null) return;
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(66); // ~15fps is plenty for a backdrop.
        _last = DateTime.UtcNow;
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            // Clamping dt to 0.2 s keeps the robot from leaping ahead after a stalled or late
            // tick.
            var dt = (float)Math.Min(0.2, (now - _last).TotalSeconds);
            _last = now;
            // _t is a fractional index into _tour, so the robot sits between entries i and i+1.
            // Wrapping modulo Count-1 keeps i+1 in range. The tour also ends back at (0,0), so the
            // wrap causes no jump.
            if (_tour.Count > 1) { _t = (_t + dt * CellsPerSecond) % (_tour.Count - 1); Invalidate(); }
        };
        _timer.Start();
    }

    private void Stop() { _timer?.Stop(); _timer = null; }

    private const float CellsPerSecond = 1.1f;

    /// <summary>Re-tile to the given size, and grow a fresh maze.</summary>
    private void Build(int cols, int rows)
    {
        _cols = cols;
        _rows = rows;
        _walls = Enumerable.Repeat((byte)(1 | 2 | 4 | 8), cols * rows).ToArray();

        // The seed depends only on the grid size, so the same size always grows the same maze.
        var rng = new Random(20261122 + cols * 31 + rows);
        var seen = new bool[cols * rows];
        var stack = new Stack<(int X, int Y)>();
        _tour = new List<(int, int)>();

        stack.Push((0, 0));
        seen[0] = true;
        _tour.Add((0, 0));
        var dirs = new (int Dx, int Dy, byte Open, byte Other)[]
        {
            (0, -1, 1, 4), (1, 0, 2, 8), (0, 1, 4, 1), (-1, 0, 8, 2),
        };
        while (stack.Count > 0)
        {
            var (x, y) = stack.Peek();
            var free = dirs.Where(d => x + d.Dx >= 0 && x + d.Dx < cols
                                       && y + d.Dy >= 0 && y + d.Dy < rows
                                       && !seen[(y + d.Dy) * cols + x + d.Dx]).ToList();
            if (free.Count == 0)
            {
                // Dead end: step back, and let the robot's tour step back with it.
                stack.Pop();
                // Each backtrack records the cell stepped back to. Because the final pop back to
                // the root adds (0,0), the tour visits every cell once going forward and returns
                // to the start. A 2x2 grid gives 7 entries and 6 legs, about 5.5 s per loop at 1.1
                // cells per second.
                if (stack.Count > 0) _tour.Add(stack.Peek());
                continue;
            }
            var d = free[rng.Next(free.Count)];
            var nx = x + d.Dx;
            var ny = y + d.Dy;
            // Both cells sharing the door are cleared together, so the shared wall looks the same
            // from either side.
            _walls[y * cols + x] &= (byte)~d.Open;
            _walls[ny * cols + nx] &= (byte)~d.Other;
            seen[ny * cols + nx] = true;
            stack.Push((nx, ny));
            _tour.Add((nx, ny));
        }
        _t = 0;
    }

    public void Draw(ICanvas canvas, RectF r)
    {
        // A grid of at least 2x2 guarantees a tour with more than one entry.
        int cols = Math.Max(2, (int)(r.Width / Cell));
        int rows = Math.Max(2, (int)(r.Height / Cell));
        // The maze is rebuilt inside Draw whenever the fitted grid changes, and that also restarts
        // the tour.
        if (cols != _cols || rows != _rows) Build(cols, rows);

        // The leftover space is split evenly so the maze is centred in the view.
        float ox = (r.Width - cols * Cell) / 2;
        float oy = (r.Height - rows * Cell) / 2;
        canvas.StrokeColor = WallColor;
        canvas.StrokeSize = 1.4f;
        canvas.StrokeLineCap = LineCap.Square;

        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
            {
                byte w = _walls[y * cols + x];
                float px = ox + x * Cell, py = oy + y * Cell;
                if ((w & 1) != 0) canvas.DrawLine(px, py, px + Cell, py);
                if ((w & 8) != 0) canvas.DrawLine(px, py, px, py + Cell);
                // Each cell draws only its north and west walls, because a neighbour's south and
                // east walls are the same lines. East walls are drawn only for the last column,
                // and south walls only for the last row.
                if (x == cols - 1 && (w & 2) != 0) canvas.DrawLine(px + Cell, py, px + Cell, py + Cell);
                if (y == rows - 1 && (w & 4) != 0) canvas.DrawLine(px, py + Cell, px + Cell, py + Cell);
            }

        if (_tour.Count < 2) return;
        int i = (int)_t;
        float f = _t - i;
        var (ax, ay) = _tour[i];
        var (bx, by) = _tour[Math.Min(i + 1, _tour.Count - 1)];
        float cx = ox + (ax + (bx - ax) * f + 0.5f) * Cell;
        float cy = oy + (ay + (by - ay) * f + 0.5f) * Cell;
        // Rotate takes degrees, so the heading is converted from radians.
        float heading = MathF.Atan2(by - ay, bx - ax) * 180 / MathF.PI;

        canvas.SaveState();
        canvas.Translate(cx, cy);
        canvas.Rotate(heading);
        // The robot is drawn for a 26-pixel cell and scaled with the actual cell size.
        float k = Cell / 26;
        canvas.Scale(k, k);
        canvas.FillColor = RobotColor.WithAlpha(0.9f);
        canvas.FillRoundedRectangle(-6.5f, -5, 13, 10, 2.5f);
        canvas.FillColor = RobotColor.WithAlpha(0.5f);
        canvas.FillRectangle(-4.5f, -7, 7, 2);   // left wheel
        canvas.FillRectangle(-4.5f, 5, 7, 2);    // right wheel
        canvas.FillColor = WallColor;
        canvas.FillRectangle(4.5f, -2.5f, 2, 5); // nose
        canvas.RestoreState();
    }
}
