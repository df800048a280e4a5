/*
 * Standard input and output are replaced with a queue-backed reader and a capturing writer, so
 * tests can feed the lines that the Vosk stub reads and check what the stubs print. FormHost
 * builds every form on one background STA thread that runs a message loop, and reaches it through
 * that thread's SynchronizationContext. Test parallelization is turned off because the console and
 * the UI thread are shared by the whole process.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelreNo.Tests;

/// <summary>Standard input and output as the program sees them: lines the user says, and what the page log and the speaker print.</summary>
internal static class Terminal
{
    /// <summary>
    /// ReadLine blocks on Take until Say adds a line and never returns null, so the Vosk stub's
    /// reader stays blocked on it rather than polling.
    /// </summary>
    private sealed class Feed : TextReader
    {
        internal readonly BlockingCollection<string> Lines = [];
        public override string ReadLine() => Lines.Take();
    }

    private sealed class Capture : TextWriter
    {
        internal readonly StringBuilder Text = new();
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Only Write(char) is overridden, and TextWriter routes its other Write and WriteLine
        /// overloads through it. Each character is appended under the lock that Mark and Since also
        /// take.
        /// </summary>
        public override void Write(char value) { lock (Text) Text.Append(value); }
    }

    private static readonly Feed Input = new();
    private static readonly Capture Output = new();

    /// <summary>
    /// FormHost reads Terminal.Mark in a field initializer, so the streams are swapped before any
    /// form, and with it the Vosk stub, is created.
    /// </summary>
    static Terminal()
    {
        Console.SetIn(Input);
        Console.SetOut(Output);
    }

    internal static void Say(params string[] lines) { foreach (var line in lines) Input.Lines.Add(line); }

    internal static bool Heard => Input.Lines.Count == 0;

    /// <summary>
    /// Mark is the current length of the captured text. Since(mark) returns everything after it: a
    /// mark of 120 with 150 characters captured gives the last 30.
    /// </summary>
    internal static int Mark { get { lock (Output.Text) return Output.Text.Length; } }

    /// <summary>What was printed since the mark.</summary>
    internal static string Since(int mark) { lock (Output.Text) return Output.Text.ToString(mark, Output.Text.Length - mark); }

    /// <summary>
    /// Polls every 50 ms on the calling thread and fails the test after the given number of
    /// seconds, 30 by default; conditions that touch controls go through Ui.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}

/// <summary>A DesktopForm started as Program.Main starts it, with a data folder of its own, on the one UI thread the tests share.</summary>
internal sealed class FormHost : IDisposable
{
    /// <summary>
    /// Started by the first FormHost and shared by every later one.
    /// </summary>
    private static readonly SynchronizationContext UiThread = StartUiThread();
    internal readonly string Data;
    /// <summary>
    /// Taken before the form exists, so Log and Expect without a mark see only this host's output.
    /// </summary>
    internal readonly int Start = Terminal.Mark;
    internal DesktopForm Form = null!;
    internal bool Closed;

    internal FormHost(bool portable = true, bool smoke = false, string? data = null)
    {
        Data = data ?? Temporary();
        Ui(() =>
        {
            Form = new DesktopForm(Data, portable, smoke);
            Form.FormClosed += (_, _) => Closed = true;
            // Reading Handle creates the window handle, which BeginInvoke requires.
            _ = Form.Handle;
            Form.ShowWindow();
            // Initialize is queued to run after this Send returns, once the message loop picks it
            // up.
            Form.BeginInvoke(Form.Initialize);
            return 0;
        });
        // The page's first state-request message shows that it has loaded and reached the form; a
        // smoke run may close first, so it skips this wait.
        if (!smoke) Terminal.WaitFor(() => Log.Contains("\"type\":\"state-request\""), "the page to load");
    }

    /// <summary>A new folder name under the temp path, for a test's data.</summary>
    internal static string Temporary() => Path.Combine(Path.GetTempPath(), "fenbenix-test-" + Guid.NewGuid().ToString("N"));

    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? context = null;
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Creating a Control installs the WinForms SynchronizationContext on this thread, and
            // the handle gives it a window to marshal through. Application.Run with no form keeps
            // the loop running for the life of the thread.
            using var anchor = new Control();
            _ = anchor.Handle;
            context = SynchronizationContext.Current;
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits until the thread has stored its context, so the value returned is never null.
        started.Wait();
        return context!;
    }

    internal string Log => Terminal.Since(Start);

    internal T Ui<T>(Func<T> action)
    {
        T result = default!;
        // Send blocks until the action has run on the UI thread, so the result is set before it is
        // returned.
        UiThread.Send(_ => result = action(), null);
        return result;
    }

    internal WebView2 Web => Ui(() => Form.Controls.OfType<WebView2>().Single());

    internal Label Status => Ui(() => Form.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Single());

    /// <summary>
    /// Reads a private instance field on the calling thread; the tests wrap it in Ui where the
    /// value must be read on the UI thread.
    /// </summary>
    internal T Field<T>(string name) => (T)typeof(DesktopForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);

    /// <summary>
    /// Invokes a private instance method of the form on the UI thread, passing the arguments as
    /// given, for example a null sender and event args.
    /// </summary>
    internal object? Call(string method, params object?[] arguments) =>
        Ui(() => typeof(DesktopForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, arguments));

    /// <summary>Runs a line on the page's input line, as the user does.</summary>
    internal void Page(string script) => Ui(() => { Web.CoreWebView2!.RunInput(script); return 0; });

    /// <summary>Waits until the log since the mark holds the text.</summary>
    internal void Expect(string text, int mark = -1) =>
        Terminal.WaitFor(() => Terminal.Since(mark < 0 ? Start : mark).Contains(text), text);

    public void Dispose()
    {
        if (!Closed) Ui(() => { Form.Dispose(); return 0; });
    }
}
