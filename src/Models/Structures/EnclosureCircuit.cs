/*
 * Converts an enclosure design into a simulator project: one Arduino component, one component per
 * recognised part, and coloured wires between their named pins. Build lays the parts out in two
 * rows by moving an x cursor, and records each part's component index under its part Id. It
 * returns that map together with the project. Simple parts are handled in one loop. The L298
 * driver, its supply pack and the DC motors are wired afterwards, and only when a driver part
 * exists.
 */
using CylaRex.Engine;

namespace CylaRex.Models.Structures;

/// <summary>
/// Builds a backend-sim project (placed components + wires) from an
/// <see cref="EnclosureProject"/> design.
/// </summary>
public static class EnclosureCircuit
{
    /// <summary>
    /// Wires refer to components by their position in proj.Components. That position is what AddC
    /// returns and what the returned map holds. If a part Id appears twice, the map keeps only its
    /// last index.
    /// </summary>
    public static (Project proj, Dictionary<string, int> idxByPartId) Build(EnclosureProject p)
    {
        var proj = new Project { Name = p.Name };
        var idx = new Dictionary<string, int>();
        var comps = proj.Components;
        var wires = proj.Wires;
        const string RED = "#E53935", BLK = "#263238", SIG = "#FFB300";

        // Appends a saved component and returns its position in the list, which is the index that
        // SavedWire endpoints use.
        int AddC(string type, float x, float y, int ledColor = 0)
        {
            comps.Add(new SavedComponent { Type = type, X = x, Y = y, LedColor = ledColor });
            return comps.Count - 1;
        }
        void Wire(int a, string pa, int b, string pb, string color)
            => wires.Add(new SavedWire { SrcIdx = a, SrcPin = pa, TgtIdx = b, TgtPin = pb, Color = color });
        // auto-placement
        float topX = 60, botX = 60;
        (float, float) Place(bool top, float w)
        {
            // There are two rows, the top at y 40 and the bottom at y 660. Each row has its own x
            // cursor, which starts at 60 and moves right by the width given. For example, an
            // ultrasonic followed by an LED on top land at x 60 and x 250.
            if (top) { var r = (topX, 40f); topX += w; return r; }
            var q = (botX, 660f); botX += w; return q;
        }

        // The board sits between the two rows, and every part wires back to this index.
        int ard = AddC("Arduino", 380f, 300f);

        foreach (var part in p.Parts)
        {
            // Types not listed here, including l298n, motor and battery4aa, add nothing in this
            // loop.
            switch (part.Type)
            {
                case "ultrasonic":
                {
                    var (x, y) = Place(true, 190);
                    idx[part.Id] = AddC("Ultrasonic", x, y);
                    int u = idx[part.Id];
                    Wire(ard, "5V", u, "VCC", RED);
                    Wire(ard, part.Pins["TRIG"], u, "Trig", SIG);
                    Wire(ard, part.Pins["ECHO"], u, "Echo", SIG);
                    Wire(u, "GND", ard, "GND", BLK);
                    break;
                }
                case "led":
                {
                    var (x, y) = Place(true, 150);
                    // The resistor sits 90 below the slot and the LED 60 to its right. The LED's
                    // cathode reaches ground through the resistor.
                    int r = AddC("Resistor", x, y + 90);
                    idx[part.Id] = AddC("Led", x + 60, y);
                    int l = idx[part.Id];
                    Wire(ard, part.Pins["SIG"], l, "Anode (+)", SIG);
                    Wire(l, "Cathode (−)", r, "Pin A", BLK);
                    Wire(r, "Pin B", ard, "GND", BLK);
                    break;
                }
                case "buzzer":
                {
                    var (x, y) = Place(true, 130);
                    idx[part.Id] = AddC("Buzzer", x, y);
                    int b = idx[part.Id];
                    Wire(ard, part.Pins["SIG"], b, "Positive (+)", SIG);
                    Wire(b, "Negative (−)", ard, "GND", BLK);
                    break;
                }
                case "button":
                {
                    // Buttons, batteries and the driver group go in the bottom row.
                    var (x, y) = Place(false, 130);
                    idx[part.Id] = AddC("Button", x, y);
                    int b = idx[part.Id];
                    Wire(ard, part.Pins["SIG"], b, "Signal", SIG);
                    Wire(b, "GND", ard, "GND", BLK);
                    break;
                }
                case "servo":
                {
                    var (x, y) = Place(true, 160);
                    idx[part.Id] = AddC("Servo", x, y);
                    int s = idx[part.Id];
                    Wire(ard, part.Pins["SIG"], s, "Signal", SIG);
                    Wire(ard, "5V", s, "VCC", RED);
                    Wire(s, "GND", ard, "GND", BLK);
                    break;
                }
                case "battery9v":
                {
                    var (x, y) = Place(false, 130);
                    idx[part.Id] = AddC("Battery9V", x, y);
                    int b = idx[part.Id];
                    // The 9 V battery feeds the board's VIN pin rather than 5V.
                    Wire(b, "VCC (+9V)", ard, "VIN", RED);
                    Wire(b, "GND (−)", ard, "GND", BLK);
                    break;
                }
            }
        }

        // Only the first l298n part is used, and any further ones get no component.
        var l298 = p.Parts.FirstOrDefault(x => x.Type == "l298n");
        if (l298 != null)
        {
            var (lx, ly) = Place(false, 230);
            idx[l298.Id] = AddC("L298Driver", lx, ly);
            int d = idx[l298.Id];
            foreach (var k in new[] { "ENA", "IN1", "IN2", "ENB", "IN3", "IN4" })
                Wire(ard, l298.Pins[k], d, k, SIG);
            Wire(d, "GND", ard, "GND", BLK);
            // motor supply pack + power wires
            var batt = p.Parts.FirstOrDefault(x => x.Type == "battery4aa");
            // A supply pack is added whenever a driver exists, even without a battery4aa part, and
            // it is saved as the Battery9V type. The part map only gets an entry for it when such
            // a part is present.
            var (bx, by) = Place(false, 130);
            int bidx = AddC("Battery9V", bx, by);
            if (batt != null) idx[batt.Id] = bidx;
            Wire(bidx, "VCC (+9V)", d, "VCC", RED);
            Wire(bidx, "GND (−)", ard, "GND", BLK);
            // DC motors run on the pack directly through the driver; the Arduino
            // only modulates each channel's enable pin (ENA=A / ENB=B).
            var dcMotors = p.Parts.Where(x => x.Type == "motor").ToList();
            // Motors are placed only here, so without a driver they get no component. The first
            // motor takes OUT1/OUT2, and every later one takes OUT3/OUT4.
            for (int i = 0; i < dcMotors.Count; i++)
            {
                var (mx, my) = Place(false, 140);
                idx[dcMotors[i].Id] = AddC("DcMotor", mx, my);
                int m = idx[dcMotors[i].Id];
                Wire(d, i == 0 ? "OUT1" : "OUT3", m, "Motor+", RED);
                Wire(d, i == 0 ? "OUT2" : "OUT4", m, "Motor-", BLK);
            }
        }

        // A null list from the design becomes an empty list on the project.
        proj.CodeBlocks = p.CodeBlocks ?? new List<CodeBlock>();
        proj.ElseAdded = p.ElseAdded ?? new List<string>();
        return (proj, idx);
    }
}
