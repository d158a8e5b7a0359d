/*
 * Records freehand pen strokes and text notes on a canvas, with a stroke eraser and undo/redo. A
 * gesture runs BeginStroke, then AddPoint repeatedly, then EndStroke. Whether the gesture draws or
 * erases is fixed at BeginStroke by IsErasing and tracked through _currentPen or _eraserPath. Pen
 * points are thinned while drawing and simplified with Ramer-Douglas-Peucker at the end. Erasing
 * cuts points out of strokes and splits what remains into new strokes. Every user edit pushes an
 * undo/redo closure pair and clears the redo stack, while the Load methods add saved content
 * without history.
 */
using CylaRex.Models;

namespace CylaRex.Canvas;

/// <summary>
/// Holds a polyline of points plus a cached path and bounding box, which GetPath extends
/// incrementally as points are appended.
/// </summary>
public class AnnotationStroke
{
    /// <summary>
    /// Path đã dựng cho <see cref="Points"/>, dựng dần khi có điểm mới.
    /// </summary>
    private PathF? _path;
    /// <summary>
    /// Number of points already appended to _path; points from this index onward have not been
    /// added yet.
    /// </summary>
    private int _pathCount;
    /// <summary>
    /// Running bounding box of the points already in _path; it is only current after GetPath has
    /// run.
    /// </summary>
    private RectF _bounds;

    /// <summary>
    /// Đảm bảo _path đã dựng hết các điểm trong <see cref="Points"/> và đồng bộ
    /// bounds. Nếu số điểm giảm thì path được dựng lại từ đầu.
    /// </summary>
    public PathF GetPath()
    {
        // A count larger than Points.Count means points were removed, so the cached path cannot be
        // extended and is rebuilt from scratch; a null path comes from first use or from
        // InvalidatePath.
        if (_path == null || _pathCount > Points.Count)
        {
            _path = new PathF();
            _pathCount = 0;
        }
        for (; _pathCount < Points.Count; _pathCount++)
        {
            var pt = Points[_pathCount];
            if (_pathCount == 0)
            {
                _path.MoveTo(pt.X, pt.Y);
                // The first point starts a zero-size box, and each later point widens it: (2,3)
                // then (10,1) gives left 2, top 1, width 8, height 2.
                _bounds = new RectF(pt.X, pt.Y, 0, 0);
            }
            else
            {
                _path.LineTo(pt.X, pt.Y);
                float left = MathF.Min(_bounds.Left, pt.X);
                float top = MathF.Min(_bounds.Top, pt.Y);
                float right = MathF.Max(_bounds.Right, pt.X);
                float bottom = MathF.Max(_bounds.Bottom, pt.Y);
                _bounds = new RectF(left, top, right - left, bottom - top);
            }
        }
        return _path;
    }

    /// <summary>
    /// Calling GetPath first brings _bounds up to date with any points added since the last call.
    /// </summary>
    public RectF Bounds { get { GetPath(); return _bounds; } }

    public void InvalidatePath() { _path = null; }
    public List<PointF> Points { get; } = new();
    public Color Color { get; set; } = Colors.Yellow;
    public float Thickness { get; set; } = 4f;
}

public class AnnotationText
{
    public string Text { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public Color Color { get; set; } = Colors.Yellow;
    public float FontSize { get; set; } = 14f;
}

public class AnnotationLayer
{
    private readonly List<AnnotationStroke> _strokes = new();
    private readonly List<AnnotationText> _texts = new();
    /// <summary>
    /// Each entry pairs the closure that reverts an edit with the closure that reapplies it; both
    /// hold the affected objects by reference.
    /// </summary>
    private readonly Stack<(Action undo, Action redo)> _undoStack = new();
    private readonly Stack<(Action undo, Action redo)> _redoStack = new();

    private AnnotationStroke? _currentPen;
    /// <summary>
    /// Sampled positions of the current erase gesture; a non-null value marks an erase in progress,
    /// and AddPoint and EndStroke check it before _currentPen.
    /// </summary>
    private List<PointF>? _eraserPath;

    public const float EraserRadius = 14f;

    /// <summary>
    /// Khoảng cách tối thiểu (px) giữa hai điểm nối liên tiếp của nét vẽ. Callback
    /// Pointer Move có thể bắn rất dày khi di chuột nhanh; loại bỏ điểm quá gần
    /// làm path nhẹ đi.
    /// </summary>
    private const float MinPenSpacing = 1.5f;

    /// <summary>Khoảng cách (px) giữa hai điểm eraser liên tiếp. Đủ nhỏ để viền xóa liền mạch.</summary>
    private const float EraserSpacing = 7f;

