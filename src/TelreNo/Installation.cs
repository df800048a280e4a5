/*
 * Knows where the per-user installed copy and its data live, and installs the running program by
 * copying its folder there. Main starts the installed copy afterwards.
 */
namespace TelreNo;

internal static class Installation
{
    private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string InstalledDirectory => Path.Combine(LocalData, "Programs", "FenbeNix");

    internal static string DataDirectory => Path.Combine(LocalData, "FenbeNix");

    /// <summary>
    /// True when the running program's folder is InstalledDirectory, compared without a trailing
    /// separator.
    /// </summary>
    internal static bool IsInstalled => string.Equals(
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(InstalledDirectory).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies every file below the running program's folder, voice-model/ included, over the
    /// installed copy and returns the installed exe's path. IO and access errors are thrown.
    /// </summary>
    internal static string Install()
    {
        var source = Path.GetFullPath(AppContext.BaseDirectory);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(InstalledDirectory, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        return Path.Combine(InstalledDirectory, Path.GetFileName(Application.ExecutablePath));
    }
}
