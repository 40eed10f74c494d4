// .NET Framework 4.8 has no Application.SetHighDpiMode; DPI awareness comes from the application manifest there.
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class Net48WinFormsCompat
{
    extension(System.Windows.Forms.Application)
    {
        // Always reports that the mode was not applied; the manifest decides DPI awareness.
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
