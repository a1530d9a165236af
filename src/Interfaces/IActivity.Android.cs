using Android.Content.Res;

namespace OS.OBDII
{
    /// <summary>
    /// The Android activity's life as the ad banner's handler follows it: configuration
    /// changes, pause and resume. Implemented by MainActivity.
    /// </summary>
    public interface IActivity
    {
        event Action<Configuration> ConfigurationChanged;
        event EventHandler Paused;
        event EventHandler Resumed;
    }
}
