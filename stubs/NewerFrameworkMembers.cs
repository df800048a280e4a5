// Stand-in for members that .NET Core added and net48 lacks: Environment.TickCount64,
// TimeZoneInfo.TryFindSystemTimeZoneById and Application.SetHighDpiMode with HighDpiMode. C# 14
// static extension members let the existing calls compile unchanged.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class NewerFrameworkMembers
    {
        extension(Application)
        {
            /// <summary>net48 takes its DPI mode from the app manifest, so the call changes nothing.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(Environment)
        {
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }

        extension(TimeZoneInfo)
        {
            public static bool TryFindSystemTimeZoneById(string id, out TimeZoneInfo zone)
            {
                try
                {
                    zone = TimeZoneInfo.FindSystemTimeZoneById(id);
                    return true;
                }
                catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException or Security.SecurityException)
                {
                    zone = null!;
                    return false;
                }
            }
        }
    }
}
