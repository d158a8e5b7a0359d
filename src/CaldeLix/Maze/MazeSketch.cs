/*
 * Builds the full text of an Arduino sketch for a three-sensor maze robot as one string, appended
 * line by line to a StringBuilder. WallFollowerRobot and NetworkRobot each check their input and
 * resolve the pin map, then call the same sequence: Header for the comment block, Body for
 * constants and helper functions, their own decide() function, and Loop for setup() and loop().
 * That order matters in the generated C: Body defines the ACT_ constants and helpers that decide()
 * and loop() use. The class keeps no state; the StringBuilder passed between the helpers carries
 * everything.
 */
using System.Globalization;
using System.Text;
using CylaRex.CaldeLix.Engine;

namespace CylaRex.CaldeLix.Maze;

/// <summary>
/// Writes ready-to-upload Arduino sketches for the maze robot.
///
/// Two brains, exactly the ones the lab compares:
///   <see cref="WallFollowerRobot"/>  - a hand-rule wall follower, order chosen by the learner.
///   <see cref="NetworkRobot"/>       - the learned 3-4-4 neural network's weights as constants.
///
/// Both share one mechanical loop: read the three wall sensors, pick an action, spin the
/// chassis, drive one cell. They differ only in how the action is decided - which is the whole
/// comparison the lab is about. Movement uses timed turns, which need calibration for the
/// chassis made; the generated comments say so plainly rather than pretending otherwise.
/// </summary>
public static class MazeSketch
{
    /// <summary>
    /// Cell size used when the caller gives none. It also sets the wall threshold: WallCm(25) is 25
    /// * 0.7 = 17.5, which Math.Round rounds to the even value 18.
    /// </summary>
    public const int DefaultCellCm = 25;

    /// <summary>Distance below which a sensor reading counts as a wall.</summary>
    public static int WallCm(int cellCm) => (int)Math.Round(cellCm * 0.7);

    /// <param name="pins">Pin numbers the robot is wired to.</param>
    public static string WallFollowerRobot(string order, int cellCm = DefaultCellCm,
        IReadOnlyDictionary<string, string>? pins = null)
    {
        // Rejects an unsupported order before any text is built, so a caller never receives a
        // partial sketch.
        if (!WallFollower.IsGuaranteed(order))
            throw new ArgumentException(
                $"Only LFRB and RFLB are guaranteed wall followers; '{order}' is not.", nameof(order));

        var moves = WallFollower.ParseOrder(order);
        // Any accepted order that does not start with L is treated as right-handed, for the header
        // text only; the rule itself comes from moves.
        bool leftHand = moves[0] == Move.L;
        // Header and Body index the result directly by each pin key, such as TRIG_FRONT and
        // BTN_RUN, so it must hold every one of them.
        var p = RobotPinLayout.Maze.Sanitize(pins);
        var sb = new StringBuilder();

        Header(sb, p, leftHand ? "LEFT-HAND RULE (L F R B)" : "RIGHT-HAND RULE (R F L B)", cellCm,
            "// The robot keeps one hand on the wall. At every cell it takes the first open way in this order:",
            leftHand ? "//   LEFT, then FORWARD, then RIGHT, and turns BACK only at a dead end."
                     : "//   RIGHT, then FORWARD, then LEFT, and turns BACK only at a dead end.",
            "// This always finds the exit when every wall is joined to the outer wall (a maze with no islands).");

        // Body has to come before the rule, because ORDER below is written with the ACT_ constants
        // that Body defines.
        Body(sb, p, cellCm);

        sb.AppendLine("// ---------- the rule ----------");
        // Only the first three moves go into ORDER; back needs no slot because decide() falls back
        // to it. For example, "LFRB" gives { ACT_LEFT, ACT_FORWARD, ACT_RIGHT }. The doubled
        // braces in the interpolated string produce the literal C braces.
        sb.AppendLine($"const int ORDER[3] = {{{string.Join(", ", moves.Take(3).Select(ActName))}}};");
        sb.AppendLine();
        sb.AppendLine("bool isOpen(int action, bool wallL, bool wallF, bool wallR) {");
        sb.AppendLine("  if (action == ACT_LEFT) return !wallL;");
        sb.AppendLine("  if (action == ACT_FORWARD) return !wallF;");
        sb.AppendLine("  if (action == ACT_RIGHT) return !wallR;");
        // Any action other than the three sideways ones counts as open, so BACK is never refused.
        sb.AppendLine("  return true;");
        sb.AppendLine("}");
        sb.AppendLine();
        // Returns the first open way in ORDER. With walls left and front and order L F R, LEFT and
        // FORWARD are skipped and RIGHT is returned; with all three walls it returns ACT_BACK.
        sb.AppendLine("int decide(bool wallL, bool wallF, bool wallR) {");
        sb.AppendLine("  for (int i = 0; i < 3; i++)");
        sb.AppendLine("    if (isOpen(ORDER[i], wallL, wallF, wallR)) return ORDER[i];");
        sb.AppendLine("  return ACT_BACK;");
        sb.AppendLine("}");
        sb.AppendLine();

        // No blocked check is needed here, since decide() only returns an open way or BACK.
        Loop(sb, checkBlocked: false);
        return sb.ToString();
    }

