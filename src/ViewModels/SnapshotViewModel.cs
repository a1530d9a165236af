/*
 * Reads a one-off vehicle status by opening the channel and running two cold tasks in order: an
 * adapter reset queue, then the Snapshot queue. The adapter parses each reply and reports values
 * through OnAdapterEvent, which sets this view model's properties by name or fills
 * ReadinessMonitors. When one queue runs out the next task starts, and when none is left the
 * channel closes. Connection failures get up to three retries, and an unanswered request gets five
 * further timeouts.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using OS.OBDII.Communication;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII.ViewModels
{
    /// <summary>
    /// The vehicle at a glance: VIN, emission DTC count, distances, protocol and the readiness
    /// monitors since DTCs were cleared, read in one pass of the Snapshot queue.
    /// </summary>
    public class SnapshotViewModel : CommViewModel, IViewModel
    {
        private string vin = string.Empty, distSinceReset = string.Empty, distWithDTC = string.Empty, systemProtocolDescription = string.Empty;
        private string runButtonText = "Get Status";
        private int dtcCount;

        public SnapshotViewModel(IOBDIICommonUI appShell) : base(appShell)
        {
            Title = "Snapshot";
        }

        public event ViewModelEvent ModelEvent;

        protected override OBD2DeviceAdapter OBD2Adapter { get; } = new OBD2DeviceAdapter(null);

        public ObservableCollection<ReadinessMonitor> ReadinessMonitors { get; } = new ObservableCollection<ReadinessMonitor>();

        public string VIN
        {
            get => vin;
            set
            {
                SetProperty(ref vin, value);
                // IsVinValid is derived from VIN, so its change is raised on every VIN assignment,
                // even when the value is unchanged.
                OnPropertyChanged(nameof(IsVinValid));
            }
        }

        public bool IsVinValid => VinUtils.ValidateVIN(VIN) == null;

        public int DTCCount { get => dtcCount; set => SetProperty(ref dtcCount, value); }

        public string DistSinceReset { get => distSinceReset; set => SetProperty(ref distSinceReset, value); }

        public string DistWithDTC { get => distWithDTC; set => SetProperty(ref distWithDTC, value); }

        public string SystemProtocolDescription { get => systemProtocolDescription; set => SetProperty(ref systemProtocolDescription, value); }

        public string RunButtonText { get => runButtonText; set => SetProperty(ref runButtonText, value); }

        public ICommand GetVehicleStatusCommand => new Command(() => GetVehicleStatus());

        public ICommand LookupVINCommand => new Command(() => Navigate("VINLookupPage", Encoding.ASCII.GetBytes(VIN)));

        public ICommand NavigateHomeCommand => new Command(() =>
        {
            Stop();
            Navigate("HomePage", Array.Empty<byte>());
        });

        /// <summary>
        /// Raises Navigation, not the NavigatePage the home page uses, and marks the view model
        /// busy only when a page listens. Disposing the args clears dataObject, so a handler must
        /// read the page name and data during the call.
        /// </summary>
        private void Navigate(string page, byte[] data)
        {
            if (ModelEvent == null)
                return;
            IsBusy = true;
            using var args = new ViewModelEventArgs { EventType = ViewModelEventEventTypes.Navigation, dataObject = page, Data = data };
            ModelEvent(this, args);
        }

        /// <summary>
        /// Clears every shown result, queues the reset and Snapshot tasks, then opens the channel;
        /// ConnectionOpen starts the first task. resetRetries is false only on a reconnect, so the
        /// connect-attempt count carries across retries while the reply retry count restarts.
        /// </summary>
        private void GetVehicleStatus(bool resetRetries = true)
        {
            ErrorExists = false;
            IsCommunicating = true;
            StatusMessage = EmptyGridMessage = $"Connecting to {AppShell.CommunicationService.DeviceName}";
            VIN = DistSinceReset = DistWithDTC = SystemProtocolDescription = string.Empty;
            DTCCount = 0;
            // Posted to the UI thread because the collection is bound to the view, and this method
            // can run on a worker thread during a reconnect.
            MainThread.BeginInvokeOnMainThread(ReadinessMonitors.Clear);
            ActionQueue.Clear();
            ActionQueue.Enqueue(RunQueue(QueueSets.resetAdapter, "Resetting device..."));
            ActionQueue.Enqueue(RunQueue(QueueSets.Snapshot, "Reading vehicle status..."));
            _RetryCounter = 0;
            if (resetRetries)
                ConnectTimeoutCount = 0;
            Open();
        }

        /// <summary>
        /// The task is created cold, so it runs only when the queue dequeues and starts it. It
        /// loads the adapter's queue for the set and sends that queue's first request; an empty set
        /// sends nothing.
        /// </summary>
        private Task RunQueue(QueueSets queueSet, string status) => new Task(async () =>
        {
            StatusMessage = status;
            OBD2Adapter.CreateQueue(queueSet);
            string request = OBD2Adapter.GetNextQueuedRequest();
            if (request != null)
            {
                ResetCommTimeout();
                await SendRequest(request);
            }
        });

        protected override async Task OnCommunicationEvent(object sender, ChannelEventArgs e)
        {
            switch (e.Event)
            {
                case CommunicationEvents.ConnectionOpen:
                    StartFirstAction();
                    break;
                case CommunicationEvents.DataReceived:
                    // Partial chunks return here until the prompt ends the reply. An adapter error
                    // message also returns here, after TakeReply has closed the channel.
                    if (!TakeReply(e.data, out string reply))
                        return;
                    ResetCommTimeout(true);
                    OBD2Adapter.ParseResponse(reply);
                    // The set-protocol request gets the chosen protocol id appended in hex, for
                    // example Id 10 appends A before the carriage return; other requests get only
                    // the carriage return. When the adapter queue is empty the next task starts,
                    // and after the Snapshot task the channel closes.
                    string request = OBD2Adapter.GetNextQueuedRequest(true);
                    if (request != null)
                        await SendRequest(OBD2Adapter.CurrentRequest == DeviceRequestType.SetProtocol ? $"{request}{SelectedProtocol.Id:X}\r" : $"{request}\r");
                    else if (ActionQueue.Count > 0)
                        ActionQueue.Dequeue().Start();
                    else
                        CloseCommService();
                    break;
                case CommunicationEvents.ConnectionClosed:
                    OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
                    AppShell.CommunicationService.CommunicationEvent -= OnCommunicationEvent;
                    CancelCommTimeout();
                    IsCommunicating = false;
                    ActivityLEDOff();
                    if (!ErrorExists)
                        StatusMessage = "Ready";
                    else
                        EmptyGridMessage = StatusMessage;
                    break;
                case CommunicationEvents.NotConnected:
                    CloseCommService();
                    lock (dLock)
                    {
                        // The count is checked and raised under dLock. Starting from 0, the values
                        // 0, 1 and 2 retry, so up to three reconnects follow the first failure
                        // before the error is shown. The retry runs GetVehicleStatus(false) on a
                        // worker thread so the count is kept.
                        if (ConnectTimeoutCount++ < 3)
                        {
                            EmptyGridMessage = "Retrying...";
                            Task.Run(() => GetVehicleStatus(false));
                            return;
                        }
                    }
                    ErrorExists = true;
                    IsCommunicating = false;
                    StatusMessage = EmptyGridMessage = e.Description;
                    SendHapticFeedback();
                    break;
            }
        }

        protected override void OnAdapterEvent(object sender, OBD2AdapterEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A PropertyChanged event names one of this class's public properties, and
                // reflection sets that property to the event's value. A name that matches no
                // property is ignored, and a value of the wrong type makes SetValue throw.
                if (e.EventType == OBD2AdapterEventTypes.PropertyChanged)
                    GetType().GetProperty(e.propertyName, BindingFlags.Public | BindingFlags.Instance)?.SetValue(this, e.dataObject);
                if (e.mode06Results == null)
                    return;
                ReadinessMonitors.Clear();
                foreach (var monitor in e.mode06Results)
                    ReadinessMonitors.Add(monitor);
                EmptyGridMessage = ReadinessMonitors.Count == 0 ? "No monitors supported" : string.Empty;
            });
        }

        protected override void OnCommTimeout(object sender)
        {
            ActivityLEDOff();
            // Counts timeouts since the last reply. Timeouts one to five only restart the timer
            // and resend nothing. The sixth closes the channel with an error, about 12 seconds
            // after the last request at 2000 ms per timeout.
            if (_RetryCounter++ < 5)
            {
                ResetCommTimeout(false);
                return;
            }
            _RetryCounter = 0;
            ErrorExists = true;
            CloseCommService();
            IsCommunicating = false;
            StatusMessage = EmptyGridMessage = "No Response From Vehicle";
        }

        public new void Start()
        {
            ErrorExists = false;
            IsBusy = false;
        }

        public void Stop()
        {
            CloseCommService();
            IsCommunicating = false;
        }
    }
}
