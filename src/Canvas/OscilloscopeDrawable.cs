/*
 * Keeps a sample history for up to six selected pins and draws it as stacked logic-analyser bands.
 * Producers call AddSample or AddAnalogSample, which store values as 0..1023 with times relative
 * to the last Reset. Samples for pins that are not toggled on are dropped. One lock guards the
 * trace list, the name-to-index map, the start time and the color counter. Draw copies the traces
 * and the window under that lock, then renders without holding it. The visible span is the last
 * TimeWindowMs before the newest sample, and ZoomIn/ZoomOut step it through a fixed ladder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas;

/// <summary>
/// Draws stacked oscilloscope traces, one band per pin. Samples are copied under a lock
/// at the start of each Draw() call.
/// </summary>
public class OscilloscopeDrawable : IDrawable
{
    private static readonly Color[] PinColors = new[]
    {
        Color.FromArgb("#58A6FF"),
        Color.FromArgb("#3FB950"),
        Color.FromArgb("#FF8F00"),
        Color.FromArgb("#FF6B6B"),
        Color.FromArgb("#CC66FF"),
        Color.FromArgb("#FFD700"),
    };

    /// <summary>
    /// The zoom ladder in milliseconds.
    /// </summary>
    private static readonly float[] ZoomSteps = new[] { 1_000f, 2_000f, 4_000f, 8_000f, 15_000f, 30_000f, 60_000f };
    /// <summary>
    /// Index 5 is 30_000, which matches the default TimeWindowMs.
    /// </summary>
    private int _zoomIdx = 5;

    /// <summary>
    /// Both lower branches print whole seconds, so 8000 shows "8s" and 30000 shows "30s".
    /// </summary>
    public string ZoomLabel => TimeWindowMs >= 60_000f ? "60s" : TimeWindowMs >= 15_000f ? $"{(int)(TimeWindowMs/1000)}s" : $"{TimeWindowMs/1000f:F0}s";

    /// <summary>
    /// ZoomIn narrows the window and ZoomOut widens it. Each is a no-op at its end of the ladder.
    /// </summary>
    public void ZoomIn()  { if (_zoomIdx > 0) { _zoomIdx--; TimeWindowMs = ZoomSteps[_zoomIdx]; } }
    public void ZoomOut() { if (_zoomIdx < ZoomSteps.Length - 1) { _zoomIdx++; TimeWindowMs = ZoomSteps[_zoomIdx]; } }

    private sealed class PinTrace
    {
        public string PinName;
        public Color  TraceColor;
        public bool   IsAnalog;            // analog pins are labelled 0..1023; others H/L
        /// <summary>
        /// T is milliseconds since _startMs and V is 0..1023, kept in arrival order.
        /// </summary>
        public List<(long T, int V)> Samples = new();

        public PinTrace(string name, Color color, bool analog) { PinName = name; TraceColor = color; IsAnalog = analog; }
    }

    private readonly List<PinTrace>       _traces   = new List<PinTrace>();
    /// <summary>
    /// Maps a pin name to its position in _traces. It must be rewritten whenever the list shifts.
    /// </summary>
    private readonly Dictionary<string, int> _traceIdx = new Dictionary<string, int>();
    private readonly object  _lock       = new object();
    private long _startMs;
    /// <summary>
    /// Keeps counting across toggles, so a pin that is removed and re-added may get a different
    /// color. Only Clear resets it.
    /// </summary>
    private int  _colorIdx;

    /// <summary>Records a digital level as 0 (low) or 1023 (high).</summary>
    public void AddSample(string pinName, bool high, long nowMs) => AddValueSample(pinName, high ? 1023 : 0, nowMs);

    /// <summary>Records an analog value, clamped to 0..1023.</summary>
    public void AddAnalogSample(string pinName, int value, long nowMs) => AddValueSample(pinName, Math.Clamp(value, 0, 1023), nowMs);

    /// <summary>Symbolic names of the currently traced pins.</summary>
    public IReadOnlyList<string> ActivePins
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        get { lock (_lock) return _traces.Select(t => t.PinName).ToList(); }
    }

    public int MaxSamples { get; set; } = 2000;
    public float TimeWindowMs { get; set; } = 30_000f;

    // ── Public API ──────────────────────────────────────────────────────────

    public void Reset(long startMs)
    {
        lock (_lock)
        {
            _startMs = startMs;
            // Keeps the selected pins and their colors but empties their history.
            foreach (var t in _traces) t.Samples.Clear();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Unlike Reset, this also removes every pin and restarts the color cycle.
            _startMs  = 0;
            _colorIdx = 0;
            _traces.Clear();
            _traceIdx.Clear();
        }
    }

    public void TogglePin(string pinName)
    {
        lock (_lock)
        {
            if (_traceIdx.TryGetValue(pinName, out int idx))
            {
                // Removing a trace shifts the later ones down, so the loop below renumbers them.
                // For example, D2, D3, A0 at 0, 1, 2 becomes D2, A0 at 0, 1.
                _traces.RemoveAt(idx);
                _traceIdx.Remove(pinName);
                for (int i = 0; i < _traces.Count; i++)
                    _traceIdx[_traces[i].PinName] = i;
            }
            else if (_traces.Count < 6)
            {
                // A seventh pin is ignored. Colors cycle through the six entries.
                var col = PinColors[_colorIdx++ % PinColors.Length];
                // "A0" counts as analog, while "A10" and "AREF" do not.
                bool analog = pinName.StartsWith("A", StringComparison.OrdinalIgnoreCase) && pinName.Length <= 2;
                _traceIdx[pinName] = _traces.Count;
                _traces.Add(new PinTrace(pinName, col, analog));
            }
        }
    }

    public bool  IsPinActive(string pinName) { lock (_lock) return _traceIdx.ContainsKey(pinName); }

    public Color? PinColor(string pinName)
    {
        lock (_lock) return _traceIdx.TryGetValue(pinName, out int i) ? _traces[i].TraceColor : null;
    }

    private void AddValueSample(string pinName, int value, long nowMs)
    {
        lock (_lock)
        {
            if (!_traceIdx.TryGetValue(pinName, out int idx)) return;
            var trace = _traces[idx];
            trace.Samples.Add((nowMs - _startMs, value));
            // Once the cap is exceeded, each new sample drops the oldest one.
            if (trace.Samples.Count > MaxSamples)
                trace.Samples.RemoveAt(0);
        }
    }

    // ── IDrawable ─────────────────────────────────────────────────────────────

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float W = dirtyRect.Width;
        float H = dirtyRect.Height;

        canvas.FillColor = Color.FromArgb("#010C29");
        canvas.FillRectangle(dirtyRect);

        // Snapshot under lock
        List<PinTrace> traces;
        float          timeWin;
        lock (_lock)
        {
            // Deep-ish copy so we don't hold the lock while drawing
            traces   = _traces.Select(t => new PinTrace(t.PinName, t.TraceColor, t.IsAnalog)
                                { Samples = new List<(long,int)>(t.Samples) }).ToList();
            timeWin  = TimeWindowMs;
        }

        // With no pins selected, a centered prompt is drawn in place of any traces.
        if (traces.Count == 0)
        {
            canvas.FontColor = Color.FromArgb("#4A5568");
            canvas.FontSize  = 13;
            canvas.DrawString("اختر دبوساً من القائمة لعرض الموجة",
                              W / 2, H / 2, HorizontalAlignment.Center);
            return;
        }

        int   n          = traces.Count;
        float traceH     = H / n;
        float labelW     = 42;
        // Leaves a 42 px label column and a 6 px right margin.
        float plotW      = W - labelW - 6;

        // maxT is the newest sample time across all pins, raised to at least one window. With a
        // 30000 ms window, a newest sample at 45000 gives tMin = 15000. A newest sample at 10000
        // gives tMin = 0, so data grows from the left.
        long maxT = traces.SelectMany(t => t.Samples).Select(s => s.T)
                          .DefaultIfEmpty((long)timeWin).Max();
        if (maxT < (long)timeWin) maxT = (long)timeWin;
        long tMin = maxT - (long)timeWin;

        // Gridlines
        canvas.StrokeColor = Color.FromArgb("#1C2533");
        canvas.StrokeSize  = 1f;
        canvas.StrokeDashPattern = null;
        // Quarter divisions line up with the five time labels drawn at the end.
        for (int g = 0; g <= 4; g++)
        {
            float gx = labelW + plotW * g / 4f;
            canvas.DrawLine(gx, 0, gx, H);
        }

        for (int ti = 0; ti < n; ti++)
        {
            var        tr      = traces[ti];
            float      bandH   = traceH;
            float      yHigh   = ti * bandH;
            // Level 1023 sits 18% down the band, 0 sits 78% down, and the name is centered at 50%.
            float      yMidA   = yHigh + bandH * 0.18f;
            float      yLow    = yHigh + bandH * 0.78f;
            float      yBase   = yHigh + bandH / 2f;

            // Band separator
            if (ti > 0)
            {
                canvas.StrokeColor = Color.FromArgb("#1C2533");
                canvas.StrokeSize  = 1f;
                canvas.DrawLine(0, yHigh, W, yHigh);
            }

            // Label
            canvas.FontColor = tr.TraceColor;
            canvas.FontSize  = 10f;
            canvas.DrawString(tr.PinName, 2, yBase - 5, labelW - 4, 14,
                              HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // Range labels: high = 'H', low = 'L'; analog shows the 0..1023 range.
            canvas.FontColor = Color.FromArgb("#3A4A5A");
            canvas.FontSize  = 8f;
            if (tr.IsAnalog)
            {
                canvas.DrawString("1023", 2, yMidA - 4, labelW - 4, 10,
                                  HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
                canvas.DrawString("0",    2, yLow  - 4, labelW - 4, 10,
                                  HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            }
            else
            {
                canvas.DrawString("H", 2, yMidA - 4, labelW - 4, 10,
                                  HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
                canvas.DrawString("L", 2, yLow  - 4, labelW - 4, 10,
                                  HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            }

            // Pins with no samples still show their labels.
            if (tr.Samples.Count == 0) continue;

            // Trace path
            canvas.StrokeColor = tr.TraceColor;
            canvas.StrokeSize  = 2f;
            var path = new Microsoft.Maui.Graphics.PathF();
            bool first = true;
            float prevDrawnX = labelW;
            float prevDrawnY = yLow;
            // The Y level is held from the previous sample until the next sample's X, where it
            // jumps, so the trace draws square steps like a logic analyser instead of slopes.
            const float edgeEps = 0.5f; // draw a vertical step only when the level changes
            foreach (var (T, V) in tr.Samples)
            {
                if (T < tMin) continue;
                // Samples older than tMin were skipped above; the clamp pins the rest inside the
                // plot.
                float sx = labelW + plotW * Math.Clamp((T - tMin) / timeWin, 0f, 1f);
                // In a 100 px band at the top, V = 0 maps to y = 78, V = 1023 to y = 18, and V =
                // 512 to about 48.
                float sy = yLow - (V / 1023f) * (yLow - yMidA);
                if (first)
                {
                    path.MoveTo(sx, sy);
                    first = false;
                }
                else
                {
                    // A level change draws a horizontal run followed by a vertical edge; an
                    // unchanged level draws only the run.
                    if (Math.Abs(sy - prevDrawnY) > edgeEps)
                        path.LineTo(sx, prevDrawnY);
                    path.LineTo(sx, sy);
                }
                prevDrawnX = sx;
                prevDrawnY = sy;
            }
            // Holds the last level out to the right edge.
            if (!first) path.LineTo(labelW + plotW, prevDrawnY);
            canvas.DrawPath(path);

            // Dot at head
            if (!first)
            {
                canvas.FillColor = tr.TraceColor;
                // The dot marks the last sample, not the right edge.
                canvas.FillCircle(prevDrawnX, prevDrawnY, 4f);
            }

            // Current analog value next to the head dot.
            if (!first && tr.IsAnalog && tr.Samples.Count > 0)
            {
                // Samples are in time order, so the last one is the head drawn above.
                int latest = tr.Samples[^1].V;
                canvas.FontColor = tr.TraceColor;
                canvas.FontSize  = 8;
                canvas.DrawString(latest.ToString(), prevDrawnX + 6, prevDrawnY - 8, 36, 12,
                    HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            }
        }

        // Time axis labels
        canvas.FontColor = Color.FromArgb("#4A5568");
        canvas.FontSize  = 8f;
        for (int ti = 0; ti <= 4; ti++)
        {
            float  tx    = labelW + plotW * ti / 4f;
            // With tMin = 15000 and a 30000 ms window, the labels read 15.0s, 22.5s, 30.0s, 37.5s
            // and 45.0s.
            long   tLabel = tMin + (long)(timeWin * ti / 4);
            string timeStr = tLabel >= 0 ? $"{tLabel / 1000f:F1}s" : "";
            canvas.DrawString(timeStr, tx - 16, H - 12, 32, 12,
                              HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }
    }
}
