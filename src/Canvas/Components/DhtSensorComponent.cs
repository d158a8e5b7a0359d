using CylaRex.Models;
using CylaRex.Models.Components;
using Microsoft.Maui.Graphics;

namespace CylaRex.Canvas.Components
{
    /// <summary>
    /// DHT11 3-pin temperature/humidity sensor.
    /// Top: drag handle (rubber). Body: two interactive sliders.
    /// Sliders let the user set temp and humidity values in simulation.
    /// Dragging a slider updates DhtSensor.Temperature/Humidity → calls Update().
    /// </summary>
    public class DhtSensorComponent : CanvasComponent
    {
        /// <summary>
        /// Each slider drag writes Temperature or Humidity here and then calls its Update().
        /// </summary>
        public readonly DhtSensor Model;

        // ── Layout ────────────────────────────────────────────────────
        private const float HandleH    = 13f;    // drag strip at top (black rubber area)
        /// <summary>
        /// Handle (13) + body (83) + stub (14) = 110, the H set in the constructor; change one and
        /// the stubs no longer end at PinY.
        /// </summary>
        private const float BodyH      = 83f;    // main body total height
        private const float StubH      = 14f;    // leg stub below body
        private const float SliderPadX = 9f;     // slider side padding

        // Slider vertical positions (relative to body top, tuned for 110 px height)
        // Row 1 = temperature slider  Row 2 = humidity slider.
        private const float TempSliderDY = 59f;
        /// <summary>
        /// Both rows lie inside BodyH (83), so each track and its ±10 hit band stay on the body.
        /// </summary>
        private const float HumSliderDY  = 73f;
        /// <summary>
        /// Bands are 59±10 and 73±10, so they overlap between 63 and 69 relative to the body top;
        /// order of the hit tests decides which slider wins there.
        /// </summary>
        private const float SliderHitH   = 10f;  // ± tolerance for hit detection

        // ── Computed geometry ─────────────────────────────────────────
        private float BodyTop    => Y + HandleH;
        private float TempTrackY => BodyTop + TempSliderDY;
        private float HumTrackY  => BodyTop + HumSliderDY;

        // Track X bounds (same for both sliders)
        private float TrackX0 => X + SliderPadX;          // left end of track
        /// <summary>
        /// With W = 55 the track is 37 px wide, from X+9 to X+46.
        /// </summary>
        private float TrackW  => W - 2 * SliderPadX;      // track width

        /// <summary>
        /// Pins are built from the final X, Y, W and H, so BuildPins must come after all four are
        /// set.
        /// </summary>
        public DhtSensorComponent(DhtSensor model, float x = 300, float y = 200)
        {
            Model = model;
            Label = "DHT11";
            W = 55f; H = 110f;
            X = x; Y = y;
            BuildPins();
        }

        /// <summary>
        /// Pins sit on the bottom edge, the bottom end of the leg stubs.
        /// </summary>
        private float PinY  => Y + H;
        // VCC and GND span nearly the full body width — small inset for endpoint clicks.
        // DAT sits at the center.
        private float VccX  => X + SliderHitH;            // SliderHitH = 10f inset (small, just for endpoint)
        private float DataX => X + W / 2f;
        private float GndX  => X + W - SliderHitH;        // SliderHitH = 10f inset

        /// <summary>
        /// The index order VCC, Data, GND is relied on by UpdatePinPositions.
        /// </summary>
        private void BuildPins()
        {
            Pins.Clear();
            Pins.Add(new PinPoint { PinName = "VCC",  Role = PinRole.Power,   ModelPin = Model.VCC,  CanvasX = VccX,  CanvasY = PinY, WireExitDY = 28 });
            Pins.Add(new PinPoint { PinName = "Data", Role = PinRole.Digital, ModelPin = Model.Data, CanvasX = DataX, CanvasY = PinY, WireExitDY = 28 });
            Pins.Add(new PinPoint { PinName = "GND",  Role = PinRole.Ground,  ModelPin = Model.GND,  CanvasX = GndX,  CanvasY = PinY, WireExitDY = 28 });
        }

