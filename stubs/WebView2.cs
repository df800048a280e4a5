// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core and .WinForms), whose browser runtime
// does not exist on Linux/Mono. Only the members DesktopForm uses. Pages run in Jint: the scripts
// registered for document creation first, then the page. Only the reminder route loads, with the
// replacement page reminder-page.js; every other address fails as when offline. The control shows a
// log of the messages both ways and of the page's output, and one input line whose text runs as the
// page's script on Enter, which is how a user clicks and types on the page here.
using System.Text.Json;
using Jint;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Never thrown in this stub, while WebView2's CreateAsync throws it when no runtime is
    /// installed.
    /// </summary>
    internal sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

    internal enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    internal sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;
        internal string UserDataFolder { get; }

        /// <summary>The profile folder is made at once, so a folder that can't be made fails here.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    /// <summary>
    /// Nothing in this stub reads these settings, so changing them changes nothing. In WebView2
    /// they control host objects, DevTools, the status bar and password saving.
    /// </summary>
    internal sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    internal sealed class CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Cancel { get; set; }
    }

    internal sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = isUserInitiated;
        public bool Handled { get; set; }
    }

    internal sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    internal sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
    }

    internal sealed class CoreWebView2
    {
        private const string ReminderPage = "https://www.sollelor.net/uygulamalar/animsatici";
        private const string Prelude = """
            var window = this, self = this, __listeners = [];
            window.chrome = { webview: {
                postMessage: function (message) { __post(JSON.stringify(message)); },
                addEventListener: function (type, listener) { if (type === 'message') __listeners.push(listener); } } };
            function __dispatch(json) { var event = { data: JSON.parse(json) }; __listeners.forEach(function (listener) { listener(event); }); }
            var location = { href: __href, assign: function (url) { __navigate(String(url)); } };
            window.open = function (url) { __open(String(url)); return null; };
            var console = { log: function () { __log(Array.prototype.map.call(arguments, String).join(' ')); } };
            var localStorage = { getItem: function (key) { return __getItem(String(key)); },
                setItem: function (key, value) { __setItem(String(key), String(value)); } };
            """;
        private readonly WinForms.WebView2 view;
        private readonly string storagePath;
        private readonly SynchronizationContext context;
        private readonly List<string> documentScripts = [];
        private Engine? page;
        private bool userInitiated;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
        {
            this.view = view;
            storagePath = Path.Combine(environment.UserDataFolder, "Local Storage.json");
            context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // Nothing here runs in another process, so nothing fails that way.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public void Navigate(string uri) => Go(uri, false);

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            view.Log("host → page: " + webMessageAsJson);
            var target = page;
            context.Post(_ => Run(target, engine => engine.Invoke("__dispatch", webMessageAsJson)), null);
        }

        /// <summary>Runs the input line's text as the page's script; what it navigates to counts as user-initiated.</summary>
        internal void RunInput(string script)
        {
            view.Log("> " + script);
            userInitiated = true;
            try
            {
                if (page is null) view.Log("No page is loaded.");
                else Run(page, engine => engine.Evaluate(script) is var result && !result.IsUndefined() ? view.Log(result.ToString()) : null);
            }
            finally { userInitiated = false; }
        }

        private void Go(string uri, bool byUser)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, byUser);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            context.Post(_ => Load(uri), null);
        }

        private void Load(string uri)
        {
            view.Source = Uri.TryCreate(uri, UriKind.Absolute, out var address) ? address : null;
            page = null;
            var found = address is not null && address.GetLeftPart(UriPartial.Path) == ReminderPage;
            view.Log((found ? "Loaded " : "Can't reach ") + uri);
            if (found)
            {
                var engine = new Engine();
                engine.SetValue("__href", uri)
                    .SetValue("__post", new Action<string>(json => PostFromPage(engine, json)))
                    .SetValue("__navigate", new Action<string>(url => Go(url, userInitiated)))
                    .SetValue("__open", new Action<string>(OpenWindow))
                    .SetValue("__log", new Action<string>(line => view.Log(line)))
                    .SetValue("__getItem", new Func<string, string?>(key => ReadStorage().TryGetValue(key, out var value) ? value : null))
                    .SetValue("__setItem", new Action<string, string>(WriteStorage))
                    .Execute(Prelude);
                page = engine;
                using var source = new StreamReader(typeof(CoreWebView2).Assembly.GetManifestResourceStream("Stubs.reminder-page.js")!);
                foreach (var script in documentScripts.Append(source.ReadToEnd())) Run(engine, run => run.Execute(script));
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found));
        }

        private void PostFromPage(Engine engine, string json)
        {
            view.Log("page → host: " + json);
            var source = view.Source?.AbsoluteUri ?? string.Empty;
            context.Post(_ => { if (page == engine) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, json)); }, null);
        }

        private void OpenWindow(string uri)
        {
            var request = new CoreWebView2NewWindowRequestedEventArgs(uri, userInitiated);
            NewWindowRequested?.Invoke(this, request);
            // An unhandled request only logs here, while WebView2 opens the address in a new popup
            // window.
            if (!request.Handled) view.Log("No window opens for " + uri);
        }

        private void Run(Engine? engine, Func<Engine, object?> action)
        {
            if (engine is null || engine != page) return;
            try { action(engine); }
            catch (Exception error) when (error is Jint.Runtime.JavaScriptException or Acornima.ParseErrorException)
            {
                view.Log("Script error: " + error.Message);
            }
        }

        private Dictionary<string, string> ReadStorage()
        {
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(storagePath)) ?? []; }
            catch (Exception error) when (error is IOException or JsonException) { return []; }
        }

        private void WriteStorage(string key, string value)
        {
            var items = ReadStorage();
            items[key] = value;
            File.WriteAllText(storagePath, JsonSerializer.Serialize(items));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    internal sealed class WebView2 : Control
    {
        private readonly TextBox output = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox input = new() { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(output);
            Controls.Add(input);
            input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null) return;
                e.SuppressKeyPress = true;
                var script = input.Text;
                input.Clear();
                CoreWebView2.RunInput(script);
            };
        }

        public CoreWebView2? CoreWebView2 { get; private set; }
        /// <summary>
        /// Setting Source here only records the address, unlike the WebView2 control, whose public
        /// Source setter navigates to it.
        /// </summary>
        public Uri? Source { get; internal set; }

        /// <summary>
        /// A null environment fails in this stub when CoreWebView2 reads its folder, while the
        /// WebView2 control creates a default environment for null.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }

        /// <summary>Adds a line to the shown log and writes it to standard output.</summary>
        internal object? Log(string line)
        {
            Console.WriteLine(line);
            output.AppendText(line + Environment.NewLine);
            return null;
        }
    }
}
