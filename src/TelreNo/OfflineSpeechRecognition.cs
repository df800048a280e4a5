/*
 * Offline recognition with Vosk: records 16 kHz mono from the microphone through NAudio and feeds a
 * recognizer until it gives a final result. RecognizeOnceAsync takes one utterance, waiting at most
 * eight seconds; WaitForWakeAsync keeps listening until a wake phrase is heard.
 */
using System.Text.Json;
using NAudio.Wave;

namespace TelreNo;

internal static class OfflineSpeechRecognition
{
    private const int SampleRate = 16000, UtteranceMilliseconds = 8000;
    private static readonly string[] WakePhrases = ["hey sollelor", "takvim"];

    /// <summary>A missing folder throws DirectoryNotFoundException, whose message the wake loop shows as it is.</summary>
    internal static Vosk.Model LoadModel(string path) =>
        Directory.Exists(path) ? new Vosk.Model(path) : throw new DirectoryNotFoundException("Türkçe ses modeli bulunamadı: " + path);

    /// <summary>Gives the text of the first final result, or what was heard when the time runs out.</summary>
    internal static async Task<string?> RecognizeOnceAsync(Vosk.Model model, CancellationToken token) =>
        await ListenAsync(model, null, _ => true, UtteranceMilliseconds, token).ConfigureAwait(false);

    internal static Task WaitForWakeAsync(Vosk.Model model, Action onReady, CancellationToken token) =>
        ListenAsync(model, onReady, IsWake, Timeout.Infinite, token);

    private static bool IsWake(string text) => WakePhrases.Any(phrase => $" {text} ".Contains($" {phrase} "));

    /// <summary>
    /// The microphone is stopped, and its last buffer handled, before the recognizer is read for
    /// the last time or freed.
    /// </summary>
    private static async Task<string> ListenAsync(Vosk.Model model, Action? onReady, Func<string, bool> accept,
        int limitMilliseconds, CancellationToken token)
    {
        using var recognizer = new Vosk.VoskRecognizer(model, SampleRate);
        using var microphone = new WaveInEvent { WaveFormat = new WaveFormat(SampleRate, 1) };
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        microphone.DataAvailable += (_, e) =>
        {
            if (!heard.Task.IsCompleted && recognizer.AcceptWaveform(e.Buffer, e.BytesRecorded)
                && Text(recognizer.Result()) is var text && accept(text))
                heard.TrySetResult(text);
        };
        microphone.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) heard.TrySetException(e.Exception);
            stopped.TrySetResult(true);
        };
        microphone.StartRecording();
        try
        {
            onReady?.Invoke();
            await Task.WhenAny(heard.Task, Task.Delay(limitMilliseconds, token)).ConfigureAwait(false);
        }
        finally
        {
            microphone.StopRecording();
            await stopped.Task.ConfigureAwait(false);
        }
        token.ThrowIfCancellationRequested();
        return heard.Task.IsCompleted ? await heard.Task.ConfigureAwait(false) : Text(recognizer.FinalResult());
    }

    private static string Text(string result)
    {
        using var document = JsonDocument.Parse(result);
        return document.RootElement.TryGetProperty("text", out var text) ? text.GetString() ?? string.Empty : string.Empty;
    }
}
