/*
 * Draws an animated backdrop of randomly generated polylines with glowing pulses running along
 * them. Draw rebuilds the layout through Build whenever the canvas size changes by more than a
 * pixel. Each rebuild also clears every pulse and schedules the first spawn 0.2 s later. Step is
 * called separately with elapsed seconds; it spawns pulses on a randomized timer and moves them
 * forward. Positions along a trace come from At, which searches the trace's cumulative lengths.
 * Build uses its own fixed seed, so the same size always yields the same layout.
 */
using CylaRex.Helpers;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas;

/// <summary>
/// Decorative backdrop: a sparse, schematic-like network of right-angle signal traces
/// with slow pulses flowing along them, spawning and fading away.
/// The layout is built once (and rebuilt only on resize); Step advances the pulses.
/// </summary>
public class LiveCircuitDrawable : IDrawable
{
    /// <summary>
    /// Pts are the polyline corners. Cum[i] is the path length from Pts[0] to Pts[i], with Cum[0] =
    /// 0. Length equals the last Cum entry, and Path is the same polyline ready for stroking.
    /// </summary>
    private sealed class Trace
    {
        public PointF[] Pts     = Array.Empty<PointF>();
        public float[]  Cum     = Array.Empty<float>();
        public float    Length;
        public PathF?   Path;
    }

    private sealed class Pulse
    {
        public Trace T   = null!;
        public float S;            // distance travelled, in pixels
        public float Speed;        // px / s
        public Color Color = Theme.Teal;
    }

    private readonly List<Trace>  _traces = new List<Trace>();
    private readonly List<Pulse>  _pulses = new List<Pulse>();
    /// <summary>
    /// Fixed seed 7, kept apart from Build's fresh Random(11), so spawning pulses never changes the
    /// layout.
    /// </summary>
    private readonly Random       _rng    = new Random(7);
    private SizeF _size;
    /// <summary>
    /// Seconds until the next spawn. While six pulses are alive it keeps going negative, so a new
    /// pulse spawns on the first Step after one is removed.
    /// </summary>
    private float _spawnIn = 0f;

    /// <summary>Advance the pulses by <paramref name="dt"/> seconds.</summary>
    public void Step(float dt)
    {
        // No layout exists until the first Draw has called Build.
        if (_traces.Count == 0) return;
        _spawnIn -= dt;
        if (_spawnIn <= 0 && _pulses.Count < 6)
        {
            var t = _traces[_rng.Next(_traces.Count)];
            _pulses.Add(new Pulse
            {
                T     = t,
                S     = 0f,
                Speed = 70f + (float)_rng.NextDouble() * 60f,
                Color = (_rng.NextDouble() < 0.18) ? Theme.Copper : Theme.Teal,
            });
            // The next spawn comes 0.55 to 1.45 s later.
            _spawnIn = 0.55f + (float)_rng.NextDouble() * 0.9f;
        }
        // Iterates backwards so RemoveAt does not skip the following pulse.
        for (var i = _pulses.Count - 1; i >= 0; i--)
        {
            var p = _pulses[i];
            p.S += p.Speed * dt;
            // A pulse is removed only 60 px past the end, which is longer than the 56 px tail, so
            // the tail fully runs off first. For example, on a 300 px trace the pulse goes once S
            // exceeds 360.
            if (p.S - 60f > p.T.Length) _pulses.RemoveAt(i);
        }
    }

