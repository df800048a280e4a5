/*
 * Keeps one active account's reminder state under a single lock, saves every new state through
 * storage, and reads due reminders aloud one at a time through the injected speak delegate. Web
 * snapshots pass through ApplySnapshot, Merge and Save. User actions copy the active state, change
 * the copy and save it. The Get…Json methods report what is still pending. RunAsync repeatedly
 * calls ProcessDueOnceAsync, which wakes each second or when Notify releases the semaphore. Apart
 * from Logout, only a successful Save replaces active, and a reading whose row no longer matches
 * is cancelled outside the lock.
 */
using System.Text.Json;

namespace TelreNo;

internal sealed partial class ReminderEngine
{
    /// <summary>
    /// Completions can be undone for 30 seconds. A failed reading or a failed save waits 60 seconds
    /// before retrying. Snapshots longer than 16,777,216 characters are rejected before parsing.
    /// </summary>
    private const int UndoWindowMilliseconds = 30000, FailedPlaybackRetryMilliseconds = 60000, MaximumSnapshotCharacters = 16_777_216;
    /// <summary>
    /// Guards active, written, reading, nextSeriesSweep and retryAfterStorageError; speaking,
    /// cancelling and Notify's Release run outside it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The maximum count of 1 collapses many Notify calls made while the loop is busy into a single
    /// early wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly ReminderStorage storage;
    private readonly Func<string, CancellationToken, Task<bool>> speak;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// written holds the serialized bytes of active so that Save can skip identical writes; reading
    /// is the reminder currently being spoken, or null.
    /// </summary>
    private ReminderState active; private byte[] written; private Reading reading;
    /// <summary>
    /// Set to 1 with Interlocked so that a second RunAsync call returns at once.
    /// </summary>
    private int running;
    /// <summary>
    /// Both are Unix milliseconds. A nextSeriesSweep of 0 makes the next pass extend series
    /// immediately, and readings pause until retryAfterStorageError.
    /// </summary>
    private long nextSeriesSweep, retryAfterStorageError;
    internal event Action Changed;
    private sealed record Reading(string AccountId, ReminderRow Row, CancellationTokenSource Cancellation);

    internal ReminderEngine(string storageDirectory, Func<string, CancellationToken, Task<bool>> speak, Func<DateTimeOffset> clock = null)
    {
        storage = new(storageDirectory); this.speak = speak; this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Seeding written from the loaded state means a first Save with identical content writes
        // nothing.
        active = storage.LoadActive(); written = active is null ? null : Serialize(active);
    }

    private long Now => clock().ToUnixTimeMilliseconds();
    internal string AccountId { get { lock (gate) return active?.AccountId; } }
    internal DuePlayback CurrentPlayback { get { lock (gate) {
        // A reading in progress stays current while its row still matches. Otherwise the due
        // pending row read most recently wins, then the earliest due, then the ordinal id. For
        // example, if A is due 9:00 and never read, and B is due 9:05 and was read at 9:06, B is
        // returned.
        if (active is null) return null; if (reading is not null && CanKeepReading(active, reading)) return ToDue(reading.Row);
        var now = Now; var next = active.Rows.Values.Where(row => row.DueAt <= now && active.IsPending(row)).OrderByDescending(row => active.PlaybackOf(row)?.LastReadAt ?? 0).ThenBy(row => row.DueAt).ThenBy(row => row.Id, StringComparer.Ordinal).FirstOrDefault(); return next is null ? null : ToDue(next); } } }
    internal DuePlayback LastCompletion { get { lock (gate) {
        // Expired undo entries are ignored here, not removed.
        var now = Now; var last = active?.Undo.Values.Where(item => item.Until > now).OrderByDescending(item => item.Until).FirstOrDefault(); return last is null ? null : ToDue(last.Row); } } }

