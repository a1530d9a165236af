/*
 * Shows the home screen and opens whatever page its view model names. The page hears the view
 * model's events only while it is on screen, and it calls Start on each appearance. On a
 * NavigatePage event naming one of four pages, it sets the discover flag and pushes a new instance
 * of that page without animation; any other name is ignored.
 */
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII.Views;

public partial class HomePage : ContentPage
{
    private readonly IViewModel viewModel;

    public HomePage()
    {
        InitializeComponent();
        // InitializeComponent must run first, because the binding context comes from the XAML.
        viewModel = (IViewModel)BindingContext;
    }

    protected override void OnAppearing()
    {
        viewModel.ModelEvent += OnViewModelEvent;
        viewModel.Start();
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        // Unsubscribing stops a hidden page from pushing pages, and stops the next OnAppearing
        // from adding a second handler.
        viewModel.ModelEvent -= OnViewModelEvent;
        base.OnDisappearing();
    }

    private void OnViewModelEvent(object sender, ViewModelEventArgs e)
    {
        if (e.EventType != ViewModelEventEventTypes.NavigatePage)
            return;
        // The Preferences flag asks the opened page to start afresh, as LiveHomePage does.
        Page page = (e.dataObject as string) switch
        {
            "LiveHomePage" => new LiveHomePage(),
            "IMMonitorsPage" => new IMMonitorsPage(),
            "SnapshotPage" => new SnapshotPage(),
            "AboutPage" => new AboutPage(),
            _ => null,
        };
        if (page == null)
            return;
        Preferences.Set("UserPIDSViewModel_discover_pids", true);
        Navigation.PushAsync(page, false);
    }
}
