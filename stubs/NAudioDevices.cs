// Stand-in for NAudio's WaveOutEvent and WaveInEvent, whose real versions need Windows' winmm. They
// stand for the sound devices: the output consumes its provider at real-time pace, the input
// delivers silent buffers in the requested format.
namespace NAudio.Wave;

internal sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? provider;
    private volatile bool stopping;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    public void Play()
    {
        var source = provider ?? throw new InvalidOperationException("Init must be called before Play.");
        stopping = false;
        new Thread(() =>
        {
            Exception? error = null;
            long played = 0;
            try
            {
                // Each 100 ms of sound takes 100 ms to play.
                var buffer = new byte[Math.Max(source.WaveFormat.AverageBytesPerSecond / 10, source.WaveFormat.BlockAlign)];
                int read;
                while (!stopping && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    played += read;
                    Thread.Sleep((int)(read * 1000L / source.WaveFormat.AverageBytesPerSecond));
                }
            }
            catch (Exception failure) { error = failure; }
            // This stub writes a line to the console each time playback ends, which NAudio's
            // WaveOutEvent does not do.
            Console.WriteLine($"WaveOutEvent: {played} bytes played ({played / (double)source.WaveFormat.AverageBytesPerSecond:0.0} s)");
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }) { IsBackground = true, Name = "WaveOutEvent stand-in" }.Start();
    }

    public void Stop() => stopping = true;

    public void Dispose() => stopping = true;
}

internal sealed class WaveInEvent : IDisposable
{
    private volatile bool recording;
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (recording) throw new InvalidOperationException("Already recording.");
        recording = true;
        new Thread(() =>
        {
            // 100 ms of silence every 100 ms.
            var buffer = new byte[WaveFormat.AverageBytesPerSecond / 10];
            while (recording)
            {
                Thread.Sleep(100);
                // Each buffer is the same all-zero array, and the format's bit depth is ignored.
                // NAudio's WaveInEvent passes recorded microphone data.
                if (recording) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true, Name = "WaveInEvent stand-in" }.Start();
    }

    public void StopRecording() => recording = false;

    public void Dispose() => recording = false;
}
