/*
 * Holds one account's reminder memory and expands weekly series into dated rows.
 * ReminderSeries.NextAfter turns a series and a calendar date into the next matching occurrence,
 * with an id built from the series id and that date, so the same date always yields the same id.
 * ExtendSeries finds each series' latest generated row and calls NextAfter until an occurrence
 * lies after now, within MaximumRows. IsPending, PlaybackOf and NextRead combine a row with its
 * intent and playback entries, which count only while their DueAt equals the row's.
 */
namespace TelreNo;

/// <summary>One recurring rule that locally materializes dated occurrences.</summary>
internal sealed record ReminderSeries(
    string Id,
    string Title,
    DateTimeOffset StartDueAt,
    string TimeZone,
    int[] Weekdays,
    DateOnly ThroughDate,
    int RepeatIntervalMinutes,
    int? RepeatCount)
{
    /// <summary>
    /// Returns false for time zone ids the system does not know, and ExtendSeries then skips that
    /// series.
    /// </summary>
    internal bool TryGetZone(out TimeZoneInfo zone)
    {
        return TimeZoneInfo.TryFindSystemTimeZoneById(TimeZone, out zone);
    }

    internal ReminderRow? NextAfter(DateOnly after, TimeZoneInfo zone)
    {
        const int MaximumPeriodDates = 7;
        // The weekday search below can add up to seven days to after, which would overflow this
        // close to DateOnly.MaxValue, so such dates give no occurrence.
        if (after >= DateOnly.MaxValue.AddDays(-MaximumPeriodDates))
        {
            return null;
        }

        var start = TimeZoneInfo.ConvertTime(StartDueAt, zone);
        var first = DateOnly.FromDateTime(start.DateTime);
        // The start date is eligible only when after is earlier than it; otherwise the search
        // starts the next day, so passing the last generated date never returns that date again.
        var date = after < first ? first : after.AddDays(1);
        // For a series that passes ValidSeries this ends within seven steps, since at least one
        // weekday in 0..6 is set, matching DayOfWeek with Sunday as 0.
        while (!Weekdays.Contains((int)date.DayOfWeek))
        {
            date = date.AddDays(1);
        }
        var local = date.ToDateTime(TimeOnly.FromDateTime(start.DateTime));
        // Occurrences keep the start's local clock time. A time inside a forward gap is moved by
        // the offset change around it, so 02:30 where the offset goes from -05:00 to -04:00
        // becomes 03:30.
        if (zone.IsInvalidTime(local))
        {
            var shift = zone.GetUtcOffset(local.AddDays(1)) - zone.GetUtcOffset(local.AddDays(-1));
            local = local.Add(shift);
            if (zone.IsInvalidTime(local))
            {
                return null;
            }
        }

        // For a repeated hour the larger offset wins, which is the earlier of the two instants.
        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        // On the start date the original StartDueAt instant is kept as given.
        var due = date == first ? StartDueAt : new DateTimeOffset(local, offset);
        var dueAt = due.ToUnixTimeMilliseconds();
        if (!ReminderState.ValidDueAt(dueAt))
        {
            return null;
        }

        // The id is the first 24 hex digits of the series GUID plus the day count since Epoch as 8
        // hex digits, so 1970-01-11 gives 0000000a. This lets ExtendSeries use TryAdd to skip
        // occurrences it already has.
        var generation = date.DayNumber - ReminderState.Epoch.DayNumber;
        var parsed = Guid.ParseExact(Id, "D");
        var hex = parsed.ToString("N")[..24] + generation.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
        return new ReminderRow(
            Guid.ParseExact(hex, "N").ToString(),
            Title,
            dueAt,
            Revision: 1,
            RepeatIntervalMinutes,
            RepeatCount,
            CompletedAt: null,
            SeriesId: Id,
            GeneratedDate: date);
    }
}