    /// <summary>
    /// Dung sai (px) cho việc rút gọn polyline sau mỗi nét viết bằng Ramer-Douglas-Peucker.
    /// </summary>
    private const float SimplifyTolerance = 0.6f;

    public IReadOnlyList<AnnotationStroke> Strokes => _strokes;
    public IReadOnlyList<AnnotationText> Texts => _texts;

    public Color PenColor { get; set; } = Colors.Yellow;
    public float PenThickness { get; set; } = 4f;
    public bool IsErasing { get; set; }
    public bool IsTextMode { get; set; }

    public float EraserCursorX { get; private set; }
    public float EraserCursorY { get; private set; }
    /// <summary>
    /// True from an erasing BeginStroke until EndStroke, Undo, Redo or Clear.
    /// </summary>
    public bool EraserIsActive { get; private set; }

    // ── Pen / Eraser strokes ──────────────────────────────────────────────────

    public void BeginStroke(float x, float y)
    {
        // IsErasing is read only here, so toggling it mid-gesture does not change the gesture
        // already under way.
        if (IsErasing)
        {
            // Eraser
            _eraserPath = new List<PointF> { new PointF(x, y) };
            EraserCursorX = x;
            EraserCursorY = y;
            EraserIsActive = true;
        }
        else
        {
            var stroke = new AnnotationStroke { Color = PenColor, Thickness = PenThickness };
            stroke.Points.Add(new PointF(x, y));
            // The stroke joins _strokes immediately, so Strokes includes it while it is still
            // being drawn.
            _strokes.Add(stroke);
            _currentPen = stroke;

            var captured = stroke;
            // A new edit makes anything already undone unreachable, so the redo stack is dropped
            // before the new entry is pushed.
            _redoStack.Clear();
            _undoStack.Push((
                () => _strokes.Remove(captured),
                () => _strokes.Add(captured)
            ));
        }
    }

    public void AddPoint(float x, float y)
    {
        if (_eraserPath != null)
        {
            var last = _eraserPath[^1];
            // Samples closer than 7 px to the previous one are dropped, but the cursor still
            // follows every move. With 7 px spacing and a 14 px radius, the circles around
            // consecutive samples overlap, so the erased area has no gaps.
            if (FarEnough(last, x, y, EraserSpacing))
                _eraserPath.Add(new PointF(x, y));
            EraserCursorX = x;
            EraserCursorY = y;
        }
        else if (_currentPen != null)
        {
            // Spacing scales with thickness but never goes below MinPenSpacing: thickness 4 gives
            // 1.0, so 1.5 is used, while thickness 12 gives 3.
            float spacing = MathF.Max(MinPenSpacing, _currentPen.Thickness * 0.25f);
            var last = _currentPen.Points[^1];
            if (FarEnough(last, x, y, spacing))
                _currentPen.Points.Add(new PointF(x, y));
        }
    }

    private static bool FarEnough(PointF last, float x, float y, float spacing)
    {
        float dx = x - last.X;
        float dy = y - last.Y;
        // Compares squared distances to avoid a square root; a point exactly at the spacing counts
        // as far enough.
        return dx * dx + dy * dy >= spacing * spacing;
    }

    public void EndStroke()
    {
        EraserIsActive = false;

        if (_eraserPath != null)
        {
            var last = _eraserPath[^1];
            // If the cursor moved at least half a pixel past the last sample, that position is
            // added so the end of the drag is erased too.
            if (FarEnough(last, EraserCursorX, EraserCursorY, 0.5f))
                _eraserPath.Add(new PointF(EraserCursorX, EraserCursorY));
            ApplyEraser(_eraserPath);
            _eraserPath = null;
        }
        else if (_currentPen != null)
        {
            // A tap leaves a single point; duplicating it gives the two-point minimum that
            // LoadStroke and the eraser's splitting also keep.
            if (_currentPen.Points.Count == 1)
                _currentPen.Points.Add(_currentPen.Points[0]);
            else
                Simplify(_currentPen, SimplifyTolerance);
            _currentPen = null;
        }
    }

    /// <summary>
    /// Ramer-Douglas-Peucker: giữ lại những điểm lệch khỏi đoạn nối quá dung sai, bỏ phần còn lại.
    /// Duyệt bằng ngăn xếp, không dùng đệ quy, vì một nét có thể có hàng trăm điểm.
    /// </summary>
    private static void Simplify(AnnotationStroke s, float tolerance)
    {
        var pts = s.Points;
        if (pts.Count < 3) return;

        var keep = new bool[pts.Count];
        keep[0] = keep[^1] = true;
        float tol2 = tolerance * tolerance;

        var stack = new Stack<(int, int)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0)
        {
            var (lo, hi) = stack.Pop();
            float worstDist = 0f;
            int worstIdx = -1;
            for (int i = lo + 1; i < hi; i++)
            {
                float d = SegmentDistance2(pts[i], pts[lo], pts[hi]);
                if (d > worstDist) { worstDist = d; worstIdx = i; }
            }
            // The interior point farthest from segment lo–hi is kept only if its squared distance
            // exceeds tol2 (0.36 for tolerance 0.6), and then both halves are examined. Otherwise
            // every point between lo and hi is dropped, as happens to a collinear middle point at
            // distance 0.
            if (worstIdx >= 0 && worstDist > tol2)
            {
                keep[worstIdx] = true;
                stack.Push((lo, worstIdx));
                stack.Push((worstIdx, hi));
            }
        }

