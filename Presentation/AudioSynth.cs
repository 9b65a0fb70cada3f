/*
 * Generates every game sound as an array of float samples at the sample rate given to the
 * constructor, built from oscillators, seeded noise and filters rather than from sound files. The
 * continuous sounds (engine, skid, rumble) are exactly one second long, and their last sample runs
 * into their first. Tones get this from whole-hertz frequencies passed through Phase, and noise
 * gets it from LoopedNoise, which crossfades an extra tail onto the head. One-shot effects run
 * their own per-sample loops, while beeps and jingles are lists of Note values mixed by Render;
 * both finish with Fade and then Normalize. Every noise seed is a constant, so the same arguments
 * always give the same samples.
 */
using System;

namespace ZaltaRel.Presentation;

/// <summary>
/// Synthèse procédurale des sons du jeu. Chaque signal est calculé par l'algorithme ;
/// aucun fichier sonore n'est embarqué ni stocké. Les boucles sont mathématiquement
/// périodiques : l'AudioSource boucle sans aucun clic.
/// </summary>
public sealed class AudioSynth
{
    /// <summary>
    /// Spacing in hertz between the engine harmonics. It is a whole number, so every harmonic
    /// completes whole cycles within the one-second loop.
    /// </summary>
    public const int EngineFundamental = 90;
    public const int LoopSeconds = 1;

    private const double TwoPi = Math.PI * 2;
    /// <summary>
    /// Note pitches in hertz for Render. They are not whole numbers, which is fine because Render
    /// output is never looped.
    /// </summary>
    private const double C5 = 523.25, E5 = 659.25, G5 = 783.99, A5 = 880.0, B5 = 987.77;
    private const double C6 = 1046.50, D6 = 1174.66, E6 = 1318.51, Fs6 = 1479.98, G6 = 1567.98;
    private const double A6 = 1760.0, B6 = 1975.53, C7 = 2093.0;

    public AudioSynth(int sampleRate)
    {
        // The 8000 Hz floor keeps the 0.45 × SampleRate band limit used by Oscillator and Biquad
        // at 3600 Hz or more.
        if (sampleRate < 8000) throw new ArgumentOutOfRangeException(nameof(sampleRate), "8 000 Hz au minimum.");
        SampleRate = sampleRate;
    }

    public int SampleRate { get; }
    /// <summary>
    /// One second of samples. Phase relies on this length: any whole-hertz sine ends on the same
    /// phase it started with.
    /// </summary>
    public int LoopLength => SampleRate;

    /// <summary>Moteur bouclé. La hauteur se change côté Unity, pas la boucle.</summary>
    public float[] EngineLoop(float maxPitch)
    {
        var n = LoopLength;
        var samples = new float[n];
        var texture = new Noise(0xE4917U);
        // The harmonic count is chosen so that, even with playback sped up by maxPitch, the top
        // harmonic stays near 0.42 × SampleRate. Example: at 48000 Hz with maxPitch 2, 20160 / 2 /
        // 90 = 112 harmonics. The top one is 10080 Hz, which becomes 20160 Hz when played at
        // double speed. At least 3 harmonics are always kept.
        var harmonics = Math.Max(3, (int)(0.42 * SampleRate / Math.Max(1.0, maxPitch) / EngineFundamental));
        var amp = new double[harmonics + 1];
        var phase = new double[harmonics + 1];
        for (int h = 1; h <= harmonics; h++)
        {
            // Amplitudes fall as h^-1.2, and harmonics 2 and 3 get a 1.3 boost. Index 0 of amp and
            // phase is never read.
            amp[h] = Math.Pow(h, -1.2) * (h is 2 or 3 ? 1.3 : 1.0);
            // Each harmonic gets its own starting phase so they do not all start in step. The
            // generator is seeded, so these phases are the same on every call.
            phase[h] = texture.NextUnit() * TwoPi;
        }

        // Low-passed noise already crossfaded into a one-second loop, so it can be indexed by t
        // without a seam.
        var scavenge = LoopedNoise(n, n / 8, 0xE5CA9E, Biquad.LowPass(900, 0.7, SampleRate));
        for (int t = 0; t < n; t++)
        {
            double harmonic = 0;
            for (int h = 1; h <= harmonics; h++) harmonic += amp[h] * Math.Sin(Phase(h * EngineFundamental, t) + phase[h]);
            // The 45 Hz exhaust tone, the 45 Hz rasp and the 3 Hz throttle wobble are all
            // whole-hertz, so they keep the loop seamless.
            double exhaust = 0.5 * Math.Sin(Phase(45, t));
            double rasp = 1 + 0.25 * Math.Sin(Phase(45, t) + 0.6);
            double throttle = 1 + 0.05 * Math.Sin(Phase(3, t));
            samples[t] = (float)((0.75 * harmonic + exhaust + 0.35 * scavenge[t]) * rasp * throttle);
        }

        // SoftClip rounds off the peaks at the array's own maximum. Normalize then sets the final
        // level to 0.8.
        SoftClip(samples, 1.3);
        Normalize(samples, 0.8f);
        return samples;
    }