/// <summary>
/// Account-scoped client memory. Local playback/read state is kept
/// separately from the reminder rows.
/// </summary>
internal sealed record ReminderState(
    string AccountId,
    Dictionary<string, ReminderRow> Rows,
    Dictionary<string, ReminderSeries> Series,
    Dictionary<string, ReminderIntent> Intents,
    Dictionary<string, ReminderPlayback> History,
    Dictionary<string, ReminderUndo> Undo,
    HashSet<string> WakeCreates)
{
    /// <summary>
    /// ExtendSeries stops adding generated rows once Rows reaches this count.
    /// </summary>
    internal const int MaximumRows = 20_000;
    internal const int MaximumSeries = 500;
    internal const int MaximumVoiceCreates = 256;
    internal static readonly DateOnly Epoch = new(1970, 1, 1);

    internal static ReminderState Empty(string accountId) => new(
        accountId,
        new Dictionary<string, ReminderRow>(),
        new Dictionary<string, ReminderSeries>(),
        new Dictionary<string, ReminderIntent>(),
        new Dictionary<string, ReminderPlayback>(),
        new Dictionary<string, ReminderUndo>(),
        new HashSet<string>());

    /// <summary>
    /// The copy gets new collections with the same entries, so adding or removing entries in it
    /// leaves this state unchanged.
    /// </summary>
    internal ReminderState Copy() => new(
        AccountId,
        new Dictionary<string, ReminderRow>(Rows),
        new Dictionary<string, ReminderSeries>(Series),
        new Dictionary<string, ReminderIntent>(Intents),
        new Dictionary<string, ReminderPlayback>(History),
        new Dictionary<string, ReminderUndo>(Undo),
        new HashSet<string>(WakeCreates));

    internal bool Matches(ReminderIntent intent) =>
        Rows.TryGetValue(intent.Id, out var row) && row.DueAt == intent.DueAt;

    /// <summary>
    /// A local intent decides completion only while its DueAt equals the row's. After the row is
    /// rescheduled, the row's own CompletedAt applies again.
    /// </summary>
    internal bool IsPending(ReminderRow row) =>
        Intents.TryGetValue(row.Id, out var intent) && intent.DueAt == row.DueAt
            ? !intent.Completed
            : row.CompletedAt is null;

    /// <summary>
    /// Uses the same DueAt rule as IsPending, so reads for an earlier due time do not count against
    /// a rescheduled row.
    /// </summary>
    internal ReminderPlayback? PlaybackOf(ReminderRow row) =>
        History.TryGetValue(row.Id, out var memory) && memory.DueAt == row.DueAt ? memory : null;

    /// <summary>
    /// Returns the instant at which a pending row should next be read, or null
    /// when it is complete or its repeat limit has been reached.
    /// </summary>
    internal long? NextRead(ReminderRow row)
    {
        if (!IsPending(row))
        {
            return null;
        }

        var memory = PlaybackOf(row);
        // With no playback memory the comparison is false, so an unread row is not stopped by its
        // limit.
        if (row.RepeatCount is { } limit && memory?.ReadCount >= limit)
        {
            return null;
        }

        var lastRead = memory?.LastReadAt;
        // For example, a DueAt of 1_000_000 and a last read at 1_000_000 with a 5 minute interval
        // give 1_300_000. A RetryAt of 1_400_000 would then win, and the result is never earlier
        // than DueAt. The checked multiply throws rather than wrapping.
        var scheduled = lastRead is { } read
            ? read + checked((long)row.RepeatIntervalMinutes * 60_000)
            : row.DueAt;
        return Math.Max(
            row.DueAt,
            Math.Max(
                scheduled,
                memory?.RetryAt ?? 0));
    }

    /// <summary>
    /// Generates the occurrences of every series, starting after its latest
    /// generated row and never earlier than a year before today, until an
    /// occurrence lies after <paramref name="now"/>.
    /// </summary>
    internal bool ExtendSeries(long now)
    {
        if (Series.Count == 0 || Rows.Count >= MaximumRows)
        {
            return false;
        }

        // Maps each series id to its generated row with the greatest GeneratedDate. Rows lacking
        // SeriesId or GeneratedDate are ignored.
        Dictionary<string, ReminderRow> latest = new();
        foreach (var row in Rows.Values)
        {
            if (row.GeneratedDate is not { } date || row.SeriesId is not { } parent)
            {
                continue;
            }

            if (!latest.TryGetValue(parent, out var current)
                || (current.GeneratedDate is { } currentDate && currentDate < date))
            {
                latest[parent] = row;
            }
        }

        var changed = false;
        foreach (var rule in Series.Values)
        {
            if (!rule.TryGetZone(out var zone) || zone is null)
            {
                continue;
            }

            latest.TryGetValue(rule.Id, out var last);
            // Generation resumes after the latest generated date, or after ThroughDate if there is
            // none. It never starts earlier than 366 days before today in the series zone, which
            // limits catch-up after a long idle time.
            var cursor = last?.GeneratedDate ?? rule.ThroughDate;
            var bounded = Max(rule.ThroughDate, LocalCalendarDay(now, zone).AddDays(-366));
            if (cursor < bounded)
            {
                cursor = bounded;
            }
            // An existing latest row that is due after now ends the loop at once. Otherwise rows
            // are added until one lands after now, the cap is hit, or NextAfter returns null.
            while ((last is null || last.DueAt <= now) && Rows.Count < MaximumRows)
            {
                last = rule.NextAfter(cursor, zone);
                if (last?.GeneratedDate is not { } next)
                {
                    break;
                }

                cursor = next;
                // TryAdd keeps any existing row with the same id, even a completed one, and only
                // newly added rows count as a change.
                if (Rows.TryAdd(last.Id, last))
                {
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Values are Unix milliseconds, and zero or negative values are rejected.
    /// </summary>
    internal static bool ValidDueAt(long dueAt) => dueAt is > 0 and <= 253_402_300_799_999;

    /// <summary>
    /// The id must be 1 to 128 characters of ASCII letters, digits, hyphens or underscores.
    /// </summary>
    internal static bool ValidAccount(string accountId) =>
        accountId.Length is > 0 and <= 128 && accountId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Only the hyphenated "D" form is accepted, which is the form NextAfter parses series ids
    /// with.
    /// </summary>
    internal static bool ValidId(string id) => Guid.TryParseExact(id, "D", out _);

    /// <summary>
    /// Control characters below space and DEL are rejected, while non-ASCII characters are allowed.
    /// </summary>
    internal static bool ValidTitle(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 200
        && value.All(c => c >= ' ' && c != '\u007f');

    /// <summary>
    /// The interval is in minutes, from 1 to 1440. A null count means NextRead applies no repeat
    /// limit.
    /// </summary>
    internal static bool ValidRepeat(int interval, int? repeatCount) =>
        interval is >= 1 and <= 1440
        && (repeatCount is null || repeatCount is >= 1 and <= 100);

    /// <summary>
    /// SeriesId and GeneratedDate are not checked.
    /// </summary>
    internal static bool ValidRow(ReminderRow? row) =>
        row is not null && ValidId(row.Id) && ValidTitle(row.Title) && ValidDueAt(row.DueAt)
        && row.Revision is >= 0 and <= 9_007_199_254_740_991
        && (row.CompletedAt is null || ValidDueAt(row.CompletedAt.Value))
        && ValidRepeat(row.RepeatIntervalMinutes, row.RepeatCount);

    /// <summary>
    /// Weekdays may repeat. The time zone is only checked for length, and an unknown id is skipped
    /// later by ExtendSeries.
    /// </summary>
    internal static bool ValidSeries(ReminderSeries? rule) =>
        rule is not null && ValidId(rule.Id) && ValidTitle(rule.Title)
        && rule.Weekdays is { Length: > 0 and <= 7 }
        && rule.Weekdays.All(day => day is >= 0 and <= 6)
        && rule.ThroughDate >= Epoch
        && ValidDueAt(rule.StartDueAt.ToUnixTimeMilliseconds())
        && !string.IsNullOrWhiteSpace(rule.TimeZone)
        && rule.TimeZone.Length <= 128
        && ValidRepeat(rule.RepeatIntervalMinutes, rule.RepeatCount);

    private static DateOnly Max(DateOnly first, DateOnly second) => first >= second ? first : second;

    /// <summary>
    /// Gives the instant's calendar date in the zone, so 02:00 UTC falls on the previous day in a
    /// zone at -05:00.
    /// </summary>
    private static DateOnly LocalCalendarDay(long instant, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(instant),
            zone).DateTime);
}
