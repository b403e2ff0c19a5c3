using System;
using System.IO;
using System.Media;

namespace Dormetor.AgeVerification.Pos.Dialogs;

/// <summary>
/// Built-in sounds for the age gate's two outcomes - a 160 Hz square-wave buzzer as the fail
/// signal and a short two-tone chime on pass, both synthesized in memory.
/// </summary>
internal static class AgeGateSounds
{
    /// <summary>
    /// The WAV header below is written for 16-bit mono samples at this rate.
    /// </summary>
    private const int SampleRate = 22050;
    private const int MaxAmplitude = short.MaxValue;
    /// <summary>
    /// Lazy, so each sound is synthesized only the first time it is played.
    /// </summary>
    private static readonly Lazy<SoundPlayer> Buzzer = new(() => CreatePlayer(
        Tone(160, 0.18, square: true), Silence(0.07), Tone(160, 0.18, square: true), Silence(0.07), Tone(160, 0.30, square: true)));
    private static readonly Lazy<SoundPlayer> Chime = new(() => CreatePlayer(
        Tone(880, 0.09, square: false), Tone(1320, 0.16, square: false)));

    public static void PlayFailed()
    {
        Play(Buzzer);
    }

    public static void PlayPassed()
    {
        Play(Chime);
    }

    private static void Play(Lazy<SoundPlayer> player)
    {
        try
        {
            player.Value.Play();
        }
        catch (Exception)
        {
            // Sound is a best-effort attention cue, not part of the verification result - never throw into the caller.
        }
    }

    private static short[] Tone(double frequency, double seconds, bool square)
    {
        // For example, 0.18 s at 22050 Hz gives 3969 samples.
        var count = (int)(SampleRate * seconds);
        const int ramp = 110;
        var samples = new short[count];
        for (var i = 0; i < count; i++)
        {
            var sine = Math.Sin(2 * Math.PI * frequency * i / SampleRate);
            // The square wave is scaled to 0.35 and the sine to 0.5, because at the same peak a
            // square wave sounds much louder.
            var shape = square ? Math.Sign(sine) * 0.35 : sine * 0.5;
            // The 110-sample linear fade at both ends, about 5 ms, stops clicks at the start and
            // end of each tone.
            var envelope = Math.Min(1.0, (double)Math.Min(i, count - 1 - i) / ramp);
            samples[i] = (short)(shape * envelope * MaxAmplitude);
        }

        return samples;
    }

    private static short[] Silence(double seconds) => new short[(int)(SampleRate * seconds)];

    private static SoundPlayer CreatePlayer(params short[][] parts)
    {
        var sampleCount = 0;
        foreach (var part in parts)
        {
            sampleCount += part.Length;
        }

        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF".ToCharArray());
        // RIFF size is the 36 header bytes after this field plus 2 bytes per sample.
        writer.Write(36 + (sampleCount * 2));
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2); // byte rate
        writer.Write((short)2); // block align
        writer.Write((short)16); // bits per sample
        writer.Write("data".ToCharArray());
        writer.Write(sampleCount * 2);
        foreach (var part in parts)
        {
            foreach (var sample in part)
            {
                writer.Write(sample);
            }
        }

        // The stream is rewound so SoundPlayer reads it from the RIFF header.
        stream.Position = 0;
        var player = new SoundPlayer(stream);
        // Loading here keeps the first Play from waiting on parsing.
        player.Load();
        return player;
    }
}
