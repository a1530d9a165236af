// Stand-ins for the MAUI Essentials platform services that throw on plain net10.0:
// Preferences (kept in a JSON file, or in memory), Browser (prints the address it was asked to
// open), HapticFeedback (counts), DeviceDisplay (screen size and density from settings).
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace OS.OBDII.Stubs.Platform;

public sealed class PreferencesStandIn : IPreferences
{
    private readonly string file;
    private readonly Dictionary<string, string> values;

    /// <summary>
    /// Keeps the values in the file named, or in memory only when it is null.
    /// </summary>
    public PreferencesStandIn(string file = null)
    {
        this.file = file;
        values = file != null && File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
            : new();
    }

    private static string Key(string key, string sharedName) => string.IsNullOrEmpty(sharedName) ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string sharedName = null)
    {
        lock (values) return values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string sharedName = null)
    {
        lock (values) { values.Remove(Key(key, sharedName)); Save(); }
    }

    public void Clear(string sharedName = null)
    {
        // sharedName is ignored and every key is removed, unlike MAUI, where Clear empties only
        // the named container.
        lock (values) { values.Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (values)
        {
            values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        lock (values)
        {
            if (!values.TryGetValue(Key(key, sharedName), out var text))
                return defaultValue;
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    private void Save()
    {
        if (file != null)
            File.WriteAllText(file, JsonSerializer.Serialize(values));
    }
}

public sealed class BrowserStandIn : IBrowser
{
    public List<string> Opened { get; } = new();

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        // Nothing is opened and the result is always true, whereas MAUI launches a browser.
        lock (Opened) Opened.Add(uri.ToString());
        Console.WriteLine($"[Browser] opening {uri}");
        return Task.FromResult(true);
    }
}

public sealed class HapticFeedbackStandIn : IHapticFeedback
{
    public int Count { get; private set; }

    public bool IsSupported => true;

    public void Perform(HapticFeedbackType type) => Count++;
}

public sealed class DeviceDisplayStandIn : IDeviceDisplay
{
    public DeviceDisplayStandIn(double width, double height, double density)
        => MainDisplayInfo = new DisplayInfo(width, height, density, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

    public bool KeepScreenOn { get; set; }

    public DisplayInfo MainDisplayInfo { get; }

    /// <summary>
    /// Handlers are discarded, so this event never fires, unlike MAUI, which raises it when the
    /// display changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>
/// Stand-in for the platform's named font sizes (Small, Medium, Large...), in device units.
/// </summary>
public sealed class FontNamedSizeStandIn : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(Microsoft.Maui.Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        Microsoft.Maui.Controls.NamedSize.Micro => 10,
        Microsoft.Maui.Controls.NamedSize.Small or Microsoft.Maui.Controls.NamedSize.Caption => 12,
        Microsoft.Maui.Controls.NamedSize.Medium or Microsoft.Maui.Controls.NamedSize.Subtitle => 16,
        Microsoft.Maui.Controls.NamedSize.Large or Microsoft.Maui.Controls.NamedSize.Header => 20,
        Microsoft.Maui.Controls.NamedSize.Title => 24,
        _ => 14,
    };
}