    /// <summary>Bande de bruit band-pass modulée : raclement de pneu.</summary>
    public float[] SkidLoop()
    {
        var n = LoopLength;
        var low = Biquad.BandPass(1500, 2.5, SampleRate);
        var high = Biquad.BandPass(2800, 5, SampleRate);
        // Both band-passes get the same noise sample, and their outputs are added. Each filter
        // keeps its state across the warm-up and the whole buffer.
        var band = LoopedNoise(n, n / 6, 0x5C1D5, x => low.Process(x) + 0.6f * high.Process(x));
        var samples = new float[n];
        for (int t = 0; t < n; t++)
        {
            // Frequency modulation: a 1180 Hz carrier with a 6 Hz swing of index 3. Both parts are
            // whole-hertz, so wobble lines up again at t = n.
            double wobble = Phase(1180, t) + 3.0 * Math.Sin(Phase(6, t));
            double tonal = (Math.Sin(wobble) + 0.3 * Math.Sin(2 * wobble)) * (1 + 0.3 * Math.Sin(Phase(4, t)));
            samples[t] = (float)(0.75 * band[t] + 0.3 * tonal);
        }

        Normalize(samples, 0.7f);
        return samples;
    }

    /// <summary>Grondement grave et bruité du soulèvement, accéléré par la vitesse.</summary>
    public float[] RumbleLoop()
    {
        var n = LoopLength;
        var fade = n / 6;
        var tremor = LoopedNoise(n, fade, 0x6A7E1, Biquad.LowPass(220, 0.9, SampleRate));
        var grit = new float[n + fade];
        var noise = new Noise(0x9AF31);
        // The start of each burst moves forward before it is checked, by SampleRate/40 × 0.3 to
        // 1.7 samples, which is 7.5 to 42.5 ms. The loop stops once a start falls past the buffer,
        // and there is never a burst at sample 0.
        for (int at = 0; (at += (int)(SampleRate / 40.0 * (0.3 + 1.4 * noise.NextUnit()))) < grit.Length;)
        {
            // Each burst lasts 4 to 16 ms, has a gain of 0.4 to 1.0, and decays exponentially to
            // e^-5 of its start by its last sample. Bursts that run past the end are cut short.
            int len = (int)(SampleRate * (0.004 + 0.012 * noise.NextUnit()));
            double gain = 0.4 + 0.6 * noise.NextUnit();
            for (int k = 0; k < len && at + k < grit.Length; k++)
                grit[at + k] += (float)(gain * noise.Next() * Math.Exp(-5.0 * k / len));
        }

        var grain = Biquad.BandPass(700, 1.5, SampleRate);
        // The band-pass runs across the whole n + fade buffer, including the extra tail that
        // CrossfadeLoop needs.
        for (int t = 0; t < grit.Length; t++) grit[t] = grain.Process(grit[t]);
        Normalize(grit, 1f);
        var grainLoop = CrossfadeLoop(grit, n, fade);
        var samples = new float[n];
        // The mix is scaled by a 7 Hz tremolo from 0.8 to 1.2. Seven is a whole number, so it
        // stays seamless at the wrap.
        for (int t = 0; t < n; t++)
            samples[t] = (float)((tremor[t] + 0.55 * grainLoop[t]) * (1 + 0.2 * Math.Sin(Phase(7, t))));
        Normalize(samples, 0.75f);
        return samples;
    }

