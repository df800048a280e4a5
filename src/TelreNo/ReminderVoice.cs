/*
 * Runs an offline wake-word loop for the signed-in account. When the wake word is heard, it runs a
 * spoken Turkish dialogue that builds a reminder draft, reads it back and saves it through the
 * injected save callback. Outside speak and recognize calls go through UseAudioAsync, which
 * cancels any wake capture in progress and takes the single audio slot; the wake loop stays idle
 * until no such call is pending and a short grace period has passed. Mutable fields are guarded by
 * the state lock, and StateChanged is raised outside that lock when readiness or an error message
 * changes.
 */
using Windows.Media.SpeechSynthesis;

namespace TelreNo;

/// <summary>
/// save receives the account id and the finished draft and returns whether it was stored; the
/// dialogue speaks a different reply depending on that result.
/// </summary>
internal sealed class ReminderVoice(Func<string, ReminderDraft, bool> save) : IDisposable
{
    private readonly Func<string, ReminderDraft, bool> save = save;
    /// <summary>
    /// The model is loaded on first use, either by the wake loop or by RecognizeAsync, not at
    /// construction.
    /// </summary>
    private readonly Lazy<Vosk.Model> model = new(() =>
        OfflineSpeechRecognition.LoadModel(Path.Combine(AppContext.BaseDirectory, "voice-model")));
    /// <summary>
    /// Lock for every field below and the Monitor target for the wake loop's idle waits, each of
    /// which is timed at 250 ms or less.
    /// </summary>
    private readonly object state = new();
    /// <summary>
    /// Single audio slot, so only one SpeakAsync or RecognizeAsync call or wake turn uses the
    /// speaker, microphone or model at a time; Dispose also takes it before freeing the model.
    /// </summary>
    private readonly SemaphoreSlim audio = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Token source of the current wake loop, non-null only while an account is set; it is compared
    /// by reference so a superseded loop or callback can tell it is stale.
    /// </summary>
    private CancellationTokenSource? wakeSession;
    private string? wakeAccount;
    /// <summary>
    /// Token source of the wake-word wait in progress; UseAudioAsync cancels it to free the
    /// microphone without ending the session.
    /// </summary>
    private CancellationTokenSource? wakeCapture;
    private string? wakeError;
    private string? interactionError;
    private bool ready;
    private bool disposed;
    /// <summary>
    /// Number of UseAudioAsync calls in flight; while it is above zero the wake loop does not start
    /// listening.
    /// </summary>
    private int interactiveRequests;
    /// <summary>
    /// TickCount64 deadline before which the wake loop stays idle after the last interactive call
    /// ends.
    /// </summary>
    private long resumeWakeAfter;
    internal event Action? StateChanged;

    internal bool Enabled
    {
        get
        {
            lock (state) return wakeSession is not null;
        }
    }

    internal bool Ready
    {
        get
        {
            lock (state) return ready;
        }
    }

    internal string? Error
    {
        get
        {
            lock (state) return wakeError ?? interactionError;
        }
    }

    /// <summary>
    /// A new account cancels the old loop and starts one linked to shutdown, and null stops wake
    /// listening. The same account is a no-op, so repeated calls don't restart the loop. The event
    /// and the loop start happen outside the lock.
    /// </summary>
    internal void SetWakeAccount(string? accountId)
    {
        CancellationTokenSource? start = null;
        lock (state)
        {
            if (disposed || accountId == wakeAccount) return;
            wakeSession?.Cancel();
            wakeSession?.Dispose();
            wakeSession = null;
            wakeAccount = accountId;
            wakeError = null;
            ready = false;
            if (accountId is not null)
            {
                start = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
                wakeSession = start;
            }
        }
        StateChanged?.Invoke();
        if (start is not null) _ = Task.Run(() => RunWakeAsync(start, accountId!));
    }
    /// <summary>
    /// Uses CancellationToken.None so the task itself is never cancelled; UseAudioAsync turns
    /// cancellation into false, and SpeakCoreAsync also returns false for blank text.
    /// </summary>
    internal Task<bool> SpeakAsync(string text, CancellationToken cancellationToken = default) =>
        Task.Run(() => UseAudioAsync(token => SpeakCoreAsync(text, token), false, cancellationToken), CancellationToken.None);

