// Stand-in for Windows.Media.SpeechSynthesis, which exists only on Windows. It does the real work with
// espeak-ng: AllVoices lists a tr-TR voice when espeak-ng has Turkish, and the stream is the WAV that
// `espeak-ng -v tr --stdout` writes.
using System.Diagnostics;

namespace Windows.Media.SpeechSynthesis;

internal sealed class VoiceInformation(string language)
{
    public string Language { get; } = language;
}

internal sealed class SpeechSynthesizer : IDisposable
{
    private static readonly Lazy<IReadOnlyList<VoiceInformation>> Voices = new(FindVoices);
    public static IReadOnlyList<VoiceInformation> AllVoices => Voices.Value;
    /// <summary>
    /// The chosen voice is ignored here: espeak-ng always speaks with its tr voice, while the
    /// Windows synthesizer speaks with the voice that is set.
    /// </summary>
    public VoiceInformation? Voice { get; set; }

    public SpeechOperation SynthesizeTextToStreamAsync(string text) => new(cancellation => SynthesizeAsync(text, cancellation));

    private async Task<SpeechSynthesisStream> SynthesizeAsync(string text, CancellationToken cancellation)
    {
        using var espeak = Start("-v", "tr", "--stdin", "--stdout");
        using var kill = cancellation.Register(() => { try { espeak.Kill(); } catch (InvalidOperationException) { } });
        await espeak.StandardInput.WriteAsync(text).ConfigureAwait(false);
        espeak.StandardInput.Close();
        var wav = new MemoryStream();
        await espeak.StandardOutput.BaseStream.CopyToAsync(wav).ConfigureAwait(false);
        espeak.WaitForExit();
        cancellation.ThrowIfCancellationRequested();
        if (espeak.ExitCode != 0 || wav.Length < 44) throw new InvalidOperationException("espeak-ng produced no sound.");
        // Written to a pipe, espeak-ng cannot go back to fill in the RIFF and data sizes.
        var bytes = wav.ToArray();
        BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
        BitConverter.GetBytes(bytes.Length - 44).CopyTo(bytes, 40);
        return new SpeechSynthesisStream(bytes);
    }

    private static IReadOnlyList<VoiceInformation> FindVoices()
    {
        try
        {
            using var espeak = Start("--voices=tr");
            espeak.StandardInput.Close();
            var listing = espeak.StandardOutput.ReadToEnd();
            espeak.WaitForExit();
            return listing.Split('\n').Skip(1).Any(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == "tr")
                ? [new VoiceInformation("tr-TR")]
                : [];
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return [];
        }
    }

    private static Process Start(params string[] arguments)
    {
        var info = new ProcessStartInfo("espeak-ng", string.Join(" ", arguments))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true,
            StandardOutputEncoding = null,
        };
        return Process.Start(info) ?? throw new InvalidOperationException("espeak-ng did not start.");
    }

    public void Dispose() { }
}

/// <summary>Stands for the WinRT asynchronous operation; AsTask starts it.</summary>
internal sealed class SpeechOperation(Func<CancellationToken, Task<SpeechSynthesisStream>> run)
{
    public Task<SpeechSynthesisStream> AsTask(CancellationToken cancellation) => run(cancellation);
}

internal sealed class SpeechSynthesisStream(byte[] wav) : IDisposable
{
    public Stream AsStreamForRead() => new MemoryStream(wav, false);

    public void Dispose() { }
}
