namespace HikariDenwaSimulator;

/// <summary>Synthesis of the Japanese ringback tone (呼出音): 400 Hz modulated by 16 Hz, 1 s on, 2 s off.</summary>
public static class NttRingbackTone
{
    /// <summary>Carrier frequency in hertz</summary>
    public const double FrequencyHz = 400.0;

    /// <summary>Modulating frequency in hertz</summary>
    public const double ModulationHz = 16.0;

    /// <summary>Tone on-time in milliseconds</summary>
    public const int OnMilliseconds = 1000;

    /// <summary>Tone off-time in milliseconds</summary>
    public const int OffMilliseconds = 2000;

    /// <summary>Cycle length in milliseconds (on + off)</summary>
    public const int CycleMilliseconds = OnMilliseconds + OffMilliseconds;

    private const int FadeMilliseconds = 10;

    /// <summary>Modulation depth: the envelope swings between 1 - depth and 1.</summary>
    private const double ModulationDepth = 0.8;

    /// <summary>
    /// Builds one on/off cycle of the tone as a raw PCM buffer at the given sample rate. At 8000 Hz
    /// this gives 24000 samples, the first 8000 carrying the tone and the rest silence.
    /// </summary>
    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        int totalSamples = sampleRate * CycleMilliseconds / 1000;
        int onSamples = sampleRate * OnMilliseconds / 1000;
        int fadeSamples = sampleRate * FadeMilliseconds / 1000;

        var buffer = new short[totalSamples];
        for (int i = 0; i < onSamples; i++)
        {
            // Linear ramps at both ends of the burst avoid clicks.
            double fade = 1.0;
            if (i < fadeSamples)
            {
                fade = (double)i / fadeSamples;
            }
            else if (i >= onSamples - fadeSamples)
            {
                fade = (double)(onSamples - i) / fadeSamples;
            }

            // Amplitude modulation: the 16 Hz envelope runs from 1 - depth up to 1, so the peak
            // never exceeds peakAmplitude.
            double modulation = 1.0 - ModulationDepth * (1.0 - Math.Cos(2 * Math.PI * ModulationHz * i / sampleRate)) / 2.0;
            double theta = 2 * Math.PI * FrequencyHz * i / sampleRate;
            buffer[i] = (short)(Math.Sin(theta) * peakAmplitude * modulation * fade);
        }

        return buffer;
    }
}
