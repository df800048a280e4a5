/*
 * Tests offline recognition against a model folder beside the test binaries, with Terminal
 * supplying the spoken audio. One test checks that a phrase comes back word for word and that a
 * missing model folder throws. The other checks that the wake wait ignores other speech.
 */
namespace TelreNo.Tests;

public class OfflineSpeechRecognitionTests
{
    private static readonly Vosk.Model Model;

    static OfflineSpeechRecognitionTests()
    {
        // Reading a Terminal member runs its static setup before the shared model loads.
        _ = Terminal.Mark;
        Model = OfflineSpeechRecognition.LoadModel(Path.Combine(AppContext.BaseDirectory, "voice-model"));
    }

    [Fact]
    public async Task RecognitionReturnsWhatWasSaid()
    {
        Terminal.Say("yarın saat dokuzda ilacımı iç");
        Assert.Equal("yarın saat dokuzda ilacımı iç", await OfflineSpeechRecognition.RecognizeOnceAsync(Model, CancellationToken.None));
        Assert.Throws<DirectoryNotFoundException>(() => OfflineSpeechRecognition.LoadModel(Path.Combine(AppContext.BaseDirectory, "no-model")));
    }

    [Fact]
    public async Task WakeWaitReturnsOnTheWakePhraseOnly()
    {
        var ready = false;
        var wake = OfflineSpeechRecognition.WaitForWakeAsync(Model, () => ready = true, CancellationToken.None);
        Terminal.WaitFor(() => ready, "the microphone");
        Terminal.Say("merhaba nasılsın");
        // After the other phrase is heard, the extra half second gives the recognizer time to
        // wrongly finish the wait, so the IsCompleted check means something.
        Terminal.WaitFor(() => Terminal.Heard, "the words to be heard");
        await Task.Delay(500);
        Assert.False(wake.IsCompleted);
        Terminal.Say("hey sollelor");
        // The ten second delay caps the wait, so the test fails instead of hanging if the wake
        // phrase is missed.
        Assert.Same(wake, await Task.WhenAny(wake, Task.Delay(10_000)));
    }
}