    /// <summary>Souffle noir ascendant du nitro. Son court (0,9 s), on le relance tant que le boost tient.</summary>
    public float[] BoostWhoosh()
    {
        const double seconds = 0.9;
        var n = Samples(seconds);
        var samples = new float[n];
        var hiss = new Noise(0xB0057);
        var band = Biquad.BandPass(350, 1.1, SampleRate);
        double carrier = 0;
        for (int t = 0; t < n; t++)
        {
            double u = (double)t / n;
            // The band centre sweeps up exponentially from 350 Hz and reaches 2600 Hz at u = 1/1.6
            // = 0.625. It stays there for the rest of the sound. Coefficients are recomputed every
            // 16 samples, and the filter history is kept across each change.
            if (t % 16 == 0) band.SetBandPass(350 * Math.Pow(2600.0 / 350, Math.Min(1, u * 1.6)), 1.1, SampleRate);
            // Linear attack over the first 7% of the sound, multiplied by an exp(-2.2u) decay.
            double env = Math.Min(1, u / 0.07) * Math.Exp(-2.2 * u);
            // The phase is accumulated so the tone glides from 220 to 740 Hz without jumps. The
            // glide follows a smoothstep curve and tops out at u = 1/1.4 ≈ 0.71.
            carrier += TwoPi * (220 + 520 * Smooth(Math.Min(1, u * 1.4))) / SampleRate;
            double tone = 0.25 * Math.Sin(carrier) + 0.1 * Math.Sin(2 * carrier);
            samples[t] = (float)(env * (1.6 * band.Process(hiss.Next()) + tone));
        }

        Fade(samples, 0.004, 0.12);
        Normalize(samples, 0.8f);
        return samples;
    }

    /// <summary>Tôle froissée : coup sourd, fracas grave et épi métallique bref.</summary>
    public float[] Impact()
    {
        const double seconds = 0.45;
        var n = Samples(seconds);
        var samples = new float[n];
        var crumple = new Noise(0x1A9AC7);
        var lowpass = Biquad.LowPass(2200, 0.7, SampleRate);
        double thump = 0;
        for (int t = 0; t < n; t++)
        {
            double time = (double)t / SampleRate;
            // The thump's pitch falls from 220 Hz to 80 Hz with a 50 ms time constant. The
            // accumulated phase keeps the glide continuous.
            thump += TwoPi * (80 + 140 * Math.Exp(-time / 0.05)) / SampleRate;
            double crash = Math.Sin(thump) * Math.Exp(-time / 0.11);
            // A 330 Hz ring that dies with a 35 ms time constant. The low-passed noise below fades
            // faster still, at 12 ms.
            double bell = 0.45 * Math.Sin(TwoPi * 330 * time) * Math.Exp(-time / 0.035);
            double metal = 1.2 * lowpass.Process(crumple.Next()) * Math.Exp(-time / 0.012);
            samples[t] = (float)(crash + bell + metal);
        }

        Fade(samples, 0.001, 0.06);
        Normalize(samples, 0.9f);
        return samples;
    }

    /// <summary>Signaux de course et de chrono.</summary>
    public float[] CountdownBeep() =>
        Render(0.6f, 0.06, new Note(Wave.Square, E5, 0, 0.15));

    /// <summary>
    /// A vibrato of 0.006 swings the E6 note by ±0.6 %, about ±7.9 Hz, starting 80 ms into the
    /// note. A softer chime an octave lower sounds at the same moment.
    /// </summary>
    public float[] GoBeep() =>
        Render(0.65f, 0.12, new Note(Wave.Square, E6, 0, 0.5, vibrato: 0.006), new Note(Wave.Chime, E5, 0, 0.30, 0.5f));

    public float[] LapJingle() =>
        Render(0.6f, 0.10, new Note(Wave.Chime, G5, 0.00, 0.07), new Note(Wave.Chime, C6, 0.075, 0.07), new Note(Wave.Chime, E6, 0.15, 0.22));

    /// <summary>
    /// The same three-note rising figure is played twice. The last note is held longer and has
    /// vibrato.
    /// </summary>
    public float[] FinalLapJingle() =>
        Render(0.6f, 0.10,
            new Note(Wave.Square, E5, 0.00, 0.07, 0.8f), new Note(Wave.Square, G5, 0.09, 0.07, 0.8f), new Note(Wave.Square, C6, 0.18, 0.07, 0.8f),
            new Note(Wave.Square, E5, 0.30, 0.07, 0.8f), new Note(Wave.Square, G5, 0.39, 0.07, 0.8f), new Note(Wave.Square, C6, 0.48, 0.30, 0.9f, 0.005));

    /// <summary>
    /// At 0.70 s the held C6 square is stacked with two quieter chimes, all starting together.
    /// </summary>
    public float[] FinishJingle() =>
        Render(0.65f, 0.2,
            new Note(Wave.Square, C5, 0.00, 0.10, 0.8f), new Note(Wave.Square, E5, 0.11, 0.10, 0.8f), new Note(Wave.Square, G5, 0.22, 0.10, 0.8f),
            new Note(Wave.Square, C6, 0.33, 0.20, 0.85f), new Note(Wave.Square, G5, 0.58, 0.10, 0.8f), new Note(Wave.Square, C6, 0.70, 0.60, 0.9f, 0.006),
            new Note(Wave.Chime, E6, 0.70, 0.60, 0.35f), new Note(Wave.Chime, G6, 0.70, 0.60, 0.30f));