    internal bool ApplySnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumSnapshotCharacters) return false;
        ReminderWireSnapshot wire;
        try
        {
            using var document = JsonDocument.Parse(json);
            // The accountId key must be present, even as null, so an object missing it is rejected
            // rather than read as a sign-out.
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("accountId", out _)) return false;
            wire = JsonSerializer.Deserialize<ReminderWireSnapshot>(document.RootElement, ReminderStorage.Json);
        }
        catch (JsonException) { return false; }
        if (wire?.Reminders is null || wire.Reminders.Length > ReminderState.MaximumRows) return false;
        // A null account with no reminders means sign-out; a null account that carries reminders
        // is rejected.
        if (wire.AccountId is null)
        {
            if (wire.Reminders.Length != 0) return false;
            Logout();
            return true;
        }
        if (!ReminderState.ValidAccount(wire.AccountId)) return false;
        bool saved;
        Reading readingToCancel;
        lock (gate)
        {
            var sameState = active?.AccountId == wire.AccountId;
            // For a different account, the state stored for that account is merged, so its unsent
            // local changes survive an account switch.
            var previous = sameState ? active : storage.Load(wire.AccountId);
            var merged = Merge(wire, previous, Now);
            if (merged is null || !Save(merged, out saved)) return false;
            // A storage pause set for the old account does not carry over to the new one.
            if (!sameState) retryAfterStorageError = 0;
            // The reading to cancel is chosen inside the lock but cancelled after it, so
            // cancellation callbacks never run under the lock.
            readingToCancel = reading is not null && !CanKeepReading(merged, reading) ? reading : null;
        }
        // Notifies only if bytes were written or a reading was stopped.
        Cancel(readingToCancel); if (saved || readingToCancel is not null) Notify(); return true;
    }

    internal void Logout()
    {
        bool changed; Reading old;
        lock (gate)
        {
            changed = active is not null;
            if (changed) storage.SetActive(null);
            active = null; written = null; nextSeriesSweep = 0; retryAfterStorageError = 0; old = reading;
        }
        Cancel(old); if (changed || old is not null) Notify();
    }

    internal string CreateWake(string accountId, ReminderDraft draft)
    {
        // The title is trimmed before validation, so whitespace-only titles are judged as empty.
        var title = draft.Title.Trim(); var dueAt = draft.DueAt.ToUnixTimeMilliseconds();
        if (!ReminderState.ValidTitle(title) || !ReminderState.ValidDueAt(dueAt) || !ReminderState.ValidRepeat(draft.RepeatIntervalMinutes, draft.RepeatCount)) return null;
        string id;
        lock (gate)
        {
            // Rejects past due times, an account other than the active one, 256 queued creates, or
            // 20,256 rows.
            if (dueAt <= Now || active is null || active.AccountId != accountId || active.WakeCreates.Count >= ReminderState.MaximumVoiceCreates || active.Rows.Count >= ReminderState.MaximumRows + ReminderState.MaximumVoiceCreates) return null;
            var next = active.Copy(); id = Guid.NewGuid().ToString();
            // A daily reminder becomes a series on all seven weekdays. through is the local day
            // before the start, so the occurrence after it can fall on the start day itself.
            if (draft.DailyTimeZone is { } zoneId)
            {
                if (next.Series.Count >= ReminderState.MaximumSeries || next.Rows.Count >= ReminderState.MaximumRows || !TimeZoneInfo.TryFindSystemTimeZoneById(zoneId, out var zone)) return null;
                // Converting into the series zone makes startDate the local calendar date rather
                // than the UTC one.
                var localStart = TimeZoneInfo.ConvertTime(draft.DueAt, zone);
                var startDate = DateOnly.FromDateTime(localStart.DateTime); var through = startDate.AddDays(-1);
                var series = new ReminderSeries(id, title, draft.DueAt, zoneId, [0, 1, 2, 3, 4, 5, 6], through, draft.RepeatIntervalMinutes, draft.RepeatCount);
                if (!ReminderState.ValidSeries(series)) return null;
                var first = series.NextAfter(through, zone); if (first is null) return null;
                next.Series.Add(id, series); next.Rows.Add(first.Id, first);
            }
            else next.Rows.Add(id, new(id, title, dueAt, 1, draft.RepeatIntervalMinutes, draft.RepeatCount));
            // WakeCreates lists the ids that GetPendingCreatesJson reports; Merge never overrides
            // wire rows listed there with local ones.
            next.WakeCreates.Add(id);
            if (!Save(next, out _)) return null;
        }
        Notify(); return id;
    }

    internal bool Complete(string id, long dueAt) => SetCompletion(id, dueAt, true);
    internal bool Undo(string id, long dueAt) => SetCompletion(id, dueAt, false);
    private bool SetCompletion(string id, long dueAt, bool completed)
    {
        if (!ReminderState.ValidId(id) || !ReminderState.ValidDueAt(dueAt)) return false; Reading cancel = null;
        string key; ReminderRow row; long now; ReminderState next; long changedAt;
        lock (gate)
        {
            // Ids match in lowercase. dueAt must equal the row's current DueAt, so an action aimed
            // at an earlier occurrence fails.
            if (active is null) return false; key = id.ToLowerInvariant(); if (!active.Rows.TryGetValue(key, out row) || row.DueAt != dueAt) return false;
            // A row already in the requested state returns true without saving anything.
            now = Now; if (active.IsPending(row) == !completed) return true; next = active.Copy();
            // Keeps changedAt strictly increasing per key, even when the clock steps back. For
            // example, a previous intent at 5000 with now at 4990 gives 5001.
            changedAt = Math.Max(now, (active.Intents.GetValueOrDefault(key)?.ChangedAt ?? 0) + 1);
            next.Intents[key] = new(key, dueAt, completed, changedAt);
            // The undo entry keeps the row and its playback as they were, so LastCompletion can
            // still show the row.
            if (completed) next.Undo[key] = new(row, next.PlaybackOf(row), now + UndoWindowMilliseconds);
            else next.Undo.Remove(key);
            if (!Save(next, out _)) return false;
            // Completing the reminder being spoken stops that reading.
            if (completed && reading?.Row.Id == key && reading.Row.DueAt == dueAt) cancel = reading;
        }
        Cancel(cancel); Notify(); return true;
    }

    internal string GetPendingCreatesJson()
    {
        lock (gate)
        {
            var creates = new List<object>();
            if (active is not null) foreach (var stableId in active.WakeCreates)
            {
                if (active.Rows.TryGetValue(stableId, out var row)) creates.Add(new { Id = row.Id, Title = row.Title, DueAt = row.DueAt, RepeatIntervalMinutes = row.RepeatIntervalMinutes, RepeatCount = row.RepeatCount, Completed = !active.IsPending(row) });
                else if (active.Series.TryGetValue(stableId, out var series) && series.TryGetZone(out var zone) && zone is not null)
                {
                    var next = series.NextAfter(series.ThroughDate, zone);
                    if (next is not null) creates.Add(new { Id = series.Id, Title = series.Title, DueAt = next.DueAt, RepeatIntervalMinutes = series.RepeatIntervalMinutes, RepeatCount = series.RepeatCount, Completed = active.Rows.TryGetValue(next.Id, out var loaded) && !active.IsPending(loaded), OccurrenceId = next.Id, Recurrence = new { Weekdays = series.Weekdays, TimeZone = series.TimeZone } });
                }
            }
            return JsonSerializer.Serialize(new { AccountId = active?.AccountId, Reminders = creates }, ReminderStorage.Json);
        }
    }

    internal string GetPendingCompletionsJson()
    {
        lock (gate)
        {
            // Only completion intents are listed; undo intents appear only in
            // GetPendingIntentsJson.
            var marks = active?.Intents.Values.Where(item => item.Completed).Select(item => new CompletionMark(item.Id, item.DueAt)).ToArray() ?? [];
            return JsonSerializer.Serialize(new { AccountId = active?.AccountId, Completions = marks }, ReminderStorage.Json);
        }
    }

    internal string GetPendingIntentsJson() { lock (gate) return JsonSerializer.Serialize(new { AccountId = active?.AccountId, Intents = active?.Intents.Values.ToArray() ?? [] }, ReminderStorage.Json); }

    internal string GetProgressJson()
    {
        lock (gate)
        {
            var rows = active?.Rows.Values.Where(active.IsPending).Select(row => { var playback = active.PlaybackOf(row); return new { Id = row.Id, DueAt = row.DueAt, ReadCount = playback?.ReadCount ?? 0, LastReadAt = playback?.LastReadAt, NextReadAt = active.NextRead(row) }; }).ToArray() ?? [];
            // CurrentId is set only while the reading in progress still matches its row.
            return JsonSerializer.Serialize(new { AccountId = active?.AccountId, Items = rows, CurrentId = active is not null && reading is not null && CanKeepReading(active, reading) ? reading.Row.Id : null }, ReminderStorage.Json);
        }
    }

    internal async Task RunAsync(CancellationToken cancellation)
    {
        if (Interlocked.Exchange(ref running, 1) != 0) return;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await ProcessDueOnceAsync(cancellation).ConfigureAwait(false);
                // Waits up to one second or until Notify releases. A cancellation throws here and
                // is caught below.
                await wake.WaitAsync(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally { Volatile.Write(ref running, 0); }
    }

    internal async Task<bool> ProcessDueOnceAsync(CancellationToken cancellation = default)
    {
        Reading operation = null; bool sweptSeries = false;
        lock (gate)
        {
            // Returns false while another reading runs, so only one reminder is spoken at a time.
            if (cancellation.IsCancellationRequested || active is null || reading is not null) return false;
            var now = Now;
            if (now < retryAfterStorageError) return false;
            // Extends series at most once a minute, and saves only when ExtendSeries reports a
            // change.
            if (active.Series.Count > 0 && now >= nextSeriesSweep)
            {
                nextSeriesSweep = now + 60_000;
                var swept = active.Copy();
                if (swept.ExtendSeries(now)) sweptSeries = Save(swept, out _);
            }
            // Takes the row whose next read time passed earliest, then the earliest due, then the
            // ordinal id.
            var row = active.Rows.Values.Select(row => (row, readAt: active.NextRead(row))).Where(item => item.readAt <= now).OrderBy(item => item.readAt).ThenBy(item => item.row.DueAt).ThenBy(item => item.row.Id, StringComparer.Ordinal).Select(item => item.row).FirstOrDefault();
            // reading is set before speaking so that concurrent calls back off and state changes
            // can cancel it.
            if (row is not null) { operation = new(active.AccountId, row, CancellationTokenSource.CreateLinkedTokenSource(cancellation)); reading = operation; }
        }
        if (sweptSeries || operation is not null) Notify();
        if (operation is null) return false;
        var succeeded = false;
        try
        {
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            // The linked token lets both the caller's cancellation and Cancel stop the speech.
            succeeded = await speak(operation.Row.Title, operation.Cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested) { }
        catch (Exception) { }
        finally
        {
            lock (gate)
            {
                if (ReferenceEquals(reading, operation)) reading = null;
                // History is not written if the account switched, the row changed or was
                // completed, or the reading was cancelled.
                if (active is not null && CanKeepReading(active, operation) && !operation.Cancellation.IsCancellationRequested)
                {
                    var now = Now; var next = active.Copy(); var playback = active.PlaybackOf(operation.Row); var count = playback?.ReadCount ?? 0;
                    // Success raises ReadCount, capped at int.MaxValue, and clears the retry time
                    // (for example, 2 becomes 3). Failure keeps the count and last read time and
                    // retries 60 seconds later.
                    next.History[operation.Row.Id] = succeeded
                        ? new(operation.Row.DueAt, count == int.MaxValue ? count : count + 1, now, null)
                        : new(operation.Row.DueAt, count, playback?.LastReadAt, now + FailedPlaybackRetryMilliseconds);
                    // A failed save pauses all readings for 60 seconds.
                    if (!Save(next, out _)) retryAfterStorageError = now + FailedPlaybackRetryMilliseconds;
                }
            }
            // Notify wakes the loop, so the next due reminder is checked without waiting.
            operation.Cancellation.Dispose(); Notify();
        }
        return succeeded;
    }

    private static ReminderState Merge(ReminderWireSnapshot wire, ReminderState previous, long now)
    {
        // Wire rows form the base, and local rows win only under the rule below.
        var merged = ReminderState.Empty(wire.AccountId);
        foreach (var row in wire.Reminders)
        {
            // One invalid row or one duplicate id rejects the whole snapshot, and ids are compared
            // after lowercasing.
            if (!ReminderState.ValidRow(row)) return null;
            var key = row.Id.ToLowerInvariant(); var candidate = row with { Id = key, Title = row.Title.Trim(), GeneratedDate = null };
            // The local row is kept when its Revision is higher, it was not generated by a series,
            // and it is not an unsent local create. For example, local revision 3 beats wire
            // revision 2.
            if (previous?.Rows.TryGetValue(key, out var existing) == true && existing.GeneratedDate is null && !previous.WakeCreates.Contains(key) && existing.Revision > candidate.Revision) candidate = existing;
            if (!merged.Rows.TryAdd(key, candidate)) return null;
        }
        // At most 500 series are taken, and invalid ones are skipped instead of failing the merge.
        foreach (var wireSeries in (wire.Series ?? []).Take(ReminderState.MaximumSeries))
        {
            if (!ReminderState.ValidSeries(wireSeries)) continue;
            var key = wireSeries.Id.ToLowerInvariant(); merged.Series[key] = wireSeries with { Id = key, Title = wireSeries.Title.Trim() };
        }
        var acknowledgedCreates = (wire.AcknowledgedCreates ?? []).Where(ReminderState.ValidId).Select(id => id.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        if (previous is not null)
        {
            var acknowledgedIntents = (wire.AcknowledgedIntents ?? []).Where(item => item is not null).ToHashSet();
            RetainPrevious(merged, previous, acknowledgedCreates, acknowledgedIntents, wire.FullSnapshot, now);
        }
        foreach (var local in wire.CompletedLocally ?? [])
        {
            if (local is null || !ReminderState.ValidId(local.Id)) continue; var key = local.Id.ToLowerInvariant();
            // Adds a completion intent only for the matching occurrence, when the row is not
            // already completed and has no intent yet.
            if (merged.Rows.TryGetValue(key, out var row) && row.DueAt == local.DueAt && row.CompletedAt is null && !merged.Intents.ContainsKey(key)) merged.Intents[key] = new(key, row.DueAt, true, now);
        }
        merged.ExtendSeries(now);
        return merged;
    }

    private bool Save(ReminderState state, out bool changed)
    {
        var bytes = Serialize(state); var accountChanged = active?.AccountId != state.AccountId;
        // An account switch always writes; otherwise the bytes are compared with the last written
        // ones.
        changed = accountChanged || written is null || !bytes.AsSpan().SequenceEqual(written);
        if (!changed) return true;
        // Storage is written before active changes, so a failed save leaves the in-memory state as
        // it was.
        if (!storage.Save(state, bytes) || (accountChanged && !storage.SetActive(state.AccountId))) return false;
        active = state; written = bytes; if (accountChanged) nextSeriesSweep = 0; return true;
    }

    private static byte[] Serialize(ReminderState state) => JsonSerializer.SerializeToUtf8Bytes(state, ReminderStorage.Json);
    /// <summary>
    /// A SemaphoreFullException only means a wake-up is already pending.
    /// </summary>
    private void Notify() { try { wake.Release(); } catch (SemaphoreFullException) { } Changed?.Invoke(); }
    private static void Cancel(Reading item) { if (item is not null) try { item.Cancellation.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { } }
    /// <summary>
    /// A reading stays valid only for the same account, the same DueAt and Title, and a row that is
    /// still pending.
    /// </summary>
    private static bool CanKeepReading(ReminderState current, Reading item) => current.AccountId == item.AccountId && current.Rows.TryGetValue(item.Row.Id, out var row) && row.DueAt == item.Row.DueAt && row.Title == item.Row.Title && current.IsPending(row);
    private static DuePlayback ToDue(ReminderRow entry) => new(entry.Id, entry.Title, entry.DueAt);
}
