using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CylaRex.Services;

/// <summary>
/// Builds every effect as an in-memory 16-bit mono WAV and plays it through winmm PlaySound. All
/// sounds share one PlaySound channel, so starting any sound, or purging, ends whatever was playing
/// before, including the motor loop.
/// </summary>
public static class SoundService
{
    // winmm PlaySound flags (playsoundapi.h)
    private const uint SND_MEMORY = 0x00000004; // pszSound is a pointer to a WAV in memory
    private const uint SND_ASYNC  = 0x00000001; // return immediately
    private const uint SND_LOOP   = 0x00000008; // replay until stopped
    private const uint SND_PURGE  = 0x00000040; // stop all sounds

    [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
    private static extern bool PlaySoundNative(byte[]? pszSound, nint hmod, uint fdwSound);

    /// <summary>
    /// Tracks only what this class asked for. Any other sound started later replaces the loop in
    /// winmm, and this flag still reads true, so StartMotorLoop returns early until StopMotorLoop
    /// clears it.
    /// </summary>
    private static bool _motorPlaying;

    // Global mute gate (from Settings). Stop-purges still run regardless.
    public static bool Muted { get; set; }

    private static bool PlaySound(byte[]? pszSound, nint hmod, uint fdwSound)
    {
        // The mute gate blocks only real playback requests. A null buffer or a SND_PURGE call
        // still reaches winmm, so muting never prevents a running sound or loop from being
        // stopped.
        if (Muted && pszSound is not null && (fdwSound & SND_PURGE) == 0)
            return false;
        return PlaySoundNative(pszSound, hmod, fdwSound);
    }

    // Cut off any currently-playing sound so its tail never bleeds
    // into a new one that starts while it is still fading.
    public static void StopAll()
    {
        // Calls the native entry directly instead of the mute-gated wrapper, so StopAll works
        // identically whether muted or not. Exceptions, such as a missing winmm, are swallowed
        // because sound is never allowed to break the caller.
        try { PlaySoundNative(null, 0, SND_PURGE); } catch { }
    }

    // Door latch: a short, sharp mechanical click.
    public static void PlaySnap()
    {
        try { PlaySound(_snapWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // --- Fire-and-forget one-shots -----------------------------------------------

    // Playful falling bloop.
    public static void PlayBloop()
    {
        try { PlaySound(_bloopWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Soft falling chime.
    public static void PlayGentle()
    {
        try { PlaySound(_gentleWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Short impact thud.
    public static void PlayCollision()
    {
        try { PlaySound(_collisionWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Danger alarm: four short saturated 1500 Hz beeps, each with a
    // triangular envelope, separated by brief silences.
    public static void PlayDangerAlarm()
    {
        try { PlaySound(_dangerAlarmWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // A short soft "pop": two sines sweeping down with a fast exponential
    // decay and a tiny noise click at the start.
    public static void PlayPop()
    {
        try { PlaySound(_popWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Short puff of filtered noise mixed with a descending low sine ("poof").
    public static void PlayPoof()
    {
        try { PlaySound(_poofWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Dumpster-lid "clatter-clank": a rumbling filtered noise swell, then a
    // bright metallic clank decaying quickly near the end.
    public static void PlayTrash()
    {
        try { PlaySound(_trashWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Power relay OFF: deeper, softer relay-like thunk.
    public static void PlayRelayOff()
    {
        try { PlaySound(_relayOffWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // A mild electronic annoyed beep. ONE of three slightly-varied variants,
    // picked at random on each call (pre-generated, cached).
    public static void PlayAnnoyed()
    {
        try
        {
            // Random.Shared is used because these methods may be called from any thread, and
            // Shared can be used concurrently where a single Random instance cannot.
            var pick = _annoyedPool[Random.Shared.Next(_annoyedPool.Length)];
            PlaySound(pick, 0, SND_MEMORY | SND_ASYNC);
        }
        catch { }
    }

    // A descending "powering down"-style sweep (sine+noise, 450->80 Hz, ~0.4 s).
    public static void PlayFedUp()
    {
        try { PlaySound(_fedUpWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Two quick electric "zap" crackles, each with an instant attack and fast
    // exponential decay, fading out by ~0.3 s.
    public static void PlayZap()
    {
        try { PlaySound(_zapWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // A triumphant four-note ascending chime (C5-E5-G5-C6, a note every 150 ms),
    // each note softly faded in and out so it never cuts off abruptly.
    public static void PlayCelebration()
    {
        try { PlaySound(_celebrationWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // A descending "cry" wail — a tone gliding 1400→850 Hz with a fast
    // tremolo, an ~8 ms attack and a linear fade over the last 20% of ~0.35 s.
    public static void PlayScream()
    {
        try { PlaySound(_screamWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // ~1.8 s anticipation: a drumroll of noise-burst hits accelerating
    // 14→30 Hz and swelling in level, ending on a short 110 Hz tone that fades out.
    public static void PlayDrumRoll()
    {
        try { PlaySound(_drumRollWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Gibberish "speech" for a text: a few gliding low syllables (more letters,
    // more syllables, 2..7), each followed by a short pause.
    public static void PlayGibberish(string text)
    {
        // The WAV is built fresh on every call because it depends on the text. A null text throws
        // inside GenerateGibberishWav and is swallowed here, so nothing plays.
        try
        {
            var wav = GenerateGibberishWav(text);
            var pinned = GC.AllocateUninitializedArray<byte>(wav.Length, pinned: true);
            Array.Copy(wav, pinned, wav.Length);
            PlaySound(pinned, 0, SND_MEMORY | SND_ASYNC);
            _gibberishWav = pinned;
        }
        catch { }
    }

    // Relay click when power turns back ON (a touch shorter than the
    // snap, generated apart from it).
    public static void PlayRelayOn()
    {
        try { PlaySound(_relayOnWav, 0, SND_MEMORY | SND_ASYNC); } catch { }
    }

    // Constant-speed motor hum — pure async loop; no-op if already playing.
    public static void StartMotorLoop()
    {
        // Reissuing an SND_LOOP request would restart the hum from sample zero, which is audible,
        // so a second start is ignored.
        if (_motorPlaying) return;
        // The flag is set before the call, so if PlaySound throws, the service still considers the
        // motor running, and the next StopMotorLoop will purge.
        _motorPlaying = true;
        try { PlaySound(_motorWav, 0, SND_MEMORY | SND_ASYNC | SND_LOOP); } catch { }
    }

    // Stop the motor hum.
    public static void StopMotorLoop()
    {
        if (!_motorPlaying) return;
        _motorPlaying = false;
        // SND_PURGE stops every sound on the winmm channel, not just the hum, so a one-shot
        // started after the motor is cut off as well.
        try { PlaySound(null, 0, SND_PURGE); } catch { }
    }

    public static void StartBuzzerLoop(int freqHz = 2205)
    {
    }

    public static void StopBuzzerLoop()
    {
    }

    // --- Synthesized tones -----------------------------------------------------

    private static readonly byte[] _snapWav       = GenerateSnapWav();       // relay/latch click, ~60 ms
    /// <summary>
    /// Every buffer is generated once, when the class is first touched, and kept in a static field
    /// for the life of the process. SND_ASYNC reads the memory while the call has already returned,
    /// so the bytes must outlive playback.
    /// </summary>
    private static readonly byte[] _bloopWav      = GenerateBloopWav();      // playful bloop
    private static readonly byte[] _gentleWav     = GenerateGentleWav();     // soft falling chime
    private static readonly byte[] _collisionWav  = GenerateCollisionWav();  // impact thud
    private static readonly byte[] _dangerAlarmWav = GenerateDangerAlarmWav(); // four short saturated beeps
    private static readonly byte[] _motorWav      = GenerateMotorWav();
    private static readonly byte[] _popWav        = GeneratePopWav();        // soft 'pop'
    private static readonly byte[] _poofWav       = GeneratePoofWav();       // noise puff + low sine
    private static readonly byte[] _trashWav      = GenerateTrashWav();      // dumpster 'clatter-clank'
    private static readonly byte[] _relayOnWav    = GenerateRelayOnWav();
    private static readonly byte[] _relayOffWav   = GenerateRelayOffWav();
    /// <summary>
    /// Three fixed variants are cached instead of synthesizing per call. PlayAnnoyed only picks an
    /// index.
    /// </summary>
    private static readonly byte[][] _annoyedPool = { GenerateAnnoyedWav1(), GenerateAnnoyedWav2(), GenerateAnnoyedWav3() }; // annoyed-beep variants
    private static readonly byte[] _fedUpWav      = GenerateFedUpWav();      // descending sweep
    private static readonly byte[] _zapWav        = GenerateZapWav();        // electric zap crackle x2
    private static readonly byte[] _celebrationWav = GenerateCelebrationWav(); // four-note chime arpeggio
    private static readonly byte[] _screamWav     = GenerateScreamWav();     // descending wail
    private static readonly byte[] _drumRollWav   = GenerateDrumRollWav();   // ~1.8 s drum roll
    private static byte[]? _gibberishWav;                                    // last gibberish buffer, kept alive while playing

    // Short bloop: a fast falling sine (~700 -> 140 Hz) with a touch of
    // second harmonic and a tiny noise click at the start, ~0.11 s.
    private static byte[] GenerateBloopWav()
    {
        const int sampleRate = 22050;
        // 22050 * 0.11 truncates to 2425 samples, so the data is 4850 bytes and the stream holds
        // 44 + 4850 bytes. The same 44-byte header plus n * 2 pattern sizes every generator below.
        int n = (int)(sampleRate * 0.11);
        int dataSize = n * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float phase = 0f, phase2 = 0f;
        // A fixed seed makes the click noise identical on every run, so the sound never varies
        // between launches.
        var rng = new Random(42);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            // Fast exponential pitch fall from ~700 Hz down to ~140 Hz
            float freq = 560f * MathF.Exp(-t * 30f) + 140f;
            // Phase is accumulated rather than computed as freq * t, because with a changing
            // frequency freq * t would produce a false chirp. Accumulation keeps the waveform
            // continuous.
            phase += 2f * MathF.PI * freq / sampleRate;
            phase2 += 2f * MathF.PI * (freq * 2f) / sampleRate;
            float env = (t < 0.002f ? t / 0.002f : 1f) * MathF.Exp(-t * 35f);
            // A touch of second harmonic gives it body
            float tone = MathF.Sin(phase) * 0.82f + MathF.Sin(phase2) * 0.18f;
            float click = t < 0.003f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.35f : 0f;
            // Peak before the cast is about (1 + 0.35) * 19000 ≈ 25650, inside the short range.
            bw.Write((short)((tone + click) * env * 19000f));
        }
        return ms.ToArray();
    }

    // Very soft falling chime (pure sine, quick attack, exponential decay):
    // gentle approval, not a celebration. ~0.19 s.
    private static byte[] GenerateGentleWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.19);
        int dataSize = n * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate;
            // A linear glide: halfway (u = 0.095 s) the pitch is 395 Hz.
            float freq = 440f - 90f * (u / 0.19f); // pitch falls 440 -> 350 Hz
            phase += 2f * MathF.PI * freq / sampleRate;

            float atk = MathF.Min(u / 0.025f, 1f);
            // Decay starts only after the 25 ms attack, so the envelope peaks at exactly 1 when
            // the attack ends.
            float decay = MathF.Exp(-MathF.Max(u - 0.025f, 0f) * 21f);
            float env = atk * decay;
            float tone = MathF.Sin(phase);
            bw.Write((short)(tone * env * 11000f));
        }
        return ms.ToArray();
    }

    private static byte[] GeneratePopWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.065);
        int dataSize = n * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float phase = 0f, phase2 = 0f;
        var rng = new Random(13);
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float freq = 720f * MathF.Exp(-t * 52f) + 180f;
            phase += 2f * MathF.PI * freq / sampleRate;
            phase2 += 2f * MathF.PI * (freq * 1.08f) / sampleRate;
            float env = MathF.Min(t / 0.001f, 1f) * MathF.Exp(-t * 38f);
            float tone = MathF.Sin(phase) * 0.72f + MathF.Sin(phase2) * 0.28f;
            float click = t < 0.003f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.45f : 0f;
            bw.Write((short)((tone + click) * env * 25000f));
        }
        return ms.ToArray();
    }

    private static byte[] GeneratePoofWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.18);
        int dataSize = n * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float phase = 0f, phase2 = 0f;
        var rng = new Random(99);
        float filtered = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float freq = 260f * MathF.Exp(-t * 22f) + 60f;
            float freq2 = freq * 1.5f;
            phase += 2f * MathF.PI * freq / sampleRate;
            phase2 += 2f * MathF.PI * freq2 / sampleRate;
            float env = MathF.Min(t / 0.002f, 1f) * MathF.Exp(-t * 18f);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // A one-pole low-pass. The 0.55/0.45 weights sum to 1, so the filtered noise stays
            // within -1..1 and only its high end is softened.
            filtered = filtered * 0.55f + noise * 0.45f;
            float puff = filtered * 0.65f;
            float tone = MathF.Sin(phase) * 0.25f + MathF.Sin(phase2) * 0.1f;
            bw.Write((short)((puff + tone) * env * 26000f));
        }
        return ms.ToArray();
    }

    // 0.3 s: low-passed noise under a wobbling (~34 Hz, FM'd at ~11 Hz) gain
    // and a swell-then-decay envelope, plus a ~2.1 kHz metallic clank that
    // strikes at 66% of the length and decays fast.
    private static byte[] GenerateTrashWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.3);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(4711);
        float filtered = 0f;
        // The clank starts at 66% of the samples. That is 0.66 * 0.3 s = 0.198 s, which is the
        // same instant the clank code computes in seconds.
        float clankAt = 0.66f;
        float clankPhase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float p = (float)i / n;
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            filtered = filtered * 0.6f + noise * 0.4f;
            // A 34 Hz tremolo whose phase is wobbled by an 11 Hz sine (depth 3 rad), so the rattle
            // speed drifts instead of pulsing evenly. The gain stays within 0.1..1.
            float rattle = 0.55f + 0.45f * MathF.Sin(2f * MathF.PI * 34f * t + 3f * MathF.Sin(2f * MathF.PI * 11f * t));
            // A quarter-sine swell reaching its top at 70% of the length, multiplied by an overall
            // exponential sag (e^-2.2 ≈ 0.11 at the end).
            float env = MathF.Sin(0.5f * MathF.PI * MathF.Min(p / 0.7f, 1f)) * MathF.Exp(-p * 2.2f);
            float clatter = filtered * rattle * env * 0.8f;
            float clank = 0f;
            if (p >= clankAt)
            {
                // clankAt * 300 / 1000 converts the fraction into seconds for a 300 ms sound. If
                // the 0.3 s length changes, this 300 must change with it, or the clank decay
                // starts from the wrong time.
                float dt = t - clankAt * 300f / 1000f;
                // The clank phase advances only once the clank has begun, so it always starts at
                // zero phase.
                clankPhase += 2f * MathF.PI * 2100f / sampleRate;
                float clankEnv = MathF.Exp(-dt * 45f);
                clank = (MathF.Sin(clankPhase) + 0.5f * MathF.Sin(clankPhase * 1.53f)) * clankEnv * 0.5f;
            }
            float s = clatter + clank;
            // Clatter plus clank can exceed ±1. Clamping here keeps the short cast from wrapping
            // around into a loud crack.
            if (s > 1f) s = 1f;
            if (s < -1f) s = -1f;
            bw.Write((short)(s * 25000f));
        }
        return ms.ToArray();
    }

    // Four 60 ms beeps at 1500 Hz (tanh-saturated sine, triangular envelope)
    // with 35 ms of silence between them.
    private static byte[] GenerateDangerAlarmWav()
    {
        const int sampleRate = 22050;
        int beepN = (int)(sampleRate * 0.06);
        int gapN = (int)(sampleRate * 0.035);
        // 22050 * 0.06 = 1323 and 22050 * 0.035 = 771 (truncated), so n = 4 * 1323 + 3 * 771 =
        // 7605. This count must match exactly the samples the loops write, because the header is
        // written first.
        int n = 4 * beepN + 3 * gapN;
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        for (int beep = 0; beep < 4; beep++)
        {
            for (int i = 0; i < beepN; i++)
            {
                float t = i / (float)sampleRate;
                float p = (float)i / beepN;
                // A triangle envelope: 0 at both ends of each beep, 1 in the middle. Each beep
                // starts and ends at zero, so the silent gaps join without clicks.
                float env = 1f - MathF.Abs(p * 2f - 1f);
                // tanh with a gain of 4 drives the sine close to a square wave, which makes the
                // beep harsher. The output stays within ±1.
                float s = MathF.Tanh(MathF.Sin(2f * MathF.PI * 1500f * t) * 4f) * env;
                bw.Write((short)(s * 22000f));
            }
            // There is no gap after the last beep, matching the 3 * gapN in the length.
            if (beep < 3)
            {
                for (int i = 0; i < gapN; i++)
                    bw.Write((short)0);
            }
        }
        return ms.ToArray();
    }

    // 60 ms: a 1200 Hz sine with a fast decay and a 4 ms noise click.
    private static byte[] GenerateSnapWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.06);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(77);
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            // e^-80t leaves about 0.8% at 60 ms, so the click has effectively died before the
            // buffer ends.
            float env = MathF.Exp(-t * 80f);
            phase += 2f * MathF.PI * 1200f / sampleRate;
            float tone = MathF.Sin(phase) * 0.7f;
            float click = t < 0.004f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.5f : 0f;
            bw.Write((short)((tone + click) * env * 22000f));
        }
        return ms.ToArray();
    }

    // 0.15 s thud: a decaying 120 Hz body, an 800 Hz knock and a short
    // noise burst at the impact.
    private static byte[] GenerateCollisionWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.15);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(99);
        float lowPhase = 0f, midPhase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            lowPhase += 2f * MathF.PI * 120f / sampleRate;
            // The body and the knock decay separately (e^-25t versus e^-40t), so the low thump
            // outlasts the bright knock.
            float low = MathF.Sin(lowPhase) * 0.5f * MathF.Exp(-t * 25f);
            midPhase += 2f * MathF.PI * 800f / sampleRate;
            float mid = MathF.Sin(midPhase) * 0.35f * MathF.Exp(-t * 40f);
            float noise = t < 0.015f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.6f * MathF.Exp(-t * 60f) : 0f;
            bw.Write((short)((low + mid + noise) * 20000f));
        }
        return ms.ToArray();
    }

    // Motor hum: four sine partials (80/160/240/320 Hz) under a gentle 10 Hz
    // amplitude wobble. 0.5 s, a whole number of periods of every component,
    // so the SND_LOOP seam is seamless.
    private static byte[] GenerateMotorWav()
    {
        const int sampleRate = 22050;
        // 11025 samples. 80, 160, 240, 320 Hz and the 10 Hz wobble each complete a whole number of
        // cycles in 0.5 s (40, 80, 120, 160 and 5), so the last sample leads smoothly into the
        // first when looped. A length or frequency that breaks this adds a click at every repeat.
        int n = (int)(sampleRate * 0.5);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float p1 = 0f, p2 = 0f, p3 = 0f, p4 = 0f;
        for (int i = 0; i < n; i++)
        {
            p1 += 2f * MathF.PI * 80f / sampleRate;
            p2 += 2f * MathF.PI * 160f / sampleRate;
            p3 += 2f * MathF.PI * 240f / sampleRate;
            p4 += 2f * MathF.PI * 320f / sampleRate;
            // Partial weights sum to 1.0, and the wobble adds at most 8%, giving a peak of about
            // 23760 before the cast.
            float tone = MathF.Sin(p1) * 0.5f + MathF.Sin(p2) * 0.28f + MathF.Sin(p3) * 0.14f + MathF.Sin(p4) * 0.08f;
            float wobble = 1f + 0.08f * MathF.Sin(2f * MathF.PI * 10f * i / sampleRate);
            bw.Write((short)(tone * wobble * 22000f));
        }
        return ms.ToArray();
    }

    // Soft-clipped buzzer tone, 100 whole periods long so it loops cleanly.
    private static byte[] GenerateBuzzerWav(int freq = 2205)
    {
        const int sampleRate = 22050;
        // The sample count is the rounded samples-per-period times 100. At 2205 Hz that is 10 *
        // 100 = 1000 samples. The Math.Max keeps frequencies above 22050 Hz from producing a zero
        // length.
        int n = Math.Max(1, (int)Math.Round((double)sampleRate / freq)) * 100;
        int dataSize = n * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float s = MathF.Tanh(MathF.Sin(2f * MathF.PI * freq * t) * 2.5f);
            bw.Write((short)(s * 6000f));
        }
        return ms.ToArray();
    }

    // 55 ms: 900 Hz + 1800 Hz with a fast decay and a short noise click.
    private static byte[] GenerateRelayOnWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.055);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(31);
        float phase = 0f, phase2 = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float env = MathF.Exp(-t * 90f);
            phase += 2f * MathF.PI * 900f / sampleRate;
            phase2 += 2f * MathF.PI * 1800f / sampleRate;
            float tone = MathF.Sin(phase) * 0.65f + MathF.Sin(phase2) * 0.2f;
            // The click has its own faster decay on top of the overall envelope, so it sounds only
            // in the first few milliseconds.
            float click = t < 0.006f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.7f * MathF.Exp(-t * 120f) : 0f;
            bw.Write((short)((tone + click) * env * 24000f));
        }
        return ms.ToArray();
    }

    // 45 ms: a softer 600 Hz thunk with a short noise click.
    private static byte[] GenerateRelayOffWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.045);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(57);
        float phase = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)sampleRate;
            float env = MathF.Exp(-t * 110f);
            phase += 2f * MathF.PI * 600f / sampleRate;
            float tone = MathF.Sin(phase) * 0.6f;
            float click = t < 0.004f ? (float)(rng.NextDouble() * 2.0 - 1.0) * 0.45f * MathF.Exp(-t * 150f) : 0f;
            bw.Write((short)((tone + click) * env * 18000f));
        }
        return ms.ToArray();
    }

    // Annoyed beep 1: a gritty rising sweep (200 -> 1100 Hz), 0.18 s.
    private static byte[] GenerateAnnoyedWav1()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.18);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(41);
        float phase = 0f, phase2 = 0f;
        float duration = 0.18f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate / duration;
            float freq = 200f + 900f * u;
            phase += 2f * MathF.PI * freq / sampleRate;
            phase2 += 2f * MathF.PI * (freq * 1.4f) / sampleRate;
            // A 5% linear attack, flat, then a linear fade over the last 20%. At u = 0.9 the
            // envelope is 0.5.
            float env = u < 0.05f ? u / 0.05f : 1f - MathF.Max(0f, (u - 0.8f) / 0.2f);
            float tone = MathF.Sin(phase) * 0.55f + MathF.Sin(phase2) * 0.3f;
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.35f;
            // The noise is added before tanh, so the saturation roughens the sweep itself instead
            // of laying hiss over it.
            bw.Write((short)(MathF.Tanh((tone + noise) * 3.2f) * env * 21000f));
        }
        return ms.ToArray();
    }

    // Annoyed beep 2: three short gritty blips rising 600/900/1200 Hz, 0.13 s.
    private static byte[] GenerateAnnoyedWav2()
    {
        const int sampleRate = 22050;
        // 661 beep samples and 220 gap samples (truncated). Three blips with gaps take 2643 of the
        // 2866 samples, and the rest is padded with silence below.
        int beepN = (int)(sampleRate * 0.03);
        int gapN = (int)(sampleRate * 0.01);
        int n = (int)(sampleRate * 0.13);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(83);
        float phase = 0f;
        int pos = 0;
        for (int beep = 0; beep < 3 && pos < n; beep++)
        {
            // Both the blip and gap lengths are capped by the remaining space, so a shorter total
            // never writes past n and corrupts the header sizes.
            int len = Math.Min(beepN, n - pos);
            for (int i = 0; i < len; i++)
            {
                float freq = 600f + 300f * beep;
                phase += 2f * MathF.PI * freq / sampleRate;
                // A half-sine envelope, so each blip starts and ends at zero.
                float env = MathF.Sin(MathF.PI * i / len);
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.4f;
                bw.Write((short)(MathF.Tanh((MathF.Sin(phase) + noise) * 2.8f) * env * 20000f));
            }
            pos += len;
            int gap = Math.Min(gapN, n - pos);
            for (int i = 0; i < gap; i++)
                bw.Write((short)0);
            pos += gap;
        }
        // Pads to exactly n samples so the data matches the size declared in the header.
        for (; pos < n; pos++)
            bw.Write((short)0);
        return ms.ToArray();
    }

    // Annoyed beep 3: a warbling (~18 Hz, 450..950 Hz) gritty tone, 0.2 s.
    private static byte[] GenerateAnnoyedWav3()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.2);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(57);
        float phase = 0f, lfo = 0f;
        float duration = 0.2f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate / duration;
            lfo += 2f * MathF.PI * 18f / sampleRate;
            // An 18 Hz vibrato of ±250 Hz around 700 Hz, so the pitch swings between 450 and 950
            // Hz.
            float freq = 700f + 250f * MathF.Sin(lfo);
            phase += 2f * MathF.PI * freq / sampleRate;
            float env = u < 0.05f ? u / 0.05f : MathF.Exp(-(u - 0.05f) * 3.5f);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0) * 0.25f;
            float s = MathF.Sin(phase) * 0.7f + noise;
            bw.Write((short)(MathF.Tanh(s * 3f) * env * 22000f));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateFedUpWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.4);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(77);
        float phase = 0f;
        float duration = 0.4f;
        float filtered = 0f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate / duration;
            // The power of 1.8 makes the fall steep at first and slow near the bottom: 450 Hz at u
            // = 0, about 187 Hz at u = 0.5, and 80 Hz at the end.
            float freq = 80f + 370f * MathF.Pow(1f - u, 1.8f);
            phase += 2f * MathF.PI * freq / sampleRate;
            float env = u < 0.05f ? u / 0.05f : MathF.Exp(-(u - 0.05f) * 3f);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            filtered = filtered * 0.6f + noise * 0.4f;
            float tone = MathF.Sin(phase) * 0.45f;
            float grit = filtered * 0.45f;
            bw.Write((short)((tone + grit) * env * 17000f));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateZapWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.32);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(123);
        float phase = 0f;
        float filtered = 0f;
        float duration = 0.32f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate / duration;
            float freq = 800f + 2200f * MathF.Exp(-u * 6f);
            phase += 2f * MathF.PI * freq / sampleRate;
            // A 1% attack, a fast main decay, and a second bump peaking at 42% of the length.
            // Together they form the second crackle.
            float env = u < 0.01f
                ? u / 0.01f
                : MathF.Exp(-(u - 0.01f) * 10f) + 0.35f * MathF.Exp(-MathF.Abs(u - 0.42f) * 28f);
            // Near the start the two decay terms together can exceed 1, so the sum is clamped.
            env = Math.Clamp(env, 0f, 1f);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // A lighter filter than the other noise sounds (0.3/0.7), which leaves more high end
            // for the crackle.
            filtered = filtered * 0.3f + noise * 0.7f;
            float s = MathF.Sin(phase) * 0.35f + filtered * 0.85f;
            bw.Write((short)(MathF.Tanh(s * 4.5f) * env * 24000f));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateCelebrationWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.6);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        // The note frequencies are C5, E5, G5 and C6, rounded to whole hertz.
        float[] notes = { 523f, 659f, 784f, 1047f };
        // 13230 / 4 = 3307 samples per note (about 150 ms). The 2 samples left over are padded
        // with silence after the loop.
        int noteN = n / notes.Length;
        // The phases run on across notes instead of resetting, so each note starts on a continuous
        // waveform.
        float phase = 0f, phase2 = 0f;
        int pos = 0;
        for (int note = 0; note < notes.Length && pos < n; note++)
        {
            float freq = notes[note];
            int len = Math.Min(noteN, n - pos);
            for (int i = 0; i < len; i++)
            {
                float p = (float)i / len;
                phase += 2f * MathF.PI * freq / sampleRate;
                phase2 += 2f * MathF.PI * (freq * 2f) / sampleRate;
                // A half-sine, additionally ramped over the first 8% of each note, so every note
                // begins and ends at zero.
                float env = MathF.Sin(MathF.PI * p) * (p < 0.08f ? p / 0.08f : 1f);
                float tone = MathF.Sin(phase) * 0.7f + MathF.Sin(phase2) * 0.3f;
                bw.Write((short)(tone * env * 21000f));
            }
            pos += len;
        }
        for (; pos < n; pos++)
            bw.Write((short)0);
        return ms.ToArray();
    }

    private static byte[] GenerateScreamWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 0.35);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        float phase = 0f, phase2 = 0f, lfo = 0f;
        float duration = 0.35f;
        for (int i = 0; i < n; i++)
        {
            float u = i / (float)sampleRate / duration;
            float freq = 850f + 550f * MathF.Exp(-u * 3.5f);
            phase += 2f * MathF.PI * freq / sampleRate;
            phase2 += 2f * MathF.PI * (freq * 2f) / sampleRate;
            lfo += 2f * MathF.PI * 20f / sampleRate;
            float tremolo = 1f + 0.28f * MathF.Sin(lfo);
            // 0.023 of 0.35 s is about 8 ms of attack. After 80% of the length the envelope falls
            // linearly to 0.
            float env = u < 0.023f ? u / 0.023f : u > 0.8f ? 1f - (u - 0.8f) / 0.2f : 1f;
            float tone = MathF.Sin(phase) * 0.65f + MathF.Sin(phase2) * 0.35f;
            bw.Write((short)(tone * env * tremolo * 24000f));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateDrumRollWav()
    {
        const int sampleRate = 22050;
        int n = (int)(sampleRate * 1.8);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        var rng = new Random(2026);
        float filtered = 0f;
        float rollPhase = 0f;
        for (int i = 0; i < n; i++)
        {
            float p = (float)i / n;
            float rate = 14f + 16f * p;
            // rollPhase counts hits. Its fractional part resets at each hit, and hit = e^(-9 *
            // frac) makes a sharp strike followed by decay. The rate climbs linearly from 14 to 30
            // hits per second.
            rollPhase += rate / sampleRate;
            float frac = rollPhase - MathF.Floor(rollPhase);
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            filtered = filtered * 0.45f + noise * 0.55f;
            float hit = MathF.Exp(-frac * 9f);
            // The level grows quadratically from 0.3 to 1.0 across the roll.
            float swell = 0.3f + 0.7f * p * p;
            float tail = 0f;
            // The final 5% (about 90 ms) adds a 110 Hz tone that fades linearly to zero by the
            // last sample.
            if (p > 0.95f)
            {
                float o = (p - 0.95f) / 0.05f;
                tail = MathF.Sin(2f * MathF.PI * 110f * i / sampleRate) * (1f - o) * 0.8f;
            }
            float s = filtered * hit * swell * 0.85f + tail;
            // The roll plus the tail can exceed ±1, so the sum is clamped before scaling.
            if (s > 1f) s = 1f;
            if (s < -1f) s = -1f;
            bw.Write((short)(s * 24000f));
        }
        return ms.ToArray();
    }

    private static byte[] GenerateGibberishWav(string text)
    {
        const int sampleRate = 22050;
        int letters = 0;
        foreach (char ch in text)
        {
            if (char.IsLetter(ch)) letters++;
        }
        // Counts only letters. Empty or letter-free text still gives 2 syllables, 30 or more
        // letters gives the maximum of 7, and, for example, 12 letters gives 3.
        int syllables = Math.Clamp(letters / 4, 2, 7);
        int syllableN = (int)(sampleRate * 0.165);
        int gapN = (int)(sampleRate * 0.07);
        // Each syllable takes 3638 + 1543 = 5181 samples, so 3 syllables make 15543 samples, about
        // 0.7 s.
        int n = syllables * (syllableN + gapN);
        using var ms = new MemoryStream(44 + n * 2);
        using var bw = new BinaryWriter(ms);
        WriteWavHeader(bw, n, sampleRate);

        // Seeding from the text makes the same string sound the same. string.GetHashCode is
        // randomized per process in .NET, so the same text can sound different between launches.
        var rng = new Random(text.GetHashCode());
        float[] roots = { 200f, 225f, 250f, 280f, 310f, 340f };
        for (int syl = 0; syl < syllables; syl++)
        {
            float from = roots[rng.Next(roots.Length)];
            // The glide ends between 0.9 and 1.12 times its starting root, so a syllable can fall
            // or rise slightly.
            float to = from * (0.9f + (float)rng.NextDouble() * 0.22f);
            // The phase is reset to zero for each syllable, which is safe because the previous
            // syllable and the silent gap both end at zero.
            float phase = 0f;
            for (int i = 0; i < syllableN; i++)
            {
                float q = (float)i / syllableN;
                float freq = from + (to - from) * q;
                phase += 2f * MathF.PI * freq / sampleRate;
                // An 18% attack, flat, then a linear fade over the last 28%, so every syllable
                // ends at zero before its gap.
                float env = q < 0.18f ? q / 0.18f : q > 0.72f ? 1f - (q - 0.72f) / 0.28f : 1f;
                float tone = MathF.Sin(phase) * 0.78f + MathF.Sin(phase * 2f) * 0.16f;
                bw.Write((short)(tone * env * 13000f));
            }
            for (int i = 0; i < gapN; i++)
                bw.Write((short)0);
        }
        return ms.ToArray();
    }

    // 16-bit PCM mono RIFF/WAVE header.
    private static void WriteWavHeader(BinaryWriter bw, int numSamples, int sampleRate)
    {
        // Assumes 16-bit mono, 2 bytes per sample. Every caller must then write exactly numSamples
        // shorts, or the declared sizes will not match the data.
        int dataSize = numSamples * 2;
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the 4-byte "WAVE" tag, the 24-byte fmt
        // chunk, the 8-byte data chunk header, and the data. That is 36 + dataSize.
        bw.Write(36 + dataSize);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk body is 16 bytes for plain PCM.
        bw.Write(16);
        bw.Write((short)1);   // PCM
        bw.Write((short)1);   // mono
        bw.Write(sampleRate);
        // The byte rate is sampleRate * block align (2), which is 44100 at 22050 Hz.
        bw.Write(sampleRate * 2);
        bw.Write((short)2);   // block align
        bw.Write((short)16);  // bits per sample
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
    }
}
