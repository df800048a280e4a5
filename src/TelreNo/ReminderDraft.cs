/*
 * Immutable record with value equality, holding one reminder's draft fields.
 */
namespace TelreNo;

/// <summary>
/// Omitted arguments leave the event time, zone and count null, and the interval at 1.
/// </summary>
internal sealed record ReminderDraft(string Title, DateTimeOffset DueAt, DateTimeOffset? EventAt = null, string? DailyTimeZone = null, int RepeatIntervalMinutes = 1, int? RepeatCount = null);
