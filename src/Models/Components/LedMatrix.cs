/*
 * Models an 8x8 LED matrix whose dot grid can be written in three ways: one dot at a time, from
 * row bytes, or from a scrolling window over rendered text. Every writer takes a lock on the dot
 * array. Text rendering runs from FontChars to Font to GlyphColumn to TextColumn to
 * ShowTextWindow, and each character takes six strip columns. ParseRows and RowsHex convert
 * between row bytes and a hex string. Update blanks the grid when VCC stops being High.
 */
using System.Collections.Generic;
using System.Linq;
using CylaRex.Models;

namespace CylaRex.Models.Components;

/// <summary>8x8 dot-matrix LED.</summary>
public class LedMatrix : Component
{
    public const int Size = 8;
    public Pin   VCC { get; }
    public Pin   GND { get; }
    public Pin   DIN { get; }
    public Pin   CS  { get; }
    public Pin   CLK { get; }
    public bool  Dot(int row, int col) => _dots[row, col];
    public bool  IsOn { get; private set; }
    /// <summary>
    /// Indexed [row, col]. It is also the lock object for every writer below.
    /// </summary>
    private readonly bool[,] _dots = new bool[Size, Size];

    public int Brightness { get; set; } = 8;

    public LedMatrix(float x = 0, float y = 0)
    {
        Name = "LED Matrix 8x8"; X = x; Y = y;
        VCC = new Pin("VCC", PinType.Power);
        GND = new Pin("GND", PinType.Ground);
        DIN = new Pin("DIN", PinType.Digital);
        CS  = new Pin("CS",  PinType.Digital);
        CLK = new Pin("CLK", PinType.Digital);
        Pins.AddRange(new[] { VCC, GND, DIN, CS, CLK });
    }

    /// <summary>
    /// Wipes every dot. Update calls it when power drops.
    /// </summary>
    public void Clear() { lock (_dots) Array.Clear(_dots); }

    public void SetDot(int row, int col, bool on)
    {
        // Out-of-range coordinates are ignored rather than thrown, so callers can pass unchecked
        // positions.
        if (row is < 0 or >= Size || col is < 0 or >= Size)
            return;
        lock (_dots) _dots[row, col] = on;
    }

    /// <summary>Row-extension set: one byte per row, MSB = leftmost column.</summary>
    public void SetRows(IReadOnlyList<byte> rows)
    {
        lock (_dots)
        {
            // Rows past the end of the list are cleared, so a short or empty list blanks the lower
            // rows. For example, rows[0] = 0x81 lights row 0 at columns 0 and 7 only.
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                    _dots[r, c] = r < rows.Count && (rows[r] & (0x80 >> c)) != 0;
        }
    }

    /// <summary>Scroll window starting at column <paramref name="start"/> of the
    /// virtual text strip (6 px per char: 5 font + 1 blank).</summary>
    public void ShowTextWindow(string text, int start)
    {
        lock (_dots)
            for (int c = 0; c < Size; c++)
            {
                // Matrix column c shows strip column start + c, and bit r of that byte drives row
                // r, matching the font's bit0-top layout.
                byte col = TextColumn(text, start + c);
                for (int r = 0; r < Size; r++)
                    _dots[r, c] = (col & (1 << r)) != 0;
            }
    }

    public override void Update()
    {
        // Only a change from High to not High clears the grid. Turning power back on does not
        // restore the previous pattern.
        bool was = IsOn;
        IsOn = VCC.State == PinState.High;
        if (was && !IsOn)
            Clear();
    }
    public override List<SimulationError> Validate() => new();

