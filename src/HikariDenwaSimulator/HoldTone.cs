namespace HikariDenwaSimulator;

using System.Buffers;
using System.Threading.Channels;
using SIPSorceryMedia.Abstractions;

/// <summary>Synthesis of the hold tone's on/off cycle.</summary>
public static class HoldTone
{
    /// <summary>Hold tone frequency in hertz</summary>
    public const double FrequencyHz = 523.0;

    /// <summary>Tone on-time in milliseconds</summary>
    public const int OnMilliseconds = 300;

    /// <summary>Tone off-time in milliseconds</summary>
    public const int OffMilliseconds = 1200;

    /// <summary>Cycle length in milliseconds (on + off)</summary>
    public const int CycleMilliseconds = OnMilliseconds + OffMilliseconds;

    private const int FadeMilliseconds = 10;

    /// <summary>
    /// Builds one on/off cycle of the tone as a raw PCM buffer at the given sample rate.
    /// </summary>
    public static short[] BuildCycleSamples(int sampleRate, short peakAmplitude)
    {
        // At 8000 Hz this gives 12000 samples per cycle, 2400 on and 80 per fade. The rest stays
        // zero for the off-time.
        int totalSamples = sampleRate * CycleMilliseconds / 1000;
        int onSamples = sampleRate * OnMilliseconds / 1000;
        int fadeSamples = sampleRate * FadeMilliseconds / 1000;

        var buffer = new short[totalSamples];
        for (int i = 0; i < onSamples; i++)
        {
            // Linear 10 ms ramps at both ends of the burst avoid clicks from starting or stopping
            // mid-wave.
            double envelope = 1.0;
            if (i < fadeSamples)
            {
                envelope = (double)i / fadeSamples;
            }
            else if (i >= onSamples - fadeSamples)
            {
                envelope = (double)(onSamples - i) / fadeSamples;
            }

            double theta = 2 * Math.PI * FrequencyHz * i / sampleRate;
            // The envelope is at most 1, so for a non-negative peakAmplitude the product stays
            // within ±peakAmplitude and fits a short.
            buffer[i] = (short)(Math.Sin(theta) * peakAmplitude * envelope);
        }

        return buffer;
    }
}
