/*
 * Holds a bolt's drawn paths with matching widths, and computes its brightness over time:
 * Intensity takes the strongest of three staggered exponential flashes since Born and dims it near
 * the end of Life.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace IxnoFen
{
    internal class Bolt
    {
        public readonly List<PointF[]> Paths = new List<PointF[]>();
        public readonly List<float>   Widths = new List<float>();
        public double Born;
        public double Life = 0.42;
        public PointF Mid;

        // Three flashes at 0, 0.10 and 0.22 s, each decaying fast; the strongest wins, faded out over Life.
        public float Intensity(double now)
        {
            double age = now - Born;
            if (age < 0 || age > Life) return 0f;
            double env = 0;
            double[] delays = { 0.0, 0.10, 0.22 };
            double[] peaks = { 1.0, 0.55, 0.9 };
            for (int seg = 0; seg < 3; seg++)
            {
                double t = age - delays[seg];
                if (t < 0) continue;
                double decay = peaks[seg] * Math.Exp(-t * 15);
                if (decay > env) env = decay;
            }
            // Fade only dims the last third of Life, since fade·3 drops below 1 after about 0.28 s
            // of 0.42. At age 0.35 the strongest flash is 0.9·e^-1.95 ≈ 0.128 and fade·3 ≈ 0.5,
            // giving about 0.064.
            double fade = 1.0 - age / Life;
            return (float)(env * Math.Min(1, fade * 3));
        }
    }
}
