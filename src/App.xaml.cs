using OS.OBDII.Views;

namespace OS.OBDII;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pages kept once made, so later visits push the same instance.
    /// </summary>
    public OBD2PIDSPage OBD2PIDSPage { get; set; }
    public UserPIDSPage UserPIDSPage { get; set; }
    public VINLookupPage VINLookupPage { get; set; }

    /// <summary>
    /// Raised when the device's configuration (orientation, screen size) changes.
    /// </summary>
    public event EventHandler ConfigurationChanged;

    public void OnConfigurationChanged() => ConfigurationChanged?.Invoke(this, EventArgs.Empty);

    protected override Window CreateWindow(IActivationState activationState)
        => new Window(new NavigationPage(new HomePage()));
}
