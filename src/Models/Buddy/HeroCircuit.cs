/*
 * Turns a buddy's mounted body parts into an Arduino project. PlanPins gives each part a board
 * pin. Build places the parts on the board and draws their wires from that plan, then calls
 * Program, which turns the buddy's brain rules into a block program. Program needs the finished
 * Plan to know which pins exist. The Plan object is the shared state: pin choices, motor-driver
 * pins, ultrasonic pins, the names of parts that got no pin, and the board index of each placed
 * part. Saved code blocks, when present, replace the generated program.
 */
using CylaRex.Engine;
using CylaRex.Models.Structures;

namespace CylaRex.Models.Buddy;

public static class HeroCircuit
{
    // Default thresholds.
    public const int DarkBelow = 300;     // LDR darkness (0-1023, LOW = dark)
    public const int SmokeAbove = 500;    // MQ-2 smoke (0-1023, HIGH = smoke)
    public const int ObstacleCm = 15;     // ultrasonic obstacle range

    /// <summary>Decide which Arduino pin belongs to each part of the body.</summary>
    public static Plan PlanPins(ProjectStructure body)
    {
        var plan = new Plan();
        // With an LCD on the body, A4 and A5 are held for its I2C SDA/SCL wires, so they are taken
        // out of the free pins below.
        bool hasLcd = body.Components.Any(c => c.Type == MountType.Lcd);

        // motors come in twos (left + right), in the order they were mounted
        var motors = body.Components.Where(c => c.Type == MountType.Motor).Take(2).ToList();

        // free pins, best ones first
        var free = new Queue<string>(new[] { "D2", "D3", "D4", "D13", "D10", "D6",
            "A2", "A3", "A4", "A5" }.Except(hasLcd ? new[] { "A4", "A5" } : []));
        // Light and smoke sensors take A0, then A1, and fall back to the free pins once these run
        // out; e.g. three light sensors get A0, A1, then D2.
        var analog = new Queue<string>(new[] { "A0", "A1" });

        // The L298N's B side is wired only when there is a second motor; with one motor, D6, A2
        // and A3 stay free for other parts.
        if (motors.Count > 1)
        {
            // two motors use L298N's ENB + IN3 + IN4 as well
            plan.Enb = "D6"; plan.In3 = "A2"; plan.In4 = "A3";
            free = new Queue<string>(free.Where(p => p is not ("D6" or "A2" or "A3")));
        }

        // Only the first servo gets D9, and only the first ultrasonic sensor gets D12 (trigger)
        // with D11 (echo); later ones fall through to the free queue like any other part.
        bool usedServo = false, usedTrig = false;
        foreach (var c in body.Components)
        {
            // Motors beyond the first two, and any part that arrives after the free queue is
            // empty, get null. "motor" and "I2C" are markers, not pin names: motor pins live in
            // Ena/In1/In2 (and Enb/In3/In4), and the LCD uses A4/A5.
            var pin = c.Type switch
            {
                MountType.Light or MountType.Smoke
                    => FromQ(analog) ?? FromQ(free),
                MountType.Servo when !usedServo => "D9",
                MountType.Ultrasonic when !usedTrig => "D12",
                MountType.Motor => motors.IndexOf(c) is 0 or 1 ? "motor" : null,
                MountType.Lcd => "I2C",
                _ => FromQ(free)
            };
            if (c.Type == MountType.Servo && pin == "D9") usedServo = true;
            if (c.Type == MountType.Ultrasonic && pin == "D12")
            { usedTrig = true; plan.Trig = "D12"; plan.Echo = "D11"; }

            // A part with no pin is listed under its catalog name in Skipped and left out of Pin,
            // so both Build and Program ignore it.
            if (pin == null)
            {
                plan.Skipped.Add(RoboCatalog.Get(c.Type).NameAr);
                continue;
            }
            plan.Pin[c.Id] = pin;
        }
        return plan;
    }

