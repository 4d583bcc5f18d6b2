namespace Cafe.Agent.Core.Shell;

/// <summary>
/// Synthesized chime, generated rather than shipped as a wav file so the agent needs no asset to copy or find at runtime. Pure sample
/// generation.
/// </summary>
public static class ChimeSound
{
    public const int SampleRate = 22050;

    /// <summary>The chime as a WAV byte stream; <c>urgent</c> gives three quick high beeps instead of a two-tone falling chime.</summary>
    public static byte[] Wave(bool urgent)
    {
        (double pitch, double seconds)[] segments = urgent
            ? [(1320, 0.12), (0, 0.06), (1320, 0.12), (0, 0.06), (1320, 0.16)]
            : [(988, 0.22), (740, 0.38)];
        var samples = new List<short>();
        foreach (var (pitch, seconds) in segments)
        {
            // The count is truncated, so 0.22 s at 22050 Hz gives 4851 samples.
            var count = (int)(SampleRate * seconds);
            for (var i = 0; i < count; i++)
            {
                // Pitch 0 marks a silent gap between the urgent beeps.
                if (pitch is 0)
                {
                    samples.Add(0);
                    continue;
                }
                var t = i / (double)SampleRate;
                // A 5 ms linear attack avoids a click at the start, and a linear decay to zero
                // over the segment avoids one at the end.
                var envelope = Math.Min(1, t / 0.005) * (1 - i / (double)count);
                // Scaled to 60% of full 16-bit range for headroom.
                samples.Add((short)(Math.Sin(2 * Math.PI * pitch * t) * envelope * 0.6 * 32767));
            }
        }
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        var data = samples.Count * 2;
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus the sample data.
        w.Write(36 + data);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(SampleRate);
        // The byte rate is SampleRate × 2, since each mono 16-bit frame is 2 bytes; 2 is also the
        // block align written next.
        w.Write(SampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(data);
        // BinaryWriter writes little-endian, as WAV requires.
        foreach (var sample in samples) w.Write(sample);
        w.Flush();
        return stream.ToArray();
    }
}
