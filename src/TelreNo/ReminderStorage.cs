/*
 * Stores each account's ReminderState as a JSON file named by the SHA-256 hex of its account id,
 * plus a small pointer file holding the active account id. LoadActive reads the pointer and passes
 * a valid id to Load, which deserializes the file and returns null for oversized, mismatched or
 * malformed state. Save and SetActive both go through Write, which writes a unique temp file,
 * flushes it and moves it over the target. I/O, access and JSON failures come back as null or
 * false rather than being thrown.
 */
using System;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
namespace TelreNo;

internal sealed record ReminderWireSnapshot(
    string AccountId,
    ReminderRow[] Reminders,
    ReminderSeries[] Series,
    CompletionMark[] CompletedLocally,
    string[] AcknowledgedCreates,
    bool FullSnapshot,
    ReminderIntent[] AcknowledgedIntents);

internal sealed record CompletionMark(string Id, long DueAt);

internal sealed class ReminderStorage
{
	/// <summary>
	/// Web defaults use camelCase, case-insensitive property names; JSON nested deeper than 32
	/// fails as a JsonException, which Load turns into null.
	/// </summary>
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };
	/// <summary>
	/// 24 &lt;&lt; 20 is 25,165,824 bytes, the cap that Load and Write apply.
	/// </summary>
	private const long MaximumFileBytes = 24L << 20;

	private string directory;

	private readonly string pointer;

	public ReminderStorage(string directory)
	{
		this.directory = directory;
		pointer = Path.Combine(this.directory, "active-account");
	}

	internal ReminderState? LoadActive()
	{
		try
		{
			// The 128-byte cap means a damaged pointer file is never read whole.
			if (!File.Exists(pointer) || new FileInfo(pointer).Length > 128)
			{
				return null;
			}
			string text = File.ReadAllText(pointer).Trim();
			return ReminderState.ValidAccount(text) ? Load(text) : null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	internal ReminderState? Load(string accountId)
	{
		try
		{
			string path = AccountPath(accountId);
			if (!File.Exists(path) || new FileInfo(path).Length > MaximumFileBytes)
			{
				return null;
			}
			ReminderState? state = JsonSerializer.Deserialize<ReminderState>(File.ReadAllBytes(path), Json);
			// The stored AccountId must equal the requested one, so a file sitting under another
			// account's hash name is refused.
			if (state?.AccountId != accountId || state.Rows == null || state.Series == null || state.Intents == null || state.History == null || state.Undo == null || state.WakeCreates == null)
			{
				return null;
			}
			// Each dictionary key must equal its value's Id, so a null value or a renamed entry
			// rejects the whole file.
			if (state.Rows.Count > ReminderState.MaximumRows + ReminderState.MaximumVoiceCreates || state.Series.Count > ReminderState.MaximumSeries || state.WakeCreates.Count > ReminderState.MaximumVoiceCreates || state.Rows.Any(static pair => pair.Key != pair.Value?.Id || !ReminderState.ValidRow(pair.Value)) || state.Series.Any(static pair => pair.Key != pair.Value?.Id || !ReminderState.ValidSeries(pair.Value)))
			{
				return null;
			}
			return state;
		}
		catch (JsonException)
		{
			return null;
		}
		catch (IOException)
		{
			return null;
		}
		catch (UnauthorizedAccessException)
		{
			return null;
		}
	}

	internal bool Save(ReminderState state, byte[] serialized)
	{
		return Write(AccountPath(state.AccountId), serialized);
	}

	internal bool SetActive(string? accountId)
	{
		return Write(pointer, Encoding.UTF8.GetBytes(accountId ?? ""));
	}

	private string AccountPath(string accountId)
	{
		// The uppercase hex of the hash is always 64 characters, so the raw id never reaches the
		// path.
		return Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId))) + ".json");
	}

	private bool Write(string path, byte[] bytes)
	{
		if (bytes.Length > MaximumFileBytes)
		{
			return false;
		}
		string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			Directory.CreateDirectory(directory);
			// CreateNew throws rather than overwrite an existing file, and flushing to disk before
			// the move means the target is only ever replaced by fully written bytes.
			using (FileStream fileStream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				fileStream.Write(bytes);
				fileStream.Flush(flushToDisk: true);
			}
			File.Move(temporary, path, overwrite: true);
			return true;
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
		finally
		{
			try
			{
				// After a successful move the temp name no longer exists and File.Delete does
				// nothing; after a failure it removes the partial file.
				File.Delete(temporary);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
