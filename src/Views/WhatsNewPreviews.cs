using CylaRex.Models.Components;

namespace CylaRex.Views;

/// <summary>Small picture of a board for the what's-new sheet: PCB, pin headers, chip, name.</summary>
public sealed class BoardPreviewDrawable : IDrawable
{
    private readonly BoardKind _kind;

    public BoardPreviewDrawable(BoardKind kind) => _kind = kind;

    public void Draw(ICanvas canvas, RectF r)
    {
        if (r.Width < 10 || r.Height < 10) return;
        bool esp = _kind == BoardKind.Esp32;
        // The Mega is long and wide; the ESP32 devkit is narrow.
        float w = esp ? r.Width * 0.55f : r.Width * 0.9f;
        float h = r.Height * 0.8f;
        var board = new RectF(r.Center.X - w / 2, r.Center.Y - h / 2, w, h);

        canvas.FillColor = esp ? Color.FromArgb("#1B1F24") : Color.FromArgb("#00878F");
        canvas.FillRoundedRectangle(board, 6);

        // Pin headers along both long edges.
        int pins = esp ? 15 : 26;
        float step = (board.Width - 12) / pins;
        canvas.FillColor = Color.FromArgb("#2A2A2A");
        canvas.FillRectangle(board.X + 6, board.Y + 4, board.Width - 12, 6);
        canvas.FillRectangle(board.X + 6, board.Bottom - 10, board.Width - 12, 6);
        canvas.FillColor = Color.FromArgb("#C9B037");
        for (int i = 0; i < pins; i++)
        {
            float x = board.X + 6 + step * i + step / 2 - 1;
            canvas.FillRectangle(x, board.Y + 6, 2, 2);
            canvas.FillRectangle(x, board.Bottom - 8, 2, 2);
        }

        // The chip: a silver shielded module on the ESP32, a black square on the Mega.
        float cs = Math.Min(board.Width, board.Height) * 0.4f;
        canvas.FillColor = esp ? Color.FromArgb("#B8BEC6") : Color.FromArgb("#15171C");
        canvas.FillRectangle(board.Center.X - cs / 2, board.Center.Y - cs / 2, cs, cs);

        canvas.FontColor = Colors.White;
        canvas.FontSize = 11;
        canvas.DrawString(esp ? "ESP32" : "MEGA 2560", board.X, board.Bottom - 28, board.Width, 14,
            HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}

/// <summary>An 8×8 LED matrix showing a heart, for the what's-new sheet.</summary>
public sealed class MatrixPreviewDrawable : IDrawable
{
    private static readonly byte[] Heart = { 0x00, 0x66, 0xFF, 0xFF, 0x7E, 0x3C, 0x18, 0x00 };

    public void Draw(ICanvas canvas, RectF r)
    {
        if (r.Width < 10 || r.Height < 10) return;
        float side = Math.Min(r.Width, r.Height) - 4;
        float cell = side / 8;
        float x0 = r.Center.X - side / 2, y0 = r.Center.Y - side / 2;

        canvas.FillColor = Color.FromArgb("#15171C");
        canvas.FillRoundedRectangle(x0 - 2, y0 - 2, side + 4, side + 4, 4);
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
            {
                bool on = (Heart[row] >> (7 - col) & 1) == 1;
                canvas.FillColor = on ? Color.FromArgb("#FF3B3B") : Color.FromArgb("#3A1414");
                canvas.FillCircle(x0 + cell * (col + 0.5f), y0 + cell * (row + 0.5f), cell * 0.36f);
            }
    }
}
