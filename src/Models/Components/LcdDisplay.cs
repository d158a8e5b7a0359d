namespace CylaRex.Models.Components;

/// <summary>
/// HD44780 20×4 character display over a PCF8574 I²C backpack, with SDA/SCL pins.
///
/// Text content is kept as four strings; each row is 20 chars max and writes
/// past the last column are clipped.
/// </summary>
public class LcdDisplay : Component
{
    public const int Rows = 4;
    public const int Cols = 20;

    public Pin VCC { get; }
    public Pin GND { get; }
    public Pin SDA { get; }
    public Pin SCL { get; }

    /// <summary>Row buffers, trimmed — empty strings mean the row is blank.</summary>
    private readonly string[] _lines = new string[Rows];
    /// <summary>
    /// Returns the live array, so callers writing into it change the display directly.
    /// </summary>
    public string[] Lines => _lines;

    /// <summary>True while VCC is HIGH.</summary>
    public bool IsOn { get; private set; }
    public bool BacklightOn { get; set; } = true;
    public int  CursorRow { get; set; }
    public int  CursorCol { get; set; }

    /// <summary>Font pixel size for the renderer.</summary>
    public float FontSize { get; set; } = 18f;

    /// <summary>Hex colour override (default classic green).</summary>
    public string FontColor { get; set; } = "#44EE44";

    public LcdDisplay(float x = 0, float y = 0)
    {
        Name = "LCD 20x4";
        X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        SDA = new Pin("SDA", PinType.Digital);
        SCL = new Pin("SCL", PinType.Digital);
        Pins.AddRange(new[] { VCC, GND, SDA, SCL });
        for (int i = 0; i < Rows; i++) _lines[i] = "";
    }

    /// <summary>Places text at (row, col). Anything past col 19 is clipped — exactly what the real display does.</summary>
    public void Print(int row, int col, string text)
    {
        // Rows outside 0..3 are ignored silently; columns are clamped, so col 25 writes from
        // column 19.
        if (row < 0 || row >= Rows) return;
        col = Math.Clamp(col, 0, Cols - 1);

        // Pads to 20 so writing past the current end of a trimmed row works, e.g. "Hi" at col 5
        // gives "     Hi".
        var chars = _lines[row].PadRight(Cols).ToCharArray();
        int max = Math.Min(col + text.Length, Cols);
        for (int i = col; i < max; i++) chars[i] = text[i - col];
        // Trailing spaces are trimmed, so text ending in spaces is not kept as written.
        _lines[row] = new string(chars, 0, Cols).TrimEnd();
    }

    public void Clear()
    {
        for (int i = 0; i < Rows; i++) _lines[i] = "";
    }

    public override void Update()
    {
        // Powered state — if we lose power, blank the glass (real HD44780 loses state too).
        bool wasOn = IsOn;
        IsOn = VCC.State == PinState.High;

        // Clears only on a High-to-not-High edge; power coming back does not restore the old text.
        if (wasOn && !IsOn) { Clear(); CursorRow = 0; CursorCol = 0; }
    }

    public override List<SimulationError> Validate() => new();
}
