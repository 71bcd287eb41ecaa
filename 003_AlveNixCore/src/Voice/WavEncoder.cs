/*
 * Builds a complete WAV file in memory: a fixed 44-byte header for 16 kHz mono 16-bit PCM,
 * followed by the samples.
 */
namespace AlveNix.Core.Voice;

/// <summary>
/// Wraps raw 16 kHz mono 16-bit PCM in a canonical 44-byte RIFF/WAVE header.
/// </summary>
public static class WavEncoder
{
    private const int SampleRate = 16_000;
    private const short Channels = 1;
    private const short BitsPerSample = 16;

    public static byte[] Encode(ReadOnlySpan<short> pcm)
    {
        // Example: 16,000 samples give 32,000 data bytes and a 32,044-byte file.
        int dataSize = pcm.Length * sizeof(short);
        var file = new byte[44 + dataSize];
        var w = file.AsSpan();

        "RIFF"u8.CopyTo(w);
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        BitConverter.TryWriteBytes(w[4..], 36 + dataSize);
        "WAVE"u8.CopyTo(w[8..]);
        "fmt "u8.CopyTo(w[12..]);
        BitConverter.TryWriteBytes(w[16..], 16);                    // fmt chunk size
        BitConverter.TryWriteBytes(w[20..], (short)1);              // PCM
        BitConverter.TryWriteBytes(w[22..], Channels);
        BitConverter.TryWriteBytes(w[24..], SampleRate);
        // Gives a byte rate of 32,000 per second and, on the next line, a block align of 2.
        BitConverter.TryWriteBytes(w[28..], SampleRate * Channels * BitsPerSample / 8);
        BitConverter.TryWriteBytes(w[32..], (short)(Channels * BitsPerSample / 8));
        BitConverter.TryWriteBytes(w[34..], BitsPerSample);
        "data"u8.CopyTo(w[36..]);
        BitConverter.TryWriteBytes(w[40..], dataSize);

        // Each sample takes two bytes, starting right after the 44-byte header.
        for (var i = 0; i < pcm.Length; i++)
            BitConverter.TryWriteBytes(w[(44 + i * sizeof(short))..], pcm[i]);

        return file;
    }
}
