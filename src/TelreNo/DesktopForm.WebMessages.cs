/*
 * The page's side of the web conversation. Message types the page sends:
 * snapshot (the ReminderWireSnapshot fields), complete and undo (id, dueAt), state-request,
 * speech-recognize, speech-speak (text), speech-stop, wake-set and startup-set (enabled).
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace TelreNo;

internal sealed partial class DesktopForm
{
    /// <summary>
    /// Only messages from the reminder page, no longer than MaximumMessageLength and parsed as a
    /// JSON object with a known type, are acted on; anything else is ignored.
    /// </summary>
    private async void OnWebMessageReceived(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.WebMessageAsJson;
        if (_isExiting || !IsReminderPage(AbsoluteUri(e.Source)) || json is null || json.Length > MaximumMessageLength) return;
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException) { return; }
        var type = TextValue(root, "type", 32);
        switch (type)
        {
            case "snapshot":
                if (!_engine.ApplySnapshot(json)) return;
                ReconcileWakePreference();
                PostEngineState();
                if (_smoke)
                {
                    SmokeExitCode = 0;
                    ExitApplication();
                }
                break;
            case "complete" or "undo" when TextValue(root, "id", 64) is { } id
                && root.TryGetProperty("dueAt", out var due) && due.TryGetInt64(out var dueAt):
                if (type == "complete") _engine.Complete(id, dueAt);
                else _engine.Undo(id, dueAt);
                break;
            case "state-request":
                PostState();
                break;
            case "speech-recognize":
                await RecognizeForWeb();
                break;
            case "speech-speak" when TextValue(root, "text", 4000) is { } text:
                Cancel(ref _speech);
                var speech = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _speech = speech;
                try { await _voice.SpeakAsync(text, speech.Token); }
                finally
                {
                    if (ReferenceEquals(_speech, speech)) _speech = null;
                    speech.Dispose();
                }
                break;
            case "speech-stop":
                CancelWebAudio();
                break;
            case "wake-set" or "startup-set" when root.TryGetProperty("enabled", out var enabled)
                && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False:
                if (type == "wake-set") SetWakeEnabled(enabled.GetBoolean());
                else SetStartupEnabled(enabled.GetBoolean());
                break;
        }
    }
}