    /// <summary>Lay the hero's circuit on the board.</summary>
    public static (Project project, Plan plan) Build(BuddyConfig buddy)
    {
        const string the5V = "5V";
        const string GND = "GND";

        var body = buddy.Body;
        // The plan is built here and returned with the project, so the caller gets Skipped and the
        // Index map that Build fills in.
        var plan = PlanPins(body);
        // A blank or whitespace name falls back to a fixed default name.
        var project = new Project { Name = string.IsNullOrWhiteSpace(buddy.Name) ? "بطلي" : buddy.Name };
        var (comps, wires) = (project.Components, project.Wires);

        // The Arduino is added before every other part, so it is always index 0.
        int arduino = Add("Arduino", 380, 300);
        // Top and Bottom hand out these x positions: each call returns the current x and then
        // moves it on by the given width. E.g. if an ultrasonic sensor is the first top part, it
        // sits at 60 and the next top part at 250.
        float topX = 60, botX = 60;  // where the next top / bottom component goes
        bool usedMotorDriver = false;
        int motorCount = 0;

        foreach (var c in body.Components)
        {
            // Parts missing from plan.Pin, which are the skipped ones, are not drawn.
            if (!plan.Pin.TryGetValue(c.Id, out var pin)) continue;

            switch (c.Type)
            {
                // Only the sensor planned on D12 is drawn; its trigger and echo pins come from
                // plan.Trig and plan.Echo.
                case MountType.Ultrasonic when pin == "D12":
                {
                    var (x, y) = Top(190);
                    int sIdx = plan.Index[c.Id] = Add("Ultrasonic", x, y);
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    Wire(arduino, plan.Trig, sIdx, "Trig", "#FFB300");
                    Wire(arduino, plan.Echo, sIdx, "Echo", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Led:
                case MountType.Lamp:
                {
                    var (x, y) = Top(150);
                    // The resistor sits 90 units below the LED, and the LED's cathode returns to
                    // GND through it.
                    int rIdx = Add("Resistor", x, y + 90);
                    // A lamp is drawn as a white LED and a plain LED as a red one.
                    int sIdx = plan.Index[c.Id] = Add("Led", x + 60, y, c.Type == MountType.Lamp ? (int)Components.LedColor.White : (int)Components.LedColor.Red);
                    Wire(arduino, pin, sIdx, "Anode (+)", "#FFB300");
                    Wire(sIdx, "Cathode (−)", rIdx, "Pin A", "#263238");
                    Wire(rIdx, "Pin B", arduino, GND, "#263238");
                    break;
                }
                case MountType.RgbLed:
                {
                    var (x, y) = Top(150);
                    int rIdx = Add("Resistor", x, y + 90);
                    int sIdx = plan.Index[c.Id] = Add("RgbLed", x + 60, y);
                    // Only the red channel is wired to the planned pin.
                    Wire(arduino, pin, sIdx, "R (+)", "#FFB300");
                    Wire(sIdx, "Cathode (−)", rIdx, "Pin A", "#263238");
                    Wire(rIdx, "Pin B", arduino, GND, "#263238");
                    break;
                }
                case MountType.Buzzer:
                {
                    var (x, y) = Top(130);
                    int sIdx = plan.Index[c.Id] = Add("Buzzer", x, y);
                    Wire(arduino, pin, sIdx, "Positive (+)", "#FFB300");
                    Wire(sIdx, "Negative (−)", arduino, GND, "#263238");
                    break;
                }
                case MountType.Button:
                {
                    var (x, y) = Bottom(130);
                    int sIdx = plan.Index[c.Id] = Add("Button", x, y);
                    Wire(arduino, pin, sIdx, "Signal", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.IR:
                {
                    var (x, y) = Bottom(140);
                    int sIdx = plan.Index[c.Id] = Add("Infrared", x, y);
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    Wire(arduino, pin, sIdx, "OUT", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Light:
                {
                    var (x, y) = Bottom(140);
                    int sIdx = plan.Index[c.Id] = Add("LightSensor", x, y);
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    Wire(arduino, pin, sIdx, "OUT", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Smoke:
                {
                    var (x, y) = Bottom(150);
                    int sIdx = plan.Index[c.Id] = Add("SmokeSensor", x, y);
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    Wire(arduino, pin, sIdx, "AO", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Servo:
                {
                    var (x, y) = Top(160);
                    int sIdx = plan.Index[c.Id] = Add("Servo", x, y);
                    Wire(arduino, pin, sIdx, "Signal", "#FFB300");
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Lcd:
                {
                    var (x, y) = Bottom(200);
                    int sIdx = plan.Index[c.Id] = Add("LcdDisplay", x, y);
                    Wire(arduino, the5V, sIdx, "VCC", "#E53935");
                    // The LCD's I2C lines go to A4/A5, which PlanPins kept out of the free pins
                    // when an LCD is present.
                    Wire(arduino, "A4", sIdx, "SDA", "#FFB300");
                    Wire(arduino, "A5", sIdx, "SCL", "#FFB300");
                    Wire(sIdx, GND, arduino, GND, "#263238");
                    break;
                }
                case MountType.Motor:
                {
                    var (x, y) = Bottom(230);
                    // The driver and its 9V battery are created once, by the first motor. The
                    // battery's negative joins the Arduino GND, so both boards share a ground.
                    if (!usedMotorDriver)
                    {
                        usedMotorDriver = true;
                        int driver = Add("L298Driver", x, y);
                        Wire(arduino, plan.Ena, driver, "ENA", "#FFB300");
                        Wire(arduino, plan.In1, driver, "IN1", "#FFB300");
                        Wire(arduino, plan.In2, driver, "IN2", "#FFB300");
                        // The B-side control pins exist only when PlanPins saw two motors.
                        if (plan.Enb != null)
                        {
                            Wire(arduino, plan.Enb, driver, "ENB", "#FFB300");
                            Wire(arduino, plan.In3, driver, "IN3", "#FFB300");
                            Wire(arduino, plan.In4, driver, "IN4", "#FFB300");
                        }
                        Wire(driver, GND, arduino, GND, "#263238");

                        var (bx, by) = Bottom(130);
                        int battery = Add("Battery9V", bx, by);
                        Wire(battery, "VCC (+9V)", driver, "VCC", "#E53935");
                        Wire(battery, "GND (−)", arduino, GND, "#263238");
                    }
                    // Index of the first L298Driver on the board; each motor is wired to that
                    // driver.
                    int driverIdx = comps.FindIndex(s => s.Type == "L298Driver");
                    var (dx, dy) = Bottom(140);
                    int mIdx = plan.Index[c.Id] = Add("DcMotor", dx, dy);
                    // The first motor takes OUT1/OUT2 and the second takes OUT3/OUT4. PlanPins
                    // marks at most two motors, so no third motor reaches here.
                    Wire(driverIdx, motorCount == 0 ? "OUT1" : "OUT3", mIdx, "Motor+", "#E53935");
                    Wire(driverIdx, motorCount == 0 ? "OUT2" : "OUT4", mIdx, "Motor-", "#263238");
                    motorCount++;
                    break;
                }
            }
        }

        // Saved blocks win over generated ones, and an empty or null saved list counts as none.
        // ElseAdded follows the same source: the saved list (or an empty one if it is null) when
        // saved blocks are used, otherwise the ids of each If with an else branch in the generated
        // program.
        project.CodeBlocks = (buddy.CodeBlocks is { Count: > 0 } saved) ? saved : Program(buddy, plan);
        project.ElseAdded = buddy.CodeBlocks is { Count: > 0 }
            ? (buddy.ElseAdded ?? new())
            : ElseIds(project.CodeBlocks);
        return (project, plan);

        // ── building the board ──────────────────────────────────────

        int Add(string type, float x, float y, int ledColor = 0)
        {
            // Returns the new component's index, which wires use as SrcIdx/TgtIdx.
            comps.Add(new SavedComponent { Type = type, X = x, Y = y, LedColor = ledColor });
            return comps.Count - 1;
        }
        void Wire(int a, string pa, int b, string pb, string color)
            => wires.Add(new SavedWire { SrcIdx = a, SrcPin = pa, TgtIdx = b, TgtPin = pb, Color = color });

        (float x, float y) Top(float w) { var r = (topX, 40f); topX += w; return r; }
        (float x, float y) Bottom(float w) { var r = (botX, 660f); botX += w; return r; }
    }

    /// <summary>Turn "if light is dark, light the lamp" into real blocks.</summary>
    public static List<CodeBlock> Program(BuddyConfig buddy, Plan plan)
    {
        var body = buddy.Body;
        // A motor counts only if PlanPins gave it a pin, which means it is one of the first two.
        bool hasMotor = body.Components.Any(c =>
            c.Type == MountType.Motor && plan.Pin.ContainsKey(c.Id));

        var forever = new CodeBlock { BlockType = CodeBlockType.Forever };

        // the hero's eyes
        bool using_ultrasonic = buddy.Brain.Any(r => r.Sense == BrainSense.Obstacle) && plan.Trig != null;
        // The read goes first in the loop, so the distance is measured before any Obstacle
        // condition tests it. It is added only when a rule needs it and the sensor has its D12/D11
        // pins.
        if (using_ultrasonic)
            forever.Children.Add(new CodeBlock
            {
                BlockType = CodeBlockType.UltrasonicRead,
                UltrasonicTrigPin = plan.Trig, UltrasonicEchoPin = plan.Echo,
                Comment = "عين البطل: تقيس المسافة بالسنتيمتر"
            });

        // Returns the pin of the first matching part that has a real pin, skipping unplanned parts
        // and the "I2C" and "motor" markers; returns null when there is none.
        string? FromBody(Func<MountedComponent, bool> f)
            => body.Components.Where(f).Select(c => plan.Pin.GetValueOrDefault(c.Id))
                              .FirstOrDefault(p => p != null && p != "I2C" && p != "motor");

        foreach (var r in buddy.Brain)
        {
            // A continue inside the switch below drops the whole rule when its sensor is missing.
            var cond = new CodeBlock { BlockType = CodeBlockType.If, Comment = BuddyBrain.Sentence(r) };
            switch (r.Sense)
            {
                case BrainSense.Dark:
                    var ldr = FromBody(c => c.Type == MountType.Light);
                    if (ldr == null) continue;
                    // Dark means the light reading is below DarkBelow; e.g. a reading of 250 makes
                    // the If true.
                    cond.ConditionPin = ldr; cond.ConditionOp = ConditionOperator.Less; cond.ConditionValue = DarkBelow;
                    break;
                case BrainSense.Obstacle:
                    if (plan.Trig == null) continue;
                    // Obstacle tests the distance from the ultrasonic read and is true under
                    // ObstacleCm centimetres.
                    cond.ConditionPin = "ULTRASONIC"; cond.ConditionOp = ConditionOperator.Less; cond.ConditionValue = ObstacleCm;
                    break;
                // Every other sense is treated as a button press: with the pull-up set further
                // down, a pressed button reads LOW.
                default:
                    var btn = FromBody(c => c.Type == MountType.Button);
                    if (btn == null) continue;
                    cond.ConditionPin = btn; cond.ConditionOp = ConditionOperator.Equal; cond.ConditionState = PinState.Low;
                    break;
            }

            var (act, elseAct) = Actions(r, body, plan, FromBody, hasMotor);
            // A rule whose action finds no matching part produces no If at all.
            if (act.Count == 0) continue;
            cond.Children.AddRange(act);
            cond.ElseChildren.AddRange(elseAct);
            forever.Children.Add(cond);
        }

        // with no rules, the hero blinks a heartbeat
        if (forever.Children.Count == 0)
        {
            // The blink happens only when no If and no ultrasonic read were added. It uses the
            // first LED, RGB LED or lamp with a pin: on for 800 ms, then off for 800 ms.
            string? led = FromBody(c => c.Type is MountType.Led or MountType.RgbLed or MountType.Lamp);
            if (led != null)
            {
                forever.Children.Add(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = led, SelectedState = PinState.High, Comment = "نبضة قلب: مفيش قواعد لسه" });
                forever.Children.Add(new CodeBlock { BlockType = CodeBlockType.Delay, DelayMs = 800 });
                forever.Children.Add(new CodeBlock { BlockType = CodeBlockType.DigitalWrite, SelectedPin = led, SelectedState = PinState.Low });
                forever.Children.Add(new CodeBlock { BlockType = CodeBlockType.Delay, DelayMs = 800 });
            }
        }

        var program = new List<CodeBlock> { new() { BlockType = CodeBlockType.WhenRun } };
        // When motors exist but no rule moves or stops them, they are started forward at speed 180
        // once at start-up, the B side too when Enb is set; otherwise the rules control the
        // motors.
        if (hasMotor && !buddy.Brain.Any(r => r.Act is BrainAct.Move or BrainAct.Stop))
            program.Add(new CodeBlock
            {
                BlockType = CodeBlockType.MotorControl, MotorDirection = "Forward", MotorSpeed = 180,
                MotorEnaPin = plan.Ena, MotorIn1Pin = plan.In1, MotorIn2Pin = plan.In2,
                Comment = "البطل بيمشي لوحده"
            });
        if (hasMotor && plan.Enb != null && !buddy.Brain.Any(r => r.Act is BrainAct.Move or BrainAct.Stop))
            program.Add(new CodeBlock
            {
                BlockType = CodeBlockType.MotorControl, MotorDirection = "Forward", MotorSpeed = 180,
                MotorEnaPin = plan.Enb, MotorIn1Pin = plan.In3, MotorIn2Pin = plan.In4
            });

        // buttons use the built-in pull-up, so they read LOW when pressed
        foreach (var b in body.Components.Where(c => c.Type == MountType.Button))
            if (plan.Pin.TryGetValue(b.Id, out var p))
                program.Add(new CodeBlock { BlockType = CodeBlockType.PinMode, SelectedPin = p, InputMode = PinMode.InputPullup });

        // The loop goes last, after the start-up motor commands and pin modes.
        program.Add(forever);
        // Order is numbered from 0 within each list, nested lists included.
        Renumber(program);
        return program;
    }

    /// <summary>An action and its undo, ready to go in an if/else.</summary>
    static (List<CodeBlock> Then, List<CodeBlock> Else) Actions(
        BrainRule r, ProjectStructure body, Plan plan, Func<Func<MountedComponent, bool>, string?> pinOf, bool hasMotor)
    {
        var then = new List<CodeBlock>();
        var els = new List<CodeBlock>();

        CodeBlock Dw(string pin, PinState s) => new() { BlockType = CodeBlockType.DigitalWrite, SelectedPin = pin, SelectedState = s };
        CodeBlock Motor(string dir, int speed, bool second = false) => new()
        {
            BlockType = CodeBlockType.MotorControl, MotorDirection = dir, MotorSpeed = speed,
            MotorEnaPin = second ? plan.Enb! : plan.Ena, MotorIn1Pin = second ? plan.In3! : plan.In1,
            MotorIn2Pin = second ? plan.In4! : plan.In2
        };

        // Amount is scaled to the 0-255 PWM range and kept at no less than 80. E.g. 70 gives
        // 178.5, truncated to 178; 20 gives 51, raised to 80.
        int speed = Math.Clamp((int)(r.Amount * 2.55f), 80, 255);   // 70% → 178
        switch (r.Act)
        {
            case BrainAct.Light:
                // Each lighting part with a pin is switched, not just the first one.
                foreach (var w in body.Components.Where(c => BuddyBrain.LightTypes.Contains(c.Type)))
                    if (plan.Pin.TryGetValue(w.Id, out var lp)) { then.Add(Dw(lp, PinState.High)); els.Add(Dw(lp, PinState.Low)); }
                break;
            case BrainAct.Sound:
                if (pinOf(c => c.Type == MountType.Buzzer) is { } bp) { then.Add(Dw(bp, PinState.High)); els.Add(Dw(bp, PinState.Low)); }
                break;
            case BrainAct.Wave:
                if (pinOf(c => c.Type == MountType.Servo) is { } sp)
                {
                    // The angle is 30 plus 1.5 × Amount, kept within 30-180; e.g. 70 gives 135 and
                    // 100 gives 180. The else branch returns the servo to 0.
                    then.Add(new CodeBlock { BlockType = CodeBlockType.ServoWrite, ServoPin = sp, ServoAngle = Math.Clamp(30 + r.Amount * 3 / 2, 30, 180) });
                    els.Add(new CodeBlock { BlockType = CodeBlockType.ServoWrite, ServoPin = sp, ServoAngle = 0 });
                }
                break;
            case BrainAct.Move:
                if (hasMotor) { then.Add(Motor("Forward", speed)); els.Add(Motor("Stop", 0)); }
                // The second side is driven only when Enb is set, which is also what makes the
                // null-forgiving pins in Motor hold.
                if (hasMotor && plan.Enb != null) { then.Add(Motor("Forward", speed, true)); els.Add(Motor("Stop", 0, true)); }
                break;
            // Any other act halts the motors in the then branch and restarts them forward at 180
            // in the else branch.
            default:
                if (hasMotor) { then.Add(Motor("Stop", 0)); els.Add(Motor("Forward", 180)); }
                if (hasMotor && plan.Enb != null) { then.Add(Motor("Stop", 0, true)); els.Add(Motor("Forward", 180, true)); }
                break;
        }
        return (then, els);
    }

    /// <summary>
    /// Pin maps a component id to a board pin or to the "motor"/"I2C" markers. Ena/In1/In2 are
    /// fixed at D5/D7/D8. Trig/Echo are set only when an ultrasonic sensor got D12, and Enb/In3/In4
    /// only when there are two motors. Index stays empty until Build fills it.
    /// </summary>
    public sealed class Plan
    {
        public Dictionary<string, string> Pin { get; } = new();
        public string Ena = "D5", In1 = "D7", In2 = "D8";
        public string? Trig, Echo, Enb, In3, In4;
        public List<string> Skipped { get; } = new();
        public Dictionary<string, int> Index { get; } = new(); // component id → index on the board
    }

    /// <summary>
    /// Walks the tree depth-first: each block before its children, and then-children before
    /// else-children. It collects the Id of each If that has else blocks.
    /// </summary>
    public static List<string> ElseIds(List<CodeBlock> blocks)
    {
        var ids = new List<string>();
        void Walk(IEnumerable<CodeBlock> list)
        {
            foreach (var c in list)
            {
                if (c.BlockType == CodeBlockType.If && c.ElseChildren.Count > 0) ids.Add(c.Id);
                Walk(c.Children); Walk(c.ElseChildren);
            }
        }
        Walk(blocks);
        return ids;
    }

    /// <summary>
    /// Returns null instead of throwing when the queue is empty, which PlanPins turns into a
    /// skipped part.
    /// </summary>
    static string? FromQ(Queue<string> q) => q.Count > 0 ? q.Dequeue() : null;
    static void Renumber(List<CodeBlock> list)
    {
        // Each block's Order is its position in its own list, so the blocks in a then or else
        // branch start again at 0.
        for (int i = 0; i < list.Count; i++) { list[i].Order = i; Renumber(list[i].Children); Renumber(list[i].ElseChildren); }
    }
}