    /// <summary>Interface.</summary>
    public float[] UiJoin() => Render(0.5f, 0.06, new Note(Wave.Chime, E5, 0, 0.05), new Note(Wave.Chime, A5, 0.055, 0.09));
    public float[] UiLeave() => Render(0.45f, 0.06, new Note(Wave.Chime, A5, 0, 0.05), new Note(Wave.Chime, E5, 0.055, 0.09));
    public float[] UiConfirm() => Render(0.5f, 0.12, new Note(Wave.Chime, C6, 0, 0.05), new Note(Wave.Chime, G6, 0.05, 0.18));

    public float[] UiReroll() =>
        Render(0.45f, 0.05, new Note(Wave.Sine, D6, 0, 0.03), new Note(Wave.Sine, A5, 0.035, 0.03), new Note(Wave.Sine, Fs6, 0.07, 0.03), new Note(Wave.Sine, B5, 0.105, 0.03), new Note(Wave.Sine, D6, 0.14, 0.06));

    public float[] UiStar() => Render(0.5f, 0.2, new Note(Wave.Chime, E6, 0.00, 0.04), new Note(Wave.Chime, B6, 0.045, 0.25));

    public float[] UiUnlock() =>
        Render(0.55f, 0.25, new Note(Wave.Chime, C6, 0, 0.06), new Note(Wave.Chime, E6, 0.08, 0.06), new Note(Wave.Chime, G6, 0.16, 0.06), new Note(Wave.Chime, C7, 0.24, 0.40));

    public float[] UiTheme() => Render(0.4f, 0.04, new Note(Wave.Chime, A6, 0, 0.035));

    /// <summary>Armes. Chaque son correspond au coup qu'il habille.</summary>
    public float[] MissileLaunch()
    {
        const double seconds = 0.75;
        var n = Samples(seconds);
        var samples = new float[n];
        var flame = new Noise(0x5EED01);
        var band = new Biquad();
        double phase = 0;
        for (int t = 0; t < n; t++)
        {
            double u = (double)t / n;
            // A Biquad made with new() has all-zero coefficients and outputs silence. Because 0 %
            // 16 == 0, the band-pass is set before the first Process call. The centre rises
            // smoothly from 600 Hz to 2400 Hz.
            if (t % 16 == 0) band.SetBandPass(600 * Math.Pow(4, Smooth(Math.Min(1, u * 1.3))), 1.6, SampleRate);
            double env = Math.Min(1, u / 0.03) * Math.Exp(-3 * u);
            phase += TwoPi * (400 + 900 * Smooth(Math.Min(1, u * 1.5))) / SampleRate;
            samples[t] = (float)(env * (1.4 * band.Process(flame.Next()) + 0.3 * Math.Sin(phase)));
        }

        Fade(samples, 0.002, 0.1);
        Normalize(samples, 0.75f);
        return samples;
    }

    public float[] RocketShot()
    {
        const double seconds = 0.3;
        var n = Samples(seconds);
        var samples = new float[n];
        var crack = new Noise(0x90C4E7);
        var bite = Biquad.BandPass(3200, 1.2, SampleRate);
        for (int t = 0; t < n; t++)
        {
            double time = (double)t / SampleRate;
            // The pop's frequency term falls from 440 Hz to 180 Hz with a 20 ms time constant, and
            // its level decays with a 30 ms time constant.
            double pop = Math.Sin(TwoPi * (180 + 260 * Math.Exp(-time / 0.02)) * time) * Math.Exp(-time / 0.03);
            double whip = 0.5 * bite.Process(crack.Next()) * Math.Exp(-time / 0.09);
            samples[t] = (float)(pop + whip);
        }

        Fade(samples, 0.001, 0.05);
        Normalize(samples, 0.7f);
        return samples;
    }

    public float[] MineDrop()
    {
        const double seconds = 0.45;
        var n = Samples(seconds);
        var samples = new float[n];
        for (int t = 0; t < n; t++)
        {
            double time = (double)t / SampleRate;
            double ping = (Math.Sin(TwoPi * 520 * time) + 0.6 * Math.Sin(TwoPi * 1370 * time) + 0.3 * Math.Sin(TwoPi * 2210 * time)) * Math.Exp(-time / 0.05);
            // The second beep plays only between 0.22 s and 0.30 s. A half-sine window makes it
            // start and end at zero.
            double beep = time > 0.22 && time < 0.30 ? 0.35 * Math.Sin(TwoPi * 1760 * time) * Math.Sin(Math.PI * (time - 0.22) / 0.08) : 0;
            samples[t] = (float)(ping + beep);
        }

        Fade(samples, 0.001, 0.05);
        Normalize(samples, 0.6f);
        return samples;
    }

