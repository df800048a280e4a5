/*
 * Each test drives a DesktopForm through FormHost. Scripts typed into the stub page's input line
 * call page functions such as signIn, addReminder, list, find and desktopBridge.post, and lines
 * given to Terminal.Say stand for speech that the Vosk stub hears. Checks then wait on text
 * printed to the captured standard output, on files in the data folder, or on private form state
 * reached by reflection. A mark taken from Terminal.Mark before a step limits a check to output
 * printed after that step, so an earlier copy of the same text cannot satisfy it.
 */
using Microsoft.Web.WebView2.Core;

namespace TelreNo.Tests;

public class DesktopFormTests
{
    private const string ReminderPage = "https://www.sollelor.net/uygulamalar/animsatici";

    /// <summary>
    /// Takes a mark, runs the script and looks only at what was printed after it. Inside WaitFor
    /// the script is run again on each poll until the page shows a change that reaches it later.
    /// </summary>
    private static bool PageSays(FormHost host, string script, string text)
    {
        var mark = Terminal.Mark;
        host.Page(script);
        return Terminal.Since(mark).Contains(text);
    }

    [Fact]
    public void SnapshotFromThePageLandsInTheDataFolder()
    {
        using var host = new FormHost();
        host.Page("signIn('a1'); addReminder('Kahve', 60)");
        // Any JSON file in the data folder counts, because the test does not fix the file's name;
        // the quotes around Kahve match it as a JSON string value.
        Terminal.WaitFor(() => Directory.GetFiles(host.Data, "*.json").Any(file => File.ReadAllText(file).Contains("\"Kahve\"")), "the stored reminder");
        Assert.Equal("a1", File.ReadAllText(Path.Combine(host.Data, "active-account")));
    }

    [Fact]
    public void SmokeRunEndsWithZeroOnTheFirstSnapshot()
    {
        using var host = new FormHost(smoke: true);
        // A smoke host skips the wait for the page's first message, so the test waits for the form
        // to close and then expects exit code 0.
        Terminal.WaitFor(() => host.Closed, "the smoke run to end");
        Assert.Equal(0, host.Form.SmokeExitCode);
    }

    [Fact]
    public void DueReminderIsReadAloudAndCompleteAndUndoComeBackToThePage()
    {
        using var host = new FormHost();
        host.Page("signIn('a1'); var id = addReminder('Kahve', 0)");
        // The reminder created with 0 as its second argument is expected to be read aloud, and
        // WaveOutEvent: is the line that playback prints.
        host.Expect("WaveOutEvent:");
        // The mark makes completed:true count only if it appears after the complete message is
        // posted.
        var mark = Terminal.Mark;
        host.Page("desktopBridge.post({ type: 'complete', id: id, dueAt: find(id).dueAt })");
        host.Expect("\"completed\":true", mark);
        Terminal.WaitFor(() => PageSays(host, "list()", "Kahve (done)"), "the page to take the completion");
        host.Page("desktopBridge.post({ type: 'undo', id: id, dueAt: find(id).dueAt })");
        // The list line must end right after the title, so Kahve (done) no longer matches once the
        // undo reaches the page.
        Terminal.WaitFor(() => PageSays(host, "list()", "Kahve" + Environment.NewLine), "the page to take the undo");
    }

    [Fact]
    public void SpeakReadsTheTextAndRecognizeAnswersWithWhatWasSaid()
    {
        using var host = new FormHost();
        host.Page("desktopBridge.post({ type: 'speech-speak', text: 'Merhaba' })");
        host.Expect("WaveOutEvent:");
        // The line is queued on standard input before the recognize request, and the Vosk stub
        // takes it as the next final result.
        Terminal.Say("kahve yap");
        host.Page("desktopBridge.post({ type: 'speech-recognize' })");
        host.Expect("{\"type\":\"speech-result\",\"text\":\"kahve yap\"}");
    }

    [Fact]
    public void WakePhraseThenARequestCreatesTheReminderOnThePage()
    {
        using var host = new FormHost();
        host.Page("desktopBridge.post({ type: 'wake-set', enabled: true })");
        host.Expect("\"error\":\"wake-account-required\"");
        // With a null account, CreateWake is expected to give null.
        Assert.Null(host.Field<ReminderEngine>("_engine").CreateWake(null!, new ReminderDraft("Kahve al", DateTimeOffset.Now.AddHours(1))));
        host.Page("signIn('a1'); desktopBridge.post({ type: 'wake-set', enabled: true })");
        host.Expect("{\"type\":\"wake-state\",\"enabled\":true,\"ready\":true");
        Terminal.Say("hey sollelor");
        // A recognize asked for while the dialogue speaks waits for the dialogue to end.
        Thread.Sleep(500);
        host.Page("desktopBridge.post({ type: 'speech-recognize' })");
        var mark = Terminal.Mark;
        // The spoken request and a reply for the dialogue are queued together, and the mark keeps
        // the check to output after them.
        Terminal.Say("yarın saat dokuzda kahve al", "evet");
        host.Expect("\"title\":\"Kahve al\"", mark);
        Terminal.WaitFor(() => PageSays(host, "list()", "Kahve al"), "the page to take the reminder");
        Terminal.Say("kahve yap");
        host.Expect("{\"type\":\"speech-result\",\"text\":\"kahve yap\"}", mark);
        // Heard is true only when every line given to Say has been taken from standard input.
        Assert.True(Terminal.Heard);
    }

