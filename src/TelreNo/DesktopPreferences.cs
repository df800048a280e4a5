/*
 * Keeps the desktop program's own choices in a small JSON file in the data directory: the account
 * whose wake listening is on, and whether start with Windows was set once. A missing or unreadable
 * file reads as defaults; writes throw IOException or UnauthorizedAccessException.
 */
using System.Text.Json;

namespace TelreNo;

internal sealed class DesktopPreferences(string dataDirectory)
{
    private sealed record Saved(string? WakeAccountId, bool StartupConfigured);

    private readonly string path = Path.Combine(dataDirectory, "preferences.json");

    internal string? WakeAccountId => Read().WakeAccountId;

    internal bool StartupConfigured => Read().StartupConfigured;

    internal void SetWakeAccount(string? accountId) => Write(Read() with { WakeAccountId = accountId });

    internal void ConfigureStartup() => Write(Read() with { StartupConfigured = true });

    private Saved Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(path), ReminderStorage.Json) ?? new(null, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(null, false);
        }
    }

    private void Write(Saved saved)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(saved, ReminderStorage.Json));
    }
}
