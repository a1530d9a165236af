/*
 * Hosts a page whose view model is created once, in the constructor, and bound as its
 * BindingContext. Each time the page appears, it subscribes to the model's events and starts the
 * model. Each time it disappears, it marks the model busy, unsubscribes and stops it, so events do
 * not reach a hidden page. Navigation events either pop back to the previous page or push a shared
 * VIN lookup page.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Text;
using OS.OBDII.ViewModels;

using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.UI;

namespace OS.OBDII.Views;

[DesignTimeVisible(false)]
public partial class SnapshotPage : ContentPage
{
    /// <summary>
    /// Holds the same object as BindingContext, typed as IViewModel so the lifecycle calls go
    /// through the interface.
    /// </summary>
    private IViewModel? viewModel;
    public SnapshotPage()
    {
        InitializeComponent();
        BindingContext = new SnapshotViewModel(AppShellModel.Instance);
        viewModel = BindingContext as SnapshotViewModel;
    }
    protected override void OnAppearing()
    {
        // Pairing this with the removal in OnDisappearing keeps one handler attached while the
        // page is visible.
        viewModel!.ModelEvent += OnViewModelEvent;
        viewModel.Start();
        viewModel.IsBusy = false;
        base.OnAppearing();
    }
    protected override void OnDisappearing()
    {
        viewModel!.IsBusy = true;
        viewModel!.ModelEvent -= OnViewModelEvent;
        viewModel?.Stop();
        base.OnDisappearing();
    }
    protected override bool OnBackButtonPressed()
    {
        // Stops the model before base handling runs; OnDisappearing may then call Stop a second
        // time.
        viewModel!.Stop();
        return base.OnBackButtonPressed();
    }
    private void OnViewModelEvent(object? sender, ViewModelEventArgs e)
    {
        App app = (App)Microsoft.Maui.Controls.Application.Current!;

        switch (e.EventType)
        {
            case ViewModelEventEventTypes.Navigation:
                switch (e.dataObject as string)
                {
                    case "HomePage":
                        Navigation.PopAsync(false);
                        break;
                    case "VINLookupPage":
                        {
                            Preferences.Set($"UserPIDSViewModel_discover_pids", true);

                            try
                            {
#pragma warning disable CA1806
                                // The VIN lookup page lives on the App object and is built once.
                                // Later events only replace the VIN on its existing view model;
                                // both paths decode e.Data as ASCII.
                                if (app.VINLookupPage == null)
                                    app.VINLookupPage = new VINLookupPage(new VINLookupViewModel(AppShellModel.Instance, Encoding.ASCII.GetString(e.Data)));
                                else if (app.VINLookupPage.BindingContext is VINLookupViewModel viewModel)
                                    viewModel.VIN = Encoding.ASCII.GetString(e.Data);
#pragma warning restore CA1806
                                Navigation.PushAsync(app.VINLookupPage, false);
                            }
                            catch (Exception ex)
                            {
                                // Failures are logged, and ErrorExists is set on the
                                // BindingContext, which this line casts to CommViewModel.
                                AppShellModel.Instance.LogService.AppendLog(LogLevel.Error, $"SnapshotPage.OnViewModelEvent(...) - VIN lookup page: {ex.Message}");
                                ((CommViewModel)BindingContext).ErrorExists = true;
                            }
                            break;
                        }
                }
                break;
        }
    }
}
