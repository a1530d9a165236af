/*
 * Builds the form in code, as a label and an entry for each field. Each entry's TextChanged writes
 * straight into the UserPID, so the object changes as the user types, before Save. Save then asks
 * the view model to persist the list and pops the page without animation.
 */
using System.Globalization;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Views;

/// <summary>
/// The editor of one user PID: its name, request, header, units and the rule's byte count,
/// scale and offset. Save keeps it and returns to the list.
/// </summary>
public class UserPIDEditPage : ContentPage
{
    public UserPIDEditPage(UserPIDsPageViewModel viewModel, UserPID pid)
    {
        Title = "Edit PID";
        NavigationPage.SetHasNavigationBar(this, false);
        var form = new VerticalStackLayout { Padding = 10, Spacing = 5 };
        void Field(string name, string value, Action<string> save)
        {
            var entry = new Entry { Placeholder = name, Text = value };
            // A null new text becomes an empty string, so these handlers never set a property to
            // null.
            entry.TextChanged += (s, e) => save(e.NewTextValue ?? string.Empty);
            form.Children.Add(new Label { Text = name });
            form.Children.Add(entry);
        }
        // Parsing uses the invariant culture, so "1.5" reads as one and a half on any device. Text
        // that does not parse, such as an empty box or "1,5", gives the fallback, which each
        // caller passes as the property's current value, so that value stays.
        double Number(string text, double fallback) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : fallback;
        Field("Name", pid.Name, v => pid.Name = v);
        Field("Request", pid.Request, v => pid.Request = v);
        Field("Header", pid.Header, v => pid.Header = v);
        Field("Units", pid.UnitName, v => pid.UnitName = v);
        // The cast drops the fraction, so typing 2.9 sets 2.
        Field("Bytes", pid.ByteCount.ToString(), v => pid.ByteCount = (int)Number(v, pid.ByteCount));
        Field("Scale", pid.Scale.ToString(CultureInfo.InvariantCulture), v => pid.Scale = Number(v, pid.Scale));
        Field("Offset", pid.Offset.ToString(CultureInfo.InvariantCulture), v => pid.Offset = Number(v, pid.Offset));
        var save = new Button { Text = "Save" };
        save.Clicked += (s, e) =>
        {
            // The pid already holds the typed values, so Save only persists the list. Leaving by
            // Back keeps the object changed but never calls SaveUserPIDs.
            viewModel.SaveUserPIDs();
            Navigation.PopAsync(false);
        };
        form.Children.Add(save);
        Content = new ScrollView { Content = form };
    }
}