    /// <summary>
    /// Yields null when cancelled, after disposal or on an audio failure, in which case the message
    /// appears in Error.
    /// </summary>
    internal Task<string?> RecognizeAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => UseAudioAsync(token => OfflineSpeechRecognition.RecognizeOnceAsync(model.Value, token),
            null, cancellationToken), CancellationToken.None);

    /// <summary>
    /// The request is counted and the wake capture cancelled under the lock before waiting for the
    /// audio slot, so the wake loop lets go of the microphone and won't restart until the count
    /// drops. A success clears interactionError.
    /// </summary>
    private async Task<T> UseAudioAsync<T>(Func<CancellationToken, Task<T>> action,
        T cancelled, CancellationToken caller)
    {
        CancellationTokenSource linked;
        lock (state)
        {
            if (disposed || caller.IsCancellationRequested) return cancelled;
            linked = CancellationTokenSource.CreateLinkedTokenSource(caller, shutdown.Token);
            ++interactiveRequests;
            wakeCapture?.Cancel();
        }
        var ownsAudio = false;
        try
        {
            await audio.WaitAsync(linked.Token).ConfigureAwait(false);
            ownsAudio = true;
            var result = await action(linked.Token).ConfigureAwait(false);
            UpdateInteractionError(null);
            return result;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Only cancellation from the caller's or shutdown token lands here; any other
            // OperationCanceledException goes to the next handler and is reported as an audio
            // error.
            return cancelled;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every failure except OutOfMemoryException becomes a user message and the cancelled
            // value, so callers never see the exception.
            UpdateInteractionError(AudioError(error));
            return cancelled;
        }
        finally
        {
            // ownsAudio keeps a cancelled WaitAsync from releasing a slot it never took.
            if (ownsAudio) audio.Release();
            lock (state)
            {
                --interactiveRequests;
                // Each finished call pushes the wake restart 350 ms ahead; for example, two
                // back-to-back calls keep the loop idle until 350 ms after the second ends.
                resumeWakeAfter = Environment.TickCount64 + 350;
            }
            linked.Dispose();
        }
    }

    /// <summary>
    /// Repeats wake listening and the dialogue until the session is superseded, cancelled or
    /// disposed. A cancellation not from the session, such as a capture cancelled by UseAudioAsync,
    /// is swallowed and the loop goes round again. Any other exception ends the loop and publishes
    /// its message as the wake error, with Ready cleared.
    /// </summary>
    private async Task RunWakeAsync(CancellationTokenSource session, string accountId)
    {
        try
        {
            while (true)
            {
                try
                {
                    await ListenAndRespondAsync(session, accountId, session.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!session.IsCancellationRequested) { }
                lock (state)
                {
                    if (disposed || wakeSession != session || session.IsCancellationRequested) return;
                    // While requests are pending it rechecks every 250 ms; otherwise it waits out
                    // the rest of the grace period, capped at 250 ms, so a deadline 180 ms away
                    // gives one 180 ms wait.
                    while (interactiveRequests > 0 || Environment.TickCount64 < resumeWakeAfter)
                    {
                        var tick = Environment.TickCount64;
                        var delay = interactiveRequests > 0
                            ? 250
                            : (int)Math.Clamp(resumeWakeAfter - tick, 0, 250);
                        // Monitor.Wait releases the lock for the wait, so interactive calls can
                        // update the counters meanwhile.
                        Monitor.Wait(state, delay);
                        if (disposed || wakeSession != session || session.IsCancellationRequested) return;
                    }
                }
            }
        }
        catch (ObjectDisposedException) { }
        catch (OperationCanceledException) { }
        catch (Exception error) { UpdateWakeState(session, false, error.Message); }
    }

    /// <summary>
    /// Returns at once if an interactive call is active or the session is stale, leaving the outer
    /// loop to wait. The audio slot is held through the wake wait and the dialogue.
    /// </summary>
    private async Task ListenAndRespondAsync(CancellationTokenSource session,
        string accountId, CancellationToken cancellationToken)
    {
        using var listener = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (state)
        {
            if (interactiveRequests > 0 || wakeSession != session) return;
            wakeCapture = listener;
        }
        var ownsAudio = false;
        try
        {
            try
            {
                await audio.WaitAsync(listener.Token).ConfigureAwait(false);
                ownsAudio = true;
                // Looks up the Turkish voice before listening, so a missing voice ends the loop with
                // its message before any wake word is heard.
                _ = GetTurkishVoice();
                // The callback passed here sets Ready only for this session.
                await OfflineSpeechRecognition.WaitForWakeAsync(model.Value,
                    () => UpdateWakeState(session, true, null), listener.Token).ConfigureAwait(false);
            }
            finally
            {
                lock (state) if (wakeCapture == listener) wakeCapture = null;
            }
            // Either throw reaches RunWakeAsync: a session cancellation ends the loop, a capture-only
            // cancellation restarts it.
            cancellationToken.ThrowIfCancellationRequested();
            listener.Token.ThrowIfCancellationRequested();
            // Each listening turn waits 450 ms before recognizing.
            await ReminderVoiceDialogue.RunAsync(SpeakCoreAsync, async token =>
            {
                await Task.Delay(450, token).ConfigureAwait(false);
                return await OfflineSpeechRecognition.RecognizeOnceAsync(model.Value, token).ConfigureAwait(false);
            }, draft =>
            {
                // The stale-session check and the save run together under the lock, so SetWakeAccount
                // cannot switch accounts between them.
                lock (state)
                    return wakeSession == session && !cancellationToken.IsCancellationRequested && save(accountId, draft);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (ownsAudio) audio.Release();
        }
        // Pause after the dialogue before the loop resumes wake listening.
        await Task.Delay(450, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Synthesizes the text with the Turkish voice, reads the stream with NAudio's WAV reader and
    /// plays it, finishing when playback stops. It returns true on normal completion and false for
    /// blank text or when cancellation stops playback; playback errors are rethrown from the
    /// awaited task.
    /// </summary>
    private static async Task<bool> SpeakCoreAsync(string text, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        cancellationToken.ThrowIfCancellationRequested();
        using var synthesizer = new SpeechSynthesizer { Voice = GetTurkishVoice() };
        using var stream = await synthesizer.SynthesizeTextToStreamAsync(text).AsTask(cancellationToken)
            .ConfigureAwait(false);
        using var source = stream.AsStreamForRead();
        using var reader = new NAudio.Wave.WaveFileReader(source);
        using var player = new NAudio.Wave.WaveOutEvent();
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // PlaybackStopped handler.
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.PlaybackStopped += (_, stopped) =>
        {
            if (stopped.Exception is null) finished.TrySetResult(!cancellationToken.IsCancellationRequested);
            else finished.TrySetException(stopped.Exception);
        };
        player.Init(reader);
        cancellationToken.ThrowIfCancellationRequested();
        player.Play();
        // If the token is already cancelled, Register runs this at once. Stop failures of the two
        // listed kinds are ignored, and the result is forced to false either way.
        using var stop = cancellationToken.Register(() =>
        {
            try { player.Stop(); }
            catch (Exception error) when (error is InvalidOperationException or NAudio.MmException) { }
            finally { finished.TrySetResult(false); }
        });
        return await finished.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers an exact tr-TR voice, then any tr- variant. With neither installed it throws a
    /// message that AudioError recognizes by its prefix and passes through unchanged.
    /// </summary>
    private static VoiceInformation GetTurkishVoice()
    {
        var voices = SpeechSynthesizer.AllVoices;
        return voices.FirstOrDefault(candidate => candidate.Language
                .Equals("tr-TR", StringComparison.OrdinalIgnoreCase)) ??
            voices.FirstOrDefault(candidate => candidate.Language
                .StartsWith("tr-", StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException("Windows'ta Türkçe konuşma sesi bulunamadı. " +
                "Ayarlar'dan Türkçe konuşma dilini ekle.");
    }

    /// <summary>
    /// Ignores updates from a stale session and raises StateChanged only when readiness or the
    /// error actually changes.
    /// </summary>
    private void UpdateWakeState(CancellationTokenSource session, bool isReady, string? error)
    {
        lock (state)
        {
            if (wakeSession != session || (ready == isReady && wakeError == error)) return;
            ready = isReady;
            wakeError = error;
        }
        StateChanged?.Invoke();
    }

    private void UpdateInteractionError(string? error)
    {
        lock (state)
        {
            if (disposed || interactionError == error) return;
            interactionError = error;
        }
        StateChanged?.Invoke();
    }
    /// <summary>
    /// Maps audio exceptions to Turkish user messages; any other type gets the generic message.
    /// </summary>
    private static string AudioError(Exception exception) => exception switch
    {
        DirectoryNotFoundException => "Sollelor'nın Türkçe ses modeli bulunamadı. Uygulamayı yeniden kur.",
        NAudio.MmException => "Ses aygıtı açılamadı. Windows mikrofon ve hoparlör ayarlarını kontrol et.",
        DllNotFoundException or BadImageFormatException => "Sollelor'nın ses bileşenleri yüklenemedi. Uygulamayı yeniden kur.",
        InvalidOperationException when exception.Message.StartsWith("Windows'ta Türkçe konuşma",
            StringComparison.Ordinal) => exception.Message,
        _ => "Ses işlemi tamamlanamadı. Windows ses ve mikrofon ayarlarını kontrol et.",
    };

    /// <summary>
    /// Marks the object disposed and cancels every loop and request through shutdown. The model is
    /// freed on a background task only after it takes the audio slot, so a speak or recognize call
    /// or a wake turn in progress lets go of the slot first; shutdown is disposed after that.
    /// </summary>
    public void Dispose()
    {
        lock (state)
        {
            if (disposed) return;
            disposed = true;
            ready = false;
            shutdown.Cancel();
            wakeSession = null;
        }
        _ = Task.Run(async () =>
        {
            await audio.WaitAsync().ConfigureAwait(false);
            try { if (model.IsValueCreated) model.Value.Dispose(); }
            finally
            {
                audio.Release();
                shutdown.Dispose();
            }
        });
    }
}

/// <summary>
/// Drives the spoken reminder dialogue only through the injected speak, listen and save delegates,
/// with no audio state of its own.
/// </summary>
internal static class ReminderVoiceDialogue
{
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    internal static async Task RunAsync(Func<string, CancellationToken, Task<bool>> speak,
        Func<CancellationToken, Task<string?>> listen, Func<ReminderDraft, bool> save,
        CancellationToken cancellationToken, Func<DateTimeOffset>? clock = null,
        TimeZoneInfo? zone = null)
    {
        clock ??= () => DateTimeOffset.Now;
        zone ??= TimeZoneInfo.Local;
        // Advance with no input gives the opening prompt; each later turn passes what was heard
        // together with the previous request.
        var step = TurkishReminderCommand.Advance(null, clock(), zone);
        var unanswered = 0;
        // At most seven prompt turns. A false from speak, meaning cancelled or blank, ends the
        // dialogue without a farewell.
        for (var turn = 0; turn < 7; ++turn)
        {
            if (!await speak(step.Prompt, cancellationToken).ConfigureAwait(false)) return;
            var heard = await listen(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A rejection at any turn cancels the whole reminder.
            if (heard is not null && TurkishReminderCommand.IsRejection(heard))
            {
                await speak("Anımsatıcı iptal edildi.", cancellationToken).ConfigureAwait(false);
                return;
            }
            var next = TurkishReminderCommand.Advance(heard, clock(), zone, step.Request);
            // A turn that changes neither the request nor the prompt counts as unanswered; two in
            // a row end with the failure message.
            unanswered = next.Request == step.Request && next.Prompt == step.Prompt ? unanswered + 1 : 0;
            if (unanswered >= 2) break;
            step = next;
            // No draft yet means more information is needed, so the next prompt is asked.
            if (step.Draft is null) continue;
            var schedule = Schedule(step.Draft);
            if (step.Draft.EventAt is { } eventAt)
                schedule = $"İşin {eventAt.ToString("d MMMM yyyy dddd, HH:mm", Turkish)}. {schedule}";
            // With an event time, the title is read back without the text from its last " ("
            // onward, because the event time is spoken separately.
            var title = step.Draft.EventAt is null ? step.Draft.Title :
                step.Draft.Title[..step.Draft.Title.LastIndexOf(" (", StringComparison.Ordinal)];
            title = title.TrimEnd('.', '!', '?');
            if (!await speak($"{title}. {schedule} hatırlatacağım. Kaydedeyim mi?",
                cancellationToken).ConfigureAwait(false)) return;
            // There are two chances to approve. A first unclear answer gets a hint; a second
            // unclear answer, or any rejection, cancels the reminder.
            for (var attempt = 0; attempt < 2; ++attempt)
            {
                var decision = await listen(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (decision is not null && TurkishReminderCommand.IsApproval(decision))
                {
                    // The confirmation repeats only the schedule. A false from save is reported
                    // aloud rather than thrown.
                    var saved = save(step.Draft) ? $"{Schedule(step.Draft)} için kaydettim." :
                        "Anımsatıcıyı kaydedemedim.";
                    await speak(saved, cancellationToken).ConfigureAwait(false);
                    return;
                }
                if (decision is not null && TurkishReminderCommand.IsRejection(decision)) break;
                if (attempt == 0 && !await speak("Kaydetmem için evet veya kaydet de.",
                    cancellationToken).ConfigureAwait(false)) return;
            }
            await speak("Anımsatıcı iptal edildi.", cancellationToken).ConfigureAwait(false);
            return;
        }
        await speak("Anımsatıcıyı tamamlayamadım. Tekrar denemek için Takvim de.",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Daily reminders are read as "Her gün" with only the time; one-off reminders give the full
    /// Turkish date, weekday and time.
    /// </summary>
    private static string Schedule(ReminderDraft draft) => draft.DailyTimeZone is null
        ? draft.DueAt.ToString("d MMMM yyyy dddd, HH:mm", Turkish)
        : $"Her gün {draft.DueAt:HH:mm}";
}