        var kept = new List<PointF>(pts.Count);
        for (int i = 0; i < pts.Count; i++) if (keep[i]) kept.Add(pts[i]);
        // If nothing was removed, the list and the cached path are left untouched.
        if (kept.Count == pts.Count) return;

        pts.Clear();
        pts.AddRange(kept);
        s.InvalidatePath();
    }

    /// <summary>Khoảng cách vuông từ p tới đoạn a–b.</summary>
    private static float SegmentDistance2(PointF p, PointF a, PointF b)
    {
        float vx = b.X - a.X, vy = b.Y - a.Y;
        float len2 = vx * vx + vy * vy;
        // t is the projection of p onto a–b, clamped to [0,1] so the nearest point stays on the
        // segment; a zero-length segment uses t = 0, giving the distance to a. For a=(0,0),
        // b=(10,0) and p=(5,3), t is 0.5 and the result is 9.
        float t = len2 <= 0 ? 0f : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0f, 1f);
        float dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
        return dx * dx + dy * dy;
    }

    public void UpdateEraserCursor(float x, float y)
    {
        EraserCursorX = x;
        EraserCursorY = y;
    }

    // ── Text ──────────────────────────────────────────────────────────────────

    public void AddText(float x, float y, string text)
    {
        var annotation = new AnnotationText
        {
            X = x, Y = y, Text = text,
            Color = PenColor, FontSize = EraserRadius
        };
        _texts.Add(annotation);

        _redoStack.Clear();
        _undoStack.Push((
            () => _texts.Remove(annotation),
            () => _texts.Add(annotation)
        ));
    }

    /// <summary>
    /// Blank text is skipped, and loading records no undo entry.
    /// </summary>
    public void LoadText(SavedText saved)
    {
        if (string.IsNullOrWhiteSpace(saved.Text)) return;
        _texts.Add(new AnnotationText
        {
            X = saved.X, Y = saved.Y, Text = saved.Text,
            Color = Color.FromArgb(saved.Color), FontSize = saved.FontSize
        });
    }

    // ── Stroke erasing ────────────────────────────────────────────────────────

    /// <summary>
    /// Xóa thực sự: các điểm nằm trong bán kính tẩy bị bỏ, phần còn lại của nét
    /// được tách thành các nét mới. Chỉ kiểm tra từng điểm với những nét có
    /// bounding box chạm vùng tẩy.
    /// </summary>
    private void ApplyEraser(List<PointF> eraserPath)
    {
        // Bounding box của toàn bộ tẩy, dùng để cull trước khi kiểm tra từng điểm
        float ex0 = float.MaxValue, ey0 = float.MaxValue, ex1 = float.MinValue, ey1 = float.MinValue;
        foreach (var p in eraserPath)
        {
            ex0 = MathF.Min(ex0, p.X); ey0 = MathF.Min(ey0, p.Y);
            ex1 = MathF.Max(ex1, p.X); ey1 = MathF.Max(ey1, p.Y);
        }
        // Widening the box by the radius makes it cover every circle around the eraser samples, so
        // a stroke whose bounds miss the box cannot have points within reach.
        ex0 -= EraserRadius; ey0 -= EraserRadius;
        ex1 += EraserRadius; ey1 += EraserRadius;

        var removed = new List<AnnotationStroke>();
        var added = new List<AnnotationStroke>();

        foreach (var stroke in _strokes)
        {
            var b = stroke.Bounds;
            if (b.Right < ex0 || b.Left > ex1 || b.Bottom < ey0 || b.Top > ey1)
                continue;

            var keep = new bool[stroke.Points.Count];
            bool touched = false;
            for (int i = 0; i < stroke.Points.Count; i++)
            {
                bool kept = true;
                var pt = stroke.Points[i];
                foreach (var ep in eraserPath)
                {
                    float ddx = pt.X - ep.X, ddy = pt.Y - ep.Y;
                    // A point is erased if it lies within EraserRadius of any sample, boundary
                    // included; only the samples are tested, not the lines between them.
                    if (ddx * ddx + ddy * ddy <= EraserRadius * EraserRadius)
                    {
                        kept = false;
                        touched = true;
                        break;
                    }
                }
                keep[i] = kept;
            }
            if (!touched) continue;

            removed.Add(stroke);
            var run = new List<PointF>();
            // Runs of consecutive kept points become new strokes with the original color and
            // thickness, and runs of one point are dropped: the pattern kept, kept, erased, kept,
            // erased, kept, kept yields strokes from points 0–1 and 5–6, while point 3 disappears.
            for (int i = 0; i < stroke.Points.Count; i++)
            {
                if (keep[i])
                    run.Add(stroke.Points[i]);
                else
                {
                    if (run.Count >= 2) added.Add(CloneStroke(stroke, run));
                    run = new List<PointF>();
                }
            }
            if (run.Count >= 2) added.Add(CloneStroke(stroke, run));
        }

        // Xóa dòng chữ chạm vào bán kính tẩy — dòng chữ là cả đơn vị (không cắt nửa ký tự)
        var removedTexts = new List<AnnotationText>();
        foreach (var t in _texts)
        {
            foreach (var pt in eraserPath)
            {
                float dx = t.X - pt.X, dy = t.Y - pt.Y;
                // A text is removed whole when its anchor X,Y lies within 28 px of any eraser
                // sample.
                if (dx * dx + dy * dy <= 28f * 28f)
                {
                    removedTexts.Add(t);
                    break;
                }
            }
        }

        // An erase that touched nothing leaves no undo entry and keeps the redo stack.
        if (removed.Count == 0 && removedTexts.Count == 0) return;

        var capturedRemoved = removed.ToList();
        var capturedAdded = added.ToList();
        var capturedTexts = removedTexts.ToList();
        _redoStack.Clear();
        // Undo removes the split pieces and appends the original strokes and texts back at the end
        // of their lists; redo applies the same split again.
        _undoStack.Push((
            () =>
            {
                foreach (var s in capturedAdded) _strokes.Remove(s);
                foreach (var s in capturedRemoved) _strokes.Add(s);
                foreach (var t in capturedTexts) _texts.Add(t);
            },
            () =>
            {
                foreach (var s in capturedRemoved) _strokes.Remove(s);
                _strokes.AddRange(capturedAdded);
                foreach (var t in capturedTexts) _texts.Remove(t);
            }
        ));

        // The lists are changed only here, after both loops, because modifying _strokes or _texts
        // while a foreach enumerates them would throw.
        foreach (var s in removed) _strokes.Remove(s);
        _strokes.AddRange(added);
        foreach (var t in removedTexts) _texts.Remove(t);
    }

    private static AnnotationStroke CloneStroke(AnnotationStroke template, List<PointF> points)
    {
        var clone = new AnnotationStroke { Color = template.Color, Thickness = template.Thickness };
        foreach (var p in points) clone.Points.Add(p);
        return clone;
    }

    // ── Load from session ─────────────────────────────────────────────────────

    public void LoadStroke(SavedStroke saved)
    {
        // Saved strokes with fewer than two points are ignored. Each saved point is read with
        // index 0 as X and index 1 as Y, and loading records no undo entry.
        if (saved.Points.Count < 2) return;
        var stroke = new AnnotationStroke
        {
            Color = Color.FromArgb(saved.Color),
            Thickness = saved.Thickness
        };
        foreach (var pt in saved.Points)
            stroke.Points.Add(new PointF(pt[0], pt[1]));
        _strokes.Add(stroke);
    }

    // ── Undo / Redo ───────────────────────────────────────────────────────────

    public void Undo()
    {
        // Any gesture in progress is abandoned first, so a later AddPoint or EndStroke cannot act
        // on state the undo just changed.
        _currentPen = null;
        _eraserPath = null;
        EraserIsActive = false;

        if (_undoStack.Count == 0) return;
        var (undo, redo) = _undoStack.Pop();
        undo();
        // The popped pair moves to the other stack, so Redo can replay it and a later Undo can
        // revert it again.
        _redoStack.Push((undo, redo));
    }

    public void Redo()
    {
        _currentPen = null;
        _eraserPath = null;
        EraserIsActive = false;

        if (_redoStack.Count == 0) return;
        var (undo, redo) = _redoStack.Pop();
        redo();
        _undoStack.Push((undo, redo));
    }

    /// <summary>
    /// Removes content and both history stacks, so Clear itself cannot be undone.
    /// </summary>
    public void Clear()
    {
        _strokes.Clear();
        _texts.Clear();
        _undoStack.Clear();
        _redoStack.Clear();
        _currentPen = null;
        _eraserPath = null;
        EraserIsActive = false;
        IsTextMode = false;
    }
}
