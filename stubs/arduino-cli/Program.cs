// Stand-in for arduino-cli (https://arduino.github.io/arduino-cli/) and the board on the serial port:
// answers the sub-commands ArduinoUploadService runs. One Arduino Uno sits on COM3; "compile" checks
// the sketch's brackets, strings and setup()/loop() and reports errors the way gcc does; "--upload"
// writes the built sketch to board/flashed.ino beside this program (the board's flash).
using System.Text;

const string Port = "COM3";
const string BoardFqbn = "arduino:avr:uno";
Console.OutputEncoding = new UTF8Encoding(false);
var a = args.ToList();
string Cmd(int i) => i < a.Count ? a[i] : "";

switch (Cmd(0))
{
    case "version":
        Console.WriteLine("arduino-cli  Version: 1.2.2 (stand-in)");
        return 0;
    // Always reports one Uno on COM3, whatever is plugged in; arduino-cli scans the real serial
    // ports.
    case "board" when Cmd(1) == "list":
        Console.WriteLine("{\"detected_ports\":[{\"port\":{\"address\":\"" + Port + "\",\"label\":\"" + Port +
            "\",\"protocol\":\"serial\",\"protocol_label\":\"Serial Port (USB)\"},\"matching_boards\":[{\"name\":\"Arduino Uno\",\"fqbn\":\"" +
            BoardFqbn + "\"}]}]}");
        return 0;
    case "core" when Cmd(1) == "list":
        Console.WriteLine("ID          Installed Latest Name\narduino:avr 1.8.6     1.8.6  Arduino AVR Boards");
        return 0;
    case "core" when Cmd(1) is "update-index" or "install":
    case "lib" when Cmd(1) is "install" or "list":
        // Only an install prints anything here. "lib list" prints nothing, and "core update-index"
        // fetches no index, whereas arduino-cli lists the installed libraries and downloads the
        // index.
        if (Cmd(1) == "install") Console.WriteLine(string.Join(' ', a.Skip(2).Where(x => !x.StartsWith("--"))) + " installed");
        return 0;
    case "compile":
        return Compile();
    default:
        Console.Error.WriteLine($"Error: unknown command \"{string.Join(' ', a)}\" for \"arduino-cli\"");
        return 1;
}

int Compile()
{
    string? Opt(string name) { int i = a.IndexOf(name); return i >= 0 && i + 1 < a.Count ? a[i + 1] : null; }
    var fqbn = Opt("-b") ?? "";
    var dir = a.Skip(1).LastOrDefault(x => !x.StartsWith('-') && x != fqbn && x != Opt("-p")) ?? ".";
    var ino = Path.Combine(dir, Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir))) + ".ino");
    if (!File.Exists(ino)) { Console.Error.WriteLine($"Error opening sketch: main file missing from sketch: {ino}"); return 1; }
    var src = File.ReadAllText(ino);
    // Only brackets, strings, comments and setup()/loop() are checked; arduino-cli runs the real
    // compiler, so any other error passes here.
    var err = Check(src);
    if (err != null)
    {
        Console.Error.WriteLine($"{ino}:{err.Value.Line}:1: error: {err.Value.Msg}\nCompilation error: exit status 1");
        return 1;
    }
    // Prints the source text's length, where arduino-cli reports the compiled binary's size.
    Console.WriteLine($"Sketch uses {src.Length} bytes of program storage space.");
    if (!a.Contains("--upload") && !a.Contains("-u")) return 0;
    var port = Opt("-p");
    if (port != Port) { Console.Error.WriteLine($"avrdude: ser_open(): can't open device \"{port}\": No such file or directory\nFailed uploading: uploading error: exit status 1"); return 1; }
    if (fqbn.StartsWith("esp32:")) { Console.Error.WriteLine("A fatal error occurred: Failed to connect to ESP32: No serial data received."); return 2; }
    if (fqbn.Split(':').ElementAtOrDefault(2) != "uno" || fqbn.Contains("atmega328old"))
    {
        Console.Error.WriteLine("avrdude: stk500_getsync() attempt 10 of 10: not in sync: resp=0x00\nFailed uploading: uploading error: exit status 1");
        return 1;
    }
    var board = Path.Combine(AppContext.BaseDirectory, "board");
    Directory.CreateDirectory(board);
    File.WriteAllText(Path.Combine(board, "flashed.ino"), src);
    Console.WriteLine($"avrdude: {src.Length} bytes of flash verified\nNew upload port: {Port} (serial)");
    return 0;
}

// Brackets must pair up and strings close on their line (comments and literals are skipped);
// setup() and loop() must both be defined, as the Arduino core calls them.
static (int Line, string Msg)? Check(string s)
{
    var open = new Stack<(char C, int Line)>();
    int line = 1;
    for (int i = 0; i < s.Length; i++)
    {
        char c = s[i];
        if (c == '\n') line++;
        else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i + 1 < s.Length && s[i + 1] != '\n') i++; }
        else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
        {
            int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
            if (end < 0) return (line, "unterminated comment");
            line += s.AsSpan(i, end - i).Count('\n'); i = end + 1;
        }
        else if (c is '"' or '\'')
        {
            int j = i + 1;
            while (j < s.Length && s[j] != c && s[j] != '\n') j += s[j] == '\\' ? 2 : 1;
            if (j >= s.Length || s[j] != c) return (line, $"missing terminating {c} character");
            i = j;
        }
        else if (c is '(' or '{' or '[') open.Push((c, line));
        else if (c is ')' or '}' or ']')
        {
            char want = c == ')' ? '(' : c == '}' ? '{' : '[';
            if (open.Count == 0) return (line, $"expected primary-expression before '{c}' token");
            if (open.Peek().C != want) return (open.Peek().Line, $"expected '{Close(open.Peek().C)}' before '{c}' token");
            open.Pop();
        }
    }
    if (open.Count > 0) { var (c, l) = open.Peek(); return (l, $"expected '{Close(c)}' at end of input"); }
    foreach (var fn in new[] { "setup", "loop" })
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"\bvoid\s+" + fn + @"\s*\(\s*(void)?\s*\)\s*\{"))
            return (line, $"undefined reference to `{fn}'");
    return null;
    static char Close(char c) => c == '(' ? ')' : c == '[' ? ']' : '}';
}
