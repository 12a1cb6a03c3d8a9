using System;

namespace BreathingWalls
{
    /// <summary>
    /// Samples the wall sounds by hand from noise: a grinding of stone, and a looping breath.
    /// </summary>
    static class Synth
    {
        internal const int SampleRate = 44100;
        const double TwoPi = 6.283185307179586;

        /// <summary>
        /// Length of one breath cycle, shared by the looped clip and the wall's swelling.
        /// </summary>
        internal const float BreathPeriod = 5f;
        /// <summary>
        /// Within the 5 s period: inhale 0.2–1.9 s, held breath 1.9–2.5 s, exhale 2.5–4.5 s, and
        /// silence otherwise. All of these must stay below BreathPeriod.
        /// </summary>
        const float InhaleStart = 0.2f;
        const float InhaleEnd = 1.9f;
        const float ExhaleStart = 2.5f;
        const float ExhaleEnd = 4.5f;

        /// <summary>
        /// How far the wall has drawn in its breath, where 0 is motionless and 1 is full. It eases in and
        /// out, so a breath swells and settles instead of snapping from one stop to the other.
        /// </summary>
        internal static float BreathFullness(float t)
        {
            // Zero at both ends of the cycle, so the swelling is at rest when the cycle wraps.
            if (t < InhaleStart || t >= ExhaleEnd)
            {
                return 0f;
            }

            if (t < InhaleEnd)
            {
                // Halfway through the inhale (t = 1.05) this gives SmoothStep(0.5) = 0.5.
                return SmoothStep((t - InhaleStart) / (InhaleEnd - InhaleStart));
            }

            if (t < ExhaleStart)
            {
                return 1f;
            }

            return 1f - SmoothStep((t - ExhaleStart) / (ExhaleEnd - ExhaleStart));
        }

        /// <summary>
        /// A few seconds of stone grinding as the wall moves: a low rumble, swelling bursts of noise,
        /// a wandering low tone and scattered ringing particles.
        /// </summary>
        internal static float[] GrindSamples(int seed)
        {
            System.Random random = new System.Random(seed);
            float seconds = 3.4f;
            // 3.4 s at 44100 Hz is 149940 samples.
            int total = (int)(seconds * SampleRate);
            float[] samples = new float[total];

            // The grind rises and falls a few times as the stones shift against one another.
            float baseFrequency = Range(random, 34f, 52f);
            // The sway runs at 2.5–4.5 Hz.
            float swayFrequency = Range(random, 2.5f, 4.5f);
            float swayBeat = Range(random, 6f, 9.5f);
            double swayPhase = random.NextDouble() * TwoPi;

            // Chance per sample that a new particle starts ringing.
            float excitementRate = Range(random, 0.00015f, 0.0004f);
            double ringPhase = 0d;
            float rumble = 0f;
            float mid = 0f;
            float snap = 0f;
            float low = 0f;
            float particle = 0f;

            for (int frame = 0; frame < total; frame++)
            {
                float t = frame / (float)SampleRate;
                float progress = t / seconds;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);

                // The low roll of stone against stone, and two bands to take the clicking out of it.
                rumble = rumble * 0.996f + noise * 0.04f;
                // Each of these is a one-pole low-pass. Subtracting two of them (mid - snap)
                // leaves a band of noise.
                low = low + (rumble - low) * 0.03f;
                mid = mid + (noise - mid) * 0.5f;
                snap = snap + (noise - snap) * 0.1f;

                // Bursts only sound on the rising half of each swell and are silent between them.
                float swell = (float)(Math.Sin(TwoPi * swayFrequency * t + swayPhase) * Math.Sin(TwoPi * swayBeat * t));
                float bursts = (mid - snap) * Math.Max(0f, swell) * 0.55f;

                // A low tone as one stone lifts against another. Its pitch wanders, and the whole tone
                // slides down over the grind.
                double ringFrequency = baseFrequency * (1.15 - 0.3 * progress) * (1d + 0.03 * Math.Sin(TwoPi * 0.7 * t));
                ringPhase += ringFrequency / SampleRate;
                // The saw at twice the phase adds an octave above the sine.
                float ring = (float)(Math.Sin(TwoPi * ringPhase) + 0.35 * Saw(ringPhase * 2d)) * 0.5f;

                // Particles: the band rings out once when a stone is struck, then decays.
                if (random.NextDouble() < excitementRate)
                {
                    particle = Range(random, 0.5f, 1f);
                }

                // At 0.9975 per sample a particle halves in about 277 samples, roughly 6 ms.
                particle *= 0.9975f;
                float particles = (mid - snap) * particle * 1.4f;

                // A short fade in, and a fade out over the last fifth so it ends as a rest, not a cut.
                float fadeIn = Math.Min(1f, t / 0.25f);
                // Squared fade: at progress 0.9 the level is 0.25.
                float swellOut = progress > 0.8f ? (float)Math.Pow(1f - (progress - 0.8f) / 0.2f, 2) : 1f;

                float sample = (low * 3f + bursts + ring * 0.6f + particles) * fadeIn * swellOut;

                // Tanh rounds off peaks before normalising, so loud bursts saturate instead of
                // clipping hard.
                samples[frame] = (float)Math.Tanh(sample * 1.6f);
            }

