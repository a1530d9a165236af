// Installs the platform stand-ins into MAUI through its internal setters, as a phone's platform
// layer would; used by the host and by the tests.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace OS.OBDII.Stubs.Platform;

public static class PlatformStandIns
{
    public static MainThreadStandIn MainThread { get; private set; }
    public static BrowserStandIn Browser { get; } = new();
    public static HapticFeedbackStandIn Haptics { get; } = new();

    private static void CallInternal(Type type, string method, object argument)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new[] { argument.GetType().GetInterfaces().First(i => type.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, new[] { i }) != null) })!
            .Invoke(null, new[] { argument });

    /// <summary>
    /// Installs every stand-in once; preferencesFile null keeps the settings in memory.
    /// </summary>
    public static void Install(string preferencesFile = null, double width = 1080, double height = 2400, double density = 2.625)
    {
        if (MainThread != null)
            return;
        MainThread = new MainThreadStandIn();
        typeof(Microsoft.Maui.ApplicationModel.MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, new object[] { (Func<bool>)(() => MainThread.IsMainThread), (Action<Action>)MainThread.BeginInvoke });
        DispatcherProvider.SetCurrent(MainThread);
        CallInternal(typeof(Preferences), "SetDefault", new PreferencesStandIn(preferencesFile));
        CallInternal(typeof(Microsoft.Maui.ApplicationModel.Browser), "SetDefault", Browser);
        CallInternal(typeof(HapticFeedback), "SetDefault", Haptics);
        CallInternal(typeof(DeviceDisplay), "SetCurrent", new DeviceDisplayStandIn(width, height, density));
        Microsoft.Maui.Controls.DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new FontNamedSizeStandIn());
    }
}
