/*
 * Draws a three-pin infrared sensor on the canvas and keeps its pin hotspots in step with the
 * component's position. The constructor sizes the body and then builds the VCC, GND and OUT pins
 * from X, Y, W and H. UpdatePinPositions rewrites those same coordinates by list index. Draw reads
 * the model's IsDetecting once per frame and uses it to pick the LED, emission, RX and OUT strip
 * colours, then layers the pins, the corner drag handle and the name label on top. The schematic
 * view hands off to shared base helpers.
 */
using CylaRex.Models;
using CylaRex.Models.Components;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components
{
    /// <summary>
    /// Infrared Tx/Rx sensor — 3-pin (VCC, GND, OUT).
    /// While detecting: Tx LED glows blue with emission rays and the Rx ring turns red.
    /// Includes an IR emission arc beside the body while detecting.
    /// </summary>
    public class InfraredComponent : CanvasComponent
    {
        public readonly InfraredSensor Model;

        public InfraredComponent(InfraredSensor model, float x = 300, float y = 200)
        {
            Model = model;
            Label = "IR Sensor";
            W = 68; H = 58;
            X = x; Y = y;
            // BuildPins must run after W, H, X and Y are set, because every pin coordinate comes
            // from them; with W=68, VCC lands at X+13.6 and GND at X+54.4 on the top edge, and OUT
            // at X+34 on the bottom edge.
            BuildPins();
        }

        // ── Drag handle (body corner) ─────────────────────────────────
        private float DragHandleCX => X + W - 7f;
        private float DragHandleCY => Y + H - 7f;

        public override bool HitDragHandle(float x, float y)
        {
            // The hit area is a circle of radius 10 around the handle centre, compared in squared
            // form so no square root is needed. It reaches the corners of the 14×14 handle panel:
            // the body's bottom-right corner gives dx=dy=7, and 49+49=98 ≤ 100, so it counts as a
            // hit.
            float dx = x - DragHandleCX, dy = y - DragHandleCY;
            return dx * dx + dy * dy <= 10f * 10f;
        }

        private void BuildPins()
        {
            Pins.Clear();
            // VCC: top, left-of-centre
            Pins.Add(new PinPoint { PinName = "VCC",  Role = PinRole.Power,
                ModelPin = Model.VCC,  CanvasX = X + W * 0.2f,  CanvasY = Y });
            // GND: top, right-of-centre
            Pins.Add(new PinPoint { PinName = "GND",  Role = PinRole.Ground,
                ModelPin = Model.GND,  CanvasX = X + W * 0.8f,  CanvasY = Y });
            // OUT: bottom, centre
            Pins.Add(new PinPoint { PinName = "OUT",  Role = PinRole.Digital,
                ModelPin = Model.OUT,  CanvasX = X + W / 2f, CanvasY = Y + H });
        }

        protected override void UpdatePinPositions()
        {
            // Pins are addressed by index, so this relies on BuildPins adding them in the order
            // VCC, GND, OUT. These formulas must stay identical to BuildPins, or the hotspots will
            // drift from where the pins were first placed.
            if (Pins.Count < 3) return;
            Pins[0].CanvasX = X + W * 0.2f;  Pins[0].CanvasY = Y;
            Pins[1].CanvasX = X + W * 0.8f;  Pins[1].CanvasY = Y;
            Pins[2].CanvasX = X + W / 2f;    Pins[2].CanvasY = Y + H;
        }

        public override void Draw(ICanvas cv)
        {
            // IsDetecting is read once so that every element in this frame uses the same state;
            // txActive is simply the same value under another name.
            bool detecting = Model.IsDetecting;

            bool txActive = detecting;

            // Body
            cv.FillColor = Color.FromArgb("#050810");
            // The first fill, offset by 3 px, is a drop shadow. The second fill is the body
            // itself, and the lighter half-height fill shades its top half.
            cv.FillRoundedRectangle(X + 3, Y + 3, W, H, 7f);
            cv.FillColor = Color.FromArgb("#0F1E30");
            cv.FillRoundedRectangle(X, Y, W, H, 7f);
            cv.FillColor = Color.FromArgb("#142540");
            cv.FillRoundedRectangle(X + 1, Y + 1, W - 2, H * 0.5f, 6f);
            cv.StrokeColor = Color.FromArgb("#1E3A5A");
            cv.StrokeSize  = 1f;
            cv.DrawRoundedRectangle(X, Y, W, H, 7f);

            // Emission arcs left of the body (while detecting)
            if (txActive)
            {
                cv.FillColor = Color.FromArgb("#22FF4444");
                cv.FillRoundedRectangle(X - 18f, Y + 18f, 18f, 22f, 4f);
                // Three lines fan out from the body's left edge, each ending farther left and
                // lower than the last. Each is fainter by 1/q, so the opacity goes 0.35, 0.175,
                // then about 0.12.
                for (int q = 1; q <= 3; q++)
                {
                    cv.StrokeColor = Color.FromArgb("#FF4444").WithAlpha(0.35f / q);
                    cv.StrokeSize  = 1f;
                    cv.DrawLine(X, Y + 22f, X - 14 * q, Y + 18 + q * 4);
                }
            }

            // Tx LED (left)
            float txX = X + W * 0.28f, ledY = Y + 20f, ledR = 10f;
            // The Tx lens is centred at 28% of the width, which is X+19.04 for W=68, with radius
            // 10, so its left edge sits about 9 px inside the body. The small white ellipse adds a
            // highlight to the lens's upper left.
            cv.FillColor = txActive ? Color.FromArgb("#4488FF").WithAlpha(0.8f) : Color.FromArgb("#1A2A4A");
            cv.FillEllipse(txX - ledR, ledY - ledR, ledR * 2, ledR * 2);
            cv.StrokeColor = Color.FromArgb("#4488FF");
            cv.StrokeSize  = 1.5f;
            cv.DrawEllipse(txX - ledR, ledY - ledR, ledR * 2, ledR * 2);
            cv.FillColor = Colors.White.WithAlpha(0.35f);
            cv.FillEllipse(txX - ledR * 0.5f, ledY - ledR * 0.75f, ledR * 0.55f, ledR * 0.5f);

            // Emission rays from Tx
            if (txActive)
            {
                cv.StrokeColor = Color.FromArgb("#4488FF").WithAlpha(0.55f);
                cv.StrokeSize  = 1f;
                // q runs from −1 to 1, giving three rays. They start 4 px apart at the lens's left
                // edge and end 6 px apart, 10 px further left, so they spread outward.
                for (int q = -1; q <= 1; q++)
                    cv.DrawLine(txX - ledR, ledY + q * 4, txX - ledR - 10, ledY + q * 6);
            }

            // Rx LED (right): idle = grey ring; detecting = red ring
            float rxX = X + W * 0.72f, rxY = Y + 20f, rxR = 10f;
            // The Rx lens mirrors the Tx lens at 72% of the width. Only its fill, ring, highlight
            // alpha and label colour change with detection.
            cv.FillColor = txActive ? Color.FromArgb("#2A0A0A") : Color.FromArgb("#1A1A1A");
            cv.FillEllipse(rxX - rxR, rxY - rxR, rxR * 2, rxR * 2);
            cv.StrokeColor = txActive
                ? Color.FromArgb("#FF4444")
                : Color.FromArgb("#444444");
            cv.StrokeSize = 1.5f;
            cv.DrawEllipse(rxX - rxR, rxY - rxR, rxR * 2, rxR * 2);
            cv.FillColor = Colors.White.WithAlpha(txActive ? 0.2f : 0.08f);
            cv.FillEllipse(rxX - rxR * 0.5f, rxY - rxR * 0.75f, rxR * 0.5f, rxR * 0.45f);

            // LED labels below lenses
            cv.FontColor = Color.FromArgb("#5577AA");
            cv.FontSize  = 5.5f;
            cv.DrawString("TX", txX - ledR, ledY + ledR + 2, ledR * 2, 9, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            cv.FontColor = txActive ? Color.FromArgb("#FF4444") : Color.FromArgb("#444444");
            cv.DrawString("RX", rxX - rxR, rxY + rxR + 2, rxR * 2, 9, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // OUT readout (bottom strip above pins)
            string outText = detecting ? "OUT LOW" : "OUT HIGH";
            // The strip reads OUT LOW while detecting and OUT HIGH otherwise. It ends 2 px above
            // the bottom edge, where the OUT pin sits.
            cv.FillColor = detecting
                ? Color.FromArgb("#3A1010") : Color.FromArgb("#102030");
            cv.FillRoundedRectangle(X + 4, Y + H - 14, W - 8, 12, 4f);
            cv.FontColor = detecting ? Color.FromArgb("#FF4444") : Color.FromArgb("#4488FF");
            cv.FontSize  = 6.5f;
            cv.DrawString(outText, X + 4, Y + H - 14, W - 8, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // Pins (top)
            DrawTopPins(cv);

            // Drag handle
            DrawDragHandle(cv);

            // Block label
            cv.FontColor = Color.FromArgb("#8B949E");
            cv.FontSize  = 8;
            // The block label is drawn 4 px below the body, outside the W×H bounds.
            cv.DrawString(Label, X, Y + H + 4, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }

        /// <summary>Two rows of three dots in a small panel at the drag handle corner.</summary>
        private void DrawDragHandle(ICanvas cv)
        {
            float hx = DragHandleCX, hy = DragHandleCY;
            // The panel covers the body's bottom-right 14×14 square and overlaps the right end of
            // the OUT strip. Draw calls this after the strip, so the handle stays on top.
            cv.FillColor = Color.FromArgb("#4488FF").WithAlpha(0.18f);
            cv.FillRoundedRectangle(hx - 7, hy - 7, 14, 14, 3f);
            cv.FillColor = Color.FromArgb("#4488FF").WithAlpha(0.65f);
            // dr is the dot radius, so each dot is 3.2 px across; the six dots sit on a 4 px grid
            // in two rows of three.
            const float dr = 1.6f;
            for (int row = 0; row < 2; row++)
                for (int di = 0; di < 3; di++)
                    cv.FillEllipse(hx - 4 + di * 4, hy - 2.5f + row * 4, dr * 2, dr * 2);
        }

        private void DrawTopPins(ICanvas cv)
        {
            foreach (var pin in Pins)
            {
                // Colour is decided by role first: power is always orange and ground always grey.
                // Only a pin with neither role, here OUT, turns green when connected.
                bool isPwr = pin.Role == PinRole.Power;
                bool isGnd = pin.Role == PinRole.Ground;
                // OUT is recognised by name rather than by role. Its label goes below the pin
                // because the pin sits on the bottom edge, while the VCC and GND labels go above
                // the top edge.
                bool isOut = pin.PinName == "OUT";

                Color pinColor = isPwr ? Color.FromArgb("#FF8800")
                               : isGnd ? Color.FromArgb("#666666")
                               : pin.IsConnected ? Color.FromArgb("#3FB950")
                               : Color.FromArgb("#444444");
                cv.FillColor = pinColor;
                cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);

                // Label: above VCC/GND; OUT label below its pin
                if (!isOut)
                {
                    cv.FontColor = isPwr ? Color.FromArgb("#FF8800") : Color.FromArgb("#8B949E");
                    cv.FontSize  = 6;
                    cv.DrawString(pin.PinName, pin.CanvasX - 12, pin.CanvasY - 15, 24, 10, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
                }
                else
                {
                    cv.FontColor = Color.FromArgb("#8B949E");
                    cv.FontSize  = 6;
                    cv.DrawString("OUT", pin.CanvasX - 12, pin.CanvasY + 5, 24, 10, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
                }

                // The hover ring has radius 11, well outside the 5 px pin dot, so it stays visible
                // around the pin.
                if (pin.IsHovered)
                {
                    cv.StrokeColor = Colors.White;
                    cv.StrokeSize  = 2f;
                    cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
                }
            }
        }

        public override void DrawSchematic(ICanvas cv) => DrawIcBox(cv, "IR");

        /// <summary>
        /// Passes the pin names to the shared three-pin layout helper in the order VCC, GND, OUT.
        /// </summary>
        public override void ApplySchematicPinPositions() =>
            ApplyThreePinSensorLayout("VCC", "GND", "OUT");
    }
}