    [Fact]
    public void StartupToggleIsAnsweredWithTheRealState()
    {
        using var host = new FormHost();
        var mark = Terminal.Mark;
        host.Page("desktopBridge.post({ type: 'startup-set', enabled: true })");
        // The host is portable by default, and the answer is expected to report false rather than
        // echo the requested true.
        host.Expect("{\"type\":\"startup-state\",\"enabled\":false}", mark);
    }

    [Fact]
    public void MalformedOversizedAndUntrustedMessagesAreIgnored()
    {
        using var host = new FormHost();
        const string snapshot = "{\"type\":\"snapshot\",\"accountId\":\"a1\",\"reminders\":[],\"series\":[],\"completedLocally\":[],\"acknowledgedCreates\":[],\"fullSnapshot\":true,\"acknowledgedIntents\":[]}";
        // Calls the form's private handler directly with a null sender, so the source can be set
        // freely without going through the page.
        void Send(string source, string json) => host.Call("OnWebMessageReceived", null, new CoreWebView2WebMessageReceivedEventArgs(source, json));
        string? Account() => host.Ui(() => host.Field<ReminderEngine>("_engine").AccountId);
        // In turn: a foreign host, the right host on another path, an 8 million character pad,
        // JSON with its opening brace removed, and an unknown type. Each is expected to leave the
        // account unset.
        Send("https://evil.example/uygulamalar/animsatici", snapshot);
        Send("https://www.sollelor.net/giris", snapshot);
        Send(ReminderPage, snapshot.Insert(1, "\"pad\":\"" + new string(' ', 8_000_000) + "\","));
        Send(ReminderPage, snapshot.Substring(1));
        Send(ReminderPage, snapshot.Replace("snapshot", "snapshots"));
        Assert.Null(Account());
        // The unchanged snapshot then sets the account, which shows that the earlier ones failed
        // only because of their changes.
        Send(ReminderPage, snapshot);
        Assert.Equal("a1", Account());
    }

    [Fact]
    public void NavigationStaysOnTheTrustedHost()
    {
        using var host = new FormHost();
        bool Cancelled(string uri, bool byUser)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, byUser);
            host.Call("OnNavigationStarting", null, starting);
            return starting.Cancel;
        }
        // Another path on the same host is allowed, while another host and the http scheme are
        // cancelled.
        Assert.False(Cancelled("https://www.sollelor.net/uygulamalar", false));
        Assert.True(Cancelled("https://example.com/", false));
        Assert.True(Cancelled("http://www.sollelor.net/uygulamalar/animsatici", false));
        var mark = Terminal.Mark;
        // This navigation goes through the page's location.assign and so through the form's
        // NavigationStarting handler.
        host.Page("location.assign('ftp://example.com/')");
        host.Page("window.open('" + ReminderPage + "?reminder=r1')");
        Terminal.WaitFor(() => host.Ui(() => host.Web.Source)?.Query == "?reminder=r1", "the trusted window to open in the view");
        // The echoed input line is removed first, so any remaining mention of example.com, such as
        // a load or window message, fails the test.
        Assert.DoesNotContain("example.com", Terminal.Since(mark).Replace("> location.assign('ftp://example.com/')", ""));
    }

    [Fact]
    public void FailedLoadSetsTheStatusAndRetryLoadsThePageAgain()
    {
        using var host = new FormHost();
        // The stub loads only the reminder route, so this address completes with IsSuccess false.
        host.Page("location.assign('https://www.sollelor.net/giris')");
        Terminal.WaitFor(() => host.Status.Text.StartsWith("Sollelor’ya bağlanılamadı"), "the failure status");
        // The retry button is found as the only Button in the form's only Panel.
        host.Ui(() => { host.Form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single().PerformClick(); return 0; });
        Terminal.WaitFor(() => host.Status.Text == "", "the page to load again");
        Assert.Equal(ReminderPage, host.Ui(() => host.Web.Source)?.AbsoluteUri);
    }
}