    public static string NetworkRobot(Mlp net, int cellCm = DefaultCellCm,
        IReadOnlyDictionary<string, string>? pins = null)
    {
        // The generated decide() hard-codes loops of 3 and 4 and refers only to WEIGHTS0/1 and
        // BIASES0/1, so any other shape would produce a sketch that does not match its arrays.
        if (!net.Sizes.SequenceEqual(MazeLearning.Layers))
            throw new ArgumentException("Expected a 3 -> 4 -> 4 network.", nameof(net));

        var p = RobotPinLayout.Maze.Sanitize(pins);
        var sb = new StringBuilder();

        Header(sb, p, $"NEURAL NETWORK {string.Join(" -> ", net.Sizes)} ({net.ParameterCount} learned numbers)", cellCm,
            "// Nobody wrote the maze rule into this robot. A small neural network learned it in ArdSim",
            "// from the moves you made while driving. Inputs: wall on the left / front / right (1 = wall).",
            "// Outputs: LEFT, FORWARD, RIGHT, BACK. The robot does the output with the highest score.",
            "// If the network ever points into a wall, the robot stops and says so: it was never taught that case.");

        Body(sb, p, cellCm);

        sb.AppendLine("// ---------- the network (numbers learned in the app) ----------");
        // Writes one WEIGHTS/BIASES pair per layer. Layer l maps Sizes[l] inputs to Sizes[l+1]
        // outputs, so WEIGHTS0 is [4][3] and WEIGHTS1 is [4][4].
        for (int layer = 0; layer < net.LayerCount; layer++)
        {
            int fanIn = net.Sizes[layer];
            int fanOut = net.Sizes[layer + 1];
            sb.AppendLine($"const float WEIGHTS{layer}[{fanOut}][{fanIn}] = {{");
            for (int j = 0; j < fanOut; j++)
                sb.AppendLine($"  {{{string.Join(", ", net.W[layer][j].Select(Num))}}}{(j < fanOut - 1 ? "," : "")}");
            sb.AppendLine("};");
            sb.AppendLine($"const float BIASES{layer}[{fanOut}] = {{{string.Join(", ", net.B[layer].Select(Num))}}};");
        }
        sb.AppendLine();

        sb.AppendLine("// Wall = 1.0, open = 0.0 - exactly what the network saw while learning.");
        sb.AppendLine("int decide(bool wallL, bool wallF, bool wallR) {");
        // Encodes walls as 1.0 and open as 0.0, the same encoding the comment line above gives for
        // learning.
        sb.AppendLine("  float in0[3] = { wallL ? 1.0 : 0.0, wallF ? 1.0 : 0.0, wallR ? 1.0 : 0.0 };");
        sb.AppendLine("  float in1[4];");
        sb.AppendLine("  for (int j = 0; j < 4; j++) {");
        sb.AppendLine("    float s = BIASES0[j];");
        sb.AppendLine("    for (int i = 0; i < 3; i++) s += WEIGHTS0[j][i] * in0[i];");
        // The hidden layer uses tanh, while the output layer below stays linear, because only the
        // ranking of the outputs matters.
        sb.AppendLine("    in1[j] = tanh(s);");
        sb.AppendLine("  }");
        sb.AppendLine("  float out[4];");
        sb.AppendLine("  for (int j = 0; j < 4; j++) {");
        sb.AppendLine("    float s = BIASES1[j];");
        sb.AppendLine("    for (int i = 0; i < 4; i++) s += WEIGHTS1[j][i] * in1[i];");
        sb.AppendLine("    out[j] = s;");
        sb.AppendLine("  }");
        sb.AppendLine("  int best = 0;");
        // The comparison is strict, so ties keep the lower index: equal LEFT and FORWARD scores
        // give LEFT.
        sb.AppendLine("  for (int j = 1; j < 4; j++) if (out[j] > out[best]) best = j;");
        // These indices match the ACT_ values in Body, so the winning index is used directly as
        // the action.
        sb.AppendLine("  return best;   // 0 LEFT, 1 FORWARD, 2 RIGHT, 3 BACK");
        sb.AppendLine("}");
        sb.AppendLine();

        // Unlike the hand rule, the highest score can point into a wall, so loop() gets the
        // blocked guard.
        Loop(sb, checkBlocked: true);
        return sb.ToString();
    }

