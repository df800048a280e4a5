/*
 * Records compare by value and their positional members are init-only, so updates create new
 * instances.
 */
namespace TelreNo
{
    internal sealed record DuePlayback(string Id, string Title, long DueAt);
    /// <summary>
    /// The last three parameters default to null, so callers can omit them.
    /// </summary>
    internal sealed record ReminderRow(
        string Id,
        string Title,
        long DueAt,
        long Revision,
        int RepeatIntervalMinutes,
        int? RepeatCount,
        long? CompletedAt = null,
        string? SeriesId = null,
        DateOnly? GeneratedDate = null);
    internal sealed record ReminderIntent(string Id, long DueAt, bool Completed, long ChangedAt);
    internal sealed record ReminderPlayback(long DueAt, int ReadCount, long? LastReadAt, long? RetryAt);
    /// <summary>
    /// Pairs a row with its playback state.
    /// </summary>
    internal sealed record ReminderUndo(ReminderRow Row, ReminderPlayback Playback, long Until);
}