        protected override void UpdatePinPositions()
        {
            // Guards against being called before BuildPins has filled the list; indices 0..2 match
            // the order added there.
            if (Pins.Count < 3) return;
            Pins[0].CanvasX = VccX; Pins[0].CanvasY = PinY;
            Pins[1].CanvasX = DataX; Pins[1].CanvasY = PinY;
            Pins[2].CanvasX = GndX; Pins[2].CanvasY = PinY;
        }

        // ── Handle (Rubber) ───────────────────────────────────────────
        public override bool HitDragHandle(float x, float y)
            => x >= X && x <= X + W && y >= Y && y <= Y + HandleH;

        // ── Sliders ───────────────────────────────────────────────────
        /// <summary>True if a click at this point is near the temperature slider track.</summary>
        public bool HitTempSlider(float x, float y)
            => x >= TrackX0 && x <= TrackX0 + TrackW
            && y >= TempTrackY - SliderHitH && y <= TempTrackY + SliderHitH;

        /// <summary>True if a click at this point is near the humidity slider track.</summary>
        public bool HitHumSlider(float x, float y)
            => x >= TrackX0 && x <= TrackX0 + TrackW
            && y >= HumTrackY - SliderHitH && y <= HumTrackY + SliderHitH;

        /// <summary>Maps a world X coordinate to a temperature value (0–50 °C) and updates the model.</summary>
        public void DragTempSlider(float worldX)
        {
            // Clamped so a drag past either end pins the value at the limit; e.g. worldX = X+27.5
            // gives t ≈ 0.5 and 25 °C.
            float t = System.Math.Clamp((worldX - TrackX0) / TrackW, 0f, 1f);
            // Cast truncates, so the maximum 50 is reached only at t = 1 exactly.
            Model.Temperature = (int)(t * 50);
            Model.Update();
        }

        /// <summary>Maps a world X coordinate to a humidity value (0–100 %) and updates the model.</summary>
        public void DragHumSlider(float worldX)
        {
            float t = System.Math.Clamp((worldX - TrackX0) / TrackW, 0f, 1f);
            // Truncation: t = 0.999 gives 99, not 100.
            Model.Humidity = (int)(t * 100);
            Model.Update();
        }