    // --------------------------------------------------------------------------------------
    // Shared pieces: sensor reading, motor control, the run button, and setup()/loop()
    // --------------------------------------------------------------------------------------

    private static string ActName(Move m) => m switch
    {
        Move.L => "ACT_LEFT",
        Move.F => "ACT_FORWARD",
        Move.R => "ACT_RIGHT",
        _ => "ACT_BACK",
    };

    /// <summary>
    /// Writes only comments. Each line in about is copied as it is, so callers pass lines that
    /// already start with "//".
    /// </summary>
    private static void Header(StringBuilder sb, IReadOnlyDictionary<string, string> p, string brain, int cellCm,
        params string[] about)
    {
        sb.AppendLine("// Generated by ArdSim - AI Learning Lab (maze robot)");
        sb.AppendLine($"// Brain: {brain}");
        foreach (var line in about) sb.AppendLine(line);
        sb.AppendLine("//");
        sb.AppendLine("// Wiring (change the pin numbers below if your robot is wired differently):");
        sb.AppendLine($"//   HC-SR04 front : TRIG -> {p["TRIG_FRONT"]}, ECHO -> {p["ECHO_FRONT"]}");
        sb.AppendLine($"//   HC-SR04 left  : TRIG -> {p["TRIG_LEFT"]}, ECHO -> {p["ECHO_LEFT"]}");
        sb.AppendLine($"//   HC-SR04 right : TRIG -> {p["TRIG_RIGHT"]}, ECHO -> {p["ECHO_RIGHT"]}   (all three: VCC -> 5V, GND -> GND)");
        sb.AppendLine($"//   L298N         : ENA -> {p["ENA"]}, IN1 -> {p["IN1"]}, IN2 -> {p["IN2"]}, ENB -> {p["ENB"]}, IN3 -> {p["IN3"]}, IN4 -> {p["IN4"]}");
        sb.AppendLine($"//   RUN button    : {p["BTN_RUN"]} (other leg to GND, no resistor needed)");
        sb.AppendLine("//   LED           : built-in LED on 13 is ON while driving, blinks slowly when it gives up");
        sb.AppendLine("//");
        sb.AppendLine("// How to use:");
        sb.AppendLine($"//   1. Build a maze with square cells of {cellCm} cm. Put the robot in the middle of the start cell.");
        sb.AppendLine("//   2. Calibrate: press RUN in an open corridor. If it turns too little or too much, change TURN_MS.");
        sb.AppendLine("//      If it drives more or less than one cell, change CELL_MS.");
        sb.AppendLine("//   3. Open the Serial Monitor (9600) to see what it reads and decides at every cell.");
        sb.AppendLine();
    }

