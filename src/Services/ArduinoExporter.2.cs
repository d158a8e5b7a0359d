/*
 * Translates a list of CodeBlock trees into the text of one Arduino sketch. Export first walks
 * every block with CollectInfo, which fills a fresh ExportContext with pin aliases, pinMode
 * requests, servo pins, variable names and Needs* flags. The emit phase then reads that context
 * alongside the blocks. Output goes top-down into one StringBuilder in this order: header and
 * wiring notes, includes, pin constants, globals and helpers, user functions, setup(), loop().
 * That order puts every global and helper above the code that calls it. EmitSetup and EmitLoop
 * share RunOnceBlocks and LoopCandidates, so no top-level block is written into both setup() and
 * loop().
 */
using System.Text;
using CylaRex.Engine;
using CylaRex.Models;

namespace CylaRex.Services;

public static class ArduinoExporter
{
    /// <summary>
    /// Shared state for a single export. CollectInfo writes it and every emitter reads it. Export
    /// builds a new instance per call, so nothing carries over from one export to the next.
    /// </summary>
    private class ExportContext
    {
        /// <summary>
        /// Maps an alias such as "PIN_D2" to its Arduino pin number. Only the first registration of
        /// a pin is kept, and the Pin definitions block prints these sorted by number.
        /// </summary>
        public Dictionary<string, int> PinAliases = new();
        /// <summary>
        /// Raw pin names of servo blocks. Each becomes a global "Servo servo_&lt;pin&gt;" and an
        /// attach() call in setup().
        /// </summary>
        public HashSet<string> ServoPins = new();
        /// <summary>
        /// Unsanitized variable names. SanitizeVar turns them into C identifiers when the int
        /// globals are printed.
        /// </summary>
        public HashSet<string> Variables = new();
        public HashSet<string> SetupPinModes = new(); // "pin:MODE"
        public Dictionary<string, string> ExplicitPinModes = new(); // pin -> mode
        /// <summary>
        /// Called with a pin name while setup() is written. A true answer turns a plain INPUT
        /// request into INPUT_PULLUP, and a null delegate counts as false.
        /// </summary>
        public Func<string, bool>? ButtonOnGround;
        /// <summary>
        /// The Needs* flags are set by CollectInfo (plus the gamepad step in Export) and never
        /// cleared. Each one adds includes, globals, helpers or setup lines.
        /// </summary>
        public bool NeedsServo;
        public bool NeedsUltrasonic;
        public bool NeedsSerial;
        public bool NeedsLcd;
        public bool NeedsBluetooth;
        public bool NeedsGamepad;
        public bool NeedsQtr;
        /// <summary>
        /// Each SerialBegin block CollectInfo visits overwrites this, so with several of them the
        /// last one in traversal order sets Serial.begin().
        /// </summary>
        public int SerialBaud = 9600;
        /// <summary>
        /// Follows the same last-visited rule for BluetoothBegin blocks. The value goes to
        /// bluetooth.begin() and also decides NeedsJitterFreeSerial.
        /// </summary>
        public int BtBaud = 9600;
        /// <summary>
        /// Defaults used when no BluetoothBegin block names pins. The serial object is constructed
        /// as (RX, TX), so BtRxPin is passed first.
        /// </summary>
        public string BtTxPin = "D2";
        public string BtRxPin = "D3";

        /// <summary>
        /// Hardware loadout — null = plain parts kit (gamepad + direct L298N).
        /// </summary>
        public Models.Robot.RobotHardware? Robot;
        /// <summary>Every motor enable pin the sketch uses, so the wiring warning can
        /// tell which of them ended up on timer-1 pins.</summary>
        public HashSet<string> MotorEnaPins = new();
        /// <summary>BTS7960 boards drive a motor from two PWM pins (RPWM/LPWM), so
        /// every motor maps to two pins instead of ENA/IN1/IN2.</summary>
        public bool Bts => Robot?.Driver == Models.Robot.MotorDriverKind.BTS7960;

        /// <summary>
        /// Enable pins that end up on the same timer the Servo library takes over.
        /// Servo.attach() claims Timer1 and hands control to it for the rest of the
        /// sketch, which is what generates PWM on D9/D10 — so analogWrite there
        /// silently does nothing at any speed short of 255. The Arduino core treats
        /// 255 specially and emits a plain digitalWrite(HIGH), which sidesteps the
        /// timer entirely, so full speed appears to work while everything slower
        /// does not. Only a physical wire change fixes it.
        /// </summary>
        public List<string> PwmPinsBrokenByServo =>
            NeedsServo
                ? MotorEnaPins.Where(p => p == "D9" || p == "D10").OrderBy(p => p).ToList()
                : new();

        /// <summary>
        /// Servo and Bluetooth together make the servo twitch: SoftwareSerial's
        /// receiver and the Servo library's Timer1 interrupt get in each other's
        /// way whenever gamepad data arrives. At these baud rates the sketch can
        /// switch to NeoSWSerial instead.
        /// </summary>
        public bool NeedsJitterFreeSerial => NeedsServo && NeedsBluetooth && BtBaud is 9600 or 19200 or 38400;
    }

