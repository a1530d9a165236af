/*
 * Backs a launcher page. It offers navigation commands, layout values computed from the screen
 * metrics in AppShellModel, and a live chart fed with random values. Navigation is never done
 * here: each command raises ModelEvent with NavigatePage and a page-name string, and whatever
 * handles the event does the navigation. The chart state is shared between the timer callbacks and
 * Stop: PlotModel, _timer, plotXVal, plotYVal and random. The host is expected to call Start so
 * that the layout bindings refresh and IsBusy clears.
 */
using System.Diagnostics;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics.Text;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.ViewModels;
using OxyPlot;
using OxyPlot.Maui.Skia;
using OxyPlot.Series;
using System;
using IDispatcherTimer = Microsoft.Maui.Dispatching.IDispatcherTimer;

namespace OS.OBDII.ViewModels
{
    public class LiveHomePageViewModel : BaseViewModel_AdSupport, IViewModel
    {
        /// <summary>
        /// One Thickness instance is reused. ControlsPadding only rewrites Top, so the other sides
        /// stay at the 0 given here.
        /// </summary>
        private Thickness _controlsPadding = new (0);

        private Random random = new Random();

        private DataPlotModel dataPlotModel;

        /// <summary>
        /// Each graph initialiser replaces this timer. Stop pauses it without disposing it.
        /// </summary>
        public System.Threading.Timer _timer;
        /// <summary>
        /// Supplies the X axis, in seconds, for the full graph only.
        /// </summary>
        private Stopwatch _stopWatchTimer = new Stopwatch();
        /// <summary>
        /// Re-arm period in milliseconds that every callback uses after its first tick, whatever
        /// first delay the timer was created with.
        /// </summary>
        private int timeout = 100;
        private double plotYVal;
        /// <summary>
        /// Holds seconds since start in the full graph, and a running sample index in the FIFO
        /// graph.
        /// </summary>
        private double plotXVal;

        private string description = string.Empty;
        private string appName = string.Empty;
        private string appVersion = string.Empty;

        public LiveHomePageViewModel(): base(AppShellModel.Instance)
        {
            Title = "Diagnostic Data";
            Description = "OS OBD2 Live Data Page";

            // Every Open command follows this pattern. It sets IsBusy, hops to a pool thread, and
            // queues the event raise back onto the main thread without awaiting it, so the command
            // finishes once the raise is queued. IsBusy stays true until Start or Initialize
            // clears it. If no handler is attached, nothing happens except the busy flag.
            OpenLiveDataPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            // The args are disposed as soon as ModelEvent returns, so handlers
                            // must read dataObject synchronously.
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "OBD2PIDSPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });

            // Same pattern as above; only the page-name string differs.
            OpenCustomLiveDataPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "UserPIDSPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
                
            });

            OpenAccelAnalysisPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "AccelAnalysisPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });


            OpenVINLookupPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "VINLookupPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });

            OpenVINLookupBrowserPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "VINLookupBrowserPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });

            // Same pattern. The page name sent is the string set below, not a name derived from
            // the command.
            OpenMisfiresPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "ModeSixPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });


            OpenActiveTestPageCommand = new Command(async () =>
            {
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs ev = new ViewModelEventArgs())
                            {
                                ev.EventType = ViewModelEventEventTypes.NavigatePage;
                                ev.dataObject = "ActiveTestPage";
                                ModelEvent(this, ev);
                            }
                        }
                    });
                });
            });
        }
        public Thickness ControlsPadding
        {
            get
            {
                // Converts the pixel height to a DPI-scaled height.
                double pHeight = AppShellModel.Instance.DeviceScreenHeight / AppShellModel.Instance.DeviceScreenDPI;
                // Portrait always gets a 50 top pad. In landscape, pHeight is compared with 250
                // times the DPI again. Example: height 1080, width 2400, DPI 2.75 gives pHeight
                // 392.7, which is below 687.5, so Top is 0.
                if (AppShellModel.Instance.DeviceScreenHeight > AppShellModel.Instance.DeviceScreenWidth || (pHeight > (250 * AppShellModel.Instance.DeviceScreenDPI)))
                {
                    _controlsPadding.Top = 50;
                } else
                {
                    _controlsPadding.Top = 0;
                }
                return _controlsPadding;
            }
        }
        public double LaunchButtonWidth
        {
            get
            {
                double ret;

                // Width scaled by DPI. Example: 1080 / 2.75 = 392.7, so the result is 392.7 × 0.67
                // ≈ 263.1. Any scaled width above 2000 returns a fixed 500.
                ret = AppShellModel.Instance.DeviceScreenWidth / AppShellModel.Instance.DeviceScreenDPI;
                if (ret > 2000) return 500;

                return ret * 0.67;

            }
        }

        public DataPlotModel PlotModel {
            get {
                return dataPlotModel;
            }
            set {
                // SetProperty raises the change notification, so a bound chart view switches to
                // the new model.
                SetProperty(ref dataPlotModel, value);
            }
        }

        public event ViewModelEvent ModelEvent;
        public event RequestPopup NeedYesNoPopup;

        private void InitFullGraph()
        {
            // Builds a fresh model, then starts the timer with a 200 ms first tick. The stopwatch
            // restarts after that so that X starts near zero.
            PlotModel = new DataPlotModel("Time");
            PlotModel.TextColor = OxyColor.FromArgb(221, 0,0,0);
            PlotModel.PlotAreaBorderThickness = new OxyThickness(1, 0, 1, 0);
            PlotModel.PlotMargins = new OxyThickness(10, 0, 0, 0);
            PlotModel.Padding = new OxyThickness(7);
            PlotModel.Title = "Input Data";
            PlotModel.TitleHorizontalAlignment = OxyPlot.TitleHorizontalAlignment.CenteredWithinPlotArea;

            _timer = new System.Threading.Timer(OnPointDataArrived_Full, null, 200, 200);
            _stopWatchTimer.Restart();

        }
        private void OnPointDataArrived_Full(Object state)
        {
            // Pauses the timer for the length of the update so that callbacks cannot overlap. The
            // last line re-arms it.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);

            // Next has an exclusive upper bound, so values are the integers -10 through 9.
            plotYVal = random.Next(-10, 10);

            // Example: 2500 elapsed milliseconds gives X = 2.5.
            PlotModel.AddDataPoint(plotXVal = _stopWatchTimer.Elapsed.TotalMilliseconds / 1000, plotYVal);

            // Once X passes 10 seconds, each tick adds one point and drops one, so the series
            // keeps the count it reached in the first 10 seconds.
            if (plotXVal > 10) {
                PlotModel.Points.RemoveAt(0);
            }
            
            PlotModel.InvalidatePlot(true);

            _timer.Change(timeout, timeout);

        }

        private async Task InitFifoGraph()
        {
            // 99 is both the number of prefilled points and the X of the first live point.
            plotXVal = 99;

            PlotModel = new DataPlotModel("Time");
            PlotModel.TextColor = OxyColor.FromArgb(221, 0, 0, 0);
            PlotModel.PlotAreaBorderThickness = new OxyThickness(1, 0, 1, 0);
            PlotModel.PlotMargins = new OxyThickness(10, 0, 0, 0);
            PlotModel.Padding = new OxyThickness(7);
            PlotModel.Title = "Input Data";
            PlotModel.TitleHorizontalAlignment = OxyPlot.TitleHorizontalAlignment.CenteredWithinPlotArea;
            // The window starts full, points 0..98, so the first tick has a point to drop.
            for (int x = 0; x < plotXVal; x++)
                PlotModel.AddDataPoint(x, 0);

            // The first tick comes after 10 ms. After that, the callback re-arms the timer with
            // the 100 ms timeout.
            _timer = new System.Threading.Timer(OnPointDataArrived_FIFO, null, 10, 10);

           // Task.Delay(0) returns a completed task, so the method runs to its end synchronously.
           await Task.Delay(0);

        }
        /// <summary>
        /// Timer callback for the fixed-length chart. The timer is paused before the work is
        /// queued to a pool thread, and stays paused until the update finishes.
        /// </summary>
        private void OnPointDataArrived_FIFO(Object state)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            Task.Run(() =>
            {
                try
                {
                    // Next returns -100 through 99. After the division by 100, Y ranges from -1.00
                    // to 0.99 in steps of 0.01.
                    plotYVal = random.Next(-100, 100);

                    plotYVal /= 100;

                    // The oldest point is removed before the new one is added, so the series
                    // length never changes.
                    PlotModel.Points.RemoveAt(0);
                    PlotModel.AddDataPoint(plotXVal, plotYVal);
                    // X grows by 1 per tick: 99, then 100, and so on.
                    plotXVal++;

                    // Passing true tells OxyPlot the data changed, so it re-reads the series
                    // before redrawing.
                    PlotModel.InvalidatePlot(true);

                    _timer.Change(timeout, timeout);

                }
                catch (Exception)
                {
                    // A failed update skips this point; the chart goes on with the next tick.
                    _timer.Change(timeout, timeout);
                }
            });
        }
        /// <summary>
        /// Both layout properties are computed on each get and have no setters, so raising their
        /// names makes the bindings read the current screen metrics. This also clears the busy flag
        /// that the navigation commands left set.
        /// </summary>
        public void Start()
        {
            OnPropertyChanged("LaunchButtonWidth");
            OnPropertyChanged("ControlsPadding");

            base.IsBusy = false;
        }

        /// <summary>
        /// Only resets the busy flag; it does not create a chart or a timer.
        /// </summary>
        public void Initialize()
        {
            base.IsBusy = false;
        }

        /// <summary>
        /// Only triggers haptic feedback through AppShellModel.
        /// </summary>
        public void CloseCommService()
        {
            AppShellModel.Instance.SendHapticFeedback();
        }

        public void Stop()
        {
            // The null-conditional guards against Stop being called before any graph has created
            // the timer. Change with Infinite pauses the timer, so a later Change call can resume
            // it.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _stopWatchTimer?.Stop();
        }

        /// <summary>
        /// The getter builds a new Command on every read.
        /// </summary>
        public ICommand BackCommand => new Command(() =>
        {
            Cancel();
        });

        /// <summary>
        /// Unlike the Open commands, this raises the event synchronously on the calling thread.
        /// IsBusy is set only when a handler is attached.
        /// </summary>
        private void Cancel()
        {
            if (ModelEvent != null)
            {
                base.IsBusy = true;
                using (ViewModelEventArgs ev = new ViewModelEventArgs())
                {
                    ev.EventType = ViewModelEventEventTypes.NavigatePage;
                    ev.dataObject = "HomePage";
                    ModelEvent(this, ev);
                }
            }
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public string AppName
        {
            // Reads VersionInfo on each get and raises no change notification.
            get => VersionInfo.AppName;
        }

        public string AppVersion
        {
            get => VersionInfo.AppVersion;
        }

        public ICommand OpenCustomLiveDataPageCommand { get; }
        public ICommand OpenLiveDataPageCommand { get; }

        public ICommand OpenAccelAnalysisPageCommand { get; }
        public ICommand OpenVINLookupPageCommand { get; }
        public ICommand OpenVINLookupBrowserPageCommand { get; }

        public ICommand OpenMisfiresPageCommand { get; }

        public ICommand OpenActiveTestPageCommand { get; }


        /// <summary>
        /// Does the same as Cancel. The async lambda has no await, so it runs synchronously, and a
        /// new Command is built on every read.
        /// </summary>
        public ICommand NavigateHomeCommand => new Command(async () =>
        {
            if (ModelEvent != null)
            {
                base.IsBusy = true;
                using (ViewModelEventArgs ev = new ViewModelEventArgs())
                {
                    ev.EventType = ViewModelEventEventTypes.NavigatePage;
                    ev.dataObject = "HomePage";
                    ModelEvent(this, ev);
                }
            }
        });
    }
}
