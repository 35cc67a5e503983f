namespace ALBELOR.Sys;

/// <summary>
/// Facts about the platform the library runs on.
/// </summary>
public static class CoreEnvironment
{
    public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
}
