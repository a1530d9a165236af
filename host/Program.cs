// The host example: does what a phone does for the app and no more. It installs the platform
// stand-ins, starts the app, shows the current page as text and takes the user's touches as
// typed lines: tap <button>, type <placeholder or label> <text>, check <label>,
// select <row>, hold <row>, back, wait <seconds>, show, quit.
// Settings: OBDII_WIFI_HOST, OBDII_WIFI_PORT, OBDII_VIN_DECODER (environment), OBDII_PREFERENCES (file).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using OS.OBDII;
using OS.OBDII.Controls;
using OS.OBDII.Stubs.Platform;
using OxyPlot.Maui.Skia;

// Installs the platform layer with the preferences file, taken from OBDII_PREFERENCES or else a
// file in the temp folder, and a density read from OBDII_DENSITY that falls back to 2.625 when the
// variable is missing or not a number. It runs first so that the Preferences.Set calls below have
// somewhere to store.
PlatformStandIns.Install(Environment.GetEnvironmentVariable("OBDII_PREFERENCES") ?? Path.Combine(Path.GetTempPath(), "obdii-preferences.json"),
    density: double.TryParse(Environment.GetEnvironmentVariable("OBDII_DENSITY"), out double density) ? density : 2.625);
// Every read or change of the app's elements below goes through ui.Invoke, so it runs on this
// thread rather than on the console loop's thread.
var ui = PlatformStandIns.MainThread;
// A variable is copied only when it is set; an unset variable leaves whatever value the
// preferences file already holds.
foreach (var (variable, key) in new[] { ("OBDII_WIFI_HOST", "WiFiHost"), ("OBDII_VIN_DECODER", "VinDecoderAddress") })
    if (Environment.GetEnvironmentVariable(variable) is string value)
        Preferences.Set(key, value);
// The port must parse as an int; a missing or non-numeric value leaves the stored port as it was.
if (int.TryParse(Environment.GetEnvironmentVariable("OBDII_WIFI_PORT"), out int port))
    Preferences.Set("WiFiPort", port);

// Builds the app on the main thread and calls Created and then Activated on its window, in that
// order.
Window window = ui.Invoke(() =>
{
    var mauiApp = MauiProgram.CreateMauiApp();
    var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
    // App.CreateWindow ignores its argument and wraps HomePage in a NavigationPage, so passing
    // null is enough here.
    var created = (Window)app.CreateWindow(null);
    ((IWindow)created).Created();
    ((IWindow)created).Activated();
    return created;
});

// With a NavigationPage at the root, the current page is the top of its stack.
Page Current() => window.Page is NavigationPage navigation ? navigation.CurrentPage : window.Page;

// A depth-first walk in tree order. A hidden element cuts off its whole subtree, and a plot or ad
// slot is yielded without its children.
IEnumerable<Element> Visible(Element element)
{
    if (element is VisualElement visual && !visual.IsVisible)
        yield break;
    yield return element;
    if (element is PlotView or AdMobView)
        yield break;
    foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        foreach (var inner in Visible(child))
            yield return inner;
}

// Returns null for elements with nothing to show, such as layouts and blank labels, which Show
// skips. For a plot whose last of 3 points has Y 12.34567, the line reads "[Plot <title>: 3
// points, last 12.346]".
string Describe(Element element) => element switch
{
    AdMobView ad => $"[Ad slot {ad.AdUnitId}]",
    PlotView plot => plot.Model is OS.OBDII.Models.DataPlotModel model
        ? $"[Plot {model.Title}: {model.Points.Count} points, last {(model.Points.Count > 0 ? model.Points[^1].Y.ToString("0.###") : "-")}]"
        : "[Plot]",
    Button button => $"[{ButtonText(button)}]{(button.IsEnabled ? "" : " (disabled)")}",
    Entry entry => $"[{entry.Placeholder}: {entry.Text}]{(entry.IsEnabled ? "" : " (disabled)")}",
    CheckBox check => check.IsChecked ? "[x]" : "[ ]",
    Label label when !string.IsNullOrWhiteSpace(label.Text) => label.Text,
    _ => null,
};

// A button with no text is named by its image file, so "tap" can address it by that name; with
// neither, the name is empty.
string ButtonText(Button button) => !string.IsNullOrEmpty(button.Text) ? button.Text : (button.ImageSource as FileImageSource)?.File ?? "";

void Show() => Console.WriteLine(ui.Invoke(() =>
{
    var lines = new List<string> { $"===== {Current().GetType().Name}: {Current().Title} =====" };
    CheckBox lastBox = null;
    foreach (var element in Visible(Current()))
    {
        string text = Describe(element);
        if (text == null)
            continue;
        // A box and its row's label share a line.
        if (lines[^1] is "[x]" or "[ ]" && element is Label && lastBox?.Parent is HorizontalStackLayout row && row.Children[0] == lastBox)
            lines[^1] += " " + text;
        else
            lines.Add(text);
        // Only a CheckBox updates lastBox. The join above therefore tests the latest box seen,
        // which must be the last printed line and the first child of a HorizontalStackLayout.
        lastBox = element as CheckBox ?? lastBox;
    }
    return string.Join(Environment.NewLine, lines);
}));

