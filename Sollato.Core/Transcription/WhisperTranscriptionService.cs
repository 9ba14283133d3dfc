/*
 * Transcribes a media file by first converting its audio to a temporary 16 kHz, 16-bit mono WAV
 * with Media Foundation, then running a Whisper model over it with automatic language detection
 * and a fixed prompt of business terms. Each recognized segment is trimmed and added to the
 * Transcript that is returned. The model is loaded, and the temporary file is created and deleted,
 * on every call.
 */
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using Whisper.net;

namespace Sollato.Core.Transcription;

public sealed class WhisperTranscriptionService : ITranscriptionService
{
    private const string DefaultPrompt = "本日の会議では、見積、契約、経費、請求、瑕疵担保責任、源泉徴収、按分計算、稟議書、与信枠、原価計算、棚卸資産、減価償却、守秘義務、再委託について話し合います。";

    private readonly string _modelPath;
    private readonly int _threads;
    private readonly ILogger<WhisperTranscriptionService> _logger;

    public WhisperTranscriptionService(string modelPath, ILogger<WhisperTranscriptionService> logger, int? threads = null)
    {
        _modelPath = modelPath;
        // The default uses half the logical processors but at least one: 8 gives 4, and 1 gives 1.
        _threads = threads ?? Math.Max(1, Environment.ProcessorCount / 2);
        _logger = logger;
    }

    public async Task<Transcript> TranscribeAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // Checked first, so a missing model fails before any conversion work.
        if (!File.Exists(_modelPath))
            throw new FileNotFoundException("Whisperモデルが見つかりません: " + _modelPath, _modelPath);

        // 元のファイル(動画含む)から音声だけを16kHz/モノラル/PCM16のWAVに変換してから処理する
        var tempWavPath = Path.Combine(Path.GetTempPath(), $"Sollato_transcribe_{Guid.NewGuid():N}.wav");
        try
        {
            // The GUID in the file name keeps concurrent calls from different workers from sharing
            // a temporary file.
            ExtractMonoPcm16k(sourcePath, tempWavPath);

            using var whisperFactory = WhisperFactory.FromPath(_modelPath);
            using var processor = whisperFactory.CreateBuilder()
                .WithLanguage("auto")
                .WithThreads(_threads)
                .WithPrompt(DefaultPrompt)
                .WithCarryInitialPrompt(true)
                .Build();

            var transcript = new Transcript();

            await using var wavStream = File.OpenRead(tempWavPath);
            // Cancellation is passed into the processing loop, and the finally block still removes
            // the WAV.
            await foreach (var segment in processor.ProcessAsync(wavStream, cancellationToken))
            {
                transcript.AddSegment(segment.Start, segment.End, segment.Text.Trim());
            }

            _logger.LogInformation("文字起こし完了: {Segments}セグメント ({SourcePath})", transcript.Segments.Count, sourcePath);
            return transcript;
        }
        finally
        {
            if (File.Exists(tempWavPath))
            {
                try
                {
                    // A failed delete is ignored so it cannot replace the returned transcript or
                    // the original exception.
                    File.Delete(tempWavPath);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private static void ExtractMonoPcm16k(string sourcePath, string outputWavPath)
    {
        using var reader = new MediaFoundationReader(sourcePath);
        var targetFormat = new WaveFormat(16000, 16, 1);
        // Quality 60 is the highest setting this NAudio resampler allows.
        using var resampler = new MediaFoundationResampler(reader, targetFormat)
        {
            ResamplerQuality = 60
        };

        // Reads the whole resampled stream and writes it to the output path as a WAV file.
        WaveFileWriter.CreateWaveFile(outputWavPath, resampler);
    }
}
