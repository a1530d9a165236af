/*
 * Runs the UI tests against local servers. The static constructor installs the platform
 * replacements, starts the ELM327 and vPIC servers and stores their addresses where the app reads
 * them. Window builds the app on its first call only and later pops back to the root page, so all
 * tests share one window. CurrentPage, Wait and Tap each reach the UI through Ui on the main
 * thread.
 */
using Microsoft.Maui.Storage;
using OS.OBDII.Stubs;
using OS.OBDII.Stubs.Platform;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OS.OBDII.Tests;

/// <summary>
/// The app as the program joins it, on the platform stand-ins, pointed at the adapter and
/// decoder stand-ins on this machine.
/// </summary>
public static class TestApp
{
    public static readonly Elm327Server Elm = new();
    public static readonly VpicServer Vpic = new();
    private static Window window;

    static TestApp()
    {
        PlatformStandIns.Install(density: 2.625);
        Elm.Start();
        Vpic.Start();
        Preferences.Set("WiFiHost", "127.0.0.1");
        // Elm was built with port 0, so this must follow Elm.Start: only then has the system bound
        // a real port for Port to report.
        Preferences.Set("WiFiPort", Elm.Port);
        Preferences.Set("VinDecoderAddress", Vpic.BaseAddress);
    }

    public static T Ui<T>(Func<T> function) => PlatformStandIns.MainThread.Invoke(function);

    public static void Ui(Action action) => Ui(() => { action(); return 0; });

    /// <summary>
    /// Starts the app once and returns to its first page.
    /// </summary>
    public static Window Window()
    {
        // The shared server keeps these flags, so each test starts from a responsive adapter.
        Elm.Silent = Elm.UnableToConnect = false;
        return Ui(() =>
        {
            if (window == null)
            {
                var app = (IApplication)MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
                window = (Window)app.CreateWindow(null);
                ((IWindow)window).Created();
                ((IWindow)window).Activated();
            }
            window.Page.Navigation.PopToRootAsync(false);
            return window;
        });
    }

    public static Page CurrentPage => Ui(() => ((NavigationPage)window.Page).CurrentPage);

    public static void Wait(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // The condition is checked on the main thread every 50 ms, and a TimeoutException is
        // thrown once the limit (20 s by default) passes.
        while (!Ui(condition))
        {
            if (DateTime.Now > until)
                throw new TimeoutException("The app did not get there in time");
            Thread.Sleep(50);
        }
    }

    public static IEnumerable<Element> Tree(Element root)
        => new[] { root }.Concat(((IVisualTreeElement)root).GetVisualChildren().OfType<Element>().SelectMany(Tree));

    /// <summary>
    /// Presses the page's enabled button with this text.
    /// </summary>
    public static void Tap(string text) => Ui(() =>
    {
        // First throws when no visible, enabled button has exactly this text.
        var button = Tree(CurrentPage).OfType<Button>().First(b => b.Text == text && b.IsVisible && b.IsEnabled);
        ((IButton)button).Clicked();
    });
}
