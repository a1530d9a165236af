/*
 * Resolves its view model and a resources service from the app's service container, registers two
 * live-view templates, binds to the view model and routes the selection grid's long-press, tap and
 * pointer-move events to it. While visible, the page reacts to view model events by popping back
 * to the live home page or pushing an editor for the chosen PID. Start runs on every appearance,
 * but Stop runs only on the back button.
 */
using OS.OBDII.ViewModels;
using OS.OBDII.Interfaces;
using OS.OBDII.Controls;

namespace OS.OBDII.Views;

public partial class UserPIDSPage : ContentPage
{
    private UserPIDsPageViewModel ViewModel { get; set; }
    private IDynamicResourcesService ResourceServices { get; set; }

    public UserPIDSPage()
	{
        ViewModel = MauiProgram.Services.GetRequiredService<UserPIDsPageViewModel>();
        ResourceServices = MauiProgram.Services.GetRequiredService<IDynamicResourcesService>();

        // The live view shows the values grid, or the plots grid when plots are on.
        Resources.Add("ScalarView", new ControlTemplate(CreatePIDsGridTemplateContent));
        Resources.Add("PlotView", new ControlTemplate(CreateLivePlotsGridTemplate().CreateContent));

		// The templates are added before InitializeComponent so that resource lookups of these
		// keys during XAML loading can find them.
		InitializeComponent();

        this.BindingContext = this.ViewModel;
        this.SelectionGrid.LongPressEvent += ViewModel.LongPressHandler;
        this.SelectionGrid.ItemTapped += ViewModel.ItemTappedHandler;
        this.SelectionGrid.PointerMoved += ViewModel.OnPointerMove;

        ResourceServices.NotifyPageOpened();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Detached on disappearing, so a page covered by the pushed editor ignores events until it
        // reappears and subscribes again.
        ViewModel.ModelEvent += OnViewModelEvent;
        ViewModel.Start();
    }

    protected override void OnDisappearing()
    {
        ViewModel.ModelEvent -= OnViewModelEvent;
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        ViewModel.Stop();
        return base.OnBackButtonPressed();
    }

    private void OnViewModelEvent(object sender, Models.ViewModelEventArgs e)
    {
        // The as-cast yields null for a non-string payload, so such events match neither branch
        // and are ignored.
        if (e.EventType == Models.ViewModelEventEventTypes.ChangePage && (e.dataObject as string) == "LiveHomePage")
            Navigation.PopAsync(false);
        else if (e.EventType == Models.ViewModelEventEventTypes.NavigatePage && (e.dataObject as string) == "EditPID" && ViewModel.PIDToEdit != null)
            Navigation.PushAsync(new UserPIDEditPage(ViewModel, ViewModel.PIDToEdit), false);
    }

    /// <summary>
    /// A plots grid that gets its context redraws the plots it shows.
    /// </summary>
    private void LivePlotsGrid_BindingContextChanged(object sender, EventArgs e)
    {
        // Items that are not PlotModel instances are skipped by OfType; false redraws without
        // updating the plot data.
        if (sender is LivePlotsGrid grid && grid.ItemsSource != null)
            foreach (var plot in grid.ItemsSource.OfType<OxyPlot.PlotModel>())
                plot.InvalidatePlot(false);
    }
}
