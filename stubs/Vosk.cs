// Stand-in for the Vosk speech recognizer (Model, VoskRecognizer), whose native library no registry
// serves here. It takes no meaning from the audio: each final result is the next line typed on the
// program's standard input, given in Vosk's JSON result form.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Vosk;

/// <summary>Needs an existing model folder, as the real model does.</summary>
internal sealed class Model : IDisposable
{
    public Model(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
    }

    public void Dispose() { }
}

internal sealed class VoskRecognizer : IDisposable
{
    private static readonly BlockingCollection<string> Lines = StartReading();
    private string? final;

    public VoskRecognizer(Model model, float sampleRate) { }

    /// <summary>Returns true when a final result is ready: a typed line has arrived.</summary>
    public bool AcceptWaveform(byte[] data, int length)
    {
        if (!Lines.TryTake(out var line)) return false;
        final = line.Trim();
        return true;
    }

    public string Result() => Json(final);

    public string FinalResult() => Json(final);

    private static string Json(string? text) => JsonSerializer.Serialize(new Dictionary<string, string> { ["text"] = text ?? string.Empty });

    /// <summary>Reads standard input on a background thread; after its end it looks again each 100 ms, so a replaced Console.In is read too.</summary>
    private static BlockingCollection<string> StartReading()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (true)
            {
                if (Console.In.ReadLine() is { } line) lines.Add(line);
                else Thread.Sleep(100);
            }
        }) { IsBackground = true, Name = "Vosk stand-in input" }.Start();
        return lines;
    }

    public void Dispose() { }
}
