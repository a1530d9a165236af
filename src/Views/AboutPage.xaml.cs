/*
 * Code-behind for the About page, which logs each lifecycle step and picks a style dictionary by
 * screen DPI when it is constructed. It takes its view model from the BindingContext once the XAML
 * is loaded. While the page is visible, it listens for view model events and app configuration
 * changes, and restarts the view model when it appears and on each configuration change. Both
 * subscriptions are removed when the page disappears.
 */
using Microsoft.Extensions.Logging;
using OS.OBDII.Behaviors;
using OS.OBDII.Controls;
using Microsoft.Maui.Graphics;
using OS.OBDII.ViewModels;
using OS.OBDII.UI;
using Microsoft.Maui.Layouts;
using System.ComponentModel;

namespace OS.OBDII.Views;
#pragma warning disable CS1591

[DesignTimeVisible(false)]
public partial class AboutPage : ContentPage
{
    /// <summary>
    /// Null when the binding context does not implement IViewModel.
    /// </summary>
    Interfaces.IViewModel? viewModel;
    ResourceDictionary? customStyles;

    public AboutPage()
    {
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage..ctor");

        InitializeComponent();
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage..ctor - InitializeComponent() called");
        AssignStyles();

        // Read after InitializeComponent so any BindingContext set in the page's XAML is already
        // in place.
        viewModel = this.BindingContext as Interfaces.IViewModel;

        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage..ctor - complete");
    }


    void AssignStyles()
    {
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage.AssignStyles()");
        try
        {
            // Screens above 340 DPI get Styles_sm and all others get Styles_lg; for example, 420
            // gives Styles_sm and exactly 340 gives Styles_lg.
            if (AppShellModel.Instance.DeviceScreenDPI > 340d)
            {
                customStyles = new Styles.Styles_sm();
                // Checks for a resource keyed by the dictionary's type name before adding, so the
                // same styles are not added twice.
                if (!this.Resources.ContainsKey(nameof(Styles.Styles_sm)))
                {
                    this.Resources.Add(customStyles);
                }
            }
            else
            {
                customStyles = new Styles.Styles_lg();
                if (!this.Resources.ContainsKey(nameof(Styles.Styles_lg)))
                {
                    this.Resources.Add(customStyles);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the page keeps whatever resources it already had.
            AppShellModel.Instance.LogService.AppendLog(LogLevel.Error, $"AboutPage.AssignStyles() - Error: {ex.Message}");
        }
    }

    void OnConfigurationChanged(object? sender, EventArgs e)
    {
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage.AssignStyles() - Configuration changed");
        viewModel?.Start();
    }

    protected override void OnAppearing()
    {
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage.OnAppearing()");
        // Each subscription made here is removed in OnDisappearing, so handlers do not pile up
        // over repeated appearances.
        viewModel!.ModelEvent += OnViewModelEvent;
        App app = (App)Application.Current!;

        app.ConfigurationChanged += OnConfigurationChanged;
        viewModel?.Start();
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage.OnDisappearing()");
        App app = (App)Application.Current!;
        
        app.ConfigurationChanged -= OnConfigurationChanged;
        viewModel!.ModelEvent -= OnViewModelEvent;
        viewModel!.IsBusy = true;
        base.OnDisappearing();

    }
    void OnViewModelEvent(object sender, Models.ViewModelEventArgs e)
    {
        App app = (App)Application.Current!;
        switch (e.EventType)
        {
            case Models.ViewModelEventEventTypes.Navigate:
                // Only the string "HomePage" causes navigation; other targets and event types are
                // ignored.
                if (e.dataObject as string == "HomePage")
                {
                    AppShellModel.Instance.LogService.AppendLog(LogLevel.Debug, "AboutPage.OnViewModelEvent(...) - navigate to home page");
                    // Removes this page from the navigation stack with animation disabled.
                    Navigation.PopAsync(false);

                }

                break;
            default:
                //do nothing
                break;
        }
    }
}
