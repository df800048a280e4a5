/*
 * The part of Merge that carries the previous local state over into a state built from a web
 * snapshot.
 */
namespace TelreNo;

internal sealed partial class ReminderEngine
{
    /// <summary>
    /// Keeps what the snapshot can't know: unacknowledged voice creates (with their row or series)
    /// unless the wire already has them, rows and series a partial snapshot leaves out, generated
    /// series occurrences, intents the page has not acknowledged while they still match their row,
    /// playback history, and unexpired undo entries of rows that remain.
    /// </summary>
    private static void RetainPrevious(ReminderState merged, ReminderState previous, HashSet<string> acknowledgedCreates,
        HashSet<ReminderIntent> acknowledgedIntents, bool fullSnapshot, long now)
    {
        foreach (var id in previous.WakeCreates.Where(id => !acknowledgedCreates.Contains(id)))
        {
            if (previous.Series.TryGetValue(id, out var series)) merged.Series.TryAdd(id, series);
            else if (previous.Rows.TryGetValue(id, out var row)) merged.Rows.TryAdd(id, row);
            else continue;
            merged.WakeCreates.Add(id);
        }
        if (!fullSnapshot)
            foreach (var series in previous.Series.Values) merged.Series.TryAdd(series.Id, series);
        foreach (var row in previous.Rows.Values)
            if (row.GeneratedDate is null ? !fullSnapshot : row.SeriesId is { } parent && merged.Series.ContainsKey(parent))
                merged.Rows.TryAdd(row.Id, row);
        foreach (var intent in previous.Intents.Values)
            if (!acknowledgedIntents.Contains(intent) && merged.Matches(intent)) merged.Intents[intent.Id] = intent;
        foreach (var pair in previous.History)
            if (merged.Rows.ContainsKey(pair.Key)) merged.History[pair.Key] = pair.Value;
        foreach (var pair in previous.Undo)
            if (pair.Value.Until > now && merged.Rows.ContainsKey(pair.Key)) merged.Undo[pair.Key] = pair.Value;
    }
}
