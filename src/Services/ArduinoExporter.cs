/*
 * Turns a tree of code blocks into one Arduino C++ sketch in two passes. Export first walks every
 * block with CollectInfo, filling an ExportContext with the pins, variables, arrays and features
 * the program touches. It then writes includes, globals and helpers for just those features,
 * followed by setup() and loop() built by EmitSetup, EmitLoop and the recursive EmitBlock. Board
 * flags live in thread-static fields that Export sets before either pass, because pin numbering,
 * the Bluetooth transport and the wiring warnings all read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CylaRex.Models;
using CylaRex.Models.Components;
using CylaRex.Models.Robot;
using CylaRex.Engine;

namespace CylaRex.Services;

/// <summary>
/// Generates Arduino C++ source from the program's code blocks.
/// </summary>
public static class ArduinoExporter
{
    /// <summary>
    /// True when the target is a Mega. PinToNumber uses it to offset analog pins by 54 instead of
    /// 14, and PwmPinsBrokenByServo uses it to pick D44-D46 instead of D9/D10. ThreadStatic gives
    /// each thread its own copy, so exports running on different threads never see each other's
    /// board.
    /// </summary>
    [ThreadStatic]
    static bool _mega;
    /// <summary>
    /// True for an ESP32 target. It switches the servo header, the Bluetooth transport, the analog
    /// pin table in PinToNumber, and turns off the servo timer warnings and the NeoSWSerial advice.
    /// </summary>
    [ThreadStatic]
    static bool _esp;
    /// <summary>
    /// True only on an ESP32 using its built-in radio. CollectInfo reads it while the first pass
    /// runs, so Export must set it before that pass; it then declares no TX/RX pin constants for
    /// Bluetooth.
    /// </summary>
    [ThreadStatic]
    static bool _espBt;
    /// <summary>Active LED matrix pin map while Export() runs.</summary>
    [ThreadStatic]
    static (string Din, string Clk, string Cs)? _matrixPins;

    /// <summary>
    /// Exports the given code block tree to Arduino C++ source.
    /// </summary>
    public static string Export(List<CodeBlock> blocks,
        Func<string, bool>? buttonOnGround = null, bool nano = false, RobotHardware? robot = null,
        BoardKind? board = null, bool externalBt = false, (string Din, string Clk, string Cs)? matrixPins = null)
    {
        // Runs before the first pass, so CollectInfo and every emitter afterwards see the blocks
        // as this call leaves them.
        CodeBlock.ResolveMotorReferences(blocks);
        // A Nano board always sets the nano flag, whatever the caller passed for it.
        if (board == BoardKind.Nano) nano = true;
        // The robot description can force Nano too; `|=` keeps a true that came from the
        // arguments.
        nano |= robot?.Nano == true;
        // Nano wins over the board kind: a Mega or ESP32 board with a Nano robot clears both
        // flags, and the sketch is built as a plain AVR board.
        _mega = board == BoardKind.Mega && !nano;
        _esp  = board == BoardKind.Esp32 && !nano;
        // With externalBt the ESP32 talks to a wired module on UART2 instead; without it the
        // sketch uses BluetoothSerial and needs no pins.
        _espBt = _esp && !externalBt;         // the ESP32's own Bluetooth module
        // FindBlock returns the first MatrixInit met in list order, depth first, so only that
        // block's pins count.
        var mt = FindBlock(blocks, CodeBlockType.MatrixInit);
        // Pins from a MatrixInit block take priority over the caller's; when both are absent,
        // EmitMatrixHelpers falls back to D12, D11 and D10.
        _matrixPins = mt != null ? (mt.MatrixDinPin, mt.MatrixClkPin, mt.MatrixCsPin) : matrixPins;
        // The context is fresh for every call, so nothing learned from one program carries into
        // the next export.
        var ctx = new ExportContext { ButtonOnGround = buttonOnGround, Robot = robot };

        // First pass: collect pins, variables, and other info
        foreach (var block in blocks.OrderBy(b => b.Order))
            CollectInfo(block, ctx);
        // A read from the web page's values needs the page too.
        if (!ctx.NeedsWeb && UsesWebPin(blocks)) ctx.NeedsWeb = true;

        // Register explicit pin modes from top-level pin mode blocks
        foreach (var pmBlock in blocks.OrderBy(b => b.Order).Where(b => b.BlockType == CodeBlockType.PinMode && b.SelectedPin != null))
        {
            // Only top-level pin mode blocks count here. They are visited in Order and written
            // with the indexer, so for two blocks on one pin the later one's mode wins. EmitSetup
            // then skips every collected mode for that pin.
            ctx.ExplicitPinModes[pmBlock.SelectedPin!] = PinModeName(pmBlock.InputMode);
        }

        // Set after the first pass, so any gamepad read anywhere also pulls in the serial object,
        // its begin() and the matching include.
        if (ctx.NeedsGamepad) ctx.NeedsBluetooth = true;    // the pad talks over Bluetooth

        // The sketch is appended top to bottom in the order the Arduino compiler needs it:
        // comments, includes, pin constants, objects, globals and helpers, then setup() and
        // loop().
        var sb = new StringBuilder();

        // Header comment
        sb.AppendLine("// ========================================");
        sb.AppendLine("// Generated by ArdSim — Circuit & Robotics Simulator");
        sb.AppendLine("// Arduino(R) is a trademark of Arduino SA. ArdSim is independent and not affiliated with or endorsed by Arduino.");
        // Local time of the exporting machine, so two exports of the same program differ in this
        // line.
        sb.AppendLine($"// Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
        // The board lines are independent ifs, yet at most one of nano, _mega and _esp can be true
        // after the checks above.
        if (nano)
        {
            sb.AppendLine("// Board: Arduino Nano  ->  Tools > Board > Arduino AVR Boards > Arduino Nano");
            sb.AppendLine("// Upload fails with 'not in sync'? (most CH340 clones)  ->  Tools > Processor > ATmega328P (Old Bootloader)");
        }
        if (_mega)
        {
            sb.AppendLine("// Board: Arduino Mega 2560  ->  Tools > Board > Arduino AVR Boards > Arduino Mega or Mega 2560");
        }
        if (_esp)
        {
            sb.AppendLine("// Board: ESP32 DevKit V1  ->  Tools > Board > esp32 > DOIT ESP32 DEVKIT V1");
            sb.AppendLine("// (needs the \"esp32 by Espressif\" boards package: Tools > Board > Boards Manager)");
            sb.AppendLine("// 3.3 V logic. analogRead gives 0-4095. Upload stuck at \"Connecting...\"? hold BOOT.");
        }
        sb.AppendLine("// ========================================");
        sb.AppendLine();

        // One-time wiring warnings — the sketch is valid, the *wiring* is not.
        if (ctx.PwmPinsBrokenByServo.Count > 0 && _mega)
        {
            // Pins come out sorted by name, for example "D10 and D9" on an Uno-class board.
            var brokenMega = string.Join(" and ", ctx.PwmPinsBrokenByServo);
            sb.AppendLine("// >>> WIRING PROBLEM — MOVE A WIRE BEFORE UPLOADING <<<");
            sb.AppendLine($"// Motor enable (ENA/ENB) is on {brokenMega}, and this sketch also uses a servo.");
            sb.AppendLine("// On the Mega the Servo library takes over Timer5, which is what generates");
            sb.AppendLine("// PWM on D44, D45 and D46 — so speed control on those pins stops working.");
            sb.AppendLine("// Only full speed (255) still moves the motor.");
            sb.AppendLine("//");
            sb.AppendLine("// Fix: move the ENA/ENB wire to another PWM pin (D2 to D13) and update");
            sb.AppendLine("// the pin in the motor block.");
            sb.AppendLine();
        }
        else if (ctx.PwmPinsBrokenByServo.Count > 0)
        {
            // The same list for Uno/Nano boards, where only D9 and D10 can appear.
            var broken = string.Join(" and ", ctx.PwmPinsBrokenByServo);
            sb.AppendLine("// >>> WIRING PROBLEM — MOVE A WIRE BEFORE UPLOADING <<<");
            sb.AppendLine($"// Motor enable (ENA/ENB) is on {broken}, and this sketch also uses a servo.");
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

        // The ESP32 uses a hardware UART or its own radio for Bluetooth, so this software-serial
        // advice is only for AVR boards.
        if (ctx.NeedsJitterFreeSerial && !_esp)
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

        // Includes
        if (ctx.NeedsServo)
        {
            // On the ESP32 a different servo library header is included; the Servo objects
            // declared below keep the same type name.
            sb.AppendLine(_esp ? "#include <ESP32Servo.h>   // \"ESP32Servo\" library (Library Manager)"
                               : "#include <Servo.h>");
            sb.AppendLine();
        }

        // Web helpers need the WiFi and WebServer headers, which only the ESP32 core provides.
        if (ctx.NeedsWeb)
        {
            EmitWebIncludes(sb);
        }

        if (ctx.NeedsMatrix)
        {
            EmitMatrixIncludes(sb);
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

        // Three Bluetooth transports are mutually exclusive: the built-in radio, an ESP32 hardware
        // UART wired to a module, or a software serial port on an AVR board.
        if (ctx.NeedsBluetooth && _espBt)
        {
            // No module to wire: the ESP32 carries its own radio. The name is
            // made unique per board in the generated startBluetooth().
            sb.AppendLine("#include <BluetoothSerial.h>   // the ESP32's own Bluetooth — no HC-05 module needed");
            sb.AppendLine();
        }
        else if (ctx.NeedsBluetooth && _esp)
        {
            sb.AppendLine("#include <HardwareSerial.h>");
            sb.AppendLine();
        }
        else if (ctx.NeedsBluetooth)
        {
            // Both branches define a usable serial type. `__has_include` lets the sketch compile
            // with or without NeoSWSerial installed, with a compiler warning in the fallback case.
            if (ctx.NeedsJitterFreeSerial)
            {
                // NeoSWSerial's interrupt-driven RX doesn't touch Servo's
                // Timer1, so this is the only way to stop the twitching.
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
                // Without a servo, or at a baud rate outside 9600/19200/38400, plain
                // SoftwareSerial is used and BT_SERIAL_TYPE is never defined.
                sb.AppendLine("#include <SoftwareSerial.h>");
            }
            sb.AppendLine();
        }

        // Pin aliases (named)
        if (ctx.PinAliases.Count > 0)
        {
            sb.AppendLine("// Pin definitions");
            // Sorted by pin number, so D pins come first and analog pins follow. On an Uno, A0
            // maps to 14 and lands after D13.
            foreach (var (alias, number) in ctx.PinAliases.OrderBy(p => p.Value))
                sb.AppendLine($"const int {alias} = {number};");
            sb.AppendLine();
        }

        // LCD object
        if (ctx.NeedsLcd)
        {
            // The constructor takes a fixed bus address plus 20 columns and 4 rows; LcdPrint and
            // LcdSetCursor positions are not checked against that size.
            sb.AppendLine("LiquidCrystal_I2C lcd(0x27, 20, 4);");
            sb.AppendLine();
        }

        // Servo objects — one per attached pin
        foreach (var servoPin in ctx.ServoPins.OrderBy(p => p))
            sb.AppendLine($"Servo servo_{PinToVar(servoPin)};");
        if (ctx.ServoPins.Count > 0) sb.AppendLine();

        // Bluetooth serial object
        if (ctx.NeedsBluetooth)
        {
            // The object is always named bluetooth, whatever the transport, so readGamepad() and
            // the print blocks never depend on which branch ran.
            if (_espBt)
            {
                // One unique name per board so a classroom of ESP32s can be paired
                // individually.
                sb.AppendLine("BluetoothSerial bluetooth;");
                sb.AppendLine();
                sb.AppendLine("// Starts the ESP32's Bluetooth. Each board gets its own name — \"ArdSim-\" and the end of");
                sb.AppendLine("// its MAC address — so a class full of ESP32s don't all show up as the same device.");
                sb.AppendLine("// Pair that name from the phone's Bluetooth settings; it is also printed on the Serial Monitor.");
                sb.AppendLine("void startBluetooth() {");
                sb.AppendLine("  uint64_t mac = ESP.getEfuseMac();");
                sb.AppendLine("  char name[16];");
                // The name takes 16 bits of the efuse MAC above the low 32 and prints them as four
                // hex digits. That fits in the 16-byte buffer with the terminator.
                sb.AppendLine("  snprintf(name, sizeof name, \"ArdSim-%04X\", (unsigned)((mac >> 32) & 0xFFFF));");
                sb.AppendLine("  bluetooth.begin(name);");
                sb.AppendLine("  Serial.print(\"Bluetooth name: \");");
                sb.AppendLine("  Serial.println(name);");
                sb.AppendLine("}");
            }
            else if (_esp)
            {
                sb.AppendLine("HardwareSerial bluetooth(2);   // UART2 — its pins are set in bluetooth.begin()");
            }
            else
            {
                var btType = ctx.NeedsJitterFreeSerial ? "BT_SERIAL_TYPE" : "SoftwareSerial";
                // The SoftwareSerial constructor takes RX first, then TX. The defaults are RX D3
                // and TX D2 unless a Bluetooth begin block named other pins.
                sb.AppendLine($"{btType} bluetooth({PinToNumber(ctx.BtRxPin)}, {PinToNumber(ctx.BtTxPin)});");
            }
            sb.AppendLine();
        }

        // Gamepad variables + background parser (the phone's gamepad page
        // streams complete "GP,..." lines that readGamepad() turns into these)
        if (ctx.NeedsGamepad)
        {
            // Globals filled by applyGamepad(); ReadPin turns each "GP_" pin into one of these
            // names through GamepadVarNames.
            sb.AppendLine("int gpUp=0, gpLeft=0, gpRight=0, gpDown=0;");
            sb.AppendLine("int gpTriangle=0, gpCircle=0, gpCross=0, gpSquare=0;");
            sb.AppendLine("int gpStart=0, gpSelect=0;");
            sb.AppendLine("int gpX=0, gpY=0, gpAngle=0, gpRadial=0;");
            sb.AppendLine();
            // 48 bytes holds one line of twelve comma-separated small numbers plus the terminator;
            // a longer line is thrown away in readGamepad().
            sb.AppendLine("char gpBuf[48];");
            sb.AppendLine("byte gpLen = 0;");
            sb.AppendLine();
            sb.AppendLine("// Applies one complete \"GP,up,left,right,down,triangle,circle,cross,");
            sb.AppendLine("// square,start,select,x,y\" line streamed by the ArdSim joystick page.");
            sb.AppendLine("void applyGamepad(char* s) {");
            // Only lines starting with "GP," are used; any other text arriving on the same port is
            // ignored.
            sb.AppendLine("  if (s[0] != 'G' || s[1] != 'P' || s[2] != ',') return;");
            // atoi reads each number and the pointer then skips past the next comma. A line with
            // fewer than twelve fields is dropped whole, so a half-received line never changes the
            // values.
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
            // Toggling the built-in LED once per accepted line makes it blink at the rate lines
            // parse.
            sb.AppendLine("  pinMode(LED_BUILTIN, OUTPUT);");
            sb.AppendLine("  digitalWrite(LED_BUILTIN, !digitalRead(LED_BUILTIN));");
            sb.AppendLine("  gpUp=vals[0]; gpLeft=vals[1]; gpRight=vals[2]; gpDown=vals[3];");
            sb.AppendLine("  gpTriangle=vals[4]; gpCircle=vals[5]; gpCross=vals[6]; gpSquare=vals[7];");
            sb.AppendLine("  gpStart=vals[8]; gpSelect=vals[9];");
            sb.AppendLine("  gpX=vals[10]; gpY=vals[11];");
            // Angle in degrees, wrapped into 0..359. For example x=0, y=50 gives 90, and x=0,
            // y=-50 gives -90, which becomes 270.
            sb.AppendLine("  gpAngle = (int)(atan2(gpY, gpX) * 180.0 / PI);");
            sb.AppendLine("  if (gpAngle < 0) gpAngle += 360;");
            // Products are widened to long before squaring. The result is capped at 100, so x=80,
            // y=80 (about 113) is reported as 100.
            sb.AppendLine("  long radial = (long)sqrt((long)gpX*gpX + (long)gpY*gpY);");
            sb.AppendLine("  gpRadial = radial > 100 ? 100 : (int)radial;");
            sb.AppendLine("}");
            sb.AppendLine();
            sb.AppendLine("// Non-blocking reader: bytes are accumulated across loop() iterations and");
            sb.AppendLine("// parsed only on newline. Bluetooth (especially BLE) delivers a line in");
            sb.AppendLine("// several small packets, so waiting for the rest inside one loop pass");
            sb.AppendLine("// would freeze the robot for up to a second per line.");
            sb.AppendLine("void readGamepad() {");
            sb.AppendLine("  while (bluetooth.available()) {");
            sb.AppendLine("    char c = bluetooth.read();");
            // A newline or carriage return ends the line; a CRLF pair gives a second terminator,
            // which gpLen == 0 ignores.
            sb.AppendLine("    if (c == '\\n' || c == '\\r') {");
            sb.AppendLine("      if (gpLen) { gpBuf[gpLen] = 0; applyGamepad(gpBuf); gpLen = 0; }");
            sb.AppendLine("    } else if (gpLen < sizeof(gpBuf) - 1) {");
            sb.AppendLine("      gpBuf[gpLen++] = c;");
            sb.AppendLine("    } else {");
            // Resetting the length drops the partial line; the rest of it then fails the "GP,"
            // check or the twelve-field check.
            sb.AppendLine("      gpLen = 0;   // overflow -> drop the malformed line");
            sb.AppendLine("    }");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        // Variables
        if (ctx.Variables.Count > 0)
        {
            sb.AppendLine("// Variables");
            // All program variables are int and start at 0. Names are sorted and cleaned by
            // SanitizeVar, so "my count" is declared as my_count.
            foreach (var varName in ctx.Variables.OrderBy(v => v))
                sb.AppendLine($"int {SanitizeVar(varName)} = 0;");
            sb.AppendLine();
        }

        // Arrays — declared up front so Arduino can see the size
        if (ctx.Arrays.Count > 0)
        {
            sb.AppendLine("// Arrays");
            foreach (var (name, dims) in ctx.Arrays.OrderBy(kv => kv.Key))
            {
                // Create blocks always store at least 1 row, so 0 rows means the array was only
                // named by set or get blocks. It is declared with one slot so the sketch still
                // compiles.
                if (dims.rows == 0)
                    sb.AppendLine($"int {SanitizeVar(name)}[1];   // >>> no \"array\" block makes this one — add it, or this is wrong");
                else if (dims.rows == 1)
                    sb.AppendLine($"int {SanitizeVar(name)}[{dims.cols}];   // {dims.cols} numbers: {SanitizeVar(name)}[0] .. {SanitizeVar(name)}[{dims.cols - 1}]");
                else
                    sb.AppendLine($"int {SanitizeVar(name)}[{dims.rows}][{dims.cols}];   // {dims.rows} rows x {dims.cols} columns");
            }
            sb.AppendLine();
        }

        if (ctx.NeedsQtr)
        {
            EmitQtrGlobals(sb, ctx);
        }

        // The BTS7960 wiring note only appears when some motor block actually registered its PWM
        // pins.
        if (ctx.Robot?.Driver == MotorDriverKind.BTS7960 && ctx.MotorEnaPins.Count > 0)
        {
            sb.AppendLine("// BTS7960 motor drivers: RPWM = forward speed, LPWM = backward speed.");
            sb.AppendLine("// Wire R_EN and L_EN of each driver to 5V, VCC to 5V, GND to GND.");
            sb.AppendLine();
        }

        if (ctx.NeedsWeb)
        {
            EmitWebHelpers(sb);
        }

        if (ctx.NeedsMatrix)
        {
            EmitMatrixHelpers(sb);
        }

        // Ultrasonic
        if (ctx.NeedsUltrasonic)
        {
            sb.AppendLine("long ultrasonicDistance = 0;");
            sb.AppendLine();
            sb.AppendLine("long readUltrasonic(int trigPin, int echoPin) {");
            sb.AppendLine("  digitalWrite(trigPin, LOW);");
            sb.AppendLine("  delayMicroseconds(2);");
            sb.AppendLine("  digitalWrite(trigPin, HIGH);");
            sb.AppendLine("  delayMicroseconds(10);");
            sb.AppendLine("  digitalWrite(trigPin, LOW);");
            sb.AppendLine("  long duration = pulseIn(echoPin, HIGH, 30000);");
            sb.AppendLine("  return duration * 0.034 / 2;");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        // Functions defined via blocks
        foreach (var fnBlock in blocks.Where(b => b.BlockType == CodeBlockType.DefineFunction).ToList())
        {
            // Function bodies are written above setup() and loop(), so calls from either come
            // after the definition. Only top-level DefineFunction blocks become functions.
            sb.AppendLine($"void {SanitizeVar(fnBlock.FunctionName!)}() {{");
            EmitChildren(fnBlock.Children, sb, ctx, indent: 1);
            sb.AppendLine("}");
            sb.AppendLine();
        }

        // Setup function
        sb.AppendLine("void setup() {");
        // setup() gets device starts, pin modes, servo attaches and the run-once blocks; see
        // EmitSetup for the order.
        EmitSetup(blocks, sb, ctx);
        sb.AppendLine("}");
        sb.AppendLine();

        // Loop function
        sb.AppendLine("void loop() {");
        // loop() gets the per-pass readers plus whatever EmitLoop keeps as the repeating part.
        EmitLoop(blocks, sb, ctx);
        sb.AppendLine("}");

        return sb.ToString();
    }

    // ─────────────────────────────────────────
    // First pass: collect needed pins and variables
    // ─────────────────────────────────────────

    private static void CollectInfo(CodeBlock b, ExportContext ctx)
    {
        // Each case records the pins the block uses (as PIN_ constants) and the pinMode each one
        // needs. Feature flags decide which includes and helpers Export writes.
        switch (b.BlockType)
        {
            case CodeBlockType.DigitalWrite:
                AddPin(b.SelectedPin, ctx);
                AddPinMode(b.SelectedPin, "OUTPUT", ctx);
                break;
            case CodeBlockType.AnalogWrite:
                AddPin(b.SelectedPin, ctx);
                AddPinMode(b.SelectedPin, "OUTPUT", ctx);
                break;
            case CodeBlockType.MotorControl:
                // With a BTS7960 driver the block's enable pin is mapped to the driver's two PWM
                // pins, and IN1/IN2 are not used.
                if (ctx.Bts)
                {
                    var (l, r) = RobotHardware.BtsPins(b.MotorEnaPin);
                    foreach (var p in new[] { l, r })
                    {
                        AddPin(p, ctx);
                        AddPinMode(p, "OUTPUT", ctx);
                        // Registering these pins lets PwmPinsBrokenByServo warn when one of them
                        // shares the servo's timer.
                        ctx.MotorEnaPins.Add(p);   // analogWrite — same PWM limits as ENA
                    }
                }
                else
                {
                    AddPin(b.MotorEnaPin, ctx);
                    AddPin(b.MotorIn1Pin, ctx);
                    AddPin(b.MotorIn2Pin, ctx);
                    // Only the enable pin is checked against the servo timer; IN1 and IN2 are
                    // plain digitalWrite outputs.
                    if (b.MotorEnaPin != null) ctx.MotorEnaPins.Add(b.MotorEnaPin);   // ENA must be a PWM pin
                    AddPinMode(b.MotorEnaPin, "OUTPUT", ctx);
                    AddPinMode(b.MotorIn1Pin, "OUTPUT", ctx);
                    AddPinMode(b.MotorIn2Pin, "OUTPUT", ctx);
                }
                break;
            case CodeBlockType.ServoWrite:
                AddPin(b.ServoPin, ctx);
                // A servo pin gets a PIN_ constant but no pinMode entry; attach() in setup() sets
                // the pin up itself.
                ctx.ServoPins.Add(b.ServoPin);
                ctx.NeedsServo = true;
                break;
            case CodeBlockType.RgbWrite:
                AddPin(b.RgbRedPin, ctx);
                AddPin(b.RgbGreenPin, ctx);
                AddPin(b.RgbBluePin, ctx);
                AddPinMode(b.RgbRedPin, "OUTPUT", ctx);
                AddPinMode(b.RgbGreenPin, "OUTPUT", ctx);
                AddPinMode(b.RgbBluePin, "OUTPUT", ctx);
                break;
            case CodeBlockType.UltrasonicRead:
                AddPin(b.UltrasonicTrigPin, ctx);
                AddPin(b.UltrasonicEchoPin, ctx);
                AddPinMode(b.UltrasonicTrigPin, "OUTPUT", ctx);
                // Echo is an input. If the same pin is also used as an output elsewhere, EmitSetup
                // keeps only OUTPUT.
                AddPinMode(b.UltrasonicEchoPin, "INPUT", ctx);
                ctx.NeedsUltrasonic = true;
                break;
            case CodeBlockType.LcdPrint:
            case CodeBlockType.LcdClear:
            case CodeBlockType.LcdBacklight:
            case CodeBlockType.LcdSetCursor:
                ctx.NeedsLcd = true;
                break;
            case CodeBlockType.WifiStart:
            case CodeBlockType.WebControl:
                ctx.NeedsWeb = true;
                break;
            case CodeBlockType.MatrixDraw:
            case CodeBlockType.MatrixDot:
            case CodeBlockType.MatrixText:
            case CodeBlockType.MatrixClear:
            case CodeBlockType.MatrixBrightness:
            case CodeBlockType.MatrixInit:
                ctx.NeedsMatrix = true;
                break;
            case CodeBlockType.WebShow:
                ctx.NeedsWeb = true;
                NoteValueSource(b.WebSource, ctx);
                break;
            case CodeBlockType.SerialBegin:
            case CodeBlockType.SerialPrint:
            case CodeBlockType.SerialPrintln:
            case CodeBlockType.SerialRead:
                ctx.NeedsSerial = true;
                // A later SerialBegin block overwrites the baud, so the last one visited sets
                // Serial.begin().
                if (b.BlockType == CodeBlockType.SerialBegin) ctx.SerialBaud = b.SerialBaud;
                // Printing a gamepad value turns on the parser, and printing a line value turns on
                // the sensor bar helpers; otherwise their names would be undefined in the sketch.
                if (b.SerialPrintPin && b.SerialPin != null && IsGamepadPin(b.SerialPin))
                    ctx.NeedsGamepad = true;
                if (b.SerialPrintPin && IsLinePin(b.SerialPin)) ctx.NeedsQtr = true;
                if (b.SerialPrintPin && b.SerialPin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                if (b.SerialPrintPin) { NoteUs(b.SerialPin, ctx); AddPin(b.SerialPin, ctx); }
                break;
            case CodeBlockType.BluetoothBegin:
            case CodeBlockType.BluetoothPrint:
            case CodeBlockType.BluetoothPrintln:
            case CodeBlockType.BluetoothRead:
                ctx.NeedsBluetooth = true;
                if (b.BlockType == CodeBlockType.BluetoothBegin)
                {
                    ctx.BtBaud = b.BtBaud;
                    // `??` keeps the board's defaults when the block leaves a pin unset;
                    // the last BluetoothBegin visited wins.
                    ctx.BtTxPin = b.BtTxPin ?? ctx.BtTxPin;
                    ctx.BtRxPin = b.BtRxPin ?? ctx.BtRxPin;
                    // The built-in ESP32 radio uses no wires, so its pins get no constants.
                    if (!_espBt) { AddPin(b.BtTxPin, ctx); AddPin(b.BtRxPin, ctx); }
                }
                if (b.SerialPrintPin && b.SerialPin != null && IsGamepadPin(b.SerialPin))
                    ctx.NeedsGamepad = true;
                if (b.SerialPrintPin && IsLinePin(b.SerialPin)) ctx.NeedsQtr = true;
                if (b.SerialPrintPin && b.SerialPin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                if (b.SerialPrintPin) { NoteUs(b.SerialPin, ctx); AddPin(b.SerialPin, ctx); }
                break;
            case CodeBlockType.SetVariable:
            case CodeBlockType.ChangeVariable:
                // Every set or change block declares its variable, even if nothing ever reads it.
                ctx.Variables.Add(b.VariableName!);
                if (b.VariableFromPin)
                {
                    if (IsLinePin(b.VariableSourcePin)) ctx.NeedsQtr = true;
                    if (b.VariableSourcePin != null && IsGamepadPin(b.VariableSourcePin)) ctx.NeedsGamepad = true;
                    // A "ULTRASONIC" source reads the shared ultrasonicDistance global, so the
                    // reader helper and that global must be emitted.
                    if (b.VariableSourcePin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                    if (b.VariableSourcePin == "SERIAL") ctx.NeedsSerial = true;
                    // AddPin and AddPinMode themselves drop virtual names, so sources such as
                    // "VAR:x" or "GP_X" pass through here harmlessly.
                    NoteUs(b.VariableSourcePin, ctx);
                    AddPin(b.VariableSourcePin, ctx);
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
                // Only the target is an output; the source pin gets a constant but no pinMode, so
                // it keeps the board's power-on mode.
                AddPinMode(b.MapTargetPin, "OUTPUT", ctx);
                break;
            case CodeBlockType.If:
            case CodeBlockType.While:
                // Conditions can read real pins, sensors, gamepad values or web values; the helper
                // registers each one.
                CollectConditionPins(b, ctx);
                break;
            case CodeBlockType.PinMode:
                AddPin(b.SelectedPin, ctx);
                break;
        }

        // Arrays: every block that names one registers it.
        if ((b.BlockType is CodeBlockType.ArrayCreate or CodeBlockType.ArraySet
             or CodeBlockType.ArrayGet) && !string.IsNullOrWhiteSpace(b.ArrayName))
        {
            var name = b.ArrayName!;
            // A missing name leaves cur as (0, 0), which the declaration pass reads as "no create
            // block seen".
            ctx.Arrays.TryGetValue(name, out var cur);
            // Several create blocks for one name can only grow it; set/get blocks
            // keep whatever size is known so far.
            if (b.BlockType == CodeBlockType.ArrayCreate)
                cur = (Math.Max(cur.rows, Math.Clamp(b.ArrayRows, 1, 16)),
                       Math.Max(cur.cols, Math.Clamp(b.ArrayCols, 1, 16)));
            ctx.Arrays[name] = cur;
            if (b.BlockType != CodeBlockType.ArrayCreate)
            {
                // A "VAR:i" index declares i as an int, so `scores[i]` compiles.
                foreach (var idx in new[] { b.ArrayRow, b.ArrayCol })
                    if (idx?.StartsWith("VAR:") == true) ctx.Variables.Add(idx.Substring(4));
            }
            // The destination of a get block must be declared like any other variable.
            if (b.BlockType == CodeBlockType.ArrayGet && !string.IsNullOrWhiteSpace(b.VariableName))
                ctx.Variables.Add(b.VariableName!);
            if (b.BlockType == CodeBlockType.ArraySet && b.VariableFromPin && b.VariableSourcePin != null)
            {
                // The value can be a variable or a sensor read, exactly as in
                // set variable — both paths declare what they need themselves.
                if (b.VariableSourcePin.StartsWith("VAR:")) ctx.Variables.Add(b.VariableSourcePin.Substring(4));
                else
                {
                    if (IsLinePin(b.VariableSourcePin)) ctx.NeedsQtr = true;
                    if (b.VariableSourcePin == "ULTRASONIC") ctx.NeedsUltrasonic = true;
                    NoteUs(b.VariableSourcePin, ctx);
                    // Only real pins are registered; virtual sources are served by their helpers.
                    if (!IsVirtualPin(b.VariableSourcePin))
                    {
                        AddPin(b.VariableSourcePin, ctx);
                        AddPinMode(b.VariableSourcePin, "INPUT", ctx);
                    }
                }
            }
        }

        if (b.BlockType is CodeBlockType.If or CodeBlockType.While)
        {
            // A second condition's variable counts only when a logic operator joins it, matching
            // how EmitCondition builds the expression.
            if (!string.IsNullOrEmpty(b.ConditionValueVar)) ctx.Variables.Add(b.ConditionValueVar!);
            if (b.LogicOp != LogicOperator.None &&
                !string.IsNullOrEmpty(b.Condition2ValueVar)) ctx.Variables.Add(b.Condition2ValueVar!);
            foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
                if (!string.IsNullOrEmpty(t.ValueVar)) ctx.Variables.Add(t.ValueVar!);
        }

        // "count = count + 1" — an operand that names a variable is declared like
        // any other, or the sketch won't compile.
        if (b.BlockType == CodeBlockType.SetVariable && !string.IsNullOrEmpty(b.VariableOp))
        {
            // The operand is declared only when it names a variable; a numeric operand needs
            // nothing.
            if (b.VariableOperand?.StartsWith("VAR:") == true)
                ctx.Variables.Add(b.VariableOperand.Substring(4));
        }

        // "count = leftData" — a variable read needs its own declaration too.
        if (b.BlockType == CodeBlockType.SetVariable && b.VariableFromPin)
        {
            // The source variable of a copy such as `count = leftData` is declared here as well.
            if (b.VariableSourcePin?.StartsWith("VAR:") == true)
                ctx.Variables.Add(b.VariableSourcePin.Substring(4));
        }

        // A value slot can use a variable instead of a number — that variable
        // has to be declared too.
        if (b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName))
            ctx.Variables.Add(b.ValueVariableName!);

        // Recursion visits nested children, then else-if branches, then else children, so features
        // used only deep inside a branch are still found.
        foreach (var child in b.Children) CollectInfo(child, ctx);
        foreach (var branch in b.ElseIfBranches) CollectInfo(branch, ctx);
        foreach (var elseChild in b.ElseChildren) CollectInfo(elseChild, ctx);
    }

    /// <summary>
    /// Registers whatever a "show on the web page" block reads.
    /// </summary>
    static void NoteValueSource(string pin, ExportContext ctx)
    {
        // Each check returns early, so a name is handled by the first kind it matches. A gamepad
        // name never reaches AddPin.
        if (pin == null) return;
        if (IsWebPin(pin)) { ctx.NeedsWeb = true; return; }
        if (IsGamepadPin(pin)) { ctx.NeedsGamepad = true; return; }   // read by readGamepad()
        if (IsLinePin(pin)) { ctx.NeedsQtr = true; return; }          // read by the sensor bar
        if (pin == "ULTRASONIC") { ctx.NeedsUltrasonic = true; return; }
        // Multi-sensor ultrasonic names register both of their pins and are then skipped as
        // virtual.
        NoteUs(pin, ctx);
        if (!IsVirtualPin(pin)) AddPin(pin, ctx);
    }

    static bool IsWebPin(string? pin) => pin != null && pin.StartsWith("WEB:", StringComparison.Ordinal);

    /// <summary>
    /// Depth first in list order, not by Order; it looks into children and else children only.
    /// </summary>
    static CodeBlock? FindBlock(IEnumerable<CodeBlock> blocks, CodeBlockType t)
    {
        foreach (var b in blocks)
        {
            if (b.BlockType == t) return b;
            var deeper = FindBlock(b.Children, t) ?? FindBlock(b.ElseChildren, t);
            if (deeper != null) return deeper;
        }
        return null;
    }

    /// <summary>Does any read in the program point at the web page's values?</summary>
    static bool UsesWebPin(IEnumerable<CodeBlock> blocks) => blocks.Any(b =>
        IsWebPin(b.VariableSourcePin) && b.VariableFromPin ||
        IsWebPin(b.SerialPin) || IsWebPin(b.MapSourcePin) || IsWebPin(b.SelectedPin) ||
        UsesWebPin(b.Children) || UsesWebPin(b.ElseChildren));

    /// <summary>
    /// Marks features and pins for an if/while condition. The second term counts only when a logic
    /// operator is set, and extra terms come from ConditionTerm.Active.
    /// </summary>
    static void CollectConditionPins(CodeBlock b, ExportContext ctx)
    {
        // Any web value in any term turns on the web page, so webValue() is defined.
        if (IsWebPin(b.ConditionPin) || (b.LogicOp != LogicOperator.None && IsWebPin(b.Condition2Pin))
            || b.ExtraConditions.Any(t => IsWebPin(t.Pin)))
            ctx.NeedsWeb = true;
        if (b.ConditionPin != null && IsGamepadPin(b.ConditionPin)) ctx.NeedsGamepad = true;
        if (b.Condition2Pin != null && IsGamepadPin(b.Condition2Pin)) ctx.NeedsGamepad = true;
        if (IsLinePin(b.ConditionPin) || IsLinePin(b.Condition2Pin)) ctx.NeedsQtr = true;
        if (b.ConditionPin == "ULTRASONIC" || b.Condition2Pin == "ULTRASONIC"
            || b.ExtraConditions.Any(t => t.Pin == "ULTRASONIC")) ctx.NeedsUltrasonic = true;
        if (b.ConditionPin == "SERIAL" || b.Condition2Pin == "SERIAL"
            || b.ExtraConditions.Any(t => t.Pin == "SERIAL")) ctx.NeedsSerial = true;
        NoteUs(b.ConditionPin, ctx);
        if (b.LogicOp != LogicOperator.None) NoteUs(b.Condition2Pin, ctx);
        foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions)) NoteUs(t.Pin, ctx);
        // Real condition pins become inputs. EmitSetup may still turn them into INPUT_PULLUP for a
        // button to ground, or drop them when the pin is also an output.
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
        // Extra terms get the same treatment as the first two: gamepad, line bar, then real-pin
        // registration.
        foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
        {
            if (IsGamepadPin(t.Pin)) ctx.NeedsGamepad = true;
            if (IsLinePin(t.Pin)) ctx.NeedsQtr = true;
            if (!IsVirtualPin(t.Pin)) { AddPin(t.Pin, ctx); AddPinMode(t.Pin, "INPUT", ctx); }
        }
    }

    /// <summary>
    /// Virtual names have no pin number and no pinMode; PinRef writes them as they are and ReadPin
    /// turns them into helper calls.
    /// </summary>
    static bool IsVirtualPin(string? pin) =>
        pin == "SERIAL" || pin == "ULTRASONIC" || pin!.StartsWith("VAR:") || IsGamepadPin(pin) || IsLinePin(pin) || IsWebPin(pin) || SimulationEngine.IsUsPin(pin);

    /// <summary>
    /// A multi-sensor ultrasonic pick. It runs the shared 2-pin reader, so both
    /// of its pins need declaring, with trig as OUTPUT and echo as INPUT.
    /// </summary>
    static void NoteUs(string? pin, ExportContext ctx)
    {
        // TryParseUsPin gives the trigger and echo pins carried in the name; any other name
        // returns at once.
        if (!SimulationEngine.TryParseUsPin(pin, out var trig, out var echo)) return;
        ctx.NeedsUltrasonic = true;
        AddPin(trig, ctx); AddPin(echo, ctx);
        AddPinMode(trig, "OUTPUT", ctx);
        AddPinMode(echo, "INPUT", ctx);
    }

    static bool IsGamepadPin(string? pin) => pin!.StartsWith("GP_", StringComparison.Ordinal);
    static bool IsLinePin(string? pin) => pin != null && pin.StartsWith("LINE_", StringComparison.Ordinal);

    /// <summary>
    /// Turns the number stored for a "LINE_SIDE" comparison into the #define names written by
    /// EmitQtrGlobals. 1, 2 and 3 map to left, centre and right, and every other value to
    /// LINE_LOST.
    /// </summary>
    static string LineSideName(int v) => v switch
    {
        1 => "LINE_LEFT", 2 => "LINE_CENTER", 3 => "LINE_RIGHT", _ => "LINE_LOST",
    };

    /// <summary>"D9" -> "9" (for embedding in sketch code)</summary>
    static string BarePin(string pin) => pin == "NC" ? "255 /* not wired! */" : pin.StartsWith("D") ? pin.Substring(1) : pin;

    /// <summary>
    /// The QTR library plus the 8 sensors wired to readLineSide() and
    /// readLinePosition() — the same two names a QTR LINE_* block lowers to.
    /// </summary>
    static void EmitQtrGlobals(StringBuilder sb, ExportContext ctx)
    {
        // A robot with no line array still gets an RC-type bar from a default description, so
        // QtrPins has pins to list.
        var r = ctx.Robot?.LineArray != null ? ctx.Robot : new RobotHardware(false, MotorDriverKind.L298N, LineArrayKind.RC);
        var analog = r.LineArray == LineArrayKind.Analog;
        // Each pin loses its D prefix for the pins[] array. An "NC" pin becomes 255 with a marker
        // comment, which the next line removes again for the header text.
        var pins = string.Join(", ", r.QtrPins.Select(BarePin));
        sb.AppendLine($"// {r.LineArrayName} line sensor bar: sensor 1 (robot's left) .. sensor 8 -> {pins.Replace(" /* not wired! */", "")}");
        // The marker left by BarePin tells whether to add a warning that some sensors are not
        // wired to the board.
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
        // The same pin list fills the static array handed to setSensorPins; its order makes the
        // first pin sensor 1, the robot's left.
        sb.AppendLine($"  static const uint8_t pins[8] = {{{pins}}};");
        sb.AppendLine(analog ? "  qtr.setTypeAnalog();" : "  qtr.setTypeRC();");
        sb.AppendLine("  qtr.setSensorPins(pins, 8);");
        sb.AppendLine("  pinMode(LED_BUILTIN, OUTPUT);");
        sb.AppendLine("  digitalWrite(LED_BUILTIN, HIGH);");
        // The LED stays on while calibrate() runs 400 times, so the student knows when to sweep
        // the robot over the line.
        sb.AppendLine("  for (uint16_t i = 0; i < 400; i++) qtr.calibrate();");
        sb.AppendLine("  digitalWrite(LED_BUILTIN, LOW);");
        sb.AppendLine("}");
        sb.AppendLine();
        // readLineBlack returns a weighted position over the eight sensors, 1000 per sensor, so
        // the centre of the bar is 3500.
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
        // true only if some sensor actually crosses the line's threshold — the
        // read above already gave its centre back, which isn't what LINE_LOST means
        sb.AppendLine("  bool onLine = false;");
        // A calibrated value above 200 on the 0..1000 scale counts as seeing the line. With none
        // above it the side is LINE_LOST, whatever position the library returned.
        sb.AppendLine("  for (uint8_t i = 0; i < 8; i++) if (values[i] > 200) onLine = true;");
        sb.AppendLine("  if (!onLine) return LINE_LOST;");
        // Positions below 2500 are left and above 4500 are right. For example 1800 gives LINE_LEFT
        // and 3600 gives LINE_CENTER.
        sb.AppendLine("  if (pos < 2500) return LINE_LEFT;");
        sb.AppendLine("  if (pos > 4500) return LINE_RIGHT;");
        sb.AppendLine("  return LINE_CENTER;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// One sensor 0 (floor) .. 1000 (line). index 0 = sensor 1.");
        sb.AppendLine("int readLineSensor(uint8_t index) {");
        sb.AppendLine("  uint16_t values[8];");
        sb.AppendLine("  qtr.readCalibrated(values);");
        // The index is not range checked; ReadPin turns "LINE_3" into readLineSensor(2).
        sb.AppendLine("  return values[index];");
        sb.AppendLine("}");
        sb.AppendLine();
    }

    /// <summary>
    /// Declares a named constant for a real pin; virtual pins and pins without
    /// a number get none. The first block to claim an alias wins.
    /// </summary>
    static void AddPin(string? pin, ExportContext ctx)
    {
        // Null and virtual names get no constant. Example: "D13" gives PIN_D13 = 13, and "A0"
        // gives PIN_A0 = 14 on an Uno or 54 on a Mega.
        if (pin == null) return;
        if (IsVirtualPin(pin)) return;
        var number = PinToNumber(pin);
        // A name PinToNumber cannot parse gives -1. No constant is declared for it, even though
        // PinRef may still write PIN_ followed by that name.
        if (number < 0) return;   // no pin number: no PIN_ alias
        if (!ctx.PinAliases.ContainsKey(PinAlias(pin)))
            ctx.PinAliases[PinAlias(pin)] = number;
    }

    /// <summary>
    /// The exporter's "INPUT" matches the simulator's PinMode.Input; only
    /// INPUT_PULLUP differs from the PinMode enum, so map it explicitly
    /// rather than relying on its ToString().
    /// </summary>
    static string PinModeName(PinMode mode) =>
        mode == PinMode.InputPullup ? "INPUT_PULLUP" : "INPUT";

    static void AddPinMode(string? pin, string mode, ExportContext ctx)
    {
        if (pin == null) return;
        if (IsVirtualPin(pin)) return;
        // Modes are stored as "pin:MODE" strings, so one pin can hold both "D7:INPUT" and
        // "D7:OUTPUT". EmitSetup settles the conflict.
        ctx.SetupPinModes.Add($"{pin}:{mode}");
    }

    // ─────────────────────────────────────────
    // Code generation
    // ─────────────────────────────────────────

    static void EmitSetup(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx)
    {
        // The LCD must be initialised before any block prints; the backlight starts on.
        if (ctx.NeedsLcd)
        {
            sb.AppendLine("  lcd.init();");
            sb.AppendLine("  lcd.backlight();");
        }

        if (ctx.NeedsSerial)
        {
            // Only the baud from the last SerialBegin block is used; the default is 9600.
            sb.AppendLine($"  Serial.begin({ctx.SerialBaud});");
        }

        if (ctx.NeedsBluetooth)
        {
            if (_espBt)
            {
                // Own radio: no begin() baud/pin arguments. A sketch with no
                // "Serial Begin" block must still have a serial port to print on.
                if (!ctx.NeedsSerial) sb.AppendLine("  Serial.begin(115200);");
                sb.AppendLine("  startBluetooth();");
            }
            else
            {
                // The ESP32's UART takes its pins in begin(); SoftwareSerial
                // already got them in its constructor.
                sb.AppendLine(_esp
                    ? $"  bluetooth.begin({ctx.BtBaud}, SERIAL_8N1, {PinToNumber(ctx.BtRxPin ?? "D16")}, {PinToNumber(ctx.BtTxPin ?? "D17")});   // baud, format, RX pin, TX pin"
                    : $"  bluetooth.begin({ctx.BtBaud});");
            }
        }

        // matrixStart() wakes the driver before any matrix block draws.
        if (ctx.NeedsMatrix) EmitMatrixSetup(sb);

        // wifiStart() prints the page's address, so the serial port has to be open.
        var wifi = blocks.FirstOrDefault(b => b.BlockType == CodeBlockType.WifiStart);
        if (wifi != null)
        {
            // Serial is opened only if neither the Serial Begin block nor the built-in Bluetooth
            // start already opened it, so it is never opened twice.
            if (!ctx.NeedsSerial && !(ctx.NeedsBluetooth && _espBt)) sb.AppendLine("  Serial.begin(115200);");
            // \n would end the string inside the sketch, so write it as the two
            // characters the C++ escape stands for.
            sb.AppendLine($"  wifiStart(\"{EscapeString(wifi.WifiName)}\", \"{EscapeString(wifi.WifiPassword)}\");");
        }

        // Controls are registered in block order, which is the order the page lists them. webAdd
        // ignores repeated names and stops after 12.
        foreach (var wb in blocks.Where(b => b.BlockType == CodeBlockType.WebControl).OrderBy(b => b.Order))
        {
            sb.AppendLine($"  {WebControlCall(wb.WebKind)}(\"{EscapeString(wb.WebName)}\");");
        }

        // Calibration runs after the other device starts and before the pin modes and run-once
        // blocks.
        if (ctx.NeedsQtr) sb.AppendLine("  setupLineSensors();");

        // Pin modes
        foreach (var modeEntry in ctx.SetupPinModes.OrderBy(e => e))
        {
            var parts = modeEntry.Split(':');
            // Pins with an explicit pin mode block skip every collected mode and get only the loop
            // below.
            if (ctx.ExplicitPinModes.ContainsKey(parts[0])) continue;
            // A pin that is also an output keeps only its OUTPUT mode.
            if (parts[1] == "INPUT" && ctx.SetupPinModes.Contains($"{parts[0]}:OUTPUT")) continue;
            // A button to ground with no particular input type can safely use the
            // pull-up instead of a resistor.
            if (parts[1] == "INPUT" && (ctx.ButtonOnGround?.Invoke(parts[0]) ?? false))
            {
                sb.AppendLine($"  pinMode({PinRef(parts[0])}, INPUT_PULLUP);  // button to GND: pressed = LOW");
                continue;
            }
            sb.AppendLine($"  pinMode({PinRef(parts[0])}, {parts[1]});");
        }

        foreach (var (pin, mode) in ctx.ExplicitPinModes.OrderBy(kv => kv.Key))
        {
            sb.AppendLine($"  pinMode({PinRef(pin)}, {mode});");
        }

        // Attach servos
        foreach (var sp in ctx.ServoPins.OrderBy(p => p))
            sb.AppendLine($"  servo_{PinToVar(sp)}.attach({PinRef(sp)});");

        // "run once" blocks — they go here, and loop() won't run them again
        var pre = RunOnceBlocks(blocks);
        foreach (var b in blocks.OrderBy(b => b.Order))
            if (b.BlockType == CodeBlockType.SetVariable || pre.Contains(b))
                EmitBlock(b, sb, ctx, indent: 1);
    }

    /// <summary>
    /// The top-level blocks that come before the program's single "forever"
    /// block, when that block is the last one: they run once, so they are
    /// compiled into setup() instead of loop(). Any other shape gives none.
    /// </summary>
    static HashSet<CodeBlock> RunOnceBlocks(List<CodeBlock> blocks)
    {
        // Example: [digitalWrite, delay, forever] returns the first two. A program whose single
        // forever block is not last, or that has two forever blocks, returns an empty set and
        // keeps everything in loop().
        var candidates = LoopCandidates(blocks);
        if (candidates.Count < 2 || candidates[^1].BlockType != CodeBlockType.Forever
            || candidates.Count(b => b.BlockType == CodeBlockType.Forever) != 1)
            return new HashSet<CodeBlock>();
        return candidates.Take(candidates.Count - 1).ToHashSet();
    }

    /// <summary>
    /// Start blocks, definitions, pin modes, set-variable blocks and web/matrix setup blocks are
    /// handled elsewhere, so they never count toward loop() or the run-once shape.
    /// </summary>
    static List<CodeBlock> LoopCandidates(List<CodeBlock> blocks) =>
        blocks.Where(b => b.BlockType != CodeBlockType.WhenRun &&
            b.BlockType != CodeBlockType.DefineFunction && b.BlockType != CodeBlockType.SetVariable &&
            b.BlockType != CodeBlockType.SerialBegin && b.BlockType != CodeBlockType.BluetoothBegin &&
            b.BlockType != CodeBlockType.MotorInit && b.BlockType != CodeBlockType.PinMode &&
            b.BlockType != CodeBlockType.MatrixInit && b.BlockType != CodeBlockType.WifiStart &&
            b.BlockType != CodeBlockType.WebControl).OrderBy(b => b.Order).ToList();

    static void EmitLoop(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx)
    {
        // These run at the top of every loop() pass, before the program's own blocks.
        if (ctx.NeedsGamepad) sb.AppendLine("  readGamepad();");
        if (ctx.NeedsWeb) sb.AppendLine("  webLoop();");

        var loopBlocks = LoopCandidates(blocks);
        var once = RunOnceBlocks(blocks);
        // The run-once blocks were written into setup() already, so they are removed here to stop
        // them running twice.
        if (once.Count > 0) loopBlocks = loopBlocks.Where(b => !once.Contains(b)).ToList();

        // If there's exactly one "forever" block at top level, emit its children directly
        if (loopBlocks.Count == 1 && loopBlocks[0].BlockType == CodeBlockType.Forever)
        {
            EmitChildren(loopBlocks[0].Children, sb, ctx, indent: 1);
        }
        else
        {
            // Any other shape writes the top-level blocks in order; a forever among them becomes a
            // while (true) that never returns from loop().
            EmitBlockList(loopBlocks, sb, ctx, indent: 1);
        }
    }

    static void EmitChildren(List<CodeBlock> children, StringBuilder sb, ExportContext ctx, int indent)
    {
        EmitBlockList(children.OrderBy(c => c.Order).ToList(), sb, ctx, indent);
    }

    static void EmitBlockList(List<CodeBlock> blocks, StringBuilder sb, ExportContext ctx, int indent)
    {
        foreach (var block in blocks)
            EmitBlock(block, sb, ctx, indent);
    }

    /// <summary>
    /// Two spaces per nesting level; level 1 is inside setup() or loop().
    /// </summary>
    static string Indent(int level) => new string(' ', level * 2);

    /// <summary>
    /// One line per line — a block's words become Arduino C++ comments, so the
    /// student can put a name on each part of "if ldr <= dark".
    /// </summary>
    static void EmitNote(string? note, StringBuilder sb, int indent)
    {
        // Blank lines in a note are skipped, so an empty note writes nothing.
        if (string.IsNullOrWhiteSpace(note)) return;
        foreach (var line in note.Split('\n'))
            if (line.Trim().Length > 0)
                sb.AppendLine($"{Indent(indent)}// {line.Trim()}");
    }

    static void EmitBlock(CodeBlock b, StringBuilder sb, ExportContext ctx, int indent)
    {
        var pad = Indent(indent);

        // Setup-type blocks keep their notes out, because EmitBlock writes no statement for them
        // in the main sketch body.
        if (!string.IsNullOrWhiteSpace(b.Comment) &&
            b.BlockType is not CodeBlockType.SerialBegin and not CodeBlockType.DefineFunction
                and not CodeBlockType.BluetoothBegin and not CodeBlockType.MotorInit)
        {
            foreach (var noteLine in b.Comment!.Split('\n'))
                if (noteLine.Trim().Length > 0)
                    sb.AppendLine($"{pad}// {noteLine.Trim()}");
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
                // A plain delay() freezes the web page for the whole pause.
                sb.AppendLine($"{pad}{(ctx.NeedsWeb ? "webDelay" : "delay")}({ValueOrVar(b, b.DelayMs)});");
                break;
            case CodeBlockType.MatrixDraw:
            case CodeBlockType.MatrixDot:
            case CodeBlockType.MatrixText:
            case CodeBlockType.MatrixClear:
            case CodeBlockType.MatrixBrightness:
                EmitMatrixBlock(b, sb, pad);
                break;
            case CodeBlockType.WifiStart:
                // A WiFi start block reached here, nested or as a run-once block, starts the
                // access point again from that spot.
                sb.AppendLine($"{pad}wifiStart(\"{EscapeString(b.WifiName)}\", \"{EscapeString(b.WifiPassword)}\");");
                break;
            case CodeBlockType.WebControl:
                sb.AppendLine($"{pad}{WebControlCall(b.WebKind)}(\"{EscapeString(b.WebName)}\");");
                break;
            case CodeBlockType.WebShow:
                sb.AppendLine($"{pad}webShow(\"{EscapeString(b.WebName)}\", {ReadPin(b.WebSource)});");
                break;
            case CodeBlockType.Forever:
                // A forever block that is not unwrapped becomes an endless C++ loop; with the web
                // page on, each pass polls the server first.
                sb.AppendLine($"{pad}while (true) {{");
                // A loop that never lets the page breathe would freeze it.
                if (ctx.NeedsWeb) sb.AppendLine($"{pad}  webLoop();");
                EmitChildren(b.Children, sb, ctx, indent + 1);
                sb.AppendLine($"{pad}}}");
                break;
            case CodeBlockType.If:
                // The if line is written with Append plus AppendLine; the else-if and else parts
                // below each close the previous brace themselves.
                sb.Append($"{pad}if ({EmitCondition(b)}) {{");
                sb.AppendLine();
                EmitChildren(b.Children, sb, ctx, indent + 1);

                foreach (var elseIf in b.ElseIfBranches)
                {
                    sb.AppendLine($"{pad}}} else if ({EmitCondition(elseIf)}) {{");
                    // Each else-if branch is a CodeBlock carrying its own condition fields,
                    // children and note.
                    EmitNote(elseIf.Comment, sb, indent + 1);   // the note under "otherwise if" names its part
                    EmitChildren(elseIf.Children, sb, ctx, indent + 1);
                }

                if (b.ElseChildren.Count > 0)
                {
                    sb.AppendLine($"{pad}}} else {{");
                    EmitNote(b.ElseComment, sb, indent + 1);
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
                var count = ValueOrVar(b, b.RepeatCount);
                // Every repeat block declares its own i; a nested repeat shadows the outer i
                // inside its body.
                sb.AppendLine($"{pad}for (int i = 0; i < {count}; i++) {{");
                EmitChildren(b.Children, sb, ctx, indent + 1);
                sb.AppendLine($"{pad}}}");
                break;
            case CodeBlockType.MotorControl:
                // BTS7960 robots drive two PWM pins per motor; other drivers use IN1/IN2 plus the
                // enable pin.
                if (ctx.Bts) { EmitBtsMotor(b, sb, pad); break; }
                EmitMotor(b, sb, pad);
                break;
            case CodeBlockType.ServoWrite:
                sb.AppendLine($"{pad}servo_{PinToVar(b.ServoPin)}.write({ValueOrVar(b, b.ServoAngle)});");
                break;
            case CodeBlockType.RgbWrite:
                // Colour values are always literals; the value-variable option is not used here.
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbRedPin)}, {b.RgbRedValue});");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbGreenPin)}, {b.RgbGreenValue});");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.RgbBluePin)}, {b.RgbBlueValue});");
                break;
            case CodeBlockType.MapValue:
                // Uses Arduino's integer map(); for example a reading of 512 mapped from 0..1023
                // to 0..255 gives 127.
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MapTargetPin)}, map({ReadPin(b.MapSourcePin)}, {b.MapFromLow}, {b.MapFromHigh}, {b.MapToLow}, {b.MapToHigh}));");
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
                // Only this block updates ultrasonicDistance; conditions on "ULTRASONIC" read the
                // last value stored here.
                sb.AppendLine($"{pad}ultrasonicDistance = readUltrasonic({PinRef(b.UltrasonicTrigPin)}, {PinRef(b.UltrasonicEchoPin)});");
                break;
            case CodeBlockType.LcdPrint:
                // The cursor is always set before printing, so each print block chooses its own
                // position.
                sb.AppendLine($"{pad}lcd.setCursor({b.LcdCol}, {b.LcdRow});");
                if (b.LcdPrintVar && !string.IsNullOrEmpty(b.LcdVarName))
                    sb.AppendLine($"{pad}lcd.print({SanitizeVar(b.LcdVarName!)});");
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
                // Example: a source of A0 with operator "+" and operand "VAR:offset" gives `count
                // = analogRead(PIN_A0) + offset;`. A non-numeric, non-variable operand becomes 0.
                var value = b.VariableFromPin ? ReadPin(b.VariableSourcePin) : VarValue(b);
                if (!string.IsNullOrEmpty(b.VariableOp))
                    value = $"{value} {b.VariableOp} {Operand(b.VariableOperand)}";
                sb.AppendLine($"{pad}{SanitizeVar(b.VariableName!)} = {value};");
                break;
            case CodeBlockType.ChangeVariable:
                // The amount is a literal. A value of -3 is written as `-= 3` and a value of 5 as
                // `+= 5`.
                if (b.VariableValue >= 0)
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName!)} += {b.VariableValue};");
                else
                    sb.AppendLine($"{pad}{SanitizeVar(b.VariableName!)} -= {Math.Abs(b.VariableValue)};");
                break;
            case CodeBlockType.ArrayCreate:
            {
                var name = SanitizeVar(b.ArrayName!);
                // The first pass's size decides between 1-D and 2-D syntax, while the fill bounds
                // come from this block's own clamped size, so the loops never pass the declared
                // size.
                ctx.Arrays.TryGetValue(b.ArrayName!, out var dims);
                var rows = Math.Clamp(b.ArrayRows, 1, 16);
                var cols = Math.Clamp(b.ArrayCols, 1, 16);
                // Every element is set to the block's value, for example `for (int i = 0; i < 5;
                // i++) scores[i] = 0;`.
                if (dims.rows <= 1) sb.AppendLine($"{pad}for (int i = 0; i < {cols}; i++) {name}[i] = {b.VariableValue};");
                else { sb.AppendLine($"{pad}for (int r = 0; r < {rows}; r++)"); sb.AppendLine($"{pad}  for (int c = 0; c < {cols}; c++) {name}[r][c] = {b.VariableValue};"); }
                break;
            }
            case CodeBlockType.ArraySet:
                // The value is either a source read, exactly as in set variable, or the block's
                // literal.
                sb.AppendLine($"{pad}{ArrayRef(b, ctx)} = {(b.VariableFromPin ? ReadPin(b.VariableSourcePin) : VarValue(b))};");
                break;
            case CodeBlockType.ArrayGet:
                sb.AppendLine($"{pad}{SanitizeVar(b.VariableName!)} = {ArrayRef(b, ctx)};");
                break;
            case CodeBlockType.CallFunction:
                sb.AppendLine($"{pad}{SanitizeVar(b.FunctionName!)}();");
                break;
        }
    }

    static void EmitMotor(CodeBlock b, StringBuilder sb, string pad)
    {
        // The speed is the block's literal or a variable name; the direction string picks the pin
        // pattern.
        var speed = ValueOrVar(b, b.MotorSpeed);
        // Only "Forward", "Backward" and "Stop" write anything; any other direction emits no lines
        // for this block.
        switch (b.MotorDirection)
        {
            case "Forward":
                // IN1 and IN2 set the direction; the enable pin's PWM duty sets the speed from 0
                // to 255.
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, HIGH);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, LOW);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, {speed});");
                break;
            case "Backward":
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, LOW);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, HIGH);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, {speed});");
                break;
            case "Stop":
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn1Pin)}, LOW);");
                sb.AppendLine($"{pad}digitalWrite({PinRef(b.MotorIn2Pin)}, LOW);");
                sb.AppendLine($"{pad}analogWrite({PinRef(b.MotorEnaPin)}, 0);");
                break;
        }
    }

    /// <summary>
    /// Mirrors the simulator's BTS7960 behaviour, mapped to the driver's real
    /// control scheme: forward = PWM on RPWM (with LPWM low), backward = the
    /// reverse. Both EN inputs are assumed tied high — analogWrite on RPWM is
    /// the speed control, so the board must not be trying to brake instead.
    /// </summary>
    static void EmitBtsMotor(CodeBlock b, StringBuilder sb, string pad)
    {
        // The same enable pin is mapped by RobotHardware.BtsPins to the pair CollectInfo
        // registered, so the constants used here were declared.
        var speed = ValueOrVar(b, b.MotorSpeed);
        var (rpwm, lpwm) = RobotHardware.BtsPins(b.MotorEnaPin);
        switch (b.MotorDirection)
        {
            case "Forward":
                // The idle side is always zeroed before the active side gets its speed, so the
                // generated code never drives both PWM inputs at once.
                sb.AppendLine($"{pad}analogWrite({PinRef(lpwm)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(rpwm)}, {speed});");
                break;
            case "Backward":
                sb.AppendLine($"{pad}analogWrite({PinRef(rpwm)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(lpwm)}, {speed});");
                break;
            case "Stop":
                sb.AppendLine($"{pad}analogWrite({PinRef(rpwm)}, 0);");
                sb.AppendLine($"{pad}analogWrite({PinRef(lpwm)}, 0);");
                break;
        }
    }

    static string EmitCondition(CodeBlock b)
    {
        // The first term always exists; without a logic operator or a second pin, only it is
        // returned.
        var first = EmitSingleCondition(b.ConditionPin, b.ConditionState, b.ConditionOp, b.ConditionValue, b.ConditionValueVar);
        if (b.LogicOp == LogicOperator.None || b.Condition2Pin == null) return first;

        var second = EmitSingleCondition(b.Condition2Pin, b.Condition2State, b.Condition2Op, b.Condition2Value, b.Condition2ValueVar);
        var op = b.LogicOp == LogicOperator.And ? "&&" : "||";
        var expr = $"{first} {op} {second}";
        foreach (var t in ConditionTerm.Active(b.LogicOp, b.Condition2Pin, b.ExtraConditions))
        {
            var tOp = t.LogicOp == LogicOperator.And ? "&&" : "||";
            var tPart = EmitSingleCondition(t.Pin, t.State, t.Op, t.Value, t.ValueVar);
            // A change of operator brackets everything so far. Example: A && B, then "or C", then
            // "and D" gives ((A && B) || C) && D.
            expr = tOp == op ? $"{expr} {tOp} {tPart}" : $"({expr}) {tOp} {tPart}";
            op = tOp;
        }
        return expr;
    }

    /// <summary>
    /// One comparison: a pin read against a number, a variable, a line side
    /// name, or HIGH/LOW for a digital pin tested with == or !=.
    /// </summary>
    static string EmitSingleCondition(string? pin, PinState state, ConditionOperator op, int value, string? valueVar = null)
    {
        // A condition with no pin is always true.
        if (pin == null) return "true";

        var read = ReadPin(pin);
        var sym = CodeBlock.OpSymbol(op);

        // A variable threshold — emit the live variable, not the placeholder 0.
        if (!string.IsNullOrEmpty(valueVar) && pin != "LINE_SIDE")
            return $"{read} {sym} {SanitizeVar(valueVar!)}";

        // LINE_SIDE: compare against a #define name, not a number.
        if (pin == "LINE_SIDE")
            return $"{read} {sym} {LineSideName(value)}";

        // Digital pins compared with == or != use HIGH/LOW, for example `digitalRead(PIN_D7) ==
        // HIGH`. Other operators on a digital pin fall through to a number.
        if (IsDigitalPin(pin) && op == ConditionOperator.Equal)
            return $"{read} == {(state == PinState.High ? "HIGH" : "LOW")}";
        if (IsDigitalPin(pin) && op == ConditionOperator.NotEqual)
            return $"{read} != {(state == PinState.High ? "HIGH" : "LOW")}";

        // Example: A0, greater than, 500 gives `analogRead(PIN_A0) > 500`.
        return $"{read} {sym} {value}";
    }

    // ─────────────────────────────────────────
    // Helpers
    // ─────────────────────────────────────────

    static int PinToNumber(string pin)
    {
        // D pins are parsed first, so they never go through the ESP32 table; "D13" gives 13.
        if (pin.StartsWith("D") && int.TryParse(pin.Substring(1), out int n)) return n;
        // On an ESP32, analog names are looked up in the board's GPIO table instead of being
        // offset.
        if (_esp && ArduinoUno.Esp32AnalogGpio.TryGetValue(pin, out int gpio)) return gpio;
        // AVR analog pins continue after the digital ones: A2 gives 16 on an Uno or Nano and 56 on
        // a Mega. Anything else gives -1.
        if (pin.StartsWith("A") && int.TryParse(pin.Substring(1), out int a)) return (_mega ? 54 : 14) + a;
        return -1;
    }

    /// <summary>Alias used on the Arduino: A0 → PIN_A0, D13 → PIN_D13</summary>
    static string PinAlias(string pin) => "PIN_" + pin;

    /// <summary>How a pin is written inside the sketch: named alias, or the virtual reader.</summary>
    static string PinRef(string? pin)
    {
        // A missing pin writes 0; virtual names are written as they are.
        if (pin == null) return "0";
        if (IsVirtualPin(pin)) return pin;
        return PinAlias(pin);
    }

    /// <summary>ServoPin like "D9" → "D9" (valid as a C++ variable suffix).</summary>
    static string PinToVar(string? pin) => pin?.Replace(".", "_") ?? "unknown";

    /// <summary>True for a plain D-pin used as a digital I/O (not a virtual pin).</summary>
    static bool IsDigitalPin(string pin) => pin.StartsWith("D") && !IsVirtualPin(pin);

    static string ReadPin(string? pin)
    {
        if (pin == null) return "0";
        // Returns the value last stored by an ultrasonic read block, while multi-sensor names
        // below take a fresh reading every time.
        if (pin == "ULTRASONIC") return "ultrasonicDistance";
        // A number typed on the serial port.
        if (pin == "SERIAL") return "Serial.parseInt()";
        // A multi-sensor pick reads out its reading like any other sensor.
        if (SimulationEngine.TryParseUsPin(pin, out var usTrig, out var usEcho))
            return $"readUltrasonic({PinRef(usTrig)}, {PinRef(usEcho)})";
        // Known gamepad names map to the globals readGamepad() fills.
        if (pin.StartsWith("GP_") && GamepadVarNames.TryGetValue(pin, out var gpVar)) return gpVar;
        if (pin.StartsWith("VAR:")) return SanitizeVar(pin.Substring(4));
        // The web name is escaped, so a quote in the name cannot end the string in the sketch.
        if (IsWebPin(pin)) return $"webValue(\"{EscapeString(pin.Substring(4))}\")";
        if (pin == "LINE_POS") return "readLinePosition()";
        if (pin == "LINE_SIDE") return "readLineSide()";
        // Line sensors are named from 1, the helper indexes from 0: "LINE_3" gives
        // readLineSensor(2).
        if (IsLinePin(pin) && int.TryParse(pin.Substring(5), out int sensor))
            return $"readLineSensor({sensor - 1})";
        // Names starting with A use analogRead; everything left, mainly D pins, uses digitalRead.
        if (pin.StartsWith("A")) return $"analogRead({PinRef(pin)})";
        return $"digitalRead({PinRef(pin)})";
    }

    /// <summary>
    /// What a block should write into a value slot — its own literal, or a
    /// variable when it has "use variable instead of number" ticked.
    /// </summary>
    static string ValueOrVar(CodeBlock b, int literal) =>
        b.UseVariableForValue && !string.IsNullOrEmpty(b.ValueVariableName)
            ? SanitizeVar(b.ValueVariableName!)
            : literal.ToString();

    /// <summary>An array index — the number, or the variable's name.</summary>
    internal static string IndexValue(string? i) =>
        i?.StartsWith("VAR:") == true ? SanitizeVar(i.Substring(4)) : int.TryParse(i, out var k) ? k.ToString() : "0";

    /// <summary>This array's element as written in the sketch: name[0], or name[0][1] for a 2-D one.</summary>
    static string ArrayRef(CodeBlock b, ExportContext ctx)
    {
        var name = SanitizeVar(b.ArrayName!);
        ctx.Arrays.TryGetValue(b.ArrayName!, out var dims);
        // 2-D arrays use row then column; 1-D arrays use only the column index, with the row
        // ignored.
        return dims.rows > 1 ? $"{name}[{IndexValue(b.ArrayRow)}][{IndexValue(b.ArrayCol)}]" : $"{name}[{IndexValue(b.ArrayCol)}]";
    }

    /// <summary>An operand sentence part → what to write ("5" unchanged, "VAR:count" → count).</summary>
    static string Operand(string? o) => o?.StartsWith("VAR:") == true
        ? SanitizeVar(o.Substring(4)) : (int.TryParse(o, out var n) ? n.ToString() : "0");
    static string VarValue(CodeBlock b) => b.VariableValue.ToString();

    static string SanitizeVar(string name)
    {
        // C++ variable names only allow letters, digits, underscore
        var sb = new StringBuilder();
        // Every other ASCII character becomes an underscore: "my count" becomes my_count. A
        // non-ASCII letter, which the AVR compiler rejects, becomes its code: "ع" becomes u0639.
        foreach (char c in name)
            sb.Append(c < 128 && char.IsLetterOrDigit(c) || c == '_' ? c.ToString() : c < 128 ? "_" : $"u{(int)c:X4}");
        var result = sb.ToString();
        // A leading digit or an empty result gets an underscore in front: "2x" becomes _2x and an
        // empty name becomes a single underscore.
        if (result.Length == 0 || char.IsDigit(result[0]))
            result = "_" + result;
        return result;
    }

    static string EscapeString(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");

    static bool IsMatrixBlock(CodeBlockType t) => t is CodeBlockType.MatrixDraw or CodeBlockType.MatrixDot
        or CodeBlockType.MatrixText or CodeBlockType.MatrixClear or CodeBlockType.MatrixBrightness;

    static void EmitMatrixIncludes(StringBuilder sb)
    {
        sb.AppendLine("#include <LedControl.h>   // \"LedControl\" library (Library Manager)");
        sb.AppendLine();
    }

    /// <summary>
    /// The helpers every sketch with matrix blocks needs: the MAX7219 driver
    /// object, pictures, single dots, brightness and a 5x7 text font.
    /// </summary>
    static void EmitMatrixHelpers(StringBuilder sb)
    {
        // The character at index i names row i of LedMatrix.Font, and the sketch finds a letter's
        // row by its position in CHARS. The two must stay in step, and the font may not have more
        // rows than the string has characters.
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ !-+?:.";
        // The pin map chosen in Export, or the default D12, D11, D10 for DIN, CLK and CS.
        var (din, clk, cs) = _matrixPins ?? ("D12", "D11", "D10");
        sb.AppendLine("// ── 8x8 LED matrix (MAX7219) ───────────────────────────────────");
        // The final 1 is the number of chained drivers; every helper below addresses device 0.
        sb.AppendLine($"LedControl matrix({PinToNumber(din)}, {PinToNumber(clk)}, {PinToNumber(cs)}, 1);   // DIN, CLK, CS");
        sb.AppendLine();
        sb.AppendLine("// A whole picture: one row a line, 1 = lit (the leftmost bit is the left column)");
        sb.AppendLine("void matrixDraw(byte r0, byte r1, byte r2, byte r3, byte r4, byte r5, byte r6, byte r7) {");
        sb.AppendLine("  byte rows[8] = { r0, r1, r2, r3, r4, r5, r6, r7 };");
        sb.AppendLine("  for (int r = 0; r < 8; r++) matrix.setRow(0, r, rows[r]);");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void matrixStart() {   // wake the MAX7219 up, middle brightness, all off");
        sb.AppendLine("  matrix.shutdown(0, false);");
        sb.AppendLine("  matrix.setIntensity(0, 8);");
        sb.AppendLine("  matrix.clearDisplay(0);");
        sb.AppendLine("}");
        sb.AppendLine();
        // setLed takes row then column, so y comes before x.
        sb.AppendLine("void matrixDot(int x, int y, bool on) { matrix.setLed(0, y, x, on); }");
        sb.AppendLine("void matrixClear() { matrix.clearDisplay(0); }");
        sb.AppendLine("void matrixBrightness(int level) { matrix.setIntensity(0, level); }   // 0..15");
        sb.AppendLine();
        sb.AppendLine("// Column x of the text, 6 columns a letter (5x7 font: one byte a column, bit 0 = top row)");
        sb.AppendLine("byte matrixTextColumn(const char* s, int x) {");
        sb.AppendLine("  static const char CHARS[] = \"" + alphabet + "\";");
        sb.AppendLine("  static const byte FONT[][5] PROGMEM = {");
        for (int i = 0; i < LedMatrix.Font.Length; i++)
            sb.AppendLine("    { " + string.Join(", ", LedMatrix.Font[i].Select(b => $"0x{b:X2}")) + $" }},   // {alphabet[i]}");
        sb.AppendLine("  };");
        // Letters are six columns wide, five from the font plus a blank sixth. Outside the text or
        // on the gap column the column is empty; x = 7 is letter 1, column 1.
        sb.AppendLine("  if (x < 0 || x / 6 >= (int)strlen(s) || x % 6 == 5) return 0;");
        // The letter is upper-cased before the lookup; characters not in CHARS give a blank
        // column.
        sb.AppendLine("  const char* p = strchr(CHARS, toupper(s[x / 6]));");
        sb.AppendLine("  return p ? pgm_read_byte(&FONT[p - CHARS][x % 6]) : 0;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void matrixShowFrom(const char* s, int start) {");
        sb.AppendLine("  for (int col = 0; col < 8; col++) {");
        sb.AppendLine("    byte bits = matrixTextColumn(s, start + col);");
        // bitRead on each row turns the column's byte into eight LEDs down that column.
        sb.AppendLine("    for (int row = 0; row < 8; row++) matrix.setLed(0, row, col, bitRead(bits, row));");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        sb.AppendLine();
        var lastColumn = -1;
        sb.AppendLine("// One letter stands still; longer text scrolls across, stepMs a column");
        sb.AppendLine("void matrixText(const char* s, int stepMs) {");
        sb.AppendLine("  int len = strlen(s);");
        sb.AppendLine($"  if (len <= 1) {{ matrixShowFrom(s, {lastColumn}); return; }}");
        // Scrolling starts eight columns before the text and ends at its last column. "HI" has len
        // 2 and shows 21 frames, x = -8 to 12, each followed by stepMs.
        sb.AppendLine("  for (int x = -8; x <= len * 6; x++) { matrixShowFrom(s, x); delay(stepMs); }");
        sb.AppendLine("}");
        sb.AppendLine();
    }

    static void EmitMatrixSetup(StringBuilder sb) => sb.AppendLine("  matrixStart();");

    static void EmitMatrixBlock(CodeBlock b, StringBuilder sb, string pad)
    {
        // Each row as a binary literal, so the picture can be seen in the sketch.
        static string Bin(byte v) => "0b" + Convert.ToString(v, 2).PadLeft(8, '0');
        switch (b.BlockType)
        {
            case CodeBlockType.MatrixDraw:
                // ParseRows must yield at least eight rows; all eight are written as arguments to
                // matrixDraw.
                var bits = LedMatrix.ParseRows(b.MatrixRows);
                sb.AppendLine($"{pad}matrixDraw({Bin(bits[0])},");
                for (int r = 1; r < 8; r++)
                    sb.AppendLine($"{pad}           {Bin(bits[r])}{(r < 7 ? "," : ");")}");
                break;
            case CodeBlockType.MatrixDot:
                // Coordinates are clamped to the 8 x 8 grid, so an out-of-range block lights an
                // edge LED instead of writing outside it.
                sb.AppendLine($"{pad}matrixDot({Math.Clamp(b.MatrixX, 0, 7)}, " +
                    $"{Math.Clamp(b.MatrixY, 0, 7)}, {(b.SelectedState == PinState.High ? "true" : "false")});");
                break;
            case CodeBlockType.MatrixText:
                // Missing text becomes an empty string, and the step is at least 10 ms per column.
                sb.AppendLine($"{pad}matrixText(\"{EscapeString(b.MatrixText ?? "")}\", {Math.Max(10, b.MatrixSpeed)});");
                break;
            case CodeBlockType.MatrixClear:
                sb.AppendLine($"{pad}matrixClear();");
                break;
            case CodeBlockType.MatrixBrightness:
                // Brightness is clamped to 0..15 before it reaches setIntensity.
                sb.AppendLine($"{pad}matrixBrightness({Math.Clamp(b.MatrixBrightness, 0, 15)});");
                break;
        }
    }

    // ─────────────────────────────────────────
    // Web control page (WifiStart / WebControl / WebShow)
    // ─────────────────────────────────────────

    static void EmitWebIncludes(StringBuilder sb)
    {
        sb.AppendLine("#include <WiFi.h>");
        sb.AppendLine("#include <WebServer.h>");
        sb.AppendLine();
    }

    /// <summary>
    /// Appends the access point, page and polling helpers.
    /// </summary>
    static void EmitWebHelpers(StringBuilder sb)
    {
        // Adds the fixed helper text: up to 12 controls and 12 shown values in parallel arrays.
        // "/" serves the page, "/set" stores a value by index, and "/state" returns the shown
        // values as a comma list that the page polls every 500 ms. webValue and webShow call
        // handleClient on each use, so reads also serve the page.
        sb.Append(_webHelpersCpp);
        sb.AppendLine();
    }

    /// <summary>The sketch function a web control block registers its control with.</summary>
    static string WebControlCall(WebControlKind k) => k switch
    {
        WebControlKind.Button => "webButton",
        WebControlKind.Slider => "webSlider",
        _ => "webSwitch",
    };

    /// <summary>
    /// The ESP32 runs an access point, serves a page on it, and reads a few
    /// switches/sliders back out for webValue(). Kept as one block so the sketch's
    /// global section stays readable.
    /// </summary>
    const string _webHelpersCpp = """
        // ── WiFi control page ─────────────────────────────────────────────
        // The ESP32 makes its own WiFi network. Join it from the phone, then open
        // http://192.168.4.1 — the page shows the buttons, switches and sliders below.
        WebServer web(80);
        const int WEB_MAX = 12;
        String webNames[WEB_MAX];  int webKinds[WEB_MAX];  int webVals[WEB_MAX];  int webCount = 0;
        String showNames[WEB_MAX]; int showVals[WEB_MAX];  int showCount = 0;
        String webTitle = "ArdSim";

        int webFind(const String* names, int count, const char* name) {
          for (int i = 0; i < count; i++) if (names[i] == name) return i;
          return -1;
        }

        void webPage() {
          String h = F("<!doctype html><html dir='rtl' lang='ar'><head><meta charset='utf-8'>"
            "<meta name='viewport' content='width=device-width,initial-scale=1'><title>ArdSim</title><style>"
            "body{margin:0;padding:18px;background:#0b1a33;color:#eaf0fa;font-family:sans-serif}"
            "h1{font-size:20px;margin:0 0 16px}.c{background:#13274a;border-radius:12px;padding:14px;margin:0 0 12px}"
            "button{width:100%;padding:16px;border:0;border-radius:10px;font-size:18px;background:#1d3b6e;color:#eaf0fa}"
            "button.on{background:#2fbf8f;color:#062018}input{width:100%}"
            ".v{display:flex;justify-content:space-between;font-size:18px}.v b{color:#ffb020}</style></head><body><h1>");
          h += webTitle;
          h += F("</h1>");
          for (int i = 0; i < webCount; i++) {
            String n = webNames[i], id = String(i);
            if (webKinds[i] == 0)
              h += "<div class=c><button onpointerdown='s(" + id + ",1)' onpointerup='s(" + id + ",0)' onpointerleave='s(" + id + ",0)'>" + n + "</button></div>";
            else if (webKinds[i] == 1)
              h += "<div class=c><button id=b" + id + " class='" + String(webVals[i] ? "on" : "") + "' onclick='t(" + id + ")'>" + n + "</button></div>";
            else
              h += "<div class=c><div class=v><span>" + n + "</span><b id=r" + id + ">" + String(webVals[i]) + "</b></div>"
                   "<input type=range min=0 max=255 value=" + String(webVals[i]) + " oninput='r(" + id + ",this.value)'></div>";
          }
          for (int i = 0; i < showCount; i++)
            h += "<div class='c v'><span>" + showNames[i] + "</span><b id=v" + String(i) + ">" + String(showVals[i]) + "</b></div>";
          h += F("<script>function s(i,v){fetch('/set?i='+i+'&v='+v)}"
            "function t(i){var b=document.getElementById('b'+i);b.classList.toggle('on');s(i,b.classList.contains('on')?1:0)}"
            "function r(i,v){document.getElementById('r'+i).textContent=v;s(i,v)}"
            "setInterval(function(){fetch('/state').then(function(x){return x.text()}).then(function(t){"
            "t.split(',').forEach(function(x,i){var e=document.getElementById('v'+i);if(e)e.textContent=x})})},500)"
            "</script></body></html>");
          web.send(200, "text/html; charset=utf-8", h);
        }

        void webSet() {
          int i = web.arg("i").toInt();
          if (i >= 0 && i < webCount) webVals[i] = web.arg("v").toInt();
          web.send(200, "text/plain", "ok");
        }

        void webState() {
          String s;
          for (int i = 0; i < showCount; i++) { if (i) s += ','; s += String(showVals[i]); }
          web.send(200, "text/plain", s);
        }

        void wifiStart(const char* name, const char* password) {
          webTitle = name;
          WiFi.softAP(name, strlen(password) >= 8 ? password : NULL);   // shorter than 8 = an open network
          web.on("/", webPage);
          web.on("/set", webSet);
          web.on("/state", webState);
          web.begin();
          Serial.print("WiFi: ");
          Serial.print(name);
          Serial.print("  ->  open http://");
          Serial.println(WiFi.softAPIP());
        }

        void webAdd(const char* name, int kind) {
          if (webCount < WEB_MAX && webFind(webNames, webCount, name) < 0) {
            webNames[webCount] = name; webKinds[webCount] = kind; webVals[webCount] = 0; webCount++;
          }
        }
        void webButton(const char* name) { webAdd(name, 0); }   // 1 while held
        void webSwitch(const char* name) { webAdd(name, 1); }   // flips 0 / 1
        void webSlider(const char* name) { webAdd(name, 2); }   // 0 .. 255

        int webValue(const char* name) {
          web.handleClient();
          int i = webFind(webNames, webCount, name);
          return i < 0 ? 0 : webVals[i];
        }

        void webShow(const char* name, long value) {
          web.handleClient();
          int i = webFind(showNames, showCount, name);
          if (i < 0 && showCount < WEB_MAX) { i = showCount++; showNames[i] = name; }
          if (i >= 0) showVals[i] = value;
        }

        void webLoop() { web.handleClient(); }

        // delay() that keeps the page answering while it waits
        void webDelay(unsigned long ms) {
          unsigned long start = millis();
          while (millis() - start < ms) { web.handleClient(); delay(2); }
        }

        """;

    /// <summary>Gamepad pin names and the sketch variables readGamepad() fills.</summary>
    static readonly Dictionary<string, string> GamepadVarNames = new()
    {
        ["GP_UP"] = "gpUp", ["GP_LEFT"] = "gpLeft", ["GP_RIGHT"] = "gpRight", ["GP_DOWN"] = "gpDown",
        ["GP_TRIANGLE"] = "gpTriangle", ["GP_CIRCLE"] = "gpCircle", ["GP_CROSS"] = "gpCross", ["GP_SQUARE"] = "gpSquare",
        ["GP_START"] = "gpStart", ["GP_SELECT"] = "gpSelect",
        ["GP_X"] = "gpX", ["GP_Y"] = "gpY", ["GP_ANGLE"] = "gpAngle", ["GP_RADIAL"] = "gpRadial",
    };

    /// <summary>What the first pass learns about the program.</summary>
    private class ExportContext
    {
        /// <summary>
        /// Caller's wiring check for a pin; when it returns true for an input pin, EmitSetup writes
        /// INPUT_PULLUP.
        /// </summary>
        public Func<string, bool>? ButtonOnGround;
        public bool NeedsServo;
        public bool NeedsWeb;
        public bool NeedsMatrix;
        public bool NeedsUltrasonic;
        public bool NeedsSerial;
        public bool NeedsLcd;
        public bool NeedsBluetooth;
        public bool NeedsGamepad;
        public RobotHardware? Robot;
        /// <summary>
        /// Set by any line-sensor read; turns on the QTR include, globals and calibration call.
        /// </summary>
        public bool NeedsQtr;

        /// <summary>Servo plus a software-serial Bluetooth module at a usual module speed.</summary>
        public bool NeedsJitterFreeSerial => NeedsServo && NeedsBluetooth && BtBaud is 9600 or 19200 or 38400;

        /// <summary>
        /// Switches both CollectInfo and EmitBlock to the two-PWM-pin motor scheme.
        /// </summary>
        public bool Bts => Robot?.Driver == MotorDriverKind.BTS7960;

        /// <summary>Motor PWM pins whose timer the Servo library takes over.</summary>
        public List<string> PwmPinsBrokenByServo =>
            !NeedsServo || _esp
                ? new List<string>()
                : MotorEnaPins.Where(p => _mega ? p is "D44" or "D45" or "D46" : p is "D9" or "D10")
                    .OrderBy(p => p).ToList();

        /// <summary>
        /// Alias name to pin number; the first registration for a name wins.
        /// </summary>
        public Dictionary<string, int> PinAliases = new();
        public HashSet<string> ServoPins = new();
        public HashSet<string> Variables = new();
        /// <summary>
        /// (0, 0) means only set or get blocks named the array, with no create block.
        /// </summary>
        public Dictionary<string, (int rows, int cols)> Arrays = new();
        /// <summary>
        /// "pin:MODE" strings; may hold both INPUT and OUTPUT for one pin.
        /// </summary>
        public HashSet<string> SetupPinModes = new();
        /// <summary>
        /// Pin to mode from top-level pin mode blocks; these replace every collected mode for that
        /// pin.
        /// </summary>
        public Dictionary<string, string> ExplicitPinModes = new();
        /// <summary>
        /// Used only when no Serial Begin block sets a baud.
        /// </summary>
        public int SerialBaud = 9600;
        public int BtBaud = 9600;
        /// <summary>
        /// Default software serial pins: TX D2, RX D3. On the ESP32 UART the defaults are RX D16
        /// and TX D17.
        /// </summary>
        public string BtTxPin = _esp ? "D17" : "D2";
        public string BtRxPin = _esp ? "D16" : "D3";
        /// <summary>
        /// Every motor PWM pin. PwmPinsBrokenByServo filters it by board: D9/D10 on Uno and Nano,
        /// D44-D46 on a Mega, and none on an ESP32.
        /// </summary>
        public HashSet<string> MotorEnaPins = new();
    }
}
