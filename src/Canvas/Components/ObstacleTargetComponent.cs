using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Obstacle target for distance sensors.
/// A background box with an IR (black/white) toggle button at the
/// top-right, a small near/far sensor window on the left, and a big
/// centred cm reading.
/// </summary>
public class ObstacleTargetComponent : CanvasComponent
{
    public readonly ObstacleTarget Model;

    /// <summary>
    /// The toggle is a square. Both drawing and HitColorToggle use this size, so changing it moves
    /// the hit area along with the button.
    /// </summary>
    private const float ToggleBtnSize = 15f;

    public ObstacleTargetComponent(ObstacleTarget model, float x = 400, float y = 200)
    {
        Model = model; Label = "Obstacle";
        W = 70; H = 84; X = x; Y = y;
    }

    protected override void UpdatePinPositions() { } // no pins

    // IR toggle button rect on the face — top-right inset.
    private float ToggleBtnX => X + W - ToggleBtnSize - 4;
    /// <summary>
    /// This matches the drawn button rectangle exactly, so taps test the same area that is painted.
    /// </summary>
    private float ToggleBtnY => Y + 8 + 1;

    /// <summary>True if (x,y) lands on the black/white IR toggle button.</summary>
    public bool HitColorToggle(float x, float y) =>
        x >= ToggleBtnX && x <= ToggleBtnX + ToggleBtnSize &&
        y >= ToggleBtnY && y <= ToggleBtnY + ToggleBtnSize;

    // Sonar pulse: concentric arcs fanning out and fading off the left
    // sensor — one arc per 13px radius step, innermost brightest,
    // outermost faintest.
    private static void DrawSonarArcs(ICanvas cv, float wallX, float wallCY, float strength)
    {
        // Below 2% strength the arcs would be almost invisible, so none are drawn.
        if (strength < 0.02f) return;
        Color c = Color.FromArgb("#44DDDD");
        for (int i = 1; i <= 5; i++)
        {
            // Radii step by 13 px: 21, 34, 47, 60, 73. Alpha is strength × 0.65 / i, so at full
            // strength it falls from 0.65 to 0.13.
            float r = 8f + i * 13f;
            float alpha = strength * (0.65f / i); // farther = fainter
            cv.StrokeColor = c.WithAlpha(alpha);
            // Stroke width runs 2.8, 1.4, about 0.93, 0.7 and 0.56.
            cv.StrokeSize = 2f / i * 1.4f; // farther = thinner
            // 180° arc centred on the wall, left half only
            cv.DrawArc(wallX - r, wallCY - r, r * 2, r * 2, 90, 270, false, false);
        }
    }