    public float[] Explosion()
    {
        const double seconds = 1.0;
        var n = Samples(seconds);
        var samples = new float[n];
        var roar = new Noise(0xB00F);
        var smoke = new Biquad();
        double body = 0;
        for (int t = 0; t < n; t++)
        {
            double time = (double)t / SampleRate;
            // The cutoff closes from 2600 Hz with a 180 ms time constant and never drops below 250
            // Hz. It is updated every 32 samples, and the first update happens at t = 0, before
            // the filter is used.
            if (t % 32 == 0) smoke.SetLowPass(Math.Max(250, 2600 * Math.Exp(-time / 0.18)), 0.8, SampleRate);
            // The boom's pitch glides from 155 Hz down to 45 Hz.
            body += TwoPi * (45 + 110 * Math.Exp(-time / 0.08)) / SampleRate;
            double boom = Math.Sin(body) * Math.Exp(-time / 0.22);
            double fireball = 1.3 * smoke.Process(roar.Next()) * Math.Min(1, time / 0.006) * Math.Exp(-time / 0.25);
            samples[t] = (float)(boom + fireball);
        }

        // Drive 1.6 saturates harder than the engine's 1.3. The clip runs before Fade, so the
        // faded tail is not boosted back up.
        SoftClip(samples, 1.6);
        Fade(samples, 0.001, 0.2);
        Normalize(samples, 0.85f);
        return samples;
    }

    public float[] Shockwave()
    {
        const double seconds = 0.9;
        var n = Samples(seconds);
        var samples = new float[n];
        var wind = new Noise(0x5A0CC);
        var front = new Biquad();
        double rumble = 0;
        for (int t = 0; t < n; t++)
        {
            double u = (double)t / n;
            if (t % 16 == 0) front.SetBandPass(200 + 1400 * u, 0.9, SampleRate);
            // The rumble rises from 70 Hz to 120 Hz at mid-sound and falls back to 70 Hz.
            rumble += TwoPi * (70 + 50 * Math.Sin(Math.PI * u)) / SampleRate;
            // The swell is a half-sine that reaches zero at u = 1/1.15 ≈ 0.87. Math.Min then holds
            // it at zero for the rest of the sound.
            double swell = Math.Sin(Math.PI * Math.Min(1, u * 1.15));
            samples[t] = (float)(swell * (Math.Sin(rumble) + 0.25 * Math.Sin(2 * rumble) + 0.7 * front.Process(wind.Next())));
        }

        Fade(samples, 0.004, 0.08);
        Normalize(samples, 0.8f);
        return samples;
    }

    public float[] ShieldUp() =>
        Render(0.45f, 0.15, new Note(Wave.Chime, C6, 0, 0.06, 0.8f), new Note(Wave.Chime, E6, 0.05, 0.06, 0.8f), new Note(Wave.Chime, G6, 0.10, 0.06, 0.8f), new Note(Wave.Chime, C7, 0.15, 0.25, 0.7f, 0.01));

    public float[] ShieldBlock() =>
        Render(0.55f, 0.3, new Note(Wave.Chime, A6, 0, 0.04), new Note(Wave.Chime, 2637.02, 0, 0.04, 0.5f));

    public float[] BoltZap()
    {
        const double seconds = 0.6;
        var n = Samples(seconds);
        var samples = new float[n];
        var crackle = new Noise(0x2A9);
        var arc = Biquad.BandPass(4500, 0.8, SampleRate);
        double saw = 0;
        double fork = 0;
        for (int t = 0; t < n; t++)
        {
            double time = (double)t / SampleRate;
            // Every 220 samples a new random offset of up to ±25 Hz is picked for the 110 Hz buzz.
            // The crackle generator also feeds the sizzle test and the arc input, so the order of
            // these calls decides the output.
            if (t % 220 == 0) fork = crackle.Next() * 25.0;
            saw += TwoPi * (110 + fork) / SampleRate;
            double buzz = 0;
            // Odd harmonics 1, 3, 5 and 7 at 1/h amplitude.
            for (int h = 1; h <= 7; h += 2) buzz += Math.Sin(h * saw) / h;
            double env = Math.Min(1, time / 0.01) * Math.Exp(-time / 0.25);
            // About 3 % of samples let the arc noise through at full level; the rest pass it at
            // 0.25.
            double sizzle = crackle.NextUnit() > 0.97 ? 1 : 0.25;
            samples[t] = (float)(env * (0.6 * buzz + sizzle * arc.Process(crackle.Next())));
        }

        Fade(samples, 0.002, 0.08);
        Normalize(samples, 0.7f);
        return samples;
    }

