/*
 * Builds the home page's navigation commands. When a page subscribes to ModelEvent, each command
 * sets IsBusy and raises a NavigatePage event that carries the target page's name. Start runs the
 * ads check and clears the busy flag.
 */
using System.Windows.Input;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII_Ads;

/// <summary>
/// The home page's half: a button per part of the app, each raising the page to open, as
/// LiveHomePageViewModel does.
/// </summary>
public partial class MainViewModel : IViewModel
{
    public MainViewModel()
    {
        Title = "OBDII";
        OpenLiveDataCommand = NavigateCommand("LiveHomePage");
        OpenIMMonitorsCommand = NavigateCommand("IMMonitorsPage");
        OpenSnapshotCommand = NavigateCommand("SnapshotPage");
        OpenAboutCommand = NavigateCommand("AboutPage");
    }

    public event ViewModelEvent ModelEvent;

    public ICommand OpenLiveDataCommand { get; }
    public ICommand OpenIMMonitorsCommand { get; }
    public ICommand OpenSnapshotCommand { get; }
    public ICommand OpenAboutCommand { get; }

    /// <summary>
    /// With no subscriber the command does nothing and IsBusy is left as it was. The args are
    /// disposed once the handler returns, which nulls dataObject, so a handler must read the page
    /// name during the call.
    /// </summary>
    private ICommand NavigateCommand(string page) => new Command(() =>
    {
        if (ModelEvent == null)
            return;
        IsBusy = true;
        using var args = new ViewModelEventArgs { EventType = ViewModelEventEventTypes.NavigatePage, dataObject = page };
        ModelEvent(this, args);
    });

    public void Start()
    {
        _ = AdCheck();
        IsBusy = false;
    }

    public void Stop()
    {
    }
}
