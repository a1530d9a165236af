/*
 * Shows the OBDII PID page over a view model it builds on the shared shell model, and leaves only
 * when that view model says so. The hardware back button just calls Stop and is consumed. The page
 * pops itself, without animation, when a ChangePage event names LiveHomePage.
 */
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Views;

public partial class OBD2PIDSPage : ContentPage
{
    private readonly IViewModel viewModel;

    public OBD2PIDSPage()
    {
        InitializeComponent();
        BindingContext = new OBD2PIDSViewModel(AppShellModel.Instance);
        viewModel = (IViewModel)BindingContext;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        viewModel.ModelEvent += OnViewModelEvent;
        viewModel.Start();
    }

    protected override void OnDisappearing()
    {
        viewModel.ModelEvent -= OnViewModelEvent;
        viewModel.IsBusy = true;
        base.OnDisappearing();
    }

    /// <summary>
    /// The view model's Back decides: the first press only stops live data, the next leaves.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        viewModel.Stop();
        // Returning true stops MAUI from popping the page itself.
        return true;
    }

    private void OnViewModelEvent(object sender, ViewModelEventArgs e)
    {
        if (e.EventType == ViewModelEventEventTypes.ChangePage && (e.dataObject as string) == "LiveHomePage")
            Navigation.PopAsync(false);
    }
}
