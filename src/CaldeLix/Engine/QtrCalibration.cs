using System;
using System.Linq;

namespace CylaRex.CaldeLix.Engine
{
    // Normalize raw 0-1023 QTR reads to 0-1000: track each sensor's
    // minimum and maximum, then map
    // calibrated = map(raw, min, max, 0, 1000).
    public sealed class QtrCalibration
    {
        /// <summary>
        /// Fixed at eight. Raw, Calibrated, Observe and Uncalibrated expect arrays of at least this
        /// length.
        /// </summary>
        public const int Count = 8;

        private static readonly int[] FloorRaw = { 210, 180, 150, 95, 120, 85, 70, 100 };
        private static readonly int[] LineRaw = { 960, 990, 940, 900, 780, 720, 690, 760 };

        // Sensor row and tape geometry.
        public const double Pitch = 0.95;
        public const double HalfTape = 0.9;
        public const double Falloff = 0.6;
        public const double MaxOffset = 4.5;
        // A sensor is calibrated once its max - min spans at least this much.
        public const int MinSpan = 300;

        /// <summary>
        /// Min starts at int.MaxValue and Max at 0, so the first Observe sets both to the first
        /// reading.
        /// </summary>
        public int[] Min { get; } = Enumerable.Repeat(int.MaxValue, Count).ToArray();
        public int[] Max { get; } = new int[Count];
        public bool Started { get; private set; }

        // Fraction of sensor i's footprint over a tape centered offset from the path:
        // full within HalfTape, fading linearly to 0 over Falloff past the edges.
        public static double Coverage(int i, double offset)
        {
            // Sensor centres run from -3.325 (sensor 0) to 3.325 (sensor 7). d is the distance
            // past the tape edge.
            double d = Math.Abs(((i - 3.5) * Pitch) - offset) - HalfTape;
            // A sensor 1.2 past the tape edge gives 1 - 1.2 / 0.6, which clamps to 0.
            return Math.Clamp(1 - d / Falloff, 0, 1);
        }

        public static int[] Raw(double offset) =>
            Enumerable.Range(0, Count).Select(i =>
                (int)Math.Round(FloorRaw[i] + (LineRaw[i] - FloorRaw[i]) * Coverage(i, offset))).ToArray();

        public void Reset()
        {
            Array.Fill(Min, int.MaxValue);
            Array.Clear(Max);
            Started = false;
        }

        public void Observe(int[] raw)
        {
            Started = true;
            for (int i = 0; i < Count; i++)
            {
                if (raw[i] < Min[i]) Min[i] = raw[i];
                if (raw[i] > Max[i]) Max[i] = raw[i];
            }
        }

        /// <summary>
        /// Needs at least one Observe, so the untouched Max - Min isn't read.
        /// </summary>
        public bool SensorReady(int i) => Started && Max[i] - Min[i] >= MinSpan;

        public int ReadyCount => Enumerable.Range(0, Count).Count(SensorReady);

        public bool Done => ReadyCount == Count;

        public int[] Calibrated(int[] raw) =>
            Enumerable.Range(0, Count).Select(i =>
            {
                long span = (long)Max[i] - Min[i];
                // Returns 0 until a sensor has seen two different values, which avoids division by
                // zero.
                if (!Started || span <= 0) return 0;
                // Uses long arithmetic so the multiply by 1000 can't overflow. Raw readings
                // outside the seen range clamp to 0 or 1000.
                return (int)Math.Clamp(((long)raw[i] - Min[i]) * 1000L / span, 0L, 1000L);
            }).ToArray();

        public static int[] Uncalibrated(int[] raw) =>
            raw.Select(v => (int)Math.Clamp(v * 1000L / 1023L, 0L, 1000L)).ToArray();

        // Weighted average over the sensors reading above 50;
        // null when none does.
        public static int? Position(int[] values)
        {
            long sum = 0, weighted = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Values of 50 or below are ignored as floor noise. Without this, background noise
                // would pull the average toward the centre.
                if (values[i] > 50)
                {
                    sum += values[i];
                    weighted += (long)values[i] * i * 1000L;
                }
            }
            return sum != 0 ? (int)(weighted / sum) : null;
        }

        public static int TruePosition(double offset) =>
            (int)Math.Round((offset / Pitch + 3.5) * 1000.0);

        public static double Error(int position) => (position - 3500) / 3500.0;
    }
}
