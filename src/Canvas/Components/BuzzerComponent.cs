using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Maui.Graphics;
using CylaRex.Models.Components;

namespace CylaRex.Canvas.Components;

/// <summary>
/// Canvas visual component for the passive buzzer.
/// Audio is driven from the native Win32 winmm PlaySound API driven by _wasActive state changes:
///   - Start: synthesise a WAV buffer for the current frequency and hand it to PlaySound (SND_LOOP).
///   - Stop / freq change: call PlaySound(NULL) to stop immediately.
/// ~22050 Hz output rate keeps kHz audible without enormous WAV buffers.
/// </summary>
public class BuzzerComponent : CanvasComponent
{
    public readonly Buzzer Model;

    private bool _wasActive;
    private int  _lastPlayingFreq;

    // WAV synthesis cache — frequency → in-memory WAV buffer.
    private static readonly Dictionary<int, byte[]> _wavCache = new();

    // PlaySound flags (winmm).
    private const uint SND_MEMORY = 0x00000004;
    private const uint SND_ASYNC  = 0x00000001;
    private const uint SND_LOOP   = 0x00000008;

    [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
    private static extern bool PlaySound(byte[]? pszSound, IntPtr hmod, uint fdwSound);

    /// <summary>
    /// One buffer is built per distinct frequency and kept for the life of the process. The cache
    /// keeps each array referenced, and pinned so the collector never moves it, while PlaySound may
    /// still be reading it asynchronously.
    /// </summary>
    private static byte[] GetBuzzerWav(int freq)
    {
        if (!_wavCache.TryGetValue(freq, out var wav))
            GCHandle.Alloc(_wavCache[freq] = wav = GenerateBuzzerWav(freq), GCHandleType.Pinned);
        return wav;
    }

    private static void StartBuzzerSound(byte[] wav)
    {
        // SND_MEMORY treats the argument as a complete in-memory WAV image, so the 44-byte header
        // must be valid. SND_ASYNC returns at once, and SND_LOOP repeats the buffer until the next
        // PlaySound call.
        try { PlaySound(wav, IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_LOOP); }
        catch { /* audio unavailable — silent */ }
    }

    private static void StopBuzzerSound()
    {
        // A null sound with no flags stops whatever this process is playing, including a looping
        // sound started with SND_ASYNC.
        try { PlaySound(null, IntPtr.Zero, 0); }  // Stop any playing sound.
        catch { /* audio unavailable — silent */ }
    }

    /// <summary>
    /// Builds a 16-bit mono PCM WAV that is played on a loop. Its length is roughly 100 whole
    /// periods of the tone, so the loop seam lands near a zero crossing.
    /// </summary>
    private static byte[] GenerateBuzzerWav(int freq)
    {
        // ~22050 Hz output rate supports frequencies up to ~11 kHz accurately.
        const int sampleRate = 22050;
        // The samples per period are rounded, then multiplied by 100 periods. For example, at 1000
        // Hz this gives round(22.05) = 22, so 2200 samples and 4400 data bytes. Very high
        // frequencies still get at least 100 samples.
        int totalSamples = Math.Max(1, (int)Math.Round(sampleRate / (double)freq)) * 100;
        int dataBytes    = totalSamples * 2;

        using var ms = new MemoryStream(44 + dataBytes);
        using var w  = new BinaryWriter(ms);

        // 44-byte WAV header.
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the rest of the header (36 bytes) plus
        // the sample data.
        w.Write(36 + dataBytes);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);           // PCM chunk size
        w.Write((short)1);     // PCM format
        w.Write((short)1);     // mono
        w.Write(sampleRate);
        // Byte rate is sampleRate × block align: 22050 × 2 = 44100 bytes per second.
        w.Write(sampleRate * 2);
        w.Write((short)2);     // block align
        w.Write((short)16);    // 16-bit
        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);

