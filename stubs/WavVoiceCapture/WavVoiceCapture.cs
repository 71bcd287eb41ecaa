// Stands in for the microphone (MacVoiceCapture in 002_AlveNixDesktop/src/Services/MacServices.cs)
// on a machine that is not macOS: it plays a WAV file as the captured audio. The file is named by
// the ALVENIX_MIC_WAV environment variable (or given to the constructor). With no file named, it is
// a microphone that can't start: StartAsync throws as MacVoiceCapture does when the native start
// fails, and the voice code reports that as it does for an unavailable microphone.

using System.Buffers.Binary;
using System.Diagnostics;
using AlveNix.Core.Voice;

namespace AlveNix.Stubs;

/// <summary>
/// Every start plays the file from its beginning, as if the person said it again, and then
/// delivers silence, as a quiet room would, until the capture is stopped. Audio goes out as the
/// contract asks: 16 kHz mono signed 16-bit PCM in 480-sample (30 ms) frames, at the pace a
/// microphone delivers them, on a capture thread of its own.
/// </summary>
public sealed class WavVoiceCapture : IVoiceAudioCapture
{
    public const string FileVariable = "ALVENIX_MIC_WAV";

    private const int SampleRate = 16000;
    private const int FrameSamples = 480;
    private static readonly TimeSpan FrameDuration = TimeSpan.FromMilliseconds(30);

    private readonly string? _path;
    // The running session; a new start replaces it, as the one microphone has one listener.
    private CancellationTokenSource? _session;

    /// <param name="wavPath">The file to play; null reads <see cref="FileVariable"/>.</param>
    public WavVoiceCapture(string? wavPath = null)
    {
        var path = wavPath ?? Environment.GetEnvironmentVariable(FileVariable);
        _path = string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>A file asks no permission; whether it can be played shows when capture starts.</summary>
    public Task<bool> EnsurePermissionAsync() => Task.FromResult(true);

    public Task StartAsync(Action<ArraySegment<short>> onPcm, CancellationToken ct = default)
    {
        if (_path == null)
            throw new InvalidOperationException("The microphone could not be started.");
        // Read on every start, so a replaced file is heard on the next press.
        var speech = ReadMono16k(_path);

        var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref _session, session)?.Cancel();
        _ = Task.Run(() => PlayAsync(speech, onPcm, session.Token));
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Interlocked.Exchange(ref _session, null)?.Cancel();
        return Task.CompletedTask;
    }

    private static async Task PlayAsync(short[] speech, Action<ArraySegment<short>> onPcm, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            for (long frame = 0; !ct.IsCancellationRequested; frame++)
            {
                // Each frame goes out when a microphone would have filled it.
                var wait = TimeSpan.FromTicks(frame * FrameDuration.Ticks) - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, ct);

                var chunk = new short[FrameSamples];
                long start = frame * FrameSamples;
                if (start < speech.Length)
                    Array.Copy(speech, start, chunk, 0, Math.Min(FrameSamples, speech.Length - start));
                // As with the native callback, a failing handler does not end the capture.
                try { onPcm(new ArraySegment<short>(chunk)); }
                catch { }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The file's samples as 16 kHz mono: channels averaged, other rates resampled linearly.</summary>
    private static short[] ReadMono16k(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException($"The microphone could not be started: {path} can't be read ({ex.Message}).", ex);
        }

        var span = bytes.AsSpan();
        if (span.Length < 12 || !span[..4].SequenceEqual("RIFF"u8) || !span[8..12].SequenceEqual("WAVE"u8))
            throw NotPlayable(path);

        int channels = 0, rate = 0, bits = 0, format = 0;
        ReadOnlySpan<byte> data = default;
        for (int pos = 12; pos + 8 <= span.Length;)
        {
            var id = span.Slice(pos, 4);
            // Sizes past the end (a file written to a pipe) mean "up to the end".
            long size = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(pos + 4, 4)), span.Length - pos - 8);
            var body = span.Slice(pos + 8, (int)size);
            if (id.SequenceEqual("fmt "u8) && body.Length >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its GUID.
                if (format == 0xFFFE && body.Length >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                data = body;
                break;
            }
            // Chunks are padded to an even length.
            pos += 8 + (int)size + (int)(size & 1);
        }
        if (format != 1 || bits != 16 || channels < 1 || rate < 1 || data.IsEmpty)
            throw NotPlayable(path);

        int frames = data.Length / (2 * channels);
        var mono = new double[frames];
        for (int i = 0; i < frames; i++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(data.Slice((i * channels + c) * 2, 2));
            mono[i] = (double)sum / channels;
        }

        int count = (int)((long)frames * SampleRate / rate);
        var pcm = new short[count];
        for (int i = 0; i < count; i++)
        {
            double at = (double)i * rate / SampleRate;
            int i0 = (int)at;
            int i1 = Math.Min(i0 + 1, frames - 1);
            double value = mono[i0] + (mono[i1] - mono[i0]) * (at - i0);
            pcm[i] = (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);
        }
        return pcm;
    }

    private static InvalidOperationException NotPlayable(string path)
        => new($"The microphone could not be started: {path} is not a 16-bit PCM WAV file.");
}
