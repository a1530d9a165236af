/*
 * Shows a page bound to a view model, either a new lookup model built on the shared shell model or
 * one that is passed in. While the page is visible it starts the model and listens to its events.
 * On leaving, it unsubscribes and stops the model, and it closes itself when the model asks to
 * exit.
 */
using OS.OBDII.Models;
using System.ComponentModel;

namespace OS.OBDII.Views;

public partial class VINLookupPage : ContentPage
{
    private Interfaces.IViewModel viewModel;

    public VINLookupPage()
    {
        InitializeComponent();
        BindingContext = new ViewModels.VINLookupViewModel(ViewModels.AppShellModel.Instance, "");
        // Keeps a typed reference to the bound object so the lifecycle overrides can subscribe to,
        // start and stop it.
        viewModel = BindingContext as Interfaces.IViewModel;
    }

    public VINLookupPage(Interfaces.IViewModel vm)
    {
        if (vm is null)
        {
            throw new ArgumentNullException(nameof(vm));
        }
        InitializeComponent();
        BindingContext = vm;
        viewModel = BindingContext as Interfaces.IViewModel;
    }

    private void IMGrid_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        try
        {
            if (e.PropertyName == "MonitorTitle")
            {
            }
        }
        catch (Exception)
        {
        }
    }

    protected override void OnAppearing()
    {
        // Paired with the removal in OnDisappearing, so repeated appear and disappear cycles never
        // stack duplicate handlers.
        viewModel.ModelEvent += OnViewModelEvent;
        viewModel?.Start();
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        viewModel.IsBusy = true;
        this.AbortAnimation("BlinkingVisualElement");
        this.CancelAnimations();
        viewModel.ModelEvent -= OnViewModelEvent;
        viewModel?.Stop();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        viewModel.Stop();
        return base.OnBackButtonPressed();
    }

    private void OnViewModelEvent(object sender, ViewModelEventArgs e)
    {
        switch (e.EventType)
        {
            // An "Exit" request arrives as a NavigationRequest event carrying the string "Exit"; any
            // other payload is ignored.
            case ViewModelEventEventTypes.NavigationRequest:
                if (e.dataObject is string str)
                {
                    if (str == "Exit")
                    {
                        // Pops without animation.
                        Navigation.PopAsync(false);
                    }
                }
                break;
            default:
                break;
        }
    }
}