    public float[] Repair() =>
        Render(0.45f, 0.15, new Note(Wave.Sine, C5, 0, 0.07), new Note(Wave.Sine, E5, 0.07, 0.07), new Note(Wave.Sine, G5, 0.14, 0.07), new Note(Wave.Chime, C6, 0.21, 0.20));

    /// <summary>
    /// Four quiet square ticks with widening gaps (60, 70, 90 and 110 ms), then an A6 chime.
    /// </summary>
    public float[] ItemRoulette() =>
        Render(0.5f, 0.15, new Note(Wave.Square, E6, 0, 0.02, 0.35f), new Note(Wave.Square, E6, 0.06, 0.02, 0.35f), new Note(Wave.Square, E6, 0.13, 0.02, 0.35f), new Note(Wave.Square, E6, 0.22, 0.02, 0.35f), new Note(Wave.Chime, A6, 0.33, 0.18));

    // ------------------------------------------------------------------
    // Moteur d'enveloppe
    // ------------------------------------------------------------------

    private readonly struct Note
    {
        public readonly Wave Wave;
        public readonly double Frequency, Start, Duration, Vibrato;
        public readonly float Gain;

        /// <summary>
        /// Start and duration are in seconds, and release is added on top by Render. Gain is
        /// linear. Vibrato is the pitch swing as a fraction of the frequency, so 0 means none.
        /// </summary>
        public Note(Wave wave, double frequency, double start, double duration, float gain = 1f, double vibrato = 0)
        {
            Wave = wave;
            Frequency = frequency;
            Start = start;
            Duration = duration;
            Gain = gain;
            Vibrato = vibrato;
        }
    }

    private float[] Render(float peak, double release, params Note[] notes)
    {
        double tail = 0;
        // The buffer must hold the latest note end plus its release. With no notes, tail is 0 and
        // the result is a single silent sample.
        foreach (var note in notes) tail = Math.Max(tail, note.Start + note.Duration + release);
        // The extra sample covers rounding, since Samples(start) + Samples(duration + release) can
        // exceed Samples(tail) by one.
        var samples = new float[Samples(tail) + 1];
        foreach (var note in notes)
        {
            int at = Samples(note.Start);
            int count = Samples(note.Duration + release);
            for (int k = 0; k < count && at + k < samples.Length; k++)
            {
                double time = (double)k / SampleRate;
                double attack = Math.Min(1, time / 0.004);
                // Chimes fall from 1.0 to 0.45 with a 60 ms time constant. Other waves fall from
                // 1.0 to 0.7 with a 50 ms time constant.
                double body = note.Wave == Wave.Chime ? 0.45 + 0.55 * Math.Exp(-time / 0.06) : 0.7 + 0.3 * Math.Exp(-time / 0.05);
                // After the note's duration, an exponential with a release/4 time constant is
                // multiplied by a linear ramp. The ramp hits zero exactly release seconds later.
                // Example with release 0.1 and 0.05 s past the end: exp(-2) × 0.5 ≈ 0.068.
                double fade = time > note.Duration ? Math.Exp(-(time - note.Duration) / (release / 4)) * (1 - (time - note.Duration) / release) : 1;
                double phase = TwoPi * note.Frequency * time;
                // The added phase is Vibrato × f / 6 × sin(2π·6·τ). Its derivative gives a
                // frequency swing of ±Vibrato × f at 6 Hz.
                if (note.Vibrato > 0 && time > 0.08) phase += note.Vibrato * note.Frequency / 6 * Math.Sin(TwoPi * 6 * (time - 0.08));
                // Overlapping notes add together. Normalize then brings the summed peak to the
                // requested level.
                samples[at + k] += (float)(note.Gain * attack * body * fade * Oscillator(note.Wave, phase, note.Frequency));
            }
        }

        // The fade-out lasts no longer than 30 ms and never exceeds the release time.
        Fade(samples, 0.002, Math.Min(0.03, release));
        Normalize(samples, peak);
        return samples;
    }

