/*
 * Turns a stream of 16 kHz mono PCM into wake-word scores by running three ONNX sessions in
 * sequence. Process gathers samples into whole 1280-sample chunks, carries any tail into the next
 * call, and keeps a bounded raw history. Each time the held count reaches a multiple of 1280, the
 * melspectrogram model turns the recent audio into rows appended to a mel history. One 76-row
 * slice per chunk goes through the embedding model into a feature history, and once enough
 * embeddings exist the classifier scores the newest window of them. All three histories are
 * trimmed from the front, Reset restores the seeded starting state, and the class has no locking
 * of its own.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AlveNix.Core.Voice;

/// <summary>
/// "hey_astra" wake detector built on the openWakeWord ONNX chain. Raw PCM becomes
/// log-mel frames. Each 76-frame mel window goes through the embedding model, and
/// each window of embeddings goes through the trained classifier.
/// Emits one raw [0,1] score per complete 1280-sample chunk.
/// </summary>
public sealed class WakeWordDetector : IDisposable
{
    /// <summary>One classifier score covers 1280 mono 16 kHz samples (80 ms hop).</summary>
    public const int ChunkSamples = 1280;

    /// <summary>
    /// Count of earlier raw samples placed before each chunk's audio in AppendMelFrames, when that
    /// much history exists.
    /// </summary>
    private const int MelLookbackSamples = 480;
    private const int MelBands = 32;
    private const int MelBufferMaxRows = 970; // about 10 s of mel history
    /// <summary>
    /// Length of each embedding row; Score copies exactly this many values per row, so it has to
    /// match the embedding model's output size.
    /// </summary>
    private const int EmbeddingDim = 96;
    /// <summary>
    /// Each embedding reads this many consecutive mel rows; it is also the count of ones-rows
    /// seeded, so the very first chunk already has a full window.
    /// </summary>
    private const int EmbeddingWindowMelRows = 76;
    /// <summary>
    /// Mel-row offset between the windows of consecutive chunks when one call completes several
    /// chunks.
    /// </summary>
    private const int EmbeddingStrideMelRows = 8; // raw_hop_size_in_ms 80 / 10
    /// <summary>Number of embedding rows kept for classifier scoring.</summary>
    private const int FeatureBufferMaxRows = 120;
    /// <summary>10 s of raw 16 kHz audio.</summary>
    private const int RawBufferMaxSamples = 16000 * 10;

    /// <summary>
    /// For each chunk the three sessions run in this order; the instance owns them and Dispose
    /// releases them.
    /// </summary>
    private readonly InferenceSession _melspec;
    private readonly InferenceSession _embedding;
    private readonly InferenceSession _classifier;
    private readonly string _melspecInput;
    private readonly string _embeddingInput;
    private readonly string _classifierInput;
    /// <summary>
    /// Number of embedding rows the classifier takes per score.
    /// </summary>
    private readonly int _classifierWindow;

    private readonly List<short> _rawBuffer = new(RawBufferMaxSamples);
    private readonly List<float[]> _melBuffer = [];
    private readonly List<float[]> _featureBuffer = [];
    /// <summary>
    /// Samples counted toward the current set of chunks; it is zeroed after every scoring pass, so
    /// between calls it stays below 1280.
    /// </summary>
    private int _accumulatedSamples;
    /// <summary>
    /// Embeddings produced since construction or Reset; scoring waits until this reaches the
    /// classifier window.
    /// </summary>
    private int _realEmbeddings;
    /// <summary>
    /// Tail samples that didn't complete a chunk; they are placed first on the next call.
    /// </summary>
    private short[] _remainder = [];

    private WakeWordDetector(InferenceSession melspec, InferenceSession embedding, InferenceSession classifier)
    {
        _melspec = melspec;
        _embedding = embedding;
        _classifier = classifier;
        _melspecInput = melspec.InputMetadata.Keys.First();
        _embeddingInput = embedding.InputMetadata.Keys.First();
        _classifierInput = classifier.InputMetadata.Keys.First();

        var wanted = classifier.InputMetadata.Values.First().Dimensions;
        // A dimension that isn't positive, such as a dynamic size, falls back to a 16-row window.
        _classifierWindow = wanted.Length >= 2 && wanted[1] > 0 ? wanted[1] : 16;

        // Seed the mel buffer with 76 rows of ones, as openWakeWord does.
        for (int i = 0; i < EmbeddingWindowMelRows; i++)
        {
            var row = new float[MelBands];
            Array.Fill(row, 1f);
            _melBuffer.Add(row);
        }
    }

    /// <summary>
    /// Builds the detector from the embedded chain, optionally replacing the bundled
    /// classifier with the given model stream.
    /// </summary>
    public static WakeWordDetector? TryCreate(Stream? classifierModel = null,
        Action<string>? logWarning = null)
    {
        // Declared outside the try so the catch can dispose whichever sessions loaded before a
        // failure.
        InferenceSession? melspec = null, embedding = null, classifier = null;
        try
        {
            melspec = LoadEmbedded("melspectrogram.onnx");
            embedding = LoadEmbedded("embedding_model.onnx");
            // A supplied stream is read to its end into memory and replaces the bundled
            // classifier; this method does not dispose it.
            classifier = classifierModel != null
                ? CreateWithLowPower(ReadAll(classifierModel))
                : LoadEmbedded("hey_astra.onnx");
            return new WakeWordDetector(melspec, embedding, classifier);
        }
        catch (Exception ex)
        {
            // Any load or construction failure yields null instead of an exception.
            logWarning?.Invoke($"Wake-word chain unavailable: {ex.Message}");
            melspec?.Dispose();
            embedding?.Dispose();
            classifier?.Dispose();
            return null;
        }
    }

    /// <summary>Feed 16 kHz mono PCM; returns a score per classifier window produced.</summary>
    public IReadOnlyList<float> Process(ReadOnlySpan<short> samples)
    {
        // Samples left over from the previous call come first.
        short[] buffer;
        if (_remainder.Length != 0)
        {
            buffer = new short[_remainder.Length + samples.Length];
            _remainder.CopyTo(buffer, 0);
            samples.CopyTo(buffer.AsSpan(_remainder.Length));
            _remainder = [];
        }
        else
        {
            buffer = samples.ToArray();
        }

        // Example: with 512 already counted and 1024 new samples the total is 1536, the remainder
        // is 256, so 768 samples are buffered, the count becomes 1280 and 256 samples wait for the
        // next call.
        if (_accumulatedSamples + buffer.Length >= ChunkSamples)
        {
            int remainder = (_accumulatedSamples + buffer.Length) % ChunkSamples;
            if (remainder != 0)
            {
                BufferRaw(buffer.AsSpan(0, buffer.Length - remainder));
                _accumulatedSamples += buffer.Length - remainder;
                _remainder = buffer.AsSpan(buffer.Length - remainder).ToArray();
            }
            else
            {
                BufferRaw(buffer);
                _accumulatedSamples += buffer.Length;
            }
        }
        else
        {
            _accumulatedSamples += buffer.Length;
            BufferRaw(buffer);
        }

        var scores = new List<float>();
        // True only when whole chunks are complete; in the example above the count of 1280
        // triggers one pass.
        if (_accumulatedSamples >= ChunkSamples && _accumulatedSamples % ChunkSamples == 0)
        {
            AppendMelFrames(_accumulatedSamples);
            // Walks chunks oldest first: with 2560 samples, i = 1 ends its window 8 mel rows
            // before the buffer end and i = 0 ends it at the buffer end, so each chunk gets its
            // own 76-row slice.
            for (int i = (_accumulatedSamples / ChunkSamples) - 1; i >= 0; i--)
            {
                int ndx = -EmbeddingStrideMelRows * i;
                int end = ndx == 0 ? _melBuffer.Count : _melBuffer.Count + ndx;
                int start = end - EmbeddingWindowMelRows;
                // Windows that would start before the mel history are skipped; the seeded rows
                // keep the first chunk's window in range.
                if (start >= 0)
                {
                    AppendEmbedding(start, end);
                    _realEmbeddings++;
                    // Scores appear only once a full classifier window of embeddings exists, which
                    // also keeps Score's first index non-negative.
                    if (_realEmbeddings >= _classifierWindow)
                        scores.Add(Score());
                }
            }
            _accumulatedSamples = 0;

            // Bounded classifier features — scoring reads recent windows only.
            if (_featureBuffer.Count > FeatureBufferMaxRows)
                _featureBuffer.RemoveRange(0, _featureBuffer.Count - FeatureBufferMaxRows);
        }
        // Empty when no chunk completed in this call, or while the classifier window is still
        // filling.
        return scores;
    }

    /// <summary>Clears all state back to a fresh detector.</summary>
    public void Reset()
    {
        _rawBuffer.Clear();
        _melBuffer.Clear();
        _featureBuffer.Clear();
        _remainder = [];
        _accumulatedSamples = 0;
        _realEmbeddings = 0;
        // Reseeding the 76 ones-rows matches the constructor, so the first chunk after a reset
        // scores the same way as after construction.
        for (int i = 0; i < EmbeddingWindowMelRows; i++)
        {
            var row = new float[MelBands];
            Array.Fill(row, 1f);
            _melBuffer.Add(row);
        }
    }

    public void Dispose()
    {
        _melspec.Dispose();
        _embedding.Dispose();
        _classifier.Dispose();
    }

    /// <summary>
    /// Appends first and then trims the oldest samples, so a single call longer than 10 s keeps
    /// only its newest samples.
    /// </summary>
    private void BufferRaw(ReadOnlySpan<short> samples)
    {
        foreach (short sample in samples)
            _rawBuffer.Add(sample);
        if (_rawBuffer.Count > RawBufferMaxSamples)
            _rawBuffer.RemoveRange(0, _rawBuffer.Count - RawBufferMaxSamples);
    }

    private void AppendMelFrames(int nSamples)
    {
        // openWakeWord feeds the trailing 480-sample lookback plus the chunk.
        int take = Math.Min(_rawBuffer.Count, nSamples + MelLookbackSamples);
        // Copies the newest take samples: 1760 (1280 plus 480) once history exists, but only 1280
        // for the very first chunk.
        var audio = new float[take];
        for (int i = 0; i < take; i++)
            audio[i] = _rawBuffer[_rawBuffer.Count - take + i];

        // Shape [1, take]; the short sample values are cast to float without scaling.
        var tensor = new DenseTensor<float>(audio, new[] { 1, take });
        using var outputs = _melspec.Run([NamedOnnxValue.CreateFromTensor(_melspecInput, tensor)]);
        float[] frames = outputs.First().AsEnumerable<float>().ToArray();

        // The output is read as flat row-major values, 32 per row; each value is divided by 10 and
        // shifted by 2 before it is stored.
        int rows = frames.Length / MelBands;
        for (int r = 0; r < rows; r++)
        {
            var row = new float[MelBands];
            for (int b = 0; b < MelBands; b++)
                row[b] = frames[r * MelBands + b] / 10f + 2f;
            _melBuffer.Add(row);
        }
        // Keeps only the newest 970 mel rows.
        if (_melBuffer.Count > MelBufferMaxRows)
            _melBuffer.RemoveRange(0, _melBuffer.Count - MelBufferMaxRows);
    }

    private void AppendEmbedding(int start, int end)
    {
        var window = new float[1 * EmbeddingWindowMelRows * MelBands];
        for (int r = 0; r < EmbeddingWindowMelRows; r++)
            for (int b = 0; b < MelBands; b++)
                window[r * MelBands + b] = _melBuffer[start + r][b];
        // Rows start through end-1 become a [1, 76, 32, 1] tensor.
        var tensor = new DenseTensor<float>(window,
            [1, EmbeddingWindowMelRows, MelBands, 1]);
        using var outputs = _embedding.Run([NamedOnnxValue.CreateFromTensor(_embeddingInput, tensor)]);
        // The whole flattened output becomes one feature row; Score reads its first 96 values.
        _featureBuffer.Add(outputs.First().AsEnumerable<float>().ToArray());
    }

    private float Score()
    {
        var window = new float[_classifierWindow * EmbeddingDim];
        // Takes the newest rows oldest first; with a window of 16 and 120 buffered rows, that is
        // rows 104 to 119.
        int first = _featureBuffer.Count - _classifierWindow;
        for (int f = 0; f < _classifierWindow; f++)
            for (int d = 0; d < EmbeddingDim; d++)
                window[f * EmbeddingDim + d] = _featureBuffer[first + f][d];
        var tensor = new DenseTensor<float>(window, [1, _classifierWindow, EmbeddingDim]);
        using var outputs = _classifier.Run([NamedOnnxValue.CreateFromTensor(_classifierInput, tensor)]);
        // Only the first output value is used as the score.
        return outputs.First().AsEnumerable<float>().First();
    }

    internal static SessionOptions LowPowerOptions()
    {
        // Single-threaded, non-spinning inference to keep CPU use low.
        var options = new SessionOptions
        {
            IntraOpNumThreads = 1,
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        // Disabling spinning means idle worker threads wait instead of busy-looping.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        return options;
    }

    private static InferenceSession LoadEmbedded(string fileName)
    {
        // A missing resource throws, which TryCreate turns into a null result.
        using var stream = typeof(WakeWordDetector).Assembly
            .GetManifestResourceStream($"AlveNix.Core.Voice.Assets.{fileName}")
            ?? throw new FileNotFoundException($"Embedded model missing: {fileName}");
        // The options are disposed when this method returns, after the session has been built from
        // them.
        using var options = LowPowerOptions();
        return new InferenceSession(ReadAll(stream), options);
    }

    private static InferenceSession CreateWithLowPower(byte[] model)
    {
        using var options = LowPowerOptions();
        return new InferenceSession(model, options);
    }

    /// <summary>
    /// Reads from the stream's current position to its end.
    /// </summary>
    private static byte[] ReadAll(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