// Both sides are trimmed and case is ignored; a null text never matches.
bool Matches(string text, string wanted) => string.Equals(text?.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);

// Returns null on success, else a message for the loop to print. The element list is taken once
// per command.
string Act(string verb, string argument) => ui.Invoke(() =>
{
    var elements = Visible(Current()).ToList();
    // An exact match wins over a prefix match, so a label that equals the argument is chosen
    // before a longer label that merely starts with it.
    Label LabelNamed(string text) => elements.OfType<Label>().FirstOrDefault(l => Matches(l.Text, text))
        ?? elements.OfType<Label>().FirstOrDefault(l => l.Text?.StartsWith(text.Trim(), StringComparison.OrdinalIgnoreCase) == true);
    switch (verb)
    {
        case "tap":
            // Disabled buttons are passed over, and among duplicates the first one in tree order
            // is tapped.
            var button = elements.OfType<Button>().FirstOrDefault(b => Matches(ButtonText(b), argument) && b.IsEnabled);
            if (button == null)
                return $"No enabled button '{argument}'";
            ((IButton)button).Clicked();
            return null;
        case "type":
            // The argument is "<name> <text>", where name is the entry's placeholder or the
            // nearest label before it. Entries are tried in tree order and the placeholder before
            // the label, so "host abc" sets the entry with placeholder "Host" to "abc".
            foreach (var entry in elements.OfType<Entry>())
            {
                // This is the last label anywhere before the entry in the walk, which can belong
                // to an earlier row.
                var before = elements.Take(elements.IndexOf(entry)).OfType<Label>().LastOrDefault();
                foreach (string name in new[] { entry.Placeholder, before?.Text })
                    if (!string.IsNullOrEmpty(name) && argument.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Everything after the name and one space is kept, spaces included.
                        entry.Text = argument[(name.Length + 1)..];
                        return null;
                    }
            }
            return $"No entry for '{argument}'";
        case "check":
            var label = LabelNamed(argument);
            if (label == null)
                return $"No label '{argument}'";
            int at = elements.IndexOf(label);
            var siblings = (label.Parent as Layout)?.Children.OfType<CheckBox>().ToList() ?? new();
            // Prefers a checkbox in the label's own layout, the first one after the label and then
            // the last one before it; failing that, it takes the first checkbox after the label
            // anywhere in the walk.
            var box = siblings.FirstOrDefault(c => elements.IndexOf(c) > at) ?? siblings.LastOrDefault(c => elements.IndexOf(c) < at)
                ?? elements.Skip(at).OfType<CheckBox>().FirstOrDefault();
            if (box == null || !box.IsEnabled)
                return $"No enabled box for '{argument}'";
            // The box is toggled, so "check" on a checked box unchecks it.
            box.IsChecked = !box.IsChecked;
            return null;
        case "select":
        case "hold":
            var row = LabelNamed(argument);
            // The row's label passes its BindingContext to the nearest enclosing grid as the item.
            var grid = row == null ? null : FindGrid(row);
            if (grid == null)
                return $"No row '{argument}'";
            if (verb == "select")
                grid.OnItemTapped(row.BindingContext);
            else
                grid.OnItemLongPressed(row.BindingContext);
            return null;
        case "back":
            // The root page gets the press first. Only if it is unhandled and more than one page
            // is stacked is the top page popped, without animation.
            if (!window.Page.SendBackButtonPressed() && window.Page is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 1)
                navigation.PopAsync(false);
            return null;
    }
    return $"Unknown command '{verb}'";
});

LiveDataSelectionGrid FindGrid(Element element)
{
    // Stops at the nearest grid ancestor, so a disabled grid yields null even if an enabled one
    // encloses it.
    for (var e = element; e != null; e = e.Parent)
        if (e is LiveDataSelectionGrid grid)
            return grid.IsEnabled ? grid : null;
    return null;
}

// Waits half a second before the first page is printed.
Thread.Sleep(500);
Show();
string line;
// The loop ends at end of input or on "quit"; an empty line or "show" only reprints the page.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line == "show")
    {
        Show();
        continue;
    }
    if (line == "quit")
        break;
    string verb = line.Split(' ')[0].ToLowerInvariant();
    // The verb is lower-cased and the argument keeps its case. "Tap  Connect" gives verb "tap" and
    // argument " Connect", and Matches trims the extra space.
    string argument = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
    if (verb == "wait")
    {
        // The default is one second when the number can't be parsed. A wait is neither echoed nor
        // passed to Act.
        Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(argument, out double seconds) ? seconds : 1));
        Show();
        continue;
    }
    Console.WriteLine($"> {line}");
    string problem;
    try
    {
        problem = Act(verb, argument);
    }
    catch (Exception ex)
    {
        // An exception reaching here is printed as the problem, and the loop reads the next
        // command.
        problem = $"The app failed: {ex}";
    }
    if (problem != null)
        Console.WriteLine(problem);
    // Gives work the command started 700 ms to run before the page is printed again.
    Thread.Sleep(700);
    Show();
}