    /// <summary>Bandes limitées (peigne d'harmoniques) : les ondes ne moirent pas au-delà de Nyquist.</summary>
    private double Oscillator(Wave wave, double phase, double frequency)
    {
        // Harmonics at or above 0.45 × SampleRate are left out.
        double nyquist = 0.45 * SampleRate;
        switch (wave)
        {
            case Wave.Square:
                double square = 0;
                // Odd harmonics up to the 9th, at 1/h^1.3 amplitude. Example: E6 at 8000 Hz has a
                // 3600 Hz limit, and its third harmonic (3955 Hz) is already over it. Only the
                // fundamental is left.
                for (int h = 1; h <= 9 && h * frequency < nyquist; h += 2) square += Math.Sin(h * phase) / Math.Pow(h, 1.3);
                return square;
            case Wave.Chime:
                double chime = Math.Sin(phase);
                if (2 * frequency < nyquist) chime += 0.35 * Math.Sin(2 * phase);
                if (3 * frequency < nyquist) chime += 0.15 * Math.Sin(3 * phase);
                return chime;
            default:
                return Math.Sin(phase);
        }
    }

    /// <summary>
    /// Rounds to the nearest sample, so 0.9 s at 44100 Hz gives 39690 samples.
    /// </summary>
    private int Samples(double seconds) => (int)Math.Round(seconds * SampleRate);
    /// <summary>
    /// Taking hertz × sample modulo SampleRate, with the product in long, keeps the angle within
    /// one turn. At sample = SampleRate it comes back to exactly 0, which makes loops seamless.
    /// </summary>
    private double Phase(int hertz, int sample) => TwoPi * ((long)hertz * sample % SampleRate) / SampleRate;
    /// <summary>
    /// Smoothstep: maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends, for t in [0,
    /// 1].
    /// </summary>
    private static double Smooth(double t) => t * t * (3 - 2 * t);

    // ------------------------------------------------------------------
    // Bruit, filtres, boucles
    // ------------------------------------------------------------------

    private struct Noise
    {
        /// <summary>
        /// Noise is a mutable struct, so a copy continues the sequence on its own, separately from
        /// the original.
        /// </summary>
        private uint _state;

        /// <summary>
        /// A xorshift state of zero stays zero forever, so a seed of 0 is replaced by a nonzero
        /// constant.
        /// </summary>
        public Noise(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

        /// <summary>Bruit blanc : LFSR Xorshift32 dans [-1, 1].</summary>
        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // The top 24 bits are scaled by 2^-23 to give [0, 2), and then shifted to [-1, 1 -
            // 2^-23].
            return (_state >> 8) * (1f / (1 << 23)) - 1f;
        }

        /// <summary>
        /// Maps Next into the range [0, 1).
        /// </summary>
        public double NextUnit() => (Next() + 1.0) * 0.5;
    }

    /// <summary>Biquad RBJ (transposed direct form II).</summary>
    private sealed class Biquad
    {
        /// <summary>
        /// Coefficients are already divided by a0 = 1 + alpha, so Process needs no division.
        /// </summary>
        private double _b0, _b1, _b2, _a1, _a2;
        private double _x1, _x2, _y1, _y2;

        public static Biquad LowPass(double cutoff, double q, int sampleRate)
        {
            var filter = new Biquad();
            filter.SetLowPass(cutoff, q, sampleRate);
            return filter;
        }

        /// <summary>
        /// Low-pass from the RBJ cookbook. b2 equals b0, and b1 is twice b0.
        /// </summary>
        public void SetLowPass(double cutoff, double q, int sampleRate)
        {
            var (w0, alpha) = Prepare(cutoff, q, sampleRate);
            double cosine = Math.Cos(w0);
            double c = 1 + alpha;
            _b0 = (1 - cosine) * 0.5 / c;
            _b1 = (1 - cosine) / c;
            _b2 = _b0;
            _a1 = -2 * cosine / c;
            _a2 = (1 - alpha) / c;
        }

        public static Biquad BandPass(double center, double q, int sampleRate)
        {
            var filter = new Biquad();
            filter.SetBandPass(center, q, sampleRate);
            return filter;
        }

        /// <summary>
        /// Band-pass with 0 dB peak gain: b0 = alpha and b2 = -alpha, so a sine at the centre
        /// frequency comes out at about its input level.
        /// </summary>
        public void SetBandPass(double center, double q, int sampleRate)
        {
            var (w0, alpha) = Prepare(center, q, sampleRate);
            double c = 1 + alpha;
            _b0 = alpha / c;
            _b1 = 0;
            _b2 = -alpha / c;
            _a1 = -2 * Math.Cos(w0) / c;
            _a2 = (1 - alpha) / c;
        }