    // ---------------- Pixel helpers ----------
    public static byte[] ParseRows(string hex)
    {
        var r = new byte[Size];
        // Null or empty input yields eight zero rows.
        if (string.IsNullOrEmpty(hex)) return r;
        // Reads two hex digits per row, for at most eight rows. A trailing odd digit is dropped,
        // an unparsable pair gives 0, and missing rows stay 0, so "FF00" gives row 0 = 0xFF and
        // all other rows 0.
        for (int i = 0; i < Size && i * 2 + 1 < hex.Length; i++)
            r[i] = byte.TryParse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                                 null, out byte b) ? b : (byte)0;
        return r;
    }

    /// <summary>
    /// Writes each byte as two upper-case hex digits, so ParseRows(RowsHex(rows)) returns the same
    /// eight rows.
    /// </summary>
    public static string RowsHex(IEnumerable<byte> rows) =>
        string.Concat(rows.Select(b => b.ToString("X2")));

    /// <summary>
    /// A character's position in this string is its index into Font, so the two must keep the same
    /// order.
    /// </summary>
    public const string FontChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ !-+?:.";
    public const int SingleCharStart = -1;
    // 5-wide x 7-tall glyphs, bit0 = top row; column write order l->r.
    public static readonly byte[][] Font =
    {
        new byte[] { 0x3E,0x51,0x49,0x45,0x3E }, //0
        new byte[] { 0x00,0x42,0x7F,0x40,0x00 }, //1
        new byte[] { 0x42,0x61,0x51,0x49,0x46 }, //2
        new byte[] { 0x21,0x41,0x45,0x4B,0x31 }, //3
        new byte[] { 0x18,0x14,0x12,0x7F,0x10 }, //4
        new byte[] { 0x27,0x45,0x45,0x45,0x39 }, //5
        new byte[] { 0x3C,0x4A,0x49,0x49,0x30 }, //6
        new byte[] { 0x01,0x71,0x09,0x05,0x03 }, //7
        new byte[] { 0x36,0x49,0x49,0x49,0x36 }, //8
        new byte[] { 0x06,0x49,0x49,0x29,0x1E }, //9
        new byte[] { 0x7E,0x11,0x11,0x11,0x7E }, //A
        new byte[] { 0x7F,0x49,0x49,0x49,0x36 }, //B
        new byte[] { 0x3E,0x41,0x41,0x41,0x22 }, //C
        new byte[] { 0x7F,0x41,0x41,0x22,0x1C }, //D
        new byte[] { 0x7F,0x49,0x49,0x49,0x41 }, //E
        new byte[] { 0x7F,0x09,0x09,0x09,0x01 }, //F
        new byte[] { 0x3E,0x41,0x49,0x49,0x7A }, //G
        new byte[] { 0x7F,0x08,0x08,0x08,0x7F }, //H
        new byte[] { 0x00,0x41,0x7F,0x41,0x00 }, //I
        new byte[] { 0x20,0x40,0x41,0x3F,0x01 }, //J
        new byte[] { 0x7F,0x08,0x14,0x22,0x41 }, //K
        new byte[] { 0x7F,0x40,0x40,0x40,0x40 }, //L
        new byte[] { 0x7F,0x02,0x0C,0x02,0x7F }, //M
        new byte[] { 0x7F,0x04,0x08,0x10,0x7F }, //N
        new byte[] { 0x3E,0x41,0x41,0x41,0x3E }, //O
        new byte[] { 0x7F,0x09,0x09,0x09,0x06 }, //P
        new byte[] { 0x3E,0x41,0x51,0x21,0x5E }, //Q
        new byte[] { 0x7F,0x09,0x19,0x29,0x46 }, //R
        new byte[] { 0x46,0x49,0x49,0x49,0x31 }, //S
        new byte[] { 0x01,0x01,0x7F,0x01,0x01 }, //T
        new byte[] { 0x3F,0x40,0x40,0x40,0x3F }, //U
        new byte[] { 0x1F,0x20,0x40,0x20,0x1F }, //V
        new byte[] { 0x3F,0x40,0x38,0x40,0x3F }, //W
        new byte[] { 0x63,0x14,0x08,0x14,0x63 }, //X
        new byte[] { 0x07,0x08,0x70,0x08,0x07 }, //Y
        new byte[] { 0x61,0x51,0x49,0x45,0x43 }, //Z
        new byte[] { 0x00,0x00,0x00,0x00,0x00 }, //space
        new byte[] { 0x00,0x00,0x5F,0x00,0x00 }, //!
        new byte[] { 0x08,0x08,0x08,0x08,0x08 }, //-
        new byte[] { 0x08,0x08,0x3E,0x08,0x08 }, //+
        new byte[] { 0x02,0x01,0x51,0x09,0x06 }, //?
        new byte[] { 0x00,0x36,0x36,0x00,0x00 }, //:
        new byte[] { 0x00,0x60,0x60,0x00,0x00 }, //.
    };

    public static byte GlyphColumn(char ch, int col)
    {
        // Lookup is case-insensitive. A character missing from FontChars, or a column outside
        // 0..4, gives an empty column.
        int i = FontChars.IndexOf(char.ToUpperInvariant(ch));
        return i >= 0 && col is >= 0 and <= 4 ? Font[i][col] : (byte)0;
    }

    /// <summary>Column <paramref name="x"/> of a string pixel strip (6 px per
    /// char, 5 font + 1 blank).</summary>
    public static byte TextColumn(string text, int x)
    {
        // Negative positions are blank, so a negative start lets text scroll in from the right
        // edge.
        if (x < 0) return 0;
        // Each character spans six columns. For example, x = 13 gives ci = 2 and cc = 1, the
        // second font column of the third character. x = 11 gives cc = 5, the blank gap, and any
        // column past the end of the text is blank too.
        int ci = x / 6, cc = x % 6;
        return ci < text.Length && cc != 5 ? GlyphColumn(text[ci], cc) : (byte)0;
    }
}
