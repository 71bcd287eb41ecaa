/*
 * Turns 16-bit PCM into 512-sample frames, runs each frame through an ONNX voice model with
 * recurrent state and a 64-sample context carried between frames, and tracks speech with two
 * thresholds. TryCreate loads the model from an embedded resource and returns null on any failure,
 * so callers can use another detector. Process accepts chunks of any size: leftover samples stay
 * buffered for the next call. Reset clears all carried state between utterances.
 */
using System.Buffers;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AlveNix.Core.Voice;

/// <summary>Frame-by-frame voice activity detector backed by Silero VAD v5 on ONNX Runtime.</summary>
public sealed class SileroVoiceActivityDetector : IVoiceActivityDetector, IDisposable
{
    /// <summary>
    /// At 16 kHz one 512-sample frame lasts 32 ms.
    /// </summary>
    private const int SampleRate = 16_000;
    private const int FrameSamples = 512;
    private const int ContextSamples = 64;
    /// <summary>
    /// Hysteresis: starting speech needs a probability above 0.5, staying in speech only above
    /// 0.35, so 0.4 continues speech but cannot start it.
    /// </summary>
    private const double StartThreshold = 0.5;
    private const double ContinueThreshold = 0.35;

    private readonly InferenceSession _session;
    /// <summary>
    /// True when the model's "sr" input is rank 0, which decides the sample-rate tensor's shape.
    /// </summary>
    private readonly bool _scalarSampleRate;
    /// <summary>
    /// Recurrent state of shape [2, 1, 128] (256 floats), fed to the model and replaced by its
    /// output on every frame.
    /// </summary>
    private readonly float[] _state = new float[2 * 1 * 128];
    private readonly float[] _context = new float[ContextSamples];
    private readonly float[] _frameBuffer = new float[FrameSamples];
    private int _buffered;
    private bool _inSpeech;
    private bool _speechDetected;
    private long _totalFrames;
    /// <summary>
    /// Counts only after the first speech frame, and any speech frame resets it to zero.
    /// </summary>
    private long _trailingSilenceFrames;
    private double _lastProbability;

    public string Name => "silero";

    private SileroVoiceActivityDetector(InferenceSession session, bool scalarSampleRate)
        => (_session, _scalarSampleRate) = (session, scalarSampleRate);

    public static SileroVoiceActivityDetector? TryCreate(Action<string>? logWarning = null)
    {
        try
        {
            using var stream = typeof(SileroVoiceActivityDetector).Assembly.GetManifestResourceStream(
                "AlveNix.Core.Voice.Assets.silero_vad.onnx");
            if (stream is null)
            {
                logWarning?.Invoke("Silero VAD resource missing from Core assembly.");
                return null;
            }

            // The model is read fully into memory because the session is built from a byte array.
            using var model = new MemoryStream((int)stream.Length);
            stream.CopyTo(model);
            using var options = WakeWordDetector.LowPowerOptions();
            var session = new InferenceSession(model.ToArray(), options);
            var scalarSr = session.InputMetadata.TryGetValue("sr", out var sr) && sr.Dimensions.Length == 0;
            // Without both "input" and "state" inputs the session is disposed and null returned.
            if (!session.InputMetadata.ContainsKey("input") || !session.InputMetadata.ContainsKey("state"))
            {
                logWarning?.Invoke("Silero VAD model has an unexpected input signature; using energy fallback.");
                session.Dispose();
                return null;
            }

            return new SileroVoiceActivityDetector(session, scalarSr);
        }
        catch (Exception ex)
        {
            logWarning?.Invoke($"Silero VAD unavailable ({ex.GetType().Name}: {ex.Message}); using energy fallback.");
            return null;
        }
    }

    /// <summary>
    /// The frame buffer is not cleared; setting _buffered to zero means its old samples are
    /// overwritten before use.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_state);
        Array.Clear(_context);
        _buffered = 0;
        _inSpeech = false;
        _speechDetected = false;
        _totalFrames = 0;
        _trailingSilenceFrames = 0;
        _lastProbability = 0;
    }

    public VadSnapshot Process(ReadOnlySpan<short> pcm)
    {
        foreach (var sample in pcm)
        {
            // Scales shorts into [-1, 1): -32768 becomes -1.0.
            _frameBuffer[_buffered++] = sample / 32768f;
            if (_buffered != FrameSamples) continue;
            RunFrame();
            _buffered = 0;
        }
        return Snapshot();
    }

    private void RunFrame()
    {
        // Model input is 64 context samples followed by the 512 new ones, 576 in all.
        var input = new float[ContextSamples + FrameSamples];
        _context.CopyTo(input, 0);
        _frameBuffer.CopyTo(input, ContextSamples);

        // The state is passed as a clone, so the tensor does not share _state's array.
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, input.Length])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>((float[])_state.Clone(), [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { SampleRate }, _scalarSampleRate ? [] : [1])),
        };

        using var results = _session.Run(inputs);
        foreach (var value in results)
        {
            if (value.Name == "output")
                _lastProbability = value.AsEnumerable<float>().First();
            else if (value.Name is "stateN" or "state")
                value.AsEnumerable<float>().ToArray().CopyTo(_state, 0);
        }

        // Next context is the final 64 samples of the model input.
        Array.Copy(input, input.Length - ContextSamples, _context, 0, ContextSamples);
        // The threshold depends on the previous frame's decision.
        var speech = _lastProbability > (_inSpeech ? ContinueThreshold : StartThreshold);
        _inSpeech = speech;
        _totalFrames++;
        if (speech)
        {
            _speechDetected = true;
            _trailingSilenceFrames = 0;
        }
        else if (_speechDetected)
        {
            _trailingSilenceFrames++;
        }
    }

    /// <summary>
    /// Durations come from frame counts: 10 trailing silent frames give 10 × 512 / 16000 = 0.32 s.
    /// </summary>
    private VadSnapshot Snapshot() => new(
        _speechDetected,
        TimeSpan.FromSeconds(_trailingSilenceFrames * (double)FrameSamples / SampleRate),
        TimeSpan.FromSeconds(_totalFrames * (double)FrameSamples / SampleRate),
        _lastProbability);

    public void Dispose() => _session.Dispose();
}
