/*
 * Hosts the reminder web page in a WebView2 control and bridges it to a local ReminderEngine, a
 * ReminderVoice and a tray icon with its menu. Navigation is confined to one HTTPS host, and
 * user-initiated links elsewhere go to the default browser. Engine and voice events are marshalled
 * onto the UI thread through OnUi. They refresh the tray menu and are pushed to the page as JSON
 * web messages through Post, PostTyped and PostRaw, which send only while the current page is on
 * the allowed host. Initialize, called after construction, starts the engine loop, the one-minute
 * sync timer and the browser. A user close only hides the window; ExitApplication sets _isExiting
 * so the close goes through and Dispose tears everything down.
 */
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
namespace TelreNo;

internal sealed partial class DesktopForm : Form
{
    private const string Origin = "https://www.sollelor.net";
    private const string ReminderRoute = "/uygulamalar/animsatici";
    private const int MaximumMessageLength = 8_000_000;
    private readonly WebView2 _web = new();
    private readonly Label _status = new();
    private readonly Button _retry = new();
    private readonly Panel _statusBar = new();
    /// <summary>
    /// Fires every 60,000 ms, so Sync asks the page for fresh data once a minute while the browser
    /// is ready.
    /// </summary>
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = 60_000 };
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds the last engine JSON successfully posted per message type so PostTyped can skip
    /// identical repeats. It is cleared on every allowed navigation so a freshly loaded page
    /// receives every state again.
    /// </summary>
    private readonly Dictionary<string, string> _lastPosts = new(StringComparer.Ordinal);
    private readonly NotifyIcon _tray = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _doneMenu = new("Yaptım");
    private readonly ToolStripMenuItem _undoMenu = new("Geri Al");
    private readonly ToolStripMenuItem _wakeMenu = new("Ses hazır dururken Hey Sollelor ve tekrar için sesi aç");
    private readonly ToolStripMenuItem _startupMenu = new("Windows açılınca başlat");
    private readonly ReminderEngine _engine;
    private readonly ReminderVoice _voice;
    private readonly StartupRegistration _startup;
    private readonly DesktopPreferences _preferences;
    private readonly string _dataDirectory;
    private readonly bool _portable;
    private readonly bool _smoke;
    /// <summary>
    /// Identifies the recognition request in flight; RecognizeForWeb compares against it by
    /// reference so a superseded request cannot post results or end the newer one's session.
    /// </summary>
    private CancellationTokenSource? _recognition;
    private CancellationTokenSource? _speech;
    /// <summary>
    /// Id of the reminder a balloon was last shown for, so one due reminder raises at most one
    /// balloon; it is reset to null once nothing is due.
    /// </summary>
    private string? _lastNotified;
    private bool _isExiting;
    private bool _disposed;
    /// <summary>
    /// Guards InitializeWebView against re-entry while its awaits are pending, for example when
    /// Retry is clicked during startup.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Set when a load fails or a browser process exits; while true, Sync renavigates instead of
    /// posting to a page that cannot receive messages.
    /// </summary>
    private bool _navigationFailed;
    /// <summary>
    /// Becomes true only after the bridge script is registered; until then RetryPage re-runs
    /// initialization instead of navigating.
    /// </summary>
    private bool _browserReady;
    internal int SmokeExitCode { get; private set; } = 1;

    internal DesktopForm(string dataDirectory, bool portable, bool smoke)
    {
        _dataDirectory = dataDirectory;
        _portable = portable;
        _smoke = smoke;
        _preferences = new DesktopPreferences(dataDirectory);
        _startup = new StartupRegistration(portable);
        // The voice is built before the engine because the engine takes _voice.SpeakAsync as its
        // speech callback. SaveVoiceDraft in turn calls back into the engine once it exists.
        _voice = new ReminderVoice(SaveVoiceDraft);
        _engine = new ReminderEngine(dataDirectory, _voice.SpeakAsync);
        _engine.Changed += OnEngineChanged;
        _voice.StateChanged += OnVoiceChanged;
        Text = "FenbeNix";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1080, 780);
        MinimumSize = new Size(520, 420);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        _web.Dock = DockStyle.Fill;
        _statusBar.Dock = DockStyle.Bottom;
        _statusBar.Height = 32;
        _status.Dock = DockStyle.Fill;
        _retry.Dock = DockStyle.Right;
        _retry.Text = "Yenile";
        Controls.Add(_web);
        _statusBar.Controls.Add(_status);
        _statusBar.Controls.Add(_retry);
        Controls.Add(_statusBar);
        _retry.Click += (_, _) => RetryPage();
        SetStatus("Sollelor açılıyor…");
        _menu.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripMenuItem("FenbeNix’yı aç", null, (_, _) => ShowWindow()),
            new ToolStripSeparator(),
            _doneMenu,
            _undoMenu,
            new ToolStripSeparator(),
            _wakeMenu,
            _startupMenu,
            new ToolStripSeparator(),
            new ToolStripMenuItem("Çık", null, (_, _) => ExitApplication()),
        });
        // Menu items are refreshed on each opening because engine and voice state may have changed
        // since the last update.
        _menu.Opening += (_, _) => UpdateTray();
        // Completes the reminder that is currently playing, identified by id and due time; does
        // nothing if nothing is playing.
        _doneMenu.Click += (_, _) => { var due = _engine.CurrentPlayback; if (due != null) _engine.Complete(due.Id, due.DueAt); };
        _undoMenu.Click += (_, _) => { var last = _engine.LastCompletion; if (last != null) _engine.Undo(last.Id, last.DueAt); };
        _wakeMenu.Click += (_, _) => SetWakeEnabled(!_voice.Enabled);
        _startupMenu.Click += (_, _) => SetStartupEnabled(!_startup.Enabled);
        _tray.Icon = Icon;
        _tray.Text = Text;
        _tray.ContextMenuStrip = _menu;
        // Smoke mode keeps the tray icon hidden, and OnEngineChanged also shows no balloons in
        // that mode.
        _tray.Visible = !smoke;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => OpenCurrentReminder();
        _syncTimer.Tick += (_, _) => Sync();
        // A static event, so Dispose unsubscribes it; otherwise the form would stay referenced
        // after closing.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        UpdateTray();
    }

    internal async void Initialize()
    {
        // On the first non-portable run, start with Windows is switched on once. SetStartupEnabled
        // then saves ConfigureStartup, so later runs leave the user's choice alone.
        if (!_portable && !_preferences.StartupConfigured)
            SetStartupEnabled(true);
        ReconcileWakePreference();
        // Not awaited: the engine loop runs in the background until _lifetime is cancelled in
        // Dispose.
        _engine.RunAsync(_lifetime.Token);
        _syncTimer.Start();
        await InitializeWebView();
        // In smoke mode, if initialization ended without a ready browser and is not still running,
        // the app exits at once.
        if (_smoke && !_browserReady && !_initializing)
            ExitApplication();
    }

    /// <summary>
    /// Queues the callback on the UI thread. It is dropped silently when the form is disposed, its
    /// handle is not yet created, or the handle vanishes before BeginInvoke runs.
    /// </summary>
    internal void OnUi(Action callback)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(callback); }
        catch (InvalidOperationException) { }
    }

    internal void ShowWindow()
    {
        if (_isExiting) return;
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        // Syncing on show makes the page refresh its data as soon as the window is visible again.
        Sync();
    }

    private async Task InitializeWebView()
    {
        // _isExiting is rechecked after each await because the form may start closing while
        // WebView2 is still starting.
        if (_initializing || _isExiting) return;
        _initializing = true;
        try
        {
            // Browser profile data lives in a WebView subfolder of the app's data directory.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(_dataDirectory, "WebView"));
            if (_isExiting) return;
            await _web.EnsureCoreWebView2Async(environment);
            if (_isExiting) return;
            var core = _web.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += OnWebProcessFailed;
            using var script = typeof(DesktopForm).Assembly.GetManifestResourceStream("TelreNo.DesktopBridge.js")!;
            using var reader = new StreamReader(script);
            // Registers the embedded bridge script to run at the creation of every document,
            // before page scripts, so each navigation gets the bridge again.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(await reader.ReadToEndAsync());
            _browserReady = true;
            core.Navigate(Origin + ReminderRoute);
            if (_smoke)
            {
                // Smoke mode gives the page 18 seconds, then exits. Cancellation from Dispose is
                // absorbed by the OperationCanceledException filter below.
                await Task.Delay(TimeSpan.FromSeconds(18), _lifetime.Token);
                ExitApplication();
            }
        }
        catch (OperationCanceledException) when (_isExiting)
        {
        }
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or InvalidOperationException
            or IOException or UnauthorizedAccessException or COMException or Win32Exception)
        {
            // A missing WebView2 runtime gets its own message; every other listed failure gets a
            // generic one pointing to Retry.
            if (!_isExiting)
                SetStatus(error is WebView2RuntimeNotFoundException
                    ? "Sollelor ekranı için Microsoft Edge WebView2 Runtime gerekiyor."
                    : "Sollelor ekranı açılamadı. Yenile ile yeniden deneyebilirsin.");
        }
        finally
        {
            // Always cleared so a later RetryPage can start initialization again after a failure.
            _initializing = false;
        }
    }

    private static bool IsTrusted(Uri? uri) => uri is { IsAbsoluteUri: true, Scheme: "https", Port: 443, UserInfo.Length: 0 }
        && string.Equals(uri.IdnHost, "www.sollelor.net", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// AbsolutePath excludes the query, so the "?reminder=" link built in OpenCurrentReminder still
    /// counts as the reminder page.
    /// </summary>
    private static bool IsReminderPage(Uri? uri) => IsTrusted(uri)
        && string.Equals(uri!.AbsolutePath, ReminderRoute, StringComparison.Ordinal);

    private static Uri? AbsoluteUri(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Navigations to other hosts are cancelled. Only user-initiated ones are handed to the system
    /// browser, so page scripts cannot open external programs on their own.
    /// </summary>
    private void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = AbsoluteUri(e.Uri);
        if (!IsTrusted(uri))
        {
            e.Cancel = true;
            if (e.IsUserInitiated && uri != null) OpenInBrowser(uri);
            return;
        }
        // An allowed navigation replaces the page, so audio requests made by the old page are
        // stopped and the dedupe cache is cleared.
        CancelWebAudio();
        _lastPosts.Clear();
        _navigationFailed = false;
    }

    private void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A null status hides the status bar after a successful load.
        _navigationFailed = !e.IsSuccess;
        SetStatus(e.IsSuccess ? null : "Sollelor’ya bağlanılamadı. Bu bilgisayardaki anımsatıcılar çalışmaya devam eder.");
        if (_smoke && e.IsSuccess && IsReminderPage(_web.Source))
            Post(new { type = "sync-request" });
    }

    private void OnNewWindowRequested(object? _, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled prevents any popup window; allowed targets load in this same
        // view.
        e.Handled = true;
        var uri = AbsoluteUri(e.Uri);
        if (IsTrusted(uri)) _web.CoreWebView2.Navigate(e.Uri);
        else if (e.IsUserInitiated && uri != null) OpenInBrowser(uri);
    }

    private static void OpenInBrowser(Uri uri)
    {
        // Only https, http and mailto are given to the shell, so other schemes such as file are
        // ignored. A Win32Exception, for example when no handler is registered, is swallowed.
        if (uri.Scheme is not ("https" or "http" or "mailto")) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception) { }
    }

    private void OnWebProcessFailed(object? _, CoreWebView2ProcessFailedEventArgs e)
    {
        // Only browser or renderer process exits count as a broken page; other failure kinds are
        // ignored.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited
            && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)
            return;
        _navigationFailed = true;
        SetStatus("Sollelor ekranı kapandı. Yenile ile yeniden açabilirsin.");
    }

    private void RetryPage()
    {
        if (!_browserReady)
        {
            // Fire-and-forget; if initialization is already running, the _initializing guard makes
            // this call return at once.
            _ = InitializeWebView();
            return;
        }
        try
        {
            _web.CoreWebView2.Navigate(Origin + ReminderRoute);
        }
        catch (InvalidOperationException)
        {
            SetStatus("Sollelor ekranını yeniden açmak için uygulamayı kapatıp aç.");
        }
        catch (COMException)
        {
            SetStatus("Sollelor ekranını yeniden açmak için uygulamayı kapatıp aç.");
        }
    }

    /// <summary>
    /// Returns the property only when root is an object and the value is a non-empty string no
    /// longer than limit. For example, with limit 10 an 11-character value gives null.
    /// </summary>
    private static string? TextValue(JsonElement root, string key, int limit)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text
            && text.Length <= limit
                ? text
                : null;

    /// <summary>
    /// The voice treats a draft as saved when the engine returns a created item instead of null.
    /// </summary>
    private bool SaveVoiceDraft(string accountId, ReminderDraft draft)
        => _engine.CreateWake(accountId, draft) != null;

    /// <summary>
    /// A stored wake account is kept only if it equals the engine's current account. For example,
    /// stored "a" with current "b" clears the preference and disables the voice. With both null,
    /// the voice gets null.
    /// </summary>
    private void ReconcileWakePreference()
    {
        var account = _engine.AccountId;
        var preferred = _preferences.WakeAccountId;
        if (preferred != null && !string.Equals(preferred, account, StringComparison.Ordinal))
            TrySavePreference(() => _preferences.SetWakeAccount(null));
        _voice.SetWakeAccount(string.Equals(preferred, account, StringComparison.Ordinal) ? account : null);
    }

    private void SetWakeEnabled(bool enabled)
    {
        var account = _engine.AccountId;
        // Wake mode needs a signed-in account; the page is told it failed and nothing changes.
        if (enabled && account == null)
        {
            Post(new { type = "wake-state", enabled = false, ready = false, error = "wake-account-required" });
            return;
        }
        // On disable, the voice stops before the save, so it stops even if the preference cannot
        // be written. On enable, it starts only after the save succeeds.
        if (!enabled) _voice.SetWakeAccount(null);
        if (TrySavePreference(() => _preferences.SetWakeAccount(enabled ? account : null)) && enabled)
            _voice.SetWakeAccount(account);
        OnVoiceChanged();
    }

    /// <summary>
    /// Registry or shortcut errors show a status message. Either way, the tray and the page receive
    /// the real _startup.Enabled value afterwards.
    /// </summary>
    private void SetStartupEnabled(bool enabled)
    {
        try
        {
            _startup.SetEnabled(enabled);
            TrySavePreference(_preferences.ConfigureStartup);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException
            or System.Security.SecurityException)
        {
            SetStatus("Windows başlangıç ayarı değiştirilemedi.");
        }
        UpdateTray();
        Post(new { type = "startup-state", enabled = _startup.Enabled });
    }

    /// <summary>
    /// Returns false and shows a status on access or I/O errors; any other exception propagates to
    /// the caller.
    /// </summary>
    private bool TrySavePreference(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException)
        {
            SetStatus("FenbeNix ayarı kaydedilemedi.");
            return false;
        }
    }

    private async Task RecognizeForWeb()
    {
        Cancel(ref _recognition);
        // Linking to _lifetime lets Dispose cancel recognition along with everything else.
        var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _recognition = request;
        Post(new { type = "speech-start" });
        try
        {
            var text = await _voice.RecognizeAsync(request.Token);
            // The result is posted only if this request is still current and was not cancelled; an
            // empty transcript is reported as no-speech.
            if (ReferenceEquals(request, _recognition) && !request.IsCancellationRequested)
            {
                if (string.IsNullOrWhiteSpace(text))
                    Post(new { type = "speech-error", error = "no-speech" });
                else
                    Post(new { type = "speech-result", text });
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is InvalidOperationException or IOException)
        {
            if (ReferenceEquals(request, _recognition))
                Post(new { type = "speech-error", error = "audio-capture" });
        }
        finally
        {
            // Only the current request clears the field and signals speech-end, but every request
            // disposes its own source.
            if (ReferenceEquals(request, _recognition))
            {
                _recognition = null;
                Post(new { type = "speech-end" });
            }
            request.Dispose();
        }
    }

    /// <summary>
    /// Clears the field before cancelling, so ReferenceEquals checks in code woken by the
    /// cancellation already see the request as superseded. The source is not disposed here; its
    /// owner disposes it.
    /// </summary>
    private static void Cancel(ref CancellationTokenSource? field)
    {
        var source = field;
        field = null;
        source?.Cancel();
    }

    private void CancelWebAudio()
    {
        Cancel(ref _recognition);
        Cancel(ref _speech);
    }

    /// <summary>
    /// Engine events may arrive off the UI thread, so all work goes through OnUi. For example, when
    /// "r1" falls due while the window is hidden, a 3-second balloon appears and "r1" is
    /// remembered. Further changes with "r1" still due stay silent, and a change with nothing due
    /// resets it. If the window is visible, nothing is remembered, so the reminder can still notify
    /// after the window is hidden.
    /// </summary>
    private void OnEngineChanged()
    {
        OnUi(() =>
        {
            if (_isExiting) return;
            UpdateTray();
            PostEngineState();
            var due = _engine.CurrentPlayback;
            if (due != null && due.Id != _lastNotified && !Visible && !_smoke)
            {
                _lastNotified = due.Id;
                _tray.ShowBalloonTip(3000, Text, "Bir anımsatıcı zamanı geldi. Saat yanındaki menüden Yaptım diyebilirsin.", ToolTipIcon.Info);
            }
            else if (due == null)
                _lastNotified = null;
        });
    }

    private void OnVoiceChanged() => OnUi(() =>
    {
        UpdateTray();
        PostVoiceState();
    });

    private void OnPowerModeChanged(object? _, PowerModeChangedEventArgs e)
    {
        // Power events are marshalled to the UI thread; after waking from sleep the page is asked
        // to resync.
        if (e.Mode == PowerModes.Resume) OnUi(Sync);
    }

    private void Sync()
    {
        if (_isExiting || !_browserReady) return;
        // A failed page cannot receive messages, so the load is retried instead.
        if (_navigationFailed)
        {
            RetryPage();
            return;
        }
        Post(new { type = "sync-request" });
    }

    private void UpdateTray()
    {
        var due = _engine.CurrentPlayback;
        _doneMenu.Enabled = due != null;
        _undoMenu.Enabled = _engine.LastCompletion != null;
        _wakeMenu.Enabled = _engine.AccountId != null;
        _wakeMenu.Checked = _voice.Enabled;
        _startupMenu.Checked = _startup.Enabled;
        // Portable copies never register for start with Windows, so that item is disabled.
        _startupMenu.Enabled = !_portable;
    }

    private void OpenCurrentReminder()
    {
        ShowWindow();
        var due = _engine.CurrentPlayback;
        if (due == null || !_browserReady) return;
        // An open reminder page is told which reminder to show. Otherwise its id is escaped into
        // the query, so an id of "a b" becomes "?reminder=a%20b".
        if (IsReminderPage(_web.Source))
            Post(new { type = "notification-open", id = due.Id });
        else
            _web.CoreWebView2.Navigate(Origin + ReminderRoute + "?reminder=" + Uri.EscapeDataString(due.Id));
    }

    private void SetStatus(string? text)
    {
        _status.Text = text ?? string.Empty;
        _statusBar.Visible = text != null;
    }

    private void PostState()
    {
        Post(new { type = "notification-state", notifications = true, exact = true, microphone = true });
        Post(new { type = "startup-state", enabled = _startup.Enabled });
        PostVoiceState();
        PostEngineState();
    }

    private void PostVoiceState()
    {
        Post(new
        {
            type = "wake-state",
            enabled = _voice.Enabled,
            ready = _voice.Ready,
            error = _voice.Error,
        });
    }

    private void PostEngineState()
    {
        // Each engine snapshot is tagged with its own message type; snapshots unchanged since the
        // last post are skipped.
        PostTyped("completion-pending", _engine.GetPendingCompletionsJson());
        PostTyped("completion-intents", _engine.GetPendingIntentsJson());
        PostTyped("wake-creates", _engine.GetPendingCreatesJson());
        PostTyped("playback-progress", _engine.GetProgressJson());
    }

    private void PostTyped(string type, string json)
    {
        // The raw engine JSON is compared before any changes, so the added "type" field does not
        // defeat dedupe.
        if (_lastPosts.TryGetValue(type, out var previous) && previous == json) return;
        if (JsonNode.Parse(json) is not JsonObject payload) return;
        // Adds or overwrites a "type" property. For example, {"items":[]} is sent as
        // {"items":[],"type":"completion-pending"}.
        payload["type"] = type;
        // The cache is updated only after a successful post, so a failed post is retried on the
        // next change.
        if (PostRaw(payload.ToJsonString()))
            _lastPosts[type] = json;
    }

    /// <summary>
    /// Default System.Text.Json options keep anonymous property names exactly as written, such as
    /// "type" and "enabled".
    /// </summary>
    private void Post<T>(T payload) => PostRaw(JsonSerializer.Serialize(payload));

    private bool PostRaw(string json)
    {
        // Messages go out only while not exiting, with the browser core created, and with the
        // current page on the allowed host.
        if (_isExiting || !IsTrusted(_web.Source) || _web.CoreWebView2 == null) return false;
        try
        {
            _web.CoreWebView2.PostWebMessageAsJson(json);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (COMException)
        {
            return false;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close hides the window to the tray and stops page audio. Closes for other
        // reasons, or after ExitApplication, proceed normally.
        if (!_isExiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            CancelWebAudio();
            Hide();
        }
        base.OnFormClosing(e);
    }

    private void ExitApplication()
    {
        // Set before Close so OnFormClosing lets this close go through.
        _isExiting = true;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The _disposed flag makes this teardown run once.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _isExiting = true;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _syncTimer.Dispose();
            // Cancelled before being disposed below; this stops the engine loop, the smoke-mode
            // delay and every linked recognition token.
            _lifetime.Cancel();
            CancelWebAudio();
            _engine.Changed -= OnEngineChanged;
            _voice.StateChanged -= OnVoiceChanged;
            _voice.Dispose();
            _lifetime.Dispose();
            _tray.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