            Normalize(samples, 0.9f);
            return samples;
        }

        /// <summary>
        /// One breath cycle: air drawn in, a short held breath, and the air carried back out with a
        /// slow flutter.
        /// </summary>
        internal static float[] BreathSamples(int seed)
        {
            System.Random random = new System.Random(seed);

            // One period exactly: looped samples must land back on the level they started at or the
            // cycle clicks every time it wraps.
            int total = (int)(BreathPeriod * SampleRate);
            float[] samples = new float[total];

            double flutterPhase = 0d;
            float rumble = 0f;
            float width = 0f;
            float gust = 0f;

            for (int frame = 0; frame < total; frame++)
            {
                float t = frame / (float)SampleRate;
                float noise = (float)(random.NextDouble() * 2.0 - 1.0);

                // Three low-passes at falling cutoffs. Rumble - width and width - gust are two
                // bands, the first higher than the second.
                rumble = rumble + (noise - rumble) * 0.35f;
                width = width + (noise - width) * 0.09f;
                gust = gust + (noise - gust) * 0.025f;

                float sample = 0f;

                if (t >= InhaleStart && t < InhaleEnd)
                {
                    // Drawing in: a band of noise fading in and back out.
                    float progress = (t - InhaleStart) / (InhaleEnd - InhaleStart);
                    float shape = (float)Math.Sin(Math.PI * progress);
                    sample += (rumble - width) * shape * 0.9f;
                }

                if (t >= ExhaleStart && t < ExhaleEnd)
                {
                    // Breathing out: a lower band with a flutter that quickens as it goes.
                    float progress = (t - ExhaleStart) / (ExhaleEnd - ExhaleStart);
                    // The power moves the peak forward: it is loudest about 37% of the way through
                    // the exhale, near 3.24 s.
                    float shape = (float)Math.Sin(Math.PI * Math.Pow(progress, 0.7));

                    // The flutter rate climbs from 55 Hz to 65 Hz across the exhale.
                    flutterPhase += (55f + 10f * progress) / SampleRate;
                    float flutter = 0.6f + 0.4f * (float)Math.Sin(TwoPi * flutterPhase);

                    sample += (width - gust) * shape * flutter * 1.4f + gust * shape * 0.8f;
                }

                samples[frame] = sample;
            }

            Normalize(samples, 0.8f);
            return samples;
        }

        static float Saw(double phase)
        {
            return (float)(2.0 * (phase - Math.Floor(phase)) - 1.0);
        }

        static float Range(System.Random rng, float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }

        static float SmoothStep(float t)
        {
            // Callers keep t in 0..1. Outside that range the curve overshoots.
            return t * t * (3f - 2f * t);
        }

        static void Normalize(float[] samples, float peak)
        {
            float highest = 0f;

            foreach (float sample in samples)
            {
                highest = Math.Max(highest, Math.Abs(sample));
            }

            // An all-silent buffer is left untouched rather than divided by zero.
            if (highest <= 0f)
            {
                return;
            }

            float scale = peak / highest;

            for (int frame = 0; frame < samples.Length; frame++)
            {
                samples[frame] *= scale;
            }
        }
    }
}