        private static (double, double) Prepare(double frequency, double q, int sampleRate)
        {
            // The frequency is clamped to 0.45 × SampleRate so w0 stays below π. Alpha then sets
            // the bandwidth from q.
            double w0 = TwoPi * Math.Min(frequency, 0.45 * sampleRate) / sampleRate;
            return (w0, Math.Sin(w0) / (2 * q));
        }

        /// <summary>
        /// Evaluates y = b0·x + b1·x1 + b2·x2 − a1·y1 − a2·y2, then shifts the last two inputs and
        /// outputs. Changing coefficients does not clear this history.
        /// </summary>
        public float Process(float x)
        {
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = y;
            return (float)y;
        }
    }

    /// <summary>
    /// Boucle sans couture audible : la queue est fondue vers la tête. Comme le fondu est en sin²+cos²,
    /// la somme vaut 1 partout : aucune chute de puissance, donc pas de battement d'amplitude dans la boucle.
    /// </summary>
    internal static float[] CrossfadeLoop(float[] source, int length, int fade)
    {
        // Needs fade extra samples after length to blend into the head. With fade 0 the result is
        // a plain copy.
        if (source.Length < length + fade) throw new ArgumentException("Il faut length + fade échantillons.", nameof(source));
        var loop = new float[length];
        Array.Copy(source, loop, length);
        for (int t = 0; t < fade; t++)
        {
            double turn = Math.PI / 2 * t / fade;
            // At t = 0 the sample is source[length], which directly follows loop[length − 1] =
            // source[length − 1] in the original signal, so the wrap has no jump. By t = fade − 1
            // the sample is almost purely the head.
            loop[t] = (float)(source[t] * Math.Sin(turn) + source[length + t] * Math.Cos(turn));
        }

        return loop;
    }

    /// <summary>Bruit continu filtré, bouclé sans couture.</summary>
    private static float[] LoopedNoise(int length, int fade, uint seed, Biquad filter) =>
        LoopedNoise(length, fade, seed, filter.Process);

    private static float[] LoopedNoise(int length, int fade, uint seed, Func<float, float> filter)
    {
        var noise = new Noise(seed);
        // The first 512 filtered samples are thrown away, so the loop does not begin with the
        // filter's start-up transient.
        for (int warm = 0; warm < 512; warm++) filter(noise.Next());
        var raw = new float[length + fade];
        for (int t = 0; t < raw.Length; t++) raw[t] = filter(noise.Next());
        var loop = CrossfadeLoop(raw, length, fade);
        Normalize(loop, 1f);
        return loop;
    }

    /// <summary>Saturation tanh symétrique, normalisée au maximum de l'entrée.</summary>
    private static void SoftClip(float[] data, double drive)
    {
        // Dividing by the array's maximum sends the tanh input into [-drive, drive]. The scale
        // 1/tanh(drive) brings that peak back to ±1. With drive 1.3, tanh(1.3) ≈ 0.862 and scale ≈
        // 1.16.
        double scale = 1.0 / Math.Tanh(drive);
        float max = 0f;
        foreach (var v in data) max = Math.Max(max, Math.Abs(v));
        if (max <= 0f) return;
        for (int t = 0; t < data.Length; t++)
            data[t] = (float)(Math.Tanh(drive * data[t] / max) * scale);
    }

    private static void Normalize(float[] data, float peak)
    {
        float max = 0f;
        foreach (var v in data) max = Math.Max(max, Math.Abs(v));
        // Near-silent arrays are left as they are instead of being multiplied by a huge gain.
        if (max < 1e-6f) return;
        float gain = peak / max;
        // Normalize can both boost and cut the level. The final clamp keeps every sample within
        // [-1, 1].
        for (int t = 0; t < data.Length; t++) data[t] = Math.Max(-1f, Math.Min(1f, data[t] * gain));
    }

    private void Fade(float[] data, double fadeIn, double fadeOut)
    {
        // Both ramp lengths are limited to the array length. A length that rounds to 0 samples
        // skips its loop, so there is no division by zero.
        int begin = Math.Min(data.Length, Samples(fadeIn));
        int end = Math.Min(data.Length, Samples(fadeOut));
        for (int t = 0; t < begin; t++) data[t] *= (float)t / begin;
        // Linear fade-out from the end: the last sample is multiplied by 0, and the sample end − 1
        // places before it by (end − 1)/end.
        for (int t = 0; t < end; t++) data[data.Length - 1 - t] *= (float)t / end;
    }

    /// <summary>
    /// Selects the Oscillator branch. Chime also picks the faster-decaying body curve in Render.
    /// </summary>
    private enum Wave { Sine, Square, Chime }
}
