/*
 * Ties a view model built on the shared AppShellModel instance to the page lifecycle. On
 * appearing, the page subscribes to grid and view model events and then starts the view model. On
 * disappearing, it stops animations, unsubscribes and marks the view model busy. The back button
 * stops the view model.
 */
using System;
using System.ComponentModel;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;
namespace OS.OBDII.Views;

public partial class IMMonitorsPage : ContentPage
{
    private IViewModel viewModel;
    public IMMonitorsPage()
	{
		InitializeComponent();
        this.BindingContext = new IMMonitorsViewModel(AppShellModel.Instance);
        // The as cast leaves viewModel null when the binding context is not an IViewModel.
        viewModel = this.BindingContext as IViewModel;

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
        { }

    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // These handlers are removed in OnDisappearing, so each appearance adds exactly one
        // subscription of each.
        this.IMGrid.PropertyChanged += IMGrid_PropertyChanged;
        viewModel.ModelEvent += OnViewModelEvent;
        viewModel?.Start();
        this.InvalidateMeasure();
    }

    protected override void OnDisappearing()
    {
        this.AbortAnimation("BlinkingVisualElement");
        this.CancelAnimations();
        IMGrid.PropertyChanged -= IMGrid_PropertyChanged;
        viewModel.ModelEvent -= OnViewModelEvent;
        viewModel.IsBusy = true;
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        viewModel.Stop();
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Only Navigate events whose data is the string "HomePage" act; they pop this page without
    /// animation.
    /// </summary>
    private void OnViewModelEvent(object sender, ViewModelEventArgs e)
    {
        switch (e.EventType)
        {
            case ViewModelEventEventTypes.Navigate:
                if ((e.dataObject as string) == "HomePage")
                {
                    this.Navigation.PopAsync(animated: false);
                }
                break;
        }
    }

}