    /// <summary>
    /// Turns the block workspace into a sketch the Arduino IDE can build. Each
    /// ArdSim numbering (D2, A0) maps to a named constant, so the C stays
    /// traceable back to the blocks.
    /// <paramref name="robot"/> selects the board and motor driver the sketch is
    /// written for. Null keeps the plain parts kit, L298N direct, pins taken
    /// from the blocks.
    /// </summary>
    public static string Export(
        List<CodeBlock> blocks,
        Func<string, bool>? buttonOnGround = null,
        bool nano = false,
        Models.Robot.RobotHardware? robot = null)
    {
        // Runs before anything reads the blocks, so collection and emission both see the blocks as
        // this call leaves them.
        CodeBlock.ResolveMotorReferences(blocks);
        // A robot loadout marked Nano forces the Nano upload hints even when the caller passed
        // nano = false. It never turns a true flag off.
        nano |= robot?.Nano ?? false;
        var ctx = new ExportContext { ButtonOnGround = buttonOnGround, Robot = robot };

        // Collection follows block Order and recurses into children, so when two begin blocks
        // disagree, the one visited later wins.
        foreach (var block in blocks.OrderBy(b => b.Order))
            CollectInfo(block, ctx);

        // The user's own Input Mode choices win over the exporter guessing
        // from read direction (e.g. a PULLUP button must become INPUT_PULLUP,
        // or its flying-wire floats and `if (pressed)` misfires).
        foreach (var pm in blocks.OrderBy(b => b.Order)
                     .Where(b => b.BlockType == CodeBlockType.PinMode && b.SelectedPin != null))
            ctx.ExplicitPinModes[pm.SelectedPin!] = PinModeName(pm.InputMode);

        // Gamepad values arrive over Bluetooth, so reading them needs the
        // bluetooth serial port as well.
        if (ctx.NeedsGamepad)
        {
            // This must run before anything reads NeedsBluetooth. NeedsJitterFreeSerial, the
            // includes, the serial object and bluetooth.begin() all depend on it, and a
            // gamepad-only program has no Bluetooth block of its own.
            ctx.NeedsBluetooth = true;
        }

        // Sections are appended in a fixed order. Globals and helpers sit above setup() and loop()
        // because those bodies call them.
        var sb = new StringBuilder();
        sb.AppendLine("// ========================================");
        sb.AppendLine("// Generated by ArdSim — Circuit & Robotics Simulator");
        sb.AppendLine("// Arduino(R) is a trademark of Arduino SA. ArdSim is independent and not affiliated with or endorsed by Arduino.");
        sb.AppendLine($"// Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
        if (nano)
        {
            sb.AppendLine("// Board: Arduino Nano  ->  Tools > Board > Arduino AVR Boards > Arduino Nano");
            sb.AppendLine("// Upload fails with 'not in sync'? (most CH340 clones)  ->  Tools > Processor > ATmega328P (Old Bootloader)");
        }
        sb.AppendLine("// ========================================");
        sb.AppendLine();

        // PwmPinsBrokenByServo is recomputed on each access from NeedsServo and MotorEnaPins, both
        // final once collection is done. For example, enable pins D9 and D5 with a servo list only
        // "D9"; D9 and D10 print as "D9 and D10".
        if (ctx.PwmPinsBrokenByServo.Count > 0)
        {
            var pins = string.Join(" and ", ctx.PwmPinsBrokenByServo);
            sb.AppendLine("// >>> WIRING PROBLEM — MOVE A WIRE BEFORE UPLOADING <<<");
            sb.AppendLine($"// Motor enable (ENA/ENB) is on {pins}, and this sketch also uses a servo.");
            sb.AppendLine("// The Servo library takes over Timer1, which is what generates PWM on");
            sb.AppendLine("// D9 and D10 — so speed control on those pins stops working. Only full");
            sb.AppendLine("// speed (255) still moves the motor, because the Arduino core turns 255");
            sb.AppendLine("// into a plain digitalWrite(HIGH) that never touches the timer. Every");
            sb.AppendLine("// slower speed leaves the pin dead and the motor stands still.");
            sb.AppendLine("//");
            sb.AppendLine("// Fix: move the ENA/ENB wire to D3, D5, D6 or D11 (and update the pin");
            sb.AppendLine("// in the motor block). Those run off other timers the servo never uses.");
            sb.AppendLine();
        }

        // Shown only when a servo, Bluetooth and one of the listed baud rates coincide. At other
        // rates the sketch keeps plain SoftwareSerial and prints no note.
        if (ctx.NeedsJitterFreeSerial)
        {
            sb.AppendLine("// >>> ONE-TIME SETUP — do this or the servo will twitch <<<");
            sb.AppendLine("// This sketch uses a servo AND Bluetooth together. Install the");
            sb.AppendLine("// \"NeoSWSerial\" library once, and the twitching stops:");
            sb.AppendLine("//   Arduino IDE > Sketch > Include Library > Manage Libraries...");
            sb.AppendLine("//   search for:  NeoSWSerial   then press Install");
            sb.AppendLine("// The sketch still compiles and runs without it — just with a");
            sb.AppendLine("// servo that jerks each time a gamepad message arrives.");
            sb.AppendLine();
        }

        // Each include appears only for a feature some block uses, so a sketch without servo
        // blocks never asks for Servo.h.
        if (ctx.NeedsServo)
        {
            sb.AppendLine("#include <Servo.h>");
            sb.AppendLine();
        }
        if (ctx.NeedsLcd)
        {
            sb.AppendLine("#include <Wire.h>");
            sb.AppendLine("#include <LiquidCrystal_I2C.h>");
            sb.AppendLine();
        }
        if (ctx.NeedsQtr)
        {
            sb.AppendLine("#include <QTRSensors.h>   // Pololu \"QTRSensors\" library (Library Manager)");
            sb.AppendLine();
        }
        if (ctx.NeedsBluetooth)
        {
            // __has_include lets the same sketch build with or without the library installed. The
            // BT_SERIAL_TYPE macro defined here is what the bluetooth object declaration uses
            // further down.
            if (ctx.NeedsJitterFreeSerial)
            {
                // Prefer NeoSWSerial when it is installed, fall back to
                // SoftwareSerial otherwise.
                sb.AppendLine("#if __has_include(<NeoSWSerial.h>)");
                sb.AppendLine("  #include <NeoSWSerial.h>");
                sb.AppendLine("  #define BT_SERIAL_TYPE NeoSWSerial");
                sb.AppendLine("#else");
                sb.AppendLine("  #include <SoftwareSerial.h>");
                sb.AppendLine("  #define BT_SERIAL_TYPE SoftwareSerial");
                sb.AppendLine("  #warning \"Servo + Bluetooth: install the NeoSWSerial library to stop the servo twitching each time gamepad data arrives.\"");
                sb.AppendLine("#endif");
            }
            else
            {
                sb.AppendLine("#include <SoftwareSerial.h>");
            }
            sb.AppendLine();
        }

        if (ctx.PinAliases.Count > 0)
        {
            sb.AppendLine("// Pin definitions");
            // Ordered by pin number, so D2..D13 come before A0 (14) and the higher analog pins.
            foreach (var (name, n) in ctx.PinAliases.OrderBy(p => p.Value))
                sb.AppendLine($"const int {name} = {n};");
            sb.AppendLine();
        }

        if (ctx.NeedsLcd)
        {
            // The constructor arguments are fixed; no block changes them, so every LCD block
            // drives this same object.
            sb.AppendLine("LiquidCrystal_I2C lcd(0x27, 20, 4);");
            sb.AppendLine();
        }

        // Sorted the same way as the attach() calls in setup(). PinToVar replaces dots so the
        // object name stays a valid identifier.
        foreach (var pin in ctx.ServoPins.OrderBy(p => p))
            sb.AppendLine($"Servo servo_{PinToVar(pin)};");
        if (ctx.ServoPins.Count > 0) sb.AppendLine();

        if (ctx.NeedsBluetooth)
        {
            var btType = ctx.NeedsJitterFreeSerial ? "BT_SERIAL_TYPE" : "SoftwareSerial";
            // PinToNumber gives the bare numbers here. For example, the default D3 and D2 produce
            // bluetooth(3, 2).
            sb.AppendLine($"{btType} bluetooth({PinToNumber(ctx.BtRxPin)}, {PinToNumber(ctx.BtTxPin)});");
            sb.AppendLine();
        }

        if (ctx.NeedsGamepad)
        {
            // Filled in by readGamepad() from the joystick page's "GP,..." lines.
            sb.AppendLine("int gpUp=0, gpLeft=0, gpRight=0, gpDown=0;");
            sb.AppendLine("int gpTriangle=0, gpCircle=0, gpCross=0, gpSquare=0;");
            sb.AppendLine("int gpStart=0, gpSelect=0;");
            sb.AppendLine("int gpX=0, gpY=0, gpAngle=0, gpRadial=0;");
            sb.AppendLine();
            // The buffer holds 47 characters plus the terminator, and readGamepad enforces that
            // bound.
            sb.AppendLine("char gpBuf[48];");
            sb.AppendLine("byte gpLen = 0;");
            sb.AppendLine();
            sb.AppendLine("// Applies one complete \"GP,up,left,right,down,triangle,circle,cross,");
            sb.AppendLine("// square,start,select,x,y\" line streamed by the ArdSim joystick page.");
            // The parser requires the "GP," prefix and twelve numbers. A shorter line returns
            // early and leaves the previous gp values in place. atoi reads each field, and the
            // inner loop moves just past the next comma.
            sb.AppendLine("void applyGamepad(char* s) {");
            sb.AppendLine("  if (s[0] != 'G' || s[1] != 'P' || s[2] != ',') return;");
            sb.AppendLine("  int vals[12]; byte n = 0; char* p = s + 3;");
            sb.AppendLine("  while (n < 12 && *p) {");
            sb.AppendLine("    vals[n++] = atoi(p);");
            sb.AppendLine("    while (*p && *p != ',') p++;");
            sb.AppendLine("    if (*p == ',') p++;");
            sb.AppendLine("  }");
            sb.AppendLine("  if (n < 12) return;");
            sb.AppendLine("  // Heartbeat: the board's RX LED only reflects hardware serial (D0/D1),");
            sb.AppendLine("  // so with the module on SoftwareSerial pins this is the only way to see");
            sb.AppendLine("  // that lines really are arriving and parsing.");
            sb.AppendLine("  pinMode(LED_BUILTIN, OUTPUT);");
            sb.AppendLine("  digitalWrite(LED_BUILTIN, !digitalRead(LED_BUILTIN));");
            sb.AppendLine("  gpUp=vals[0]; gpLeft=vals[1]; gpRight=vals[2]; gpDown=vals[3];");
            sb.AppendLine("  gpTriangle=vals[4]; gpCircle=vals[5]; gpCross=vals[6]; gpSquare=vals[7];");
            sb.AppendLine("  gpStart=vals[8]; gpSelect=vals[9];");
            sb.AppendLine("  gpX=vals[10]; gpY=vals[11];");
            // For example, x=0, y=100 gives 90, while x=0, y=-100 gives -90, which the next line
            // turns into 270. gpAngle therefore runs from 0 to 359.
            sb.AppendLine("  gpAngle = (int)(atan2(gpY, gpX) * 180.0 / PI);");
            sb.AppendLine("  if (gpAngle < 0) gpAngle += 360;");
            // The squares are widened to long because on a 16-bit int 200*200 overflows. For
            // example, x=60, y=80 gives 100, and x=100, y=100 gives 141, which the next line caps
            // at 100.
            sb.AppendLine("  long radial = (long)sqrt((long)gpX*gpX + (long)gpY*gpY);");
            sb.AppendLine("  gpRadial = radial > 100 ? 100 : (int)radial;");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("// Non-blocking reader: bytes are accumulated across loop() iterations and");
            sb.AppendLine("// parsed only on newline. Bluetooth (especially BLE) delivers a line in");
            sb.AppendLine("// several small packets, so waiting for the rest inside one loop pass");
            sb.AppendLine("// would freeze the robot for up to a second per line.");
            // A CR LF pair is parsed once: the CR completes the line, and the LF meets an empty
            // buffer and is ignored. The character that would overflow the buffer resets it and is
            // itself dropped.
            sb.AppendLine("void readGamepad() {");
            sb.AppendLine("  while (bluetooth.available()) {");
            sb.AppendLine("    char c = bluetooth.read();");
            sb.AppendLine("    if (c == '\\n' || c == '\\r') {");
            sb.AppendLine("      if (gpLen) { gpBuf[gpLen] = 0; applyGamepad(gpBuf); gpLen = 0; }");
            sb.AppendLine("    } else if (gpLen < sizeof(gpBuf) - 1) {");
            sb.AppendLine("      gpBuf[gpLen++] = c;");
            sb.AppendLine("    } else {");
            sb.AppendLine("      gpLen = 0;   // overflow -> drop the malformed line");
            sb.AppendLine("    }");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        if (ctx.Variables.Count > 0)
        {
            sb.AppendLine("// Variables");
            // Sorting keeps the declaration order stable. Each variable starts at 0, and
            // SetVariable blocks assign their start values later in setup().
            foreach (var v in ctx.Variables.OrderBy(v => v))
                sb.AppendLine($"int {SanitizeVar(v)} = 0;");
            sb.AppendLine();
        }

        // EmitQtrGlobals writes qtr, the LINE_* constants and the three read helpers that
        // ReadPin's line-sensor pseudo-pins turn into calls.
        if (ctx.NeedsQtr)
            EmitQtrGlobals(sb, ctx);

        // A BTS7960 drives each motor from two PWM pins; tell the user how to
        // wire the rest of the board.
        if (ctx.Robot?.Driver == Models.Robot.MotorDriverKind.BTS7960 && ctx.MotorEnaPins.Count > 0)
        {
            // Printed only when the Bts driver is chosen and at least one motor block contributed
            // pins.
            sb.AppendLine("// BTS7960 motor drivers: RPWM = forward speed, LPWM = backward speed.");
            sb.AppendLine("// Wire R_EN and L_EN of each driver to 5V, VCC to 5V, GND to GND.");
            sb.AppendLine();
        }

        if (ctx.NeedsUltrasonic)
        {
            // A global written by each UltrasonicRead block and read back through the "ULTRASONIC"
            // pseudo-pin.
            sb.AppendLine("long ultrasonicDistance = 0;");
            sb.AppendLine();
            sb.AppendLine("long readUltrasonic(int trigPin, int echoPin) {");
            sb.AppendLine("  digitalWrite(trigPin, LOW);");
            sb.AppendLine("  delayMicroseconds(2);");
            sb.AppendLine("  digitalWrite(trigPin, HIGH);");
            sb.AppendLine("  delayMicroseconds(10);");
            sb.AppendLine("  digitalWrite(trigPin, LOW);");
            // pulseIn gives up after 30000 µs and returns 0, so a missing echo reads as distance
            // 0. For example, 580 µs gives 580 * 0.034 / 2 = 9.86, which the long return type
            // truncates to 9.
            sb.AppendLine("  long duration = pulseIn(echoPin, HIGH, 30000);");
            sb.AppendLine("  return duration * 0.034 / 2;");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        // Only top-level DefineFunction blocks become C functions, each without parameters or
        // return value. Their bodies go through the same child emitter as loop().
        foreach (var f in blocks.Where(b => b.BlockType == CodeBlockType.DefineFunction).ToList())
        {
            // CallFunction sanitizes the name the same way, so a call and its definition produce
            // the same identifier.
            sb.AppendLine($"void {SanitizeVar(f.FunctionName)}() {{");
            EmitChildren(f.Children, sb, ctx, 1);
            sb.AppendLine("}");
            sb.AppendLine();
        }

        sb.AppendLine("void setup() {");
        // EmitSetup writes library and port initialisation, pin modes, servo attaches and then the
        // run-once blocks, in that order.
        EmitSetup(blocks, sb, ctx);
        sb.AppendLine("}");
        sb.AppendLine();

        sb.AppendLine("void loop() {");
        EmitLoop(blocks, sb, ctx);
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// Records what one block and its descendants need and emits nothing. A new block type needs a
    /// case here for pins, pinMode and flags, and a matching case in EmitBlock.
    /// </summary>
    private static void CollectInfo(CodeBlock b, ExportContext ctx)
    {
        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
                // AddPin and AddPinMode ignore null and pseudo-pins, so only real board pins get
                // an alias and an OUTPUT request.
                AddPin(b.SelectedPin, ctx);
                AddPinMode(b.SelectedPin, "OUTPUT", ctx);
                break;

            case CodeBlockType.AnalogWrite:
                AddPin(b.SelectedPin, ctx);
                AddPinMode(b.SelectedPin, "OUTPUT", ctx);
                break;

            case CodeBlockType.MotorControl:
                // The L298N uses ENA/IN1/IN2 from the block; the BTS7960 uses
                // its two PWM pins. Everything downstream (aliases, pinMode,
                // PwmPinsBrokenByServo) follows whatever is recorded here.
                if (ctx.Bts)
                {
                    // Both Bts pins are registered as enable pins, so the servo timer check covers
                    // each of them.
                    var (fwd, bwd) = Models.Robot.RobotHardware.BtsPins(b.MotorEnaPin);
                    foreach (var p in new[] { fwd, bwd })
                    {
                        AddPin(p, ctx);
                        AddPinMode(p, "OUTPUT", ctx);
                        ctx.MotorEnaPins.Add(p);
                    }
                }
                else
                {
                    AddPin(b.MotorEnaPin, ctx);
                    AddPin(b.MotorIn1Pin, ctx);
                    AddPin(b.MotorIn2Pin, ctx);
                    // Only the enable pin goes into MotorEnaPins. IN1/IN2 are plain digital
                    // outputs, and the servo timer check leaves them out.
                    if (b.MotorEnaPin != null) ctx.MotorEnaPins.Add(b.MotorEnaPin);
                    AddPinMode(b.MotorEnaPin, "OUTPUT", ctx);
                    AddPinMode(b.MotorIn1Pin, "OUTPUT", ctx);
                    AddPinMode(b.MotorIn2Pin, "OUTPUT", ctx);
                }
                break;

            case CodeBlockType.ServoWrite:
                AddPin(b.ServoPin, ctx);
                // No pinMode is recorded for servo pins; attach() in setup() handles them.
                ctx.ServoPins.Add(b.ServoPin);
                ctx.NeedsServo = true;
                break;

            case CodeBlockType.RgbWrite:
                AddPin(b.RgbRedPin, ctx); AddPin(b.RgbGreenPin, ctx); AddPin(b.RgbBluePin, ctx);
                AddPinMode(b.RgbRedPin, "OUTPUT", ctx);
                AddPinMode(b.RgbGreenPin, "OUTPUT", ctx);
                AddPinMode(b.RgbBluePin, "OUTPUT", ctx);
                break;

            case CodeBlockType.UltrasonicRead:
                AddPin(b.UltrasonicTrigPin, ctx);
                AddPin(b.UltrasonicEchoPin, ctx);
                AddPinMode(b.UltrasonicTrigPin, "OUTPUT", ctx);
                // Trig is driven and echo is the input the pulse is timed on, matching
                // readUltrasonic.
                AddPinMode(b.UltrasonicEchoPin, "INPUT", ctx);
                ctx.NeedsUltrasonic = true;
                break;

            case CodeBlockType.LcdPrint:
            case CodeBlockType.LcdClear:
            case CodeBlockType.LcdBacklight:
            case CodeBlockType.LcdSetCursor:
                ctx.NeedsLcd = true;
                break;

            case CodeBlockType.SerialBegin:
            case CodeBlockType.SerialPrint:
            case CodeBlockType.SerialPrintln:
            case CodeBlockType.SerialRead:
                ctx.NeedsSerial = true;
                // Only SerialBegin carries a baud rate; print and read blocks just switch serial
                // on.
                if (b.BlockType == CodeBlockType.SerialBegin) ctx.SerialBaud = b.SerialBaud;
                // Printing a joystick axis means the sketch reads the gamepad
                // stream, so the GP_* vars and readGamepad() are needed.
                if (b.SerialPrintPin && b.SerialPin != null && IsGamepadPin(b.SerialPin))
                    ctx.NeedsGamepad = true;
                if (b.SerialPrintPin && IsLinePin(b.SerialPin)) ctx.NeedsQtr = true;
                if (b.SerialPrintPin && b.SerialPin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                // NoteUs handles "US:" references. AddPin then skips any pseudo-pin, so only a
                // real board pin gets an alias.
                if (b.SerialPrintPin) { NoteUs(b.SerialPin, ctx); AddPin(b.SerialPin, ctx); }
                break;

            case CodeBlockType.BluetoothBegin:
            case CodeBlockType.BluetoothPrint:
            case CodeBlockType.BluetoothPrintln:
            case CodeBlockType.BluetoothRead:
                ctx.NeedsBluetooth = true;
                if (b.BlockType == CodeBlockType.BluetoothBegin)
                {
                    // A null pin on the block keeps the previous value, either the D2/D3 default
                    // or an earlier block's choice.
                    ctx.BtBaud = b.BtBaud;
                    ctx.BtTxPin = b.BtTxPin ?? ctx.BtTxPin;
                    ctx.BtRxPin = b.BtRxPin ?? ctx.BtRxPin;
                    AddPin(b.BtTxPin, ctx);
                    AddPin(b.BtRxPin, ctx);
                }
                // Bluetooth print blocks share the SerialPrintPin and SerialPin fields with the
                // serial ones, so the same sensor checks apply.
                if (b.SerialPrintPin && b.SerialPin != null && IsGamepadPin(b.SerialPin))
                    ctx.NeedsGamepad = true;
                if (b.SerialPrintPin && IsLinePin(b.SerialPin)) ctx.NeedsQtr = true;
                if (b.SerialPrintPin && b.SerialPin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                if (b.SerialPrintPin) { NoteUs(b.SerialPin, ctx); AddPin(b.SerialPin, ctx); }
                break;

            case CodeBlockType.SetVariable:
            case CodeBlockType.ChangeVariable:
                // Registering the name here means an int global exists before any assignment, +=
                // or -= is emitted.
                ctx.Variables.Add(b.VariableName);
                if (b.VariableFromPin)
                {
                    if (IsLinePin(b.VariableSourcePin)) ctx.NeedsQtr = true;
                    if (b.VariableSourcePin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                    if (b.VariableSourcePin != null && IsGamepadPin(b.VariableSourcePin)) ctx.NeedsGamepad = true;
                    if (b.VariableSourcePin == "SERIAL") ctx.NeedsSerial = true;
                    NoteUs(b.VariableSourcePin, ctx);
                    AddPin(b.VariableSourcePin, ctx);
                    // The source pin is read, so it asks for INPUT. AddPinMode drops pseudo-pins
                    // such as VAR:, SERIAL or GP_ names.
                    AddPinMode(b.VariableSourcePin, "INPUT", ctx);
                }
                break;

            case CodeBlockType.MapValue:
                if (IsLinePin(b.MapSourcePin)) ctx.NeedsQtr = true;
                if (b.MapSourcePin != null && IsGamepadPin(b.MapSourcePin)) ctx.NeedsGamepad = true;
                if (b.MapSourcePin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                NoteUs(b.MapSourcePin, ctx);
                AddPin(b.MapSourcePin, ctx);
                AddPin(b.MapTargetPin, ctx);
                // The mapped result is written with analogWrite, so the target must be an output.
                // The source only needs an alias.
                AddPinMode(b.MapTargetPin, "OUTPUT", ctx);
                break;

            case CodeBlockType.If:
            case CodeBlockType.While:
                CollectConditionPins(b, ctx);
                break;

            case CodeBlockType.PinMode:
                // Only the alias is recorded here. The mode itself comes from ExplicitPinModes,
                // which Export builds from the same blocks.
                AddPin(b.SelectedPin, ctx);
                break;
        }

        // Any block whose speed, delay, angle or repeat count comes from a variable needs that
        // variable declared.
        if (b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName))
            ctx.Variables.Add(b.ValueVariableName);

        // Children, else-if branches and else children are all walked, so nested blocks at any
        // depth contribute pins and flags.
        foreach (var child in b.Children) CollectInfo(child, ctx);
        foreach (var branch in b.ElseIfBranches) CollectInfo(branch, ctx);
        foreach (var child in b.ElseChildren) CollectInfo(child, ctx);
    }

    /// <summary>
    /// Mirrors what EmitCondition reads: the first pin always, the second only when LogicOp is not
    /// None, and the extra terms ConditionTerm.Active yields.
    /// </summary>
    private static void CollectConditionPins(CodeBlock b, ExportContext ctx)
    {
        if (b.ConditionPin != null && IsGamepadPin(b.ConditionPin)) ctx.NeedsGamepad = true;
        if (b.Condition2Pin != null && IsGamepadPin(b.Condition2Pin)) ctx.NeedsGamepad = true;
        if (IsLinePin(b.ConditionPin) || IsLinePin(b.Condition2Pin)) ctx.NeedsQtr = true;
        if (b.ConditionPin == "ULTRASONIC" || b.Condition2Pin == "ULTRASONIC"
            || b.ExtraConditions.Any(t => t.Pin == "ULTRASONIC")) ctx.NeedsUltrasonic = true;
        if (b.ConditionPin == "SERIAL" || b.Condition2Pin == "SERIAL"
            || b.ExtraConditions.Any(t => t.Pin == "SERIAL")) ctx.NeedsSerial = true;

        // Two-pin ultrasonic references in any active condition term need the
        // helper and their pins.
        NoteUs(b.ConditionPin, ctx);
        if (b.LogicOp != LogicOperator.None) NoteUs(b.Condition2Pin, ctx);
        foreach (var term in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
            NoteUs(term.Pin, ctx);

        // Real pins used in a condition are read, so they get an alias and an INPUT request.
        // EmitSetup later lets an OUTPUT request on the same pin win.
        if (b.ConditionPin != null && !IsVirtualPin(b.ConditionPin))
        {
            AddPin(b.ConditionPin, ctx);
            AddPinMode(b.ConditionPin, "INPUT", ctx);
        }
        if (b.LogicOp != LogicOperator.None && b.Condition2Pin != null && !IsVirtualPin(b.Condition2Pin))
        {
            AddPin(b.Condition2Pin, ctx);
            AddPinMode(b.Condition2Pin, "INPUT", ctx);
        }
        foreach (var term in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
        {
            if (IsGamepadPin(term.Pin)) ctx.NeedsGamepad = true;
            // Each extra term reads the sensor itself, so its pin needs its
            // own pinMode() too.
            if (IsLinePin(term.Pin)) ctx.NeedsQtr = true;
            if (!IsVirtualPin(term.Pin))
            {
                AddPin(term.Pin, ctx);
                AddPinMode(term.Pin, "INPUT", ctx);
            }
        }
    }

    /// <summary>
    /// Pseudo-pins name values that are not board pins. They get no alias or pinMode, and ReadPin
    /// turns them into helper calls, globals or variable names.
    /// </summary>
    private static bool IsVirtualPin(string pin) =>
        pin == "SERIAL" || pin == "ULTRASONIC" || pin.StartsWith("VAR:") || IsGamepadPin(pin)
        || IsLinePin(pin) || SimulationEngine.IsUsPin(pin);

    /// <summary>
    /// Records two-pin "US:trig,echo" references so the ultrasonic helper and
    /// its pins exist in the sketch. Ordinary pins are left alone.
    /// </summary>
    private static void NoteUs(string? pin, ExportContext ctx)
    {
        // A string that does not parse as a two-pin reference, including null, returns here
        // without touching the context.
        if (!SimulationEngine.TryParseUsPin(pin, out var trig, out var echo)) return;
        ctx.NeedsUltrasonic = true;
        AddPin(trig, ctx);
        AddPin(echo, ctx);
        AddPinMode(trig, "OUTPUT", ctx);
        AddPinMode(echo, "INPUT", ctx);
    }

    /// <summary>
    /// The caller must pass a non-null pin; the ordinal prefix check makes "GP_X" match but "gp_x"
    /// not.
    /// </summary>
    private static bool IsGamepadPin(string pin) => pin.StartsWith("GP_", StringComparison.Ordinal);

    private static bool IsLinePin(string? pin) =>
        pin != null && pin.StartsWith("LINE_", StringComparison.Ordinal);

    /// <summary>
    /// LINE_SIDE compares the line's side, not a sensor: LOST=0, LEFT=1,
    /// CENTER=2, RIGHT=3.
    /// </summary>
    private static string LineSideName(int v) => v switch
    {
        1 => "LINE_LEFT",
        2 => "LINE_CENTER",
        3 => "LINE_RIGHT",
        _ => "LINE_LOST"
    };

    // ---- Line sensors (QT-8RC bar + QTRSensors) ------------------------------

    private static string BarePin(string pin) => pin == "NC" ? "255 /* not wired! */" : pin.StartsWith("D") ? pin.Substring(1) : pin;

    /// <summary>
    /// Line sensor globals and helpers, with the same normalisation and
    /// black-line thresholds as the simulator.
    /// </summary>
    private static void EmitQtrGlobals(StringBuilder sb, ExportContext ctx)
    {
        // With no robot, or a robot without a line array, a default RobotHardware with an RC-type
        // array is used, so QtrPins still supplies a pin list.
        var bar = ctx.Robot == null || !ctx.Robot.LineArray.HasValue
            ? new Models.Robot.RobotHardware(false, Models.Robot.MotorDriverKind.L298N, Models.Robot.LineArrayKind.RC)
            : ctx.Robot;
        bool analog = bar.LineArray == Models.Robot.LineArrayKind.Analog;
        // BarePin strips the D, so "D5" becomes "5". "NC" becomes 255 plus a marker comment, and
        // other names such as "A0" pass through unchanged for the sketch compiler to resolve.
        var pins = string.Join(", ", bar.QtrPins.Select(BarePin));
        // The header comment removes the marker so the list reads cleanly. The extra note below
        // depends only on whether the marker is present.
        sb.AppendLine($"// {bar.LineArrayName} line sensor bar: sensor 1 (robot's left) .. sensor 8 -> {pins.Replace(" /* not wired! */", "")}");
        if (pins.Contains("not wired"))
            sb.AppendLine("// >>> Some sensors are not wired straight to the board (255 below) — wire S1..S8 to Arduino pins.");
        sb.AppendLine("// VCC -> 5V, GND -> GND. Leave LEDON unconnected (emitters always on).");
        sb.AppendLine("QTRSensors qtr;");
        sb.AppendLine();
        sb.AppendLine("// Where the line is, by name (readLineSide)");
        sb.AppendLine("#define LINE_LOST   0   // no sensor sees the line");
        sb.AppendLine("#define LINE_LEFT   1   // under sensors 1-3: turn left");
        sb.AppendLine("#define LINE_CENTER 2   // in the middle: go straight");
        sb.AppendLine("#define LINE_RIGHT  3   // under sensors 6-8: turn right");
        sb.AppendLine();
        sb.AppendLine("// Calibration: for ~10 s after power-on (LED 13 lit) slide the robot left and right");
        sb.AppendLine("// over the line so every sensor sees both the line and the floor.");
        sb.AppendLine("void setupLineSensors() {");
        // The same list, marker included, initialises the C array. The doubled braces in the
        // interpolated string produce single braces around the pins.
        sb.AppendLine($"  static const uint8_t pins[8] = {{{pins}}};");
        sb.AppendLine(analog ? "  qtr.setTypeAnalog();" : "  qtr.setTypeRC();");
        sb.AppendLine("  qtr.setSensorPins(pins, 8);");
        sb.AppendLine("  pinMode(LED_BUILTIN, OUTPUT);");
        sb.AppendLine("  digitalWrite(LED_BUILTIN, HIGH);");
        // Calibration makes 400 calibrate() calls with the LED lit, and setup() does nothing else
        // until they finish.
        sb.AppendLine("  for (uint16_t i = 0; i < 400; i++) qtr.calibrate();");
        sb.AppendLine("  digitalWrite(LED_BUILTIN, LOW);");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// Line position 0..7000 (0 = under sensor 1, 3500 = centred) — same as the simulator.");
        sb.AppendLine("int readLinePosition() {");
        sb.AppendLine("  uint16_t values[8];");
        sb.AppendLine("  return qtr.readLineBlack(values);");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// LINE_LEFT / LINE_CENTER / LINE_RIGHT, or LINE_LOST — same thresholds as the simulator.");
        sb.AppendLine("int readLineSide() {");
        sb.AppendLine("  uint16_t values[8];");
        sb.AppendLine("  int pos = qtr.readLineBlack(values);");
        sb.AppendLine("  bool onLine = false;");
        // Any calibrated reading above 200 counts as on the line. With that, position 2000 returns
        // LINE_LEFT, 3000 LINE_CENTER and 5000 LINE_RIGHT.
        sb.AppendLine("  for (uint8_t i = 0; i < 8; i++) if (values[i] > 200) onLine = true;");
        sb.AppendLine("  if (!onLine) return LINE_LOST;");
        sb.AppendLine("  if (pos < 2500) return LINE_LEFT;");
        sb.AppendLine("  if (pos > 4500) return LINE_RIGHT;");
        sb.AppendLine("  return LINE_CENTER;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// One sensor 0 (floor) .. 1000 (line). index 0 = sensor 1.");
        sb.AppendLine("int readLineSensor(uint8_t index) {");
        sb.AppendLine("  uint16_t values[8];");
        sb.AppendLine("  qtr.readCalibrated(values);");
        // ReadPin passes the number after "LINE_" minus one, so "LINE_1" reads values[0].
        sb.AppendLine("  return values[index];");
        sb.AppendLine("}");
        sb.AppendLine();
    }

    /// <summary>
    /// Only pins in D or A form get aliases. A name PinToNumber cannot parse, such as "NC", gives
    /// -1 and is skipped. Re-adding a known pin changes nothing.
    /// </summary>
    private static void AddPin(string? pin, ExportContext ctx)
    {
        if (pin == null || IsVirtualPin(pin)) return;
        var num = PinToNumber(pin);
        if (num >= 0 && !ctx.PinAliases.ContainsKey(PinAlias(pin)))
            ctx.PinAliases[PinAlias(pin)] = num;
    }

    /// <summary>
    /// Only InputPullup maps to INPUT_PULLUP; every other mode value yields INPUT.
    /// </summary>
    private static string PinModeName(PinMode mode) =>
        mode switch
        {
            PinMode.InputPullup => "INPUT_PULLUP",
            _ => "INPUT"
        };

    private static void AddPinMode(string? pin, string mode, ExportContext ctx)
    {
        if (pin == null || IsVirtualPin(pin)) return;
        // Requests are stored as "pin:MODE" strings, so the same pin can hold both an INPUT and an
        // OUTPUT request. EmitSetup resolves the pair.
        ctx.SetupPinModes.Add(pin + ":" + mode);
    }

    private static void EmitSetup(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx)
    {
        // Library and port initialisation comes before pinMode, servo attach and user blocks, so a
        // run-once block can already print, read or use the LCD.
        if (ctx.NeedsLcd)
        {
            sb.AppendLine("  lcd.init();");
            sb.AppendLine("  lcd.backlight();");
        }
        if (ctx.NeedsSerial)
            sb.AppendLine($"  Serial.begin({ctx.SerialBaud});");
        if (ctx.NeedsBluetooth)
            sb.AppendLine($"  bluetooth.begin({ctx.BtBaud});");
        if (ctx.NeedsQtr)
            sb.AppendLine("  setupLineSensors();");

        foreach (var entry in ctx.SetupPinModes.OrderBy(e => e))
        {
            // AddPinMode rejects pseudo-pins such as VAR: names, so the pins stored here have no
            // colon and parts[0] is the whole pin name.
            var parts = entry.Split(':');
            var pin = parts[0];
            var mode = parts[1];

            // The user's own PinMode block wins; it is written out below.
            if (ctx.ExplicitPinModes.ContainsKey(pin)) continue;

            // A pin that is also driven as OUTPUT stays an output.
            if (mode == "INPUT" && ctx.SetupPinModes.Contains(pin + ":OUTPUT")) continue;

            // A button wired to GND needs the internal pull-up, not a plain
            // INPUT that floats.
            if (mode == "INPUT" && (ctx.ButtonOnGround?.Invoke(pin) ?? false))
            {
                // For example, D4 requested as INPUT with ButtonOnGround("D4") returning true
                // prints pinMode(PIN_D4, INPUT_PULLUP).
                sb.AppendLine($"  pinMode({PinRef(pin)}, INPUT_PULLUP);  // button to GND: pressed = LOW");
                continue;
            }

            sb.AppendLine($"  pinMode({PinRef(pin)}, {mode});");
        }

        // Explicit modes print after the derived ones. Because derived entries for these pins were
        // skipped, the user's mode is the only one setup() gives such a pin.
        foreach (var (pin, mode) in ctx.ExplicitPinModes.OrderBy(kv => kv.Key))
            sb.AppendLine($"  pinMode({PinRef(pin)}, {mode});");

        // attach() runs after all pinMode lines have been printed.
        foreach (var pin in ctx.ServoPins.OrderBy(p => p))
            sb.AppendLine($"  servo_{PinToVar(pin)}.attach({PinRef(pin)});");

        // Blocks that run once before the trailing forever loop go into
        // setup(), and Set Variable blocks set their starting value here.
        var runOnce = RunOnceBlocks(blocks);
        // This iterates the full list in Order rather than just runOnce, so SetVariable initial
        // values interleave with one-time blocks in program order.
        foreach (var b in blocks.OrderBy(b => b.Order))
            if (b.BlockType == CodeBlockType.SetVariable || runOnce.Contains(b))
                EmitBlock(b, sb, ctx, 1);
    }

    /// <summary>
    /// Loop candidates that the code runs ONCE at power-up rather than every
    /// pass: in a program with more than one block, everything before the
    /// single trailing forever loop is one-time setup. Otherwise nothing is
    /// hoisted and this is empty.
    /// </summary>
    private static HashSet<CodeBlock> RunOnceBlocks(List<CodeBlock> blocks)
    {
        // For example, DigitalWrite (Order 1), Delay (2) and Forever (3) give a set of the first
        // two: setup() runs them once and loop() gets only the Forever body. Two Forever blocks, a
        // Forever that is not last, or a single candidate give an empty set.
        var ordered = LoopCandidates(blocks);
        if (ordered.Count < 2
            || ordered[^1].BlockType != CodeBlockType.Forever
            || ordered.Count(b => b.BlockType == CodeBlockType.Forever) != 1)
            return new HashSet<CodeBlock>();

        return ordered.Take(ordered.Count - 1).ToHashSet();
    }

    /// <summary>
    /// Begin, init, PinMode, SetVariable, function-definition and None blocks are filtered out
    /// here, so none of them is written into loop() at top level.
    /// </summary>
    private static List<CodeBlock> LoopCandidates(List<CodeBlock> blocks) =>
        blocks.Where(b =>
                b.BlockType != CodeBlockType.None
                && b.BlockType != CodeBlockType.DefineFunction
                && b.BlockType != CodeBlockType.SetVariable
                && b.BlockType != CodeBlockType.SerialBegin
                && b.BlockType != CodeBlockType.BluetoothBegin
                && b.BlockType != CodeBlockType.MotorInit
                && b.BlockType != CodeBlockType.PinMode)
            .OrderBy(b => b.Order)
            .ToList();

    private static void EmitLoop(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx)
    {
        // Drain pending gamepad lines at the top of every pass so the
        // button values are current for the rest of loop().
        if (ctx.NeedsGamepad)
            sb.AppendLine("  readGamepad();");

        var ordered = LoopCandidates(blocks);
        var once = RunOnceBlocks(blocks);
        // Run-once blocks are already in setup(), so they are removed here to avoid running them
        // again on every pass.
        if (once.Count > 0)
            ordered = ordered.Where(b => !once.Contains(b)).ToList();

        // A lone Forever is unwrapped: loop() already repeats, so its children become the loop
        // body with no while(true). Any other mix is emitted in order, and a Forever among them
        // becomes a while(true) inside loop().
        if (ordered.Count == 1 && ordered[0].BlockType == CodeBlockType.Forever)
            EmitChildren(ordered[0].Children, sb, ctx, 1);
        else
            EmitBlockList(ordered, sb, ctx, 1);
    }

    private static void EmitChildren(List<CodeBlock> children, StringBuilder sb, ExportContext ctx, int indent)
    {
        // Children are kept in insertion order, so sort them into execution
        // order the same way the top-level list is.
        var ordered = children.OrderBy(c => c.Order).ToList();
        EmitBlockList(ordered, sb, ctx, indent);
    }

    private static void EmitBlockList(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx, int indent)
    {
        foreach (var b in blocks)
            EmitBlock(b, sb, ctx, indent);
    }

    /// <summary>
    /// Two spaces per nesting level, so level 2 gives four spaces.
    /// </summary>
    private static string Indent(int level) => new string(' ', level * 2);

    private static void EmitBlock(CodeBlock b, StringBuilder sb, ExportContext ctx, int indent)
    {
        var pad = Indent(indent);

        // The block's own comment goes above the line it describes; begin,
        // init and function-definition blocks skip it.
        if (!string.IsNullOrWhiteSpace(b.Comment)
            && b.BlockType is not (CodeBlockType.SerialBegin
                or CodeBlockType.DefineFunction
                or CodeBlockType.BluetoothBegin
                or CodeBlockType.MotorInit))
        {
            // A multi-line comment becomes one "//" line per line, each trimmed, with empty lines
            // dropped.
            foreach (var line in b.Comment.Split('\n'))
                if (line.Trim().Length > 0) sb.AppendLine($"{pad}// {line.Trim()}");
        }

        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.SelectedPin)}, {(b.SelectedState == PinState.High ? "HIGH" : "LOW")});");
                break;

            case CodeBlockType.AnalogWrite:
                sb.AppendLine($"{pad}analogWrite({PinRef(b.SelectedPin)}, {ValueOrVar(b, b.PwmValue)});");
                break;

            case CodeBlockType.Delay:
                sb.AppendLine($"{pad}delay({ValueOrVar(b, b.DelayMs)});");
                break;

            case CodeBlockType.Forever:
                sb.AppendLine($"{pad}while (true) {{");
                EmitChildren(b.Children, sb, ctx, indent + 1);
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.If:
                // The closing brace of each branch is written on the same line as the following
                // else if or else, and one brace at the end closes the chain.
                sb.Append($"{pad}if ({EmitCondition(b)}) {{");
                sb.AppendLine();
                EmitChildren(b.Children, sb, ctx, indent + 1);
                foreach (var branch in b.ElseIfBranches)
                {
                    sb.AppendLine($"{pad}}} else if ({EmitCondition(branch)}) {{");
                    EmitChildren(branch.Children, sb, ctx, indent + 1);
                }
                if (b.ElseChildren.Count > 0)
                {
                    sb.AppendLine($"{pad}}} else {{");
                    EmitChildren(b.ElseChildren, sb, ctx, indent + 1);
                }
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.While:
                sb.AppendLine($"{pad}while ({EmitCondition(b)}) {{");
                EmitChildren(b.Children, sb, ctx, indent + 1);
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.For:
                // The counter is always named i. A nested For declares its own i in its own C
                // scope.
                var count = ValueOrVar(b, b.RepeatCount);
                sb.AppendLine($"{pad}for (int i = 0; i < {count}; i++) {{");
                EmitChildren(b.Children, sb, ctx, indent + 1);
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.MotorControl:
                // This is the same choice CollectInfo made, so the emitted pins are the ones that
                // got aliases and pinModes.
                if (ctx.Bts)
                    EmitBtsMotor(b, sb, pad);
                else
                    EmitMotor(b, sb, pad);
                break;

            case CodeBlockType.ServoWrite:
                sb.AppendLine($"{pad}servo_{PinToVar(b.ServoPin)}.write({ValueOrVar(b, b.ServoAngle)});");
                break;

            case CodeBlockType.RgbWrite:
                // RGB values are always printed as literals; the variable option is not consulted
                // for them.
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbRedPin)}, {b.RgbRedValue});");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbGreenPin)}, {b.RgbGreenValue});");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbBluePin)}, {b.RgbBlueValue});");
                break;

            case CodeBlockType.MapValue:
                // For example, source A0, target D9 and ranges 0..1023 to 0..255 give
                // analogWrite(PIN_D9, map(analogRead(PIN_A0), 0, 1023, 0, 255)).
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MapTargetPin)}, map({ReadPin(b.MapSourcePin)}, " +
                    $"{b.MapFromLow}, {b.MapFromHigh}, {b.MapToLow}, {b.MapToHigh}));");
                break;

            case CodeBlockType.PinMode:
                if (b.SelectedPin != null)
                    sb.AppendLine($"{pad}pinMode({PinRef(b.SelectedPin)}, {PinModeName(b.InputMode)});");
                break;

            case CodeBlockType.SerialPrint:
                if (b.SerialPrintPin && b.SerialPin != null)
                    sb.AppendLine($"{pad}Serial.print({ReadPin(b.SerialPin)});");
                else
                    sb.AppendLine($"{pad}Serial.print(\"{EscapeString(b.SerialMessage)}\");");
                break;

            case CodeBlockType.SerialPrintln:
                if (b.SerialPrintPin && b.SerialPin != null)
                    sb.AppendLine($"{pad}Serial.println({ReadPin(b.SerialPin)});");
                else
                    sb.AppendLine($"{pad}Serial.println(\"{EscapeString(b.SerialMessage)}\");");
                break;

            case CodeBlockType.SerialRead:
                sb.AppendLine($"{pad}// Serial.read() — handle incoming data");
                sb.AppendLine($"{pad}if (Serial.available() > 0) {{");
                sb.AppendLine($"{pad}  int serialData = Serial.read();");
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.BluetoothPrint:
                if (b.SerialPrintPin && b.SerialPin != null)
                    sb.AppendLine($"{pad}bluetooth.print({ReadPin(b.SerialPin)});");
                else
                    sb.AppendLine($"{pad}bluetooth.print(\"{EscapeString(b.SerialMessage)}\");");
                break;

            case CodeBlockType.BluetoothPrintln:
                if (b.SerialPrintPin && b.SerialPin != null)
                    sb.AppendLine($"{pad}bluetooth.println({ReadPin(b.SerialPin)});");
                else
                    sb.AppendLine($"{pad}bluetooth.println(\"{EscapeString(b.SerialMessage)}\");");
                break;

            case CodeBlockType.BluetoothRead:
                sb.AppendLine($"{pad}// bluetooth.read() — handle incoming data");
                sb.AppendLine($"{pad}if (bluetooth.available() > 0) {{");
                sb.AppendLine($"{pad}  int bluetoothData = bluetooth.read();");
                sb.AppendLine($"{pad}}}");
                break;

            case CodeBlockType.UltrasonicRead:
                // Updates the global that "ULTRASONIC" reads elsewhere; a condition evaluated
                // before any UltrasonicRead sees 0.
                sb.AppendLine($"{pad}ultrasonicDistance = readUltrasonic({PinRef(b.UltrasonicTrigPin)}, {PinRef(b.UltrasonicEchoPin)});");
                break;

            case CodeBlockType.LcdPrint:
                // LcdPrint positions the cursor itself before each print.
                sb.AppendLine($"{pad}lcd.setCursor({b.LcdCol}, {b.LcdRow});");
                if (b.LcdPrintVar && !string.IsNullOrEmpty(b.LcdVarName))
                    sb.AppendLine($"{pad}lcd.print({SanitizeVar(b.LcdVarName)});");
                else
                    sb.AppendLine($"{pad}lcd.print(\"{EscapeString(b.LcdText)}\");");
                break;

            case CodeBlockType.LcdClear:
                sb.AppendLine($"{pad}lcd.clear();");
                break;

            case CodeBlockType.LcdBacklight:
                sb.AppendLine(b.LcdBacklightOn ? $"{pad}lcd.backlight();" : $"{pad}lcd.noBacklight();");
                break;

            case CodeBlockType.LcdSetCursor:
                sb.AppendLine($"{pad}lcd.setCursor({b.LcdCol}, {b.LcdRow});");
                break;

            case CodeBlockType.SetVariable:
                if (b.VariableFromPin)
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName)} = {ReadPin(b.VariableSourcePin)};");
                else
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName)} = {VarValue(b)};");
                break;

            case CodeBlockType.ChangeVariable:
                // A negative amount is written as a subtraction, so -3 becomes "x -= 3" and the C
                // never shows "+= -3".
                if (b.VariableValue >= 0)
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName)} += {b.VariableValue};");
                else
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName)} -= {Math.Abs(b.VariableValue)};");
                break;

            case CodeBlockType.CallFunction:
                sb.AppendLine($"{pad}{SanitizeVar(b.FunctionName)}();");
                break;
        }
    }

    /// <summary>
    /// IN1 and IN2 set the direction and the enable pin's PWM sets the speed. Stop drives both
    /// inputs low with speed 0, and any other direction string emits nothing.
    /// </summary>
    private static void EmitMotor(CodeBlock b, StringBuilder sb, string pad)
    {
        // Speed comes from a variable when the block uses one.
        string spd = ValueOrVar(b, b.MotorSpeed);
        switch (b.MotorDirection)
        {
            case "Forward":
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, HIGH);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, LOW);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, {spd});");
                break;
            case "Backward":
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, LOW);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, HIGH);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, {spd});");
                break;
            case "Stop":
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, LOW);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, LOW);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, 0);");
                break;
        }
    }

    /// <summary>
    /// BTS7960 — both pins are PWM: RPWM drives forward, LPWM drives backward,
    /// and holding both low stops.
    /// </summary>
    private static void EmitBtsMotor(CodeBlock b, StringBuilder sb, string pad)
    {
        string spd = ValueOrVar(b, b.MotorSpeed);
        var (fwd, bwd) = Models.Robot.RobotHardware.BtsPins(b.MotorEnaPin);

        // The opposite pin is zeroed before the active one is driven, so when direction changes
        // the two PWM outputs never carry speed at the same moment.
        switch (b.MotorDirection)
        {
            case "Forward":
                sb.AppendLine($"{pad}analogWrite({PinRef(bwd)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(fwd)}, {spd});");
                break;
            case "Backward":
                sb.AppendLine($"{pad}analogWrite({PinRef(fwd)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(bwd)}, {spd});");
                break;
            case "Stop":
                sb.AppendLine($"{pad}analogWrite({PinRef(fwd)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(bwd)}, 0);");
                break;
        }
    }

    /// <summary>
    /// When LogicOp is None or the second pin is missing, only the first term is returned and extra
    /// terms are not added either.
    /// </summary>
    private static string EmitCondition(CodeBlock b)
    {
        var left = EmitSingleCondition(b.ConditionPin, b.ConditionState, b.ConditionOp, b.ConditionValue);
        if (b.LogicOp == LogicOperator.None || b.Condition2Pin == null) return left;

        var right = EmitSingleCondition(b.Condition2Pin, b.Condition2State, b.Condition2Op, b.Condition2Value);
        var op = b.LogicOp == LogicOperator.And ? "&&" : "||";
        var expr = $"{left} {op} {right}";
        // Strictly left-associative chain: whenever the operator changes,
        // everything so far is parenthesised, so the C means what the blocks show.
        foreach (var term in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
        {
            var next = term.LogicOp == LogicOperator.And ? "&&" : "||";
            var term2 = EmitSingleCondition(term.Pin, term.State, term.Op, term.Value);
            // For example, A && B followed by "|| C" and then "&& D" gives "((A && B) || C) && D",
            // which evaluates strictly left to right as the blocks read.
            expr = next == op ? $"{expr} {next} {term2}" : $"({expr}) {next} {term2}";
            op = next;
        }
        return expr;
    }

    private static string EmitSingleCondition(string? pin, PinState state, ConditionOperator op, int value)
    {
        // A missing pin makes the term always true.
        if (pin == null) return "true";

        var read = ReadPin(pin);
        var cmp = CodeBlock.OpSymbol(op);

        // LINE_SIDE compares against the named side constants.
        if (pin == "LINE_SIDE")
            return $"{read} {cmp} {LineSideName(value)}";

        // Digital pins compared with == or != use HIGH or LOW from the state field and ignore
        // value. Other operators fall through to a numeric comparison.
        if (IsDigitalPin(pin) && op == ConditionOperator.Equal)
            return $"{read} == {(state == PinState.High ? "HIGH" : "LOW")}";

        if (IsDigitalPin(pin) && op == ConditionOperator.NotEqual)
            return $"{read} != {(state == PinState.High ? "HIGH" : "LOW")}";

        // For example, A0 with value 500 gives "analogRead(PIN_A0) <op> 500".
        return $"{read} {cmp} {value}";
    }

    private static int PinToNumber(string pin)
    {
        if (pin.StartsWith("D") && int.TryParse(pin.AsSpan(1), out var d)) return d;
        // Analog pins continue the digital numbering, so A0 is 14 and A3 is 17. Names such as "NC"
        // yield -1.
        if (pin.StartsWith("A") && int.TryParse(pin.AsSpan(1), out var a)) return 14 + a;
        return -1;
    }

    /// <summary>
    /// "D2" becomes "PIN_D2" and "A0" becomes "PIN_A0". These are the same names the Pin
    /// definitions block declares.
    /// </summary>
    private static string PinAlias(string pin) => "PIN_" + pin;

    /// <summary>
    /// Real pins become their PIN_ constant. Pseudo-pins pass through as written, and null gives
    /// "0".
    /// </summary>
    private static string PinRef(string? pin)
    {
        if (pin == null) return "0";
        if (IsVirtualPin(pin)) return pin;
        return PinAlias(pin);
    }

    /// <summary>
    /// Null gives "unknown", so a servo object name can still be formed.
    /// </summary>
    private static string PinToVar(string? pin) => pin?.Replace(".", "_") ?? "unknown";

    /// <summary>
    /// Pseudo-pins are excluded first, so only real D pins get the HIGH/LOW comparison.
    /// </summary>
    private static bool IsDigitalPin(string pin) => pin.StartsWith("D") && !IsVirtualPin(pin);

    /// <summary>
    /// Maps each GP_ pseudo-pin to a global declared in the gamepad section. GP_ANGLE and GP_RADIAL
    /// read values that applyGamepad derives instead of fields from the line.
    /// </summary>
    private static readonly Dictionary<string, string> GamepadVarNames = new()
    {
        ["GP_UP"] = "gpUp", ["GP_LEFT"] = "gpLeft", ["GP_RIGHT"] = "gpRight", ["GP_DOWN"] = "gpDown",
        ["GP_TRIANGLE"] = "gpTriangle", ["GP_CIRCLE"] = "gpCircle", ["GP_CROSS"] = "gpCross", ["GP_SQUARE"] = "gpSquare",
        ["GP_START"] = "gpStart", ["GP_SELECT"] = "gpSelect",
        ["GP_X"] = "gpX", ["GP_Y"] = "gpY", ["GP_ANGLE"] = "gpAngle", ["GP_RADIAL"] = "gpRadial"
    };

    /// <summary>
    /// The checks run in order, so the exact names ULTRASONIC, SERIAL, LINE_POS and LINE_SIDE match
    /// before the prefix rules. Any remaining name starting with A is read with analogRead and the
    /// rest with digitalRead.
    /// </summary>
    private static string ReadPin(string? pin)
    {
        if (pin == null) return "0";
        if (pin == "ULTRASONIC") return "ultrasonicDistance";
        if (SimulationEngine.TryParseUsPin(pin, out var trig, out var echo))
            return $"readUltrasonic({PinRef(trig)}, {PinRef(echo)})";
        // Serial.parseInt() waits for digits on the port, so a term on SERIAL can pause loop()
        // until input arrives or the stream times out.
        if (pin == "SERIAL") return "Serial.parseInt()";
        if (pin.StartsWith("GP_") && GamepadVarNames.TryGetValue(pin, out var gp)) return gp;
        if (pin.StartsWith("VAR:")) return SanitizeVar(pin[4..]);
        if (pin == "LINE_POS") return "readLinePosition()";
        if (pin == "LINE_SIDE") return "readLineSide()";
        // "LINE_3" parses 3 and reads sensor index 2.
        if (IsLinePin(pin) && int.TryParse(pin.AsSpan(5), out var li)) return $"readLineSensor({li - 1})";
        if (pin.StartsWith("A")) return $"analogRead({PinRef(pin)})";
        return $"digitalRead({PinRef(pin)})";
    }

    private static string ValueOrVar(CodeBlock b, int literal)
    {
        // Both the flag and a non-empty name are required; otherwise the literal is printed, so
        // 150 becomes "150".
        if (b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName))
            return SanitizeVar(b.ValueVariableName);
        return literal.ToString();
    }

    private static string VarValue(CodeBlock b) => b.VariableValue.ToString();

    /// <summary>
    /// ASCII letters, digits and underscores are kept, other ASCII becomes "_", and anything beyond
    /// ASCII becomes "u" plus four hex digits. For example, "my speed" gives "my_speed", "2nd"
    /// gives "_2nd", "é" gives "u00E9", and an empty name gives "_".
    /// </summary>
    private static string SanitizeVar(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name)
        {
            if ((c < 128 && char.IsLetterOrDigit(c)) || c == '_') sb.Append(c);
            else sb.Append(c < 128 ? "_" : $"u{(int)c:X4}");
        }
        var result = sb.ToString();
        if (result.Length == 0 || char.IsDigit(result[0])) result = "_" + result;
        return result;
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes and newlines are not
    /// doubled again. For example, a"b becomes a\"b and a real newline becomes \n.
    /// </summary>
    private static string EscapeString(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
}