    public override void Draw(ICanvas cv)
    {
        bool near = Model.IsNear;
        bool refl = Model.IsReflective;
        int cm = Model.DistanceCm;

        float pad = 6f;
        float faceY = Y + pad;            // face top
        // The face leaves pad above it and 2 × pad below it, and the label is drawn under H. With
        // H = 84 the face is 66 px tall.
        float faceH = H - 3 * pad;        // face height
        float faceX = X;                  // sensor window is at the left edge
        float faceW = W;

        // ── Sonar pulse: arcs fanning from the left sensor window ────────
        // Strength rises with closeness.
        float alertStrength = near ? 0.9f : System.Math.Max(0, 1f - cm / 120f);
        float wallCY = faceY + faceH / 2;
        // The arcs are drawn before the face so the face covers their right side. Only the part
        // left of the block shows.
        DrawSonarArcs(cv, X, wallCY, alertStrength);

        // Near glow — whole-block tint
        if (near)
        {
            // This uses an ARGB string with a low alpha (0x18), so it is a faint red tint drawn
            // under the face.
            cv.FillColor = Color.FromArgb("#18FF4444");
            cv.FillRoundedRectangle(X - 5, faceY - 4, W + 10, faceH + 8, 9);
        }

        // ── Background (dark, or white when IR-reflective) ───────────────
        string bg = refl ? "#CDCDCD" : "#1E1E1E";
        cv.FillColor = Color.FromArgb(bg);
        cv.FillRoundedRectangle(faceX, faceY, faceW, faceH, 5);

        // Decorative horizontal detail lines
        cv.StrokeSize = 0.6f;
        cv.StrokeColor = refl ? Color.FromArgb("#B0B0B0") : Color.FromArgb("#363636");
        for (int i = 1; i <= 4; i++)
        {
            float ly = faceY + i * (faceH / 5);
            cv.DrawLine(faceX + 5, ly, faceX + faceW - 5, ly);
        }
        // One vertical detail line
        cv.DrawLine(faceX + faceW / 2, faceY + 5, faceX + faceW / 2, faceY + faceH - 5);

        // ── Border (red glow when near) ───────────────────────────────────
        cv.StrokeColor = near ? Color.FromArgb("#FF4444") : Color.FromArgb("#484848");
        cv.StrokeSize = 1.8f;
        cv.DrawRoundedRectangle(faceX, faceY, faceW, faceH, 5);

        // ── Near/far sensor window (red when near) ────────────────────────
        Color sensorColor = near ? Color.FromArgb("#FF4444") : Color.FromArgb("#44DDDD");
        cv.FillColor = sensorColor.WithAlpha(0.16f);
        cv.FillRoundedRectangle(faceX, faceY, 9, faceH, 5);
        cv.StrokeColor = sensorColor.WithAlpha(0.5f);
        cv.StrokeSize = 1f;
        cv.DrawLine(faceX + 9, faceY + 4, faceX + 9, faceY + faceH - 4);
        cv.FillColor = sensorColor.WithAlpha(0.65f);
        for (int i = 1; i <= 4; i++)
            cv.FillEllipse(faceX + 2.5f, faceY + i * (faceH / 5) - 2.5f, 5, 5);

        // ── Big cm readout ────────────────────────────────────────────────
        float bw = 12f;
        float bx = faceX + bw;
        float bww = faceW - bw * 2;
        // The 28 px readout box is vertically centred on the face: 14 above and 14 below its
        // middle.
        float by = faceY + faceH / 2 - 14f;
        cv.FillColor = Color.FromArgb("#0A0A0A");
        cv.FillRoundedRectangle(bx, by, bww, 28, 5);
        cv.StrokeColor = sensorColor.WithAlpha(0.65f);
        cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(bx, by, bww, 28, 5);
        cv.FontColor = sensorColor; cv.FontSize = 13;
        // The number fills the top 18 px of the box. The "cm" text starts at +16 and overlaps it
        // slightly.
        cv.DrawString(cm.ToString(), bx, by, bww, 18,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontSize = 7; cv.FontColor = sensorColor.WithAlpha(0.7f);
        cv.DrawString("cm", bx, by + 16, bww, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Black/White IR toggle button at the top-right ─────────────────
        float bx2 = ToggleBtnX;
        float by2 = ToggleBtnY;
        float bs = ToggleBtnSize;
        cv.FillColor = refl ? Colors.White : Colors.Black;
        cv.FillRoundedRectangle(bx2, by2, bs, bs, 3);
        cv.StrokeColor = refl ? Color.FromArgb("#AAAAAA") : Color.FromArgb("#555555");
        cv.StrokeSize = 1f;
        cv.DrawRoundedRectangle(bx2, by2, bs, bs, 3);
        cv.FontColor = refl ? Colors.Black : Colors.White;
        cv.FontSize = 7; cv.DrawString(refl ? "W" : "B", bx2, by2, bs, bs,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        // Small "IR" label under the button
        cv.FontColor = refl ? Color.FromArgb("#44DDDD") : Color.FromArgb("#666666");
        cv.FontSize = 5.5f;
        cv.DrawString("IR", bx2 - 1, by2 + bs, bs + 2, 9,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Direction cue ↔ ───────────────────────────────────────────────
        cv.FontColor = refl ? Color.FromArgb("#777777") : Color.FromArgb("#444444");
        cv.FontSize = 9;
        cv.DrawString("↔", X, faceY + faceH - 13, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // ── Label ─────────────────────────────────────────────────────────
        cv.FontColor = Color.FromArgb("#8B949E"); cv.FontSize = 7.5f;
        // The label is drawn below H and so outside the component bounds. Hit tests on the bounds
        // do not cover it.
        cv.DrawString("📏 Obstacle", X, Y + H + 2, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }

    public override void DrawSchematic(ICanvas cv)
    {
        float fw = W * 0.6f, fh = H * 0.5f;
        float fx = X + W * 0.2f, fy = Y + H * 0.15f;
        cv.FillColor = Colors.White;
        cv.FillRectangle(fx, fy, fw, fh);
        cv.StrokeColor = Colors.Black; cv.StrokeSize = 1.5f;
        cv.DrawRectangle(fx, fy, fw, fh);
        cv.FontColor = Colors.Black; cv.FontSize = 9;
        cv.DrawString("OBJ", fx, fy, fw, fh,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.FontColor = Colors.DimGray; cv.FontSize = 7;
        // The schematic shows the distance as text only. It has no arcs or near state.
        cv.DrawString($"{Model.DistanceCm} cm", X, Y + H + 2, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Top);
    }

    public override void ApplySchematicPinPositions() { } // no pins
}
