/*
 * Allows only one running copy through a named mutex, then runs the desktop form, installs and
 * starts the installed copy, or signals the running copy to show itself. A later launch sets a
 * named auto-reset event that the owning process waits on from the thread pool, and it answers by
 * showing its window. The mutex is released before the installed copy starts, so that copy can
 * take ownership.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TelreNo;

static class Program {
    const string Instance = @"Local\TelreNo";
    const string Activate = @"Local\TelreNo.Activate";

    [STAThread]
    static int Main(string[] args) {
        var portable = args.Contains("--portable", StringComparer.OrdinalIgnoreCase);
        var background = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        var smoke = portable && args.Contains("--ui-smoke", StringComparer.OrdinalIgnoreCase);
        ApplicationConfiguration.Initialize();
        using var single = new Mutex(false, Instance);
        var owns = false;
        // WaitOne(0) tests without blocking, and a mutex abandoned by an exited owner still counts
        // as owned.
        try { owns = single.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
        if (!owns) {
            if (!background) ActivateRunningInstance();
            return 0;
        }
        string? installed = null;
        try {
            if (portable || Installation.IsInstalled) {
                using var wake = new EventWaitHandle(false, EventResetMode.AutoReset, Activate);
                using var context = new ApplicationContext();
                // Portable runs get a data folder per process, so process 4120 uses
                // TelreNo-portable-4120 under the temp path.
                using var form = new DesktopForm(portable ? Path.Combine(Path.GetTempPath(), "TelreNo-portable-" + Environment.ProcessId) : Installation.DataDirectory, portable, smoke);
                form.FormClosed += (_, _) => context.ExitThread();
                // Reading Handle creates the window handle, so BeginInvoke works while the form
                // stays hidden.
                var handle = form.Handle;
                // The wait repeats, so each later launch shows the window again until it is
                // unregistered.
                var waiter = ThreadPool.RegisterWaitForSingleObject(wake, (_, _) => form.OnUi(form.ShowWindow), null, Timeout.Infinite, false);
                try {
                    if (!background) form.ShowWindow();
                    // Initialize is queued and runs once Application.Run starts the message loop.
                    form.BeginInvoke(form.Initialize);
                    Application.Run(context);
                    return smoke ? form.SmokeExitCode : 0;
                } finally { waiter.Unregister(null); }
            } else {
                installed = Installation.Install();
            }
        } catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException or InvalidOperationException) {
            if (!background) ShowError(error);
            return 1;
        } finally { single.ReleaseMutex(); }
        // The mutex is already released here.
        try {
            using var started = Process.Start(new ProcessStartInfo(installed) {
                WorkingDirectory = Installation.InstalledDirectory,
                UseShellExecute = true,
                Arguments = background ? "--background" : string.Empty
            });
            // A null process counts as failure.
            return started is null ? 1 : 0;
        } catch (Exception error) when (error is Win32Exception or InvalidOperationException) {
            if (!background) ShowError(error);
            return 1;
        }
    }
    static void ActivateRunningInstance() {
        // Up to 12 tries 50 ms apart, about 600 ms, because the owner may hold the mutex before it
        // creates the event.
        for (var i = 0; i < 12; i++) {
            try {
                using var existing = EventWaitHandle.OpenExisting(Activate);
                existing.Set();
                return;
            } catch (WaitHandleCannotBeOpenedException) {
                Thread.Sleep(50);
            }
        }
    }

    static void ShowError(Exception error) =>
        MessageBox.Show("FenbeNix açılamadı.\n\n" + error.Message, "FenbeNix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