    /// <summary>
    /// Emits the pin and tuning constants, the two globals running and runStart that loop() and
    /// giveUp() share, and the sensor, motor, button and give-up functions.
    /// </summary>
    private static void Body(StringBuilder sb, IReadOnlyDictionary<string, string> p, int cellCm)
    {
        sb.AppendLine($"const int TRIG_FRONT = {p["TRIG_FRONT"]}, ECHO_FRONT = {p["ECHO_FRONT"]};");
        sb.AppendLine($"const int TRIG_LEFT  = {p["TRIG_LEFT"]}, ECHO_LEFT  = {p["ECHO_LEFT"]};");
        sb.AppendLine($"const int TRIG_RIGHT = {p["TRIG_RIGHT"]}, ECHO_RIGHT = {p["ECHO_RIGHT"]};");
        sb.AppendLine($"const int ENA = {p["ENA"]}, IN1 = {p["IN1"]}, IN2 = {p["IN2"]};   // left motor");
        sb.AppendLine($"const int ENB = {p["ENB"]}, IN3 = {p["IN3"]}, IN4 = {p["IN4"]};   // right motor");
        sb.AppendLine($"const int BTN_RUN = {p["BTN_RUN"]};");
        sb.AppendLine("const int LED_PIN = 13;");
        sb.AppendLine();
        sb.AppendLine($"const int CELL_CM = {cellCm};");
        // Uses the same WallCm as the C# side, so the robot and the app draw the wall line at the
        // same distance.
        sb.AppendLine($"const int WALL_CM = {MazeSketch.WallCm(cellCm)};          // closer than this = a wall (same as the app)");
        sb.AppendLine("const int FRONT_STOP_CM = 6;     // stop early if a wall comes this close in front");
        sb.AppendLine("const int SPEED = 150;           // 0..255");
        sb.AppendLine("const int TURN_MS = 420;         // time for a 90 degree spin - calibrate!");
        sb.AppendLine("const int CELL_MS = 700;         // time to drive one cell - calibrate!");
        // 180000 ms is 3 minutes; the UL suffix keeps it unsigned long to match millis().
        sb.AppendLine("const unsigned long MAX_RUN_MS = 180000UL;   // give up after 3 minutes (maybe circling an island)");
        sb.AppendLine();
        // The order LEFT, FORWARD, RIGHT, BACK must match ACT_TEXT below and the network's output
        // order, because an action is also used as an array index.
        sb.AppendLine("const int ACT_LEFT = 0, ACT_FORWARD = 1, ACT_RIGHT = 2, ACT_BACK = 3;");
        sb.AppendLine("const char* ACT_TEXT[4] = { \"LEFT\", \"FORWARD\", \"RIGHT\", \"BACK\" };");
        sb.AppendLine();
        sb.AppendLine("bool running = false;");
        sb.AppendLine("unsigned long runStart = 0;");
        sb.AppendLine();
        sb.AppendLine("// ---------- sensors ----------");
        sb.AppendLine("// Distance in cm from one HC-SR04. 0 = no echo (nothing in range).");
        sb.AppendLine("long readCm(int trig, int echo) {");
        sb.AppendLine("  digitalWrite(trig, LOW);");
        sb.AppendLine("  delayMicroseconds(2);");
        sb.AppendLine("  digitalWrite(trig, HIGH);");
        sb.AppendLine("  delayMicroseconds(10);");
        sb.AppendLine("  digitalWrite(trig, LOW);");
        // pulseIn returns 0 when no echo arrives within 30000 µs. Dividing by 58 turns the echo
        // round trip into centimetres, so the longest range read is about 517 cm.
        sb.AppendLine("  unsigned long us = pulseIn(echo, HIGH, 30000UL);");
        sb.AppendLine("  return us / 58;");
        sb.AppendLine("}");
        sb.AppendLine();
        // A reading of 0 (no echo) counts as open, not as a wall.
        sb.AppendLine("bool wallSeen(long cm) { return cm > 0 && cm < WALL_CM; }");
        sb.AppendLine();
        sb.AppendLine("// ---------- motors ----------");
        // The sign of each value picks the direction pins and its magnitude is the PWM duty, so
        // -150 runs that side backward at 150.
        sb.AppendLine("void setMotors(int left, int right) {   // -255..255 each");
        sb.AppendLine("  digitalWrite(IN1, left >= 0 ? HIGH : LOW);  digitalWrite(IN2, left >= 0 ? LOW : HIGH);");
        sb.AppendLine("  digitalWrite(IN3, right >= 0 ? HIGH : LOW); digitalWrite(IN4, right >= 0 ? LOW : HIGH);");
        sb.AppendLine("  analogWrite(ENA, abs(left));");
        sb.AppendLine("  analogWrite(ENB, abs(right));");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void stopMotors() {");
        sb.AppendLine("  analogWrite(ENA, 0); analogWrite(ENB, 0);");
        sb.AppendLine("  digitalWrite(IN1, LOW); digitalWrite(IN2, LOW);");
        sb.AppendLine("  digitalWrite(IN3, LOW); digitalWrite(IN4, LOW);");
        sb.AppendLine("}");
        sb.AppendLine();
        // Driving the wheels in opposite directions turns the robot on the spot. The 150 ms pause
        // lets it settle before the next move or reading.
        sb.AppendLine("void spinLeft()  { setMotors(-SPEED, SPEED); delay(TURN_MS); stopMotors(); delay(150); }");
        sb.AppendLine("void spinRight() { setMotors(SPEED, -SPEED); delay(TURN_MS); stopMotors(); delay(150); }");
        sb.AppendLine();
        sb.AppendLine("// One cell forward, stopping early if a wall gets too close in front.");
        sb.AppendLine("void driveOneCell() {");
        sb.AppendLine("  unsigned long t0 = millis();");
        sb.AppendLine("  setMotors(SPEED, SPEED);");
        // Unsigned subtraction keeps the elapsed time correct when millis() wraps around.
        sb.AppendLine("  while (millis() - t0 < (unsigned long)CELL_MS) {");
        sb.AppendLine("    long cm = readCm(TRIG_FRONT, ECHO_FRONT);");
        sb.AppendLine("    if (cm > 0 && cm < FRONT_STOP_CM) break;");
        sb.AppendLine("    delay(20);");
        sb.AppendLine("  }");
        sb.AppendLine("  stopMotors();");
        sb.AppendLine("  delay(150);");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void doAction(int action) {");
        sb.AppendLine("  if (action == ACT_LEFT) spinLeft();");
        sb.AppendLine("  else if (action == ACT_RIGHT) spinRight();");
        // BACK is two timed left spins, so it depends on TURN_MS as well.
        sb.AppendLine("  else if (action == ACT_BACK) { spinLeft(); spinLeft(); }");
        sb.AppendLine("  driveOneCell();");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// ---------- RUN button (INPUT_PULLUP: pressed = LOW) ----------");
        // Reads the button twice 30 ms apart to skip bounce, then waits for release, so one press
        // yields one true.
        sb.AppendLine("bool pressed(int pin) {");
        sb.AppendLine("  if (digitalRead(pin) != LOW) return false;");
        sb.AppendLine("  delay(30);");
        sb.AppendLine("  if (digitalRead(pin) != LOW) return false;");
        sb.AppendLine("  while (digitalRead(pin) == LOW) delay(5);");
        sb.AppendLine("  return true;");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("// Stop for good and blink slowly until RUN is pressed again.");
        sb.AppendLine("void giveUp(const char* why) {");
        sb.AppendLine("  stopMotors();");
        sb.AppendLine("  running = false;");
        sb.AppendLine("  Serial.println(why);");
        // The press that ends this wait is used up here, and running is already false, so a
        // further press is needed to start again.
        sb.AppendLine("  while (!pressed(BTN_RUN)) {");
        sb.AppendLine("    digitalWrite(LED_PIN, (millis() / 600) % 2 ? HIGH : LOW);");
        sb.AppendLine("    delay(20);");
        sb.AppendLine("  }");
        sb.AppendLine("  digitalWrite(LED_PIN, LOW);");
        sb.AppendLine("}");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes setup() and loop(). checkBlocked adds the guard that stops the robot when the chosen
    /// way has a wall.
    /// </summary>
    private static void Loop(StringBuilder sb, bool checkBlocked)
    {
        sb.AppendLine("void setup() {");
        sb.AppendLine("  Serial.begin(9600);");
        sb.AppendLine("  pinMode(TRIG_FRONT, OUTPUT); pinMode(ECHO_FRONT, INPUT);");
        sb.AppendLine("  pinMode(TRIG_LEFT, OUTPUT);  pinMode(ECHO_LEFT, INPUT);");
        sb.AppendLine("  pinMode(TRIG_RIGHT, OUTPUT); pinMode(ECHO_RIGHT, INPUT);");
        sb.AppendLine("  pinMode(ENA, OUTPUT); pinMode(IN1, OUTPUT); pinMode(IN2, OUTPUT);");
        sb.AppendLine("  pinMode(ENB, OUTPUT); pinMode(IN3, OUTPUT); pinMode(IN4, OUTPUT);");
        // With the pull-up the idle pin reads HIGH, which is why pressed() looks for LOW.
        sb.AppendLine("  pinMode(BTN_RUN, INPUT_PULLUP);");
        sb.AppendLine("  pinMode(LED_PIN, OUTPUT);");
        sb.AppendLine("  stopMotors();");
        sb.AppendLine("  Serial.println(\"ArdSim maze robot ready. Press RUN.\");");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("void loop() {");
        sb.AppendLine("  if (pressed(BTN_RUN)) {");
        // Each press toggles the run and restarts the time limit, even when stopping.
        sb.AppendLine("    running = !running;");
        sb.AppendLine("    runStart = millis();");
        sb.AppendLine("    if (!running) stopMotors();");
        sb.AppendLine("    digitalWrite(LED_PIN, running ? HIGH : LOW);");
        sb.AppendLine("  }");
        sb.AppendLine("  if (!running) { delay(20); return; }");
        // giveUp() blocks until RUN is pressed. Returning then starts a new loop() pass with
        // running false.
        sb.AppendLine("  if (millis() - runStart > MAX_RUN_MS) { giveUp(\"Too long: maybe circling an island. Stopped.\"); return; }");
        sb.AppendLine();
        sb.AppendLine("  // Read the three sensors one after another so one echo can't reach another sensor.");
        sb.AppendLine("  long cmL = readCm(TRIG_LEFT, ECHO_LEFT);   delay(20);");
        sb.AppendLine("  long cmF = readCm(TRIG_FRONT, ECHO_FRONT); delay(20);");
        sb.AppendLine("  long cmR = readCm(TRIG_RIGHT, ECHO_RIGHT); delay(20);");
        sb.AppendLine("  bool wallL = wallSeen(cmL), wallF = wallSeen(cmF), wallR = wallSeen(cmR);");
        sb.AppendLine();
        sb.AppendLine("  int action = decide(wallL, wallF, wallR);");
        sb.AppendLine("  Serial.print(\"L=\"); Serial.print(wallL ? 1 : 0);");
        sb.AppendLine("  Serial.print(\" F=\"); Serial.print(wallF ? 1 : 0);");
        sb.AppendLine("  Serial.print(\" R=\"); Serial.print(wallR ? 1 : 0);");
        // ACT_TEXT is indexed by the action, so decide() must return 0..3.
        sb.AppendLine("  Serial.print(\"  -> \"); Serial.println(ACT_TEXT[action]);");
        if (checkBlocked)
        {
            sb.AppendLine();
            // BACK is never counted as blocked.
            sb.AppendLine("  bool blocked = (action == ACT_LEFT && wallL) || (action == ACT_FORWARD && wallF) || (action == ACT_RIGHT && wallR);");
            sb.AppendLine("  if (blocked) { giveUp(\"The network chose a way with a wall. It was never taught this case.\"); return; }");
        }
        sb.AppendLine();
        // Each pass turns if needed, then drives exactly one cell before sensing again.
        sb.AppendLine("  doAction(action);");
        sb.AppendLine("}");
    }

    /// <summary>
    /// Always prints at least one decimal and uses '.' in any culture, so C reads a valid float
    /// literal. Up to eight decimals are kept: 1 becomes "1.0", and 0.123456789 becomes
    /// "0.12345679".
    /// </summary>
    private static string Num(double v) =>
        v.ToString("0.0#######", CultureInfo.InvariantCulture);
}
