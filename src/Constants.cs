namespace OS.OBDII
{
    /// <summary>
    /// Values shared by every edition; each edition's UI.Constants derives from it.
    /// </summary>
    public class Constants
    {
    }

    public static class VersionInfo
    {
        public const string AppName = "OS OBDII Interface";

        public static string AppVersion => typeof(VersionInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