    public void Draw(ICanvas cv, RectF r)
    {
        if (r.Width < 10 || r.Height < 10) return;
        // The 1 px tolerance avoids rebuilding, and so wiping all pulses, on sub-pixel size
        // jitter.
        if (Math.Abs(r.Width - _size.Width) > 1f || Math.Abs(r.Height - _size.Height) > 1f)
        {
            _size = new SizeF(r.Width, r.Height);
            Build(r);
        }

        // Static grid of traces, drawn solid.
        cv.StrokeLineCap  = LineCap.Round;
        cv.StrokeLineJoin = LineJoin.Round;
        cv.StrokeColor    = Theme.TraceLine.WithAlpha(0.42f);
        cv.StrokeSize     = 1.6f;
        foreach (var t in _traces) cv.DrawPath(t.Path!);

        // A small node at every trace endpoint.
        cv.FillColor = Theme.TraceLine.WithAlpha(0.55f);
        foreach (var t in _traces) { cv.FillCircle(t.Pts[0], 2.6f); cv.FillCircle(t.Pts[^1], 2.6f); }

        // Tailed pulses, with a bright leading head.
        const float tail = 56f;
        foreach (var p in _pulses)
        {
            const int segs = 10;
            for (var i = 0; i < segs; i++)
            {
                // The tail is cut into 10 slices of 5.6 px. For example, with S = 20 and i = 3,
                // the slice spans 3.2 to 8.8 px. Slices wholly off the trace are skipped and
                // partial ones are clamped. Alpha fades from 0.55 at the head to 0.055 at the end
                // of the tail.
                var s0 = p.S - tail * (i + 1) / segs;
                var s1 = p.S - tail * i       / segs;
                if (s1 < 0 || s0 > p.T.Length) continue;
                var a = At(p.T, Math.Max(0f, s0));
                var b = At(p.T, Math.Min(p.T.Length, s1));
                cv.StrokeColor = p.Color.WithAlpha(0.55f * (1f - i / (float)segs));
                cv.StrokeSize  = 2.4f;
                cv.DrawLine(a, b);
            }
            // Past the end of the trace, only the fading tail is drawn.
            if (p.S <= p.T.Length)
            {
                var head = At(p.T, p.S);
                cv.FillColor = p.Color.WithAlpha(0.18f); cv.FillCircle(head, 7f);
                cv.FillColor = p.Color.WithAlpha(0.85f); cv.FillCircle(head, 2.4f);
            }
        }
    }

    /// <summary>
    /// Scans for the first segment whose cumulative end reaches s, capped at the last segment, then
    /// interpolates linearly. With Cum {0, 72, 120} and s = 100, this gives i = 2 and u = 28/48 ≈
    /// 0.58. A zero-length segment yields u = 0.
    /// </summary>
    private static PointF At(Trace t, float s)
    {
        var i = 1;
        while (i < t.Cum.Length - 1 && t.Cum[i] < s) i++;
        var segLen = t.Cum[i] - t.Cum[i - 1];
        var u = segLen <= 0 ? 0f : (s - t.Cum[i - 1]) / segLen;
        var a = t.Pts[i - 1]; var b = t.Pts[i];
        return new PointF(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
    }

    private void Build(RectF r)
    {
        foreach (var t in _traces) t.Path?.Dispose();
        _traces.Clear(); _pulses.Clear();

        var rng = new Random(11);
        // One trace per 26000 px², clamped to 10..34. For 800×600 that is 480000/26000 ≈ 18.
        var count = Math.Clamp((int)((r.Width * r.Height) / 26000f), 10, 34);
        var g = 24f;

        for (var k = 0; k < count; k++)
        {
            var pts  = new List<PointF>();
            // Start points snap to the 24 px grid.
            var x    = (float)Math.Round(rng.NextDouble() * r.Width  / g) * g;
            var yPos = (float)Math.Round(rng.NextDouble() * r.Height / g) * g;
            pts.Add(new PointF(x, yPos));

            var horiz = rng.NextDouble() < 0.6;
            // Each of the 2–4 legs adds two points: a straight run of 3–11 cells along the current
            // axis, then a diagonal jog of 1–2 cells. The axis then flips, giving 5–9 points per
            // trace.
            var segs  = 2 + rng.Next(3);
            for (var s = 0; s < segs; s++)
            {
                var len = g * (3 + rng.Next(9));
                var sgn = rng.NextDouble() < 0.5 ? -1 : 1;
                if (horiz) x  += sgn * len; else yPos += sgn * len; pts.Add(new PointF(x, yPos));
                var turn = g * (1 + rng.Next(2));
                var sgn2 = rng.NextDouble() < 0.5 ? -1 : 1;
                if (horiz) { x += sgn * turn; yPos += sgn2 * turn; } else { yPos += sgn * turn; x += sgn2 * turn; }
                pts.Add(new PointF(x, yPos));
                horiz = !horiz;
            }

            var trace = new Trace { Pts = pts.ToArray(), Cum = new float[pts.Count] };
            // A diagonal jog of one cell adds 24√2 ≈ 33.9 px.
            for (var i = 1; i < pts.Count; i++)
                trace.Cum[i] = trace.Cum[i - 1] + MathF.Sqrt(MathF.Pow(pts[i].X - pts[i - 1].X, 2) + MathF.Pow(pts[i].Y - pts[i - 1].Y, 2));
            trace.Length = trace.Cum[^1];

            var path = new PathF(trace.Pts[0]);
            for (var i = 1; i < trace.Pts.Length; i++) path.LineTo(trace.Pts[i]);
            trace.Path = path;
            _traces.Add(trace);
        }

        _spawnIn = 0.2f;
    }
}