        for (int i = 0; i < totalSamples; i++)
        {
            float t = i / (float)sampleRate;
            // Tanh of a sine scaled by 2.5 flattens the peaks toward a square-like wave, like a
            // piezo buzzer. The output stays strictly within ±1.
            float v = MathF.Tanh(MathF.Sin(2f * MathF.PI * freq * t) * 2.5f);
            // A peak of about ±6000 out of 32767 keeps the volume moderate and can never overflow
            // a short.
            w.Write((short)(v * 6000));
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Resets the tracking state as well as stopping sound, so the next SyncAudio with an active
    /// model starts playback again.
    /// </summary>
    public void StopAudio()
    {
        StopBuzzerSound();
        _wasActive      = false;
        _lastPlayingFreq = 0;
    }

    public BuzzerComponent(Buzzer model, float x = 300, float y = 200)
    {
        Model = model;
        Label = "Buzzer";
        W = 62; H = 62; X = x; Y = y;
        BuildPins();
    }

    private void BuildPins()
    {
        Pins.Clear();
        float cy = Y + H / 2f;
        // Pin order matters: index 0 is the positive lead on the left and index 1 is the negative
        // lead on the right. UpdatePinPositions and DrawSchematic both index pins by position.
        Pins.Add(new PinPoint { PinName = "Positive (+)", Role = PinRole.Digital, ModelPin = Model.Positive, CanvasX = X, CanvasY = cy });
        Pins.Add(new PinPoint { PinName = "Negative (−)", Role = PinRole.Ground,  ModelPin = Model.Negative, CanvasX = X + W, CanvasY = cy });
    }

    protected override void UpdatePinPositions()
    {
        if (Pins.Count < 2) return;
        float cy = Y + H / 2f;
        Pins[0].CanvasX = X;     Pins[0].CanvasY = cy;
        Pins[1].CanvasX = X + W; Pins[1].CanvasY = cy;
    }

    /// <summary>Called every canvas render frame to start/stop audio in sync with the simulation.</summary>
    public void SyncAudio()
    {
        bool active = Model.IsActive;
        int  freq   = Model.FrequencyHz;

        // Restarts on a rising edge or on any frequency change while active. The current sound is
        // stopped first so two loops never overlap.
        if (active && (!_wasActive || freq != _lastPlayingFreq))
        {
            StopBuzzerSound();
            StartBuzzerSound(GetBuzzerWav(freq));
            _lastPlayingFreq = freq;
        }
        else if (!active && _wasActive)
        {
            StopBuzzerSound();
            _lastPlayingFreq = 0;
        }

        // This is updated last so the next frame compares against this frame's state.
        _wasActive = active;
    }

    public override void Draw(ICanvas cv)
    {
        bool active = Model.IsActive;
        int  freq   = Model.FrequencyHz;

        // Sync audio every render frame so it kicks in even when no pin event fires.
        SyncAudio();

        float cx = X + W / 2;
        float cy = Y + H / 2;
        float r  = 26f;

        // Sound-wave rings when active
        if (active)
        {
            // The largest ring is drawn first with the highest alpha (i = 3: radius 50, alpha
            // 0.18). Smaller, fainter rings are layered on top, so the glow builds toward the
            // shell.
            for (int i = 3; i >= 1; i--)
            {
                cv.FillColor = Color.FromArgb("#FF8800").WithAlpha(0.06f * i);
                float rr = r + i * 8;
                cv.FillEllipse(cx - rr, cy - rr, rr * 2, rr * 2);
            }
            cv.StrokeColor = Color.FromArgb("#FF8800").WithAlpha(0.55f);
            cv.StrokeSize  = 1.5f;
            for (int i = 1; i <= 3; i++)
            {
                float rr = r + 6 + i * 7;
                // The bounding box is shifted right by r + 4 (30 units), so the ±30° arcs sit
                // beside the right edge of the body rather than centred on it.
                cv.DrawArc(cx - rr + r + 4f, cy - rr, rr * 2, rr * 2, -30f, 60f, false, false);
            }
        }

        // Outer shell
        Color shellColor  = Color.FromArgb("#1A1A2A");
        Color borderColor = active ? Color.FromArgb("#FF8800") : Color.FromArgb("#303040");
        cv.FillColor   = shellColor;
        cv.FillEllipse(X, Y, W, H);
        cv.StrokeColor = borderColor;
        cv.StrokeSize  = 1.5f;
        cv.DrawEllipse(X, Y, W, H);

        // Inner disc
        float innerR = 18f;
        Color innerColor = active ? Color.FromArgb("#FF8800") : Color.FromArgb("#222233");
        cv.FillColor   = innerColor;
        cv.FillEllipse(cx - innerR, cy - innerR, innerR * 2, innerR * 2);
        cv.StrokeColor = active ? Color.FromArgb("#FFAA44") : Color.FromArgb("#444455");
        cv.StrokeSize  = 1f;
        cv.DrawEllipse(cx - innerR, cy - innerR, innerR * 2, innerR * 2);

        // Centre dot
        cv.FillColor = active ? Colors.White : Color.FromArgb("#555566");
        cv.FillEllipse(cx - 4, cy - 4, 8, 8);

        // Leads
        cv.StrokeColor = Color.FromArgb("#C8A000");
        cv.StrokeSize  = 2f;
        float midY = Y + H / 2;
        cv.DrawLine(X + 6, midY - 8, X,       midY - 8);
        cv.DrawLine(X + W - 6, midY - 8, X + W, midY - 8);
        cv.DrawLine(X + 6, midY + 8, X,       midY + 8);
        cv.DrawLine(X + W - 6, midY + 8, X + W, midY + 8);

        // Polarity
        cv.FontColor = active ? Color.FromArgb("#FF8800") : Color.FromArgb("#8B949E");
        cv.FontSize  = 9f;
        cv.DrawString("+", X - 14, midY - 8, 12, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
        cv.DrawString("−", X + W + 2, midY - 8, 12, 12, HorizontalAlignment.Center, VerticalAlignment.Center);

        // Labels
        cv.FontColor = active ? Color.FromArgb("#FF8800") : Color.FromArgb("#8B949E");
        cv.FontSize  = 8f;
        cv.DrawString("BZR", X, Y + H + 2, W, 13, HorizontalAlignment.Center, VerticalAlignment.Center);
        if (active)
        {
            // Values of 1000 Hz and above show one decimal in kHz, for example 1500 becomes
            // "1.5kHz".
            string freqLabel = freq >= 1000 ? $"{freq / 1000.0:F1}kHz" : $"{freq}Hz";
            cv.FontSize  = 7f;
            cv.DrawString(freqLabel, X, Y + H + 14, W, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // Pin endpoints
        foreach (var pin in Pins)
        {
            var pinColor = pin.Role == PinRole.Ground
                ? Color.FromArgb("#AAAAAA")
                : Color.FromArgb("#FF8800");
            cv.FillColor = pin.IsConnected ? pinColor : Color.FromArgb("#444444");
            cv.FillEllipse(pin.CanvasX - 5, pin.CanvasY - 5, 10, 10);
            if (pin.IsHovered)
            {
                cv.StrokeColor = Colors.White;
                cv.StrokeSize  = 2f;
                cv.DrawEllipse(pin.CanvasX - 11, pin.CanvasY - 11, 22, 22);
            }
        }
    }

    // =======================================================================
    // Schematic symbol: IEEE/IEC buzzer — circle with "BZ", sound arcs, +/− marks
    // =======================================================================
    public override void DrawSchematic(ICanvas cv)
    {
        float mid = Y + H / 2f;
        float cx  = X + W / 2f;
        // The symbol radius scales with the smaller side: 62 × 0.32 ≈ 19.8.
        float r   = MathF.Min(W, H) * 0.32f;

        cv.StrokeColor = Colors.Black;
        cv.StrokeSize  = 1.5f;
        // Lead to anode (Pins[0])
        cv.DrawLine(Pins[0].CanvasX, mid, cx - r, mid);
        // Lead to cathode (Pins[1])
        cv.DrawLine(cx + r, mid, Pins[1].CanvasX, mid);

        // IEEE buzzer symbol — circle with "BZ"
        cv.FillColor = Colors.White;
        cv.FillEllipse(cx - r, mid - r, r * 2, r * 2);
        cv.DrawEllipse(cx - r, mid - r, r * 2, r * 2);
        cv.FontColor = Colors.Black;
        cv.FontSize  = 9f;
        cv.DrawString("BZ", cx - r, mid - r, r * 2, r * 2,
            HorizontalAlignment.Center, VerticalAlignment.Center);

        // Sound arcs above the symbol
        cv.StrokeSize = 1.1f;
        for (int k = 1; k <= 3; k++)
        {
            float rr = r * 0.28f * k;
            // Each arc is lifted above the circle by 0.6 of its own radius, so larger arcs stack
            // higher and stay clear of the top of the circle.
            float by = mid - r - rr * 0.6f;
            cv.DrawArc(cx - rr, by - rr, rr * 2, rr * 2, 0f, 180f, false, false);
        }

        // +/− signs on leads
        cv.StrokeSize = 1.5f;
        // Both polarity marks share this y, half a radius below the lead, so they sit under the
        // wires rather than on them.
        float plusY  = mid + r * 0.5f;
        float plusX  = cx - r - 8;
        cv.DrawLine(plusX - 4, plusY, plusX + 4, plusY);
        cv.DrawLine(plusX, plusY - 4, plusX, plusY + 4);
        float minusX = cx + r + 8;
        cv.DrawLine(minusX - 4, plusY, minusX + 4, plusY);

        cv.FontColor = Colors.DimGray;
        cv.FontSize  = 7.5f;
        cv.DrawString("BZR", X, Y + H + 2, W, 12,
            HorizontalAlignment.Center, VerticalAlignment.Top);

        DrawPinDotsOnly(cv);
    }

    public override void ApplySchematicPinPositions() => ApplyTwoTerminalPins();
}
