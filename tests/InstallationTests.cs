/*
 * Covers copying the program into the installation folder, preferences kept on disk across
 * instances, and startup registration switched on by a non-portable form. Each test uses a fresh
 * temporary folder, and the install test points XDG_DATA_HOME at one so that Installation writes
 * under it.
 */
namespace TelreNo.Tests;

public class InstallationTests
{
    [Fact]
    public void InstallCopiesTheProgramWithItsVoiceModel()
    {
        // The environment belongs to the whole process, so the old value is restored in the
        // finally block for the tests that run afterwards.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = FormHost.Temporary();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var installed = Installation.Install();
            Assert.StartsWith(home, Installation.InstalledDirectory);
            Assert.Equal(Installation.InstalledDirectory, Path.GetDirectoryName(installed));
            Assert.True(File.Exists(Path.Combine(Installation.InstalledDirectory, "FenbeNix.exe")));
            Assert.True(File.Exists(Path.Combine(Installation.InstalledDirectory, "voice-model", "README.txt")));
            // After the copy, the running test process is still expected not to count as
            // installed.
            Assert.False(Installation.IsInstalled);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void PreferencesSurviveANewInstanceAndAnUnreadableFileReadsAsDefaults()
    {
        var data = FormHost.Temporary();
        // Each step uses a new instance, so a value can only pass between steps through the file
        // in the data folder.
        new DesktopPreferences(data).SetWakeAccount("a1");
        new DesktopPreferences(data).ConfigureStartup();
        Assert.Equal("a1", new DesktopPreferences(data).WakeAccountId);
        new DesktopPreferences(data).SetWakeAccount(null);
        Assert.Null(new DesktopPreferences(data).WakeAccountId);
        Assert.True(new DesktopPreferences(data).StartupConfigured);
        // A lone brace is unreadable JSON, and the next instance is expected to fall back to
        // defaults, with StartupConfigured false.
        File.WriteAllText(Path.Combine(data, "preferences.json"), "{");
        Assert.False(new DesktopPreferences(data).StartupConfigured);
    }

    [Fact]
    public void StartupIsSwitchedOnOnceAndTheTrayItemTogglesIt()
    {
        var registration = new StartupRegistration(false);
        var data = FormHost.Temporary();
        try
        {
            using (var host = new FormHost(portable: false, data: data))
            {
                // A non-portable form with a fresh data folder is expected to switch startup on by
                // itself.
                Terminal.WaitFor(() => registration.Enabled, "the Run entry");
                host.Ui(() => { host.Field<ToolStripMenuItem>("_startupMenu").PerformClick(); return 0; });
                Assert.False(registration.Enabled);
            }
            // A second form on the same data folder is expected to leave startup off, because
            // switching on happens only once.
            using (new FormHost(portable: false, data: data))
                Assert.False(registration.Enabled);
            // Enabling through an instance made with true is expected not to change what the
            // instance made with false reports.
            new StartupRegistration(true).SetEnabled(true);
            Assert.False(registration.Enabled);
        }
        finally { registration.SetEnabled(false); }
    }
}
