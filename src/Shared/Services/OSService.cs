namespace ezsshShared.Services;

public static class OSService
{
    /// <summary>
    /// "W" for Windows, "M" for macOS, "L" for anything else.
    /// </summary>
    public static string getOSName()
    {
        if (OperatingSystem.IsWindows()) return "W";
        return OperatingSystem.IsMacOS() ? "M" : "L";
    }
}