        // ── Slider drawing helpers ────────────────────────────────────
        private void DrawSlider(ICanvas cv, float trackY, float fraction, Color trackColor, Color thumbColor,
                                string minLabel, string maxLabel)
        {
            float tx = TrackX0;
            float tw = TrackW;

            // Track background
            cv.FillColor = Color.FromArgb("#0A1820");
            // Track is 6 px tall, centred on trackY.
            cv.FillRoundedRectangle(tx, trackY - 3, tw, 6, 3);

            // Filled portion
            cv.FillColor = trackColor.WithAlpha(0.6f);
            // A zero fraction gives a zero-width fill.
            cv.FillRoundedRectangle(tx, trackY - 3, tw * fraction, 6, 3);

            // Track border
            cv.StrokeColor = trackColor.WithAlpha(0.35f);
            cv.StrokeSize = 0.8f;
            cv.DrawRoundedRectangle(tx, trackY - 3, tw, 6, 3);

            // Thumb
            float thumbCX = tx + tw * fraction;
            cv.FillColor = thumbColor;
            cv.FillEllipse(thumbCX - 5, trackY - 5, 10f, 10f);
            cv.StrokeColor = Colors.White.WithAlpha(0.5f);
            cv.StrokeSize = 1f;
            cv.DrawEllipse(thumbCX - 5, trackY - 5, 10f, 10f);

            // Min/max labels below track
            cv.FontColor = trackColor.WithAlpha(0.55f);
            cv.FontSize  = 5f;
            cv.DrawString(minLabel, tx - 1, trackY + 4, 14, 8, HorizontalAlignment.Left,  VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            // The right label box ends one pixel past the track end and is right-aligned to it.
            cv.DrawString(maxLabel, tx + tw - 13, trackY + 4, 14, 8, HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }

        // ── Main draw ─────────────────────────────────────────────────
        public override void Draw(ICanvas cv)
        {
            float bx = X, by = Y;
            float cTop = BodyTop;

            int temp = Model.Temperature;
            int hum  = Model.Humidity;

            // Same 0–50 and 0–100 scales the drag methods use; a model value outside them puts the
            // fill and thumb beyond the track.
            float tempFrac = temp / 50f;
            float humFrac  = hum  / 100f;

            // Temp colour: blue < 15, orange > 35, green otherwise
            Color tempColor = temp < 15 ? Color.FromArgb("#44AAFF")
                            : temp > 35 ? Color.FromArgb("#FF5533")
                                        : Color.FromArgb("#44DD88");
            Color humColor  = Color.FromArgb("#44CCEE");

            // ── Drop shadow ───────────────────────────────────────────
            cv.FillColor = Color.FromArgb("#111111");
            // Shadow is 8 px shorter than H so it stops above the lower part of the stubs.
            cv.FillRoundedRectangle(bx + 3, by + 3, W, H - 8, 5f);

            // ── Black drag strip ──────────────────────
            cv.FillColor = Color.FromArgb("#1A2030");
            cv.FillRoundedRectangle(bx, by, W, HandleH, 4f);
            cv.FillColor = Color.FromArgb("#3A4A60");
            for (int i = 0; i < 5; i++)
                cv.FillEllipse(bx + 10 + i * 9, by + 5, 3, 3);

            // ── Main body (recessed blue interior) ──────────────
            cv.FillColor = Color.FromArgb("#1A3860");
            cv.FillRoundedRectangle(bx, cTop, W, BodyH, 3f);

            // Recessed cavity edges (lighter blue inset effect at top)
            cv.FillColor = Color.FromArgb("#2A5898");
            cv.FillRoundedRectangle(bx + 1, cTop + 1, W - 2, 5f, 2f);

            // ── Cyan info zone (sensor-labelling area, just below the recessed top edge) ──
            const float cyanTopOffset = 8f;   // gap below the thin recessed top edge
            const float cyanH         = 24f;
            float cyanY = cTop + cyanTopOffset;
            cv.FillColor = Color.FromArgb("#0A2040");
            cv.FillRoundedRectangle(bx + 5, cyanY, W - 10, cyanH, 2f);
            cv.StrokeColor = Color.FromArgb("#2A5898");
            cv.StrokeSize  = 0.8f;
            cv.DrawRoundedRectangle(bx + 5, cyanY, W - 10, cyanH, 2f);

            // Perforated speaker grille (circles arranged in a grid)
            cv.FillColor = Color.FromArgb("#3A7AAA");
            // Five columns at 8 px pitch from X+10 span 32 px, inside the info zone width W-10.
            float grillH0 = bx + SliderHitH,   grillV0 = cyanY + 4.5f;
            for (int col = 0; col < 5; col++)
                for (int row = 0; row < 3; row++)
                    cv.FillEllipse(grillH0 + col * 8 - 1.5f, grillV0 + row * 6.5f - 1.5f, 3, 3);

            // ── "DHT11" label (just below the cyan zone) ────
            cv.FontColor = Colors.White;
            cv.FontSize  = 7f;
            cv.DrawString("DHT11", bx, cTop + 34, W, 10,
                          HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // ── Temperature + humidity readout labels ─────────────────
            cv.FontColor = tempColor;
            cv.FontSize  = 6.5f;
            cv.DrawString($"{temp}°C", bx + 2, cTop + 44, W / 2 - 2, 10,
                          HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            cv.FontColor = humColor;
            cv.DrawString($"{hum}%", bx + W / 2 + 2, cTop + 44, W / 2 - 4, 10,
                          HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // ── Icons: thermometer above temp slider, drop above hum slider ──
            cv.FontColor = tempColor.WithAlpha(0.75f);
            cv.FontSize  = 5.5f;
            cv.DrawString("🌡", bx + 1, cTop + TempSliderDY - 9, 11, 9,
                          HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            cv.FontColor = humColor.WithAlpha(0.75f);
            cv.DrawString("💧", bx + 1, cTop + HumSliderDY - 9, 11, 9,
                          HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // ── Temperature slider ────────────────────────────────────
            DrawSlider(cv, TempTrackY, tempFrac, tempColor, tempColor,
                       "0°", "50°");

            // ── Humidity slider ───────────────────────────────────────
            DrawSlider(cv, HumTrackY, humFrac, humColor, humColor,
                       "0%", "100%");

            // ════════════════════════════════════════════
            // 6.  Three bottom leg stubs + pin labels
            // ════════════════════════════════════════════
            cv.FontColor = Color.FromArgb("#445566");
            cv.FontSize  = 5.5f;

            // Each 20 px label box is offset by 10, which centres it on its pin x.
            cv.DrawString("VCC", VccX  - SliderHitH, cTop + BodyH - 1, 20, 8, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            cv.DrawString("DAT", DataX - SliderHitH, cTop + BodyH - 1, 20, 8, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            cv.DrawString("GND", GndX  - SliderHitH, cTop + BodyH - 1, 20, 8, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

            // Stub colours: VCC red, DAT cyan, GND dark-grey
            Color[] stFills = { Color.FromArgb("#661100"), Color.FromArgb("#004444"), Color.FromArgb("#222222") };
            Color[] stLines = { Color.FromArgb("#FF4400"), Color.FromArgb("#00BBBB"), Color.FromArgb("#888888") };
            float[] sXs = { VccX, DataX, GndX };
            for (int i = 0; i < 3; i++)
            {
                cv.FillColor   = stFills[i];
                // Stubs are 7 px wide and rise StubH from the pin line, filling the gap below the
                // body.
                cv.FillRoundedRectangle(sXs[i] - 3.5f, PinY - StubH, 7, StubH, 1f);
                cv.StrokeColor = stLines[i];
                cv.StrokeSize  = 1f;
                cv.DrawRoundedRectangle(sXs[i] - 3.5f, PinY - StubH, 7, StubH, 1f);
            }

            // ════════════════════════════════════════════
            // 7.  Pin endpoint circles
            // ════════════════════════════════════════════
            foreach (var pin in Pins)
            {
                Color pColor = pin.Role == PinRole.Power  ? Color.FromArgb("#FF6600")
                             : pin.Role == PinRole.Ground ? Color.FromArgb("#888888")
                                                          : Color.FromArgb("#00AACC");
                cv.StrokeColor = pColor.WithAlpha(0.5f);
                cv.StrokeSize  = 1f;
                cv.DrawEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);

                // The connected fill is drawn after the ring, so it sits on top of it.
                if (pin.IsConnected)
                {
                    cv.FillColor = Color.FromArgb("#3FB950");
                    cv.FillEllipse(pin.CanvasX - 4, pin.CanvasY - 4, 8, 8);
                }
                if (pin.IsHovered)
                {
                    cv.StrokeColor = Colors.White;
                    cv.StrokeSize  = 2;
                    cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
                }
            }

            // ── Selection ring ─────────────────────────────────────────
            if (IsSelected)
            {
                cv.StrokeColor = Color.FromArgb("#58A6FF").WithAlpha(0.8f);
                cv.StrokeSize  = 1.5f;
                // Ring is padded 4 px on all sides around the full W×H box, including the stubs.
                cv.DrawRoundedRectangle(bx - 4, by - 4, W + 8, H + 8, 8f);
            }
        }

        public override void DrawSchematic(ICanvas cv) => DrawIcBox(cv, "DHT11");

        /// <summary>
        /// Schematic order is VCC, GND, Data, unlike the breadboard order VCC, Data, GND.
        /// </summary>
        public override void ApplySchematicPinPositions() =>
            ApplyThreePinSensorLayout("VCC", "GND", "Data");
    }
}
