/*
 * Manages the user's own PID list and polls the selected PIDs live. The list is stored in
 * Preferences as JSON StoredPID records, loaded in the constructor and rewritten on add, remove
 * and save. Live mode first resets the adapter through one queued task. After that, each reply
 * sends the next request round robin over SelectedPIDS, with a header request first whenever the
 * next PID's header differs. Values decoded by UserPID.Evaluate go to the PID and to up to four
 * plots.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using OS.OBDII.Communication;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII.ViewModels
{
    /// <summary>
    /// The user's own PIDs: kept across runs, edited on a press and hold, and polled live one
    /// after another through the adapter, as values or as plots.
    /// </summary>
    public class UserPIDsPageViewModel : CommViewModel
    {
        public const string UserPIDsKey = "UserPIDs";
        /// <summary>
        /// Four plot models reused across runs. Only the first four polled PIDs get a plot; the
        /// rest show values only.
        /// </summary>
        private readonly DataPlotModel[] PlotArray = { new DataPlotModel(), new DataPlotModel(), new DataPlotModel(), new DataPlotModel() };
        private UserPID pidToEdit;
        private bool usePlots, isLive;
        private string runButtonText = "Start", monitorGridTitle = "User PIDs";
        /// <summary>
        /// Position of the PID being polled, always used modulo SelectedPIDS.Count.
        /// </summary>
        private int pollIndex;
        /// <summary>
        /// The header last sent to the adapter. It is null at the start of a run, which forces a
        /// header request before the first PID.
        /// </summary>
        private string currentHeader;

        /// <summary>
        /// Only these fields are kept between runs; the selection and the last value are not
        /// stored.
        /// </summary>
        private record StoredPID(string Name, string Request, string Header, string Units, int ByteCount, double Scale, double Offset);

        public UserPIDsPageViewModel(IOBDIICommonUI appShell) : base(appShell)
        {
            Title = "User PIDs";
            // With nothing stored, "[]" gives an empty list, and a null result also becomes an
            // empty list.
            var stored = JsonSerializer.Deserialize<List<StoredPID>>(Preferences.Get(UserPIDsKey, "[]")) ?? new();
            foreach (var s in stored)
                UserPIDs.Add(NewPID(s));
            foreach (var pid in UserPIDs)
                pid.PropertyChanged += (o, e) => RefreshCanDo();
            EmptyGridMessage = UserPIDs.Count == 0 ? "Press + to add a PID" : string.Empty;
        }

        public event ViewModelEvent ModelEvent;

        protected override OBD2DeviceAdapter OBD2Adapter { get; } = new OBD2DeviceAdapter(null);

        public ObservableCollection<UserPID> UserPIDs { get; } = new ObservableCollection<UserPID>();

        public ObservableCollection<IPid> SelectedPIDS { get; } = new ObservableCollection<IPid>();

        public ObservableCollection<DataPlotModel> PlotData { get; } = new ObservableCollection<DataPlotModel>();

        public int PlotHeight => AppShell is AppShellModel shell ? shell.PlotHeight : 200;

        public UserPID PIDToEdit { get => pidToEdit; set => SetProperty(ref pidToEdit, value); }

        public bool UsePlots { get => usePlots; set => SetProperty(ref usePlots, value); }

        public bool IsLive
        {
            get => isLive;
            set
            {
                SetProperty(ref isLive, value);
                RefreshCanDo();
            }
        }

        public override bool IsCommunicating
        {
            get => base.IsCommunicating;
            set
            {
                base.IsCommunicating = value;
                RefreshCanDo();
            }
        }

        public string RunButtonText { get => runButtonText; set => SetProperty(ref runButtonText, value); }

        public string MonitorGridTitle { get => monitorGridTitle; set => SetProperty(ref monitorGridTitle, value); }

        /// <summary>
        /// Selecting and adding are blocked while live or communicating. Starting needs at least
        /// one selected PID whose request is whole hex bytes: 010C qualifies but 10C does not.
        /// While live, CanStartStop stays true so the same button can stop.
        /// </summary>
        public bool CanSelectUserPID => !IsLive && !IsCommunicating && UserPIDs.Count > 0;

        public bool CanAddUserPID => !IsLive && !IsCommunicating;

        public bool CanStartStop => IsLive || (!IsCommunicating && UserPIDs.Any(p => p.IsSelected && p.RequestBytes() != null));

        private void RefreshCanDo()
        {
            OnPropertyChanged(nameof(CanSelectUserPID));
            OnPropertyChanged(nameof(CanAddUserPID));
            OnPropertyChanged(nameof(CanStartStop));
        }

        /// <summary>
        /// Request is set after Name, so its setter builds the description from the loaded name.
        /// Request and Header pass through their setters, which trim and upper-case them.
        /// </summary>
        private static UserPID NewPID(StoredPID s)
        {
            var pid = new UserPID(0) { Name = s.Name, Request = s.Request, Header = s.Header, UnitName = s.Units, ByteCount = s.ByteCount, Scale = s.Scale, Offset = s.Offset };
            pid.UpdateDescription();
            return pid;
        }

        /// <summary>
        /// Keeps the list for the next run.
        /// </summary>
        public void SaveUserPIDs()
        {
            // UserPID rebuilds its description only when Request is set, so the edited PID's
            // description is refreshed here to pick up a new name.
            PIDToEdit?.UpdateDescription();
            var stored = UserPIDs.Select(p => new StoredPID(p.Name, p.Request, p.Header, p.UnitName, p.ByteCount, p.Scale, p.Offset)).ToList();
            Preferences.Set(UserPIDsKey, JsonSerializer.Serialize(stored));
            EmptyGridMessage = UserPIDs.Count == 0 ? "Press + to add a PID" : string.Empty;
            RefreshCanDo();
        }

        private void RaiseEvent(ViewModelEventEventTypes type, string data)
        {
            if (ModelEvent == null)
                return;
            using var args = new ViewModelEventArgs { EventType = type, dataObject = data };
            ModelEvent(this, args);
        }

        public ICommand AddPIDCommand => new Command(() =>
        {
            // A new PID starts with request 010C, so it is valid hex at once. It is saved before
            // the editor opens, so it is stored even if the editor changes nothing.
            var pid = new UserPID(0) { Request = "010C" };
            pid.PropertyChanged += (o, e) => RefreshCanDo();
            UserPIDs.Add(pid);
            PIDToEdit = pid;
            SaveUserPIDs();
            RaiseEvent(ViewModelEventEventTypes.NavigatePage, "EditPID");
        });

        public ICommand RemovePIDsCommand => new Command(() =>
        {
            // ToList copies the selection first, because removing items while enumerating the
            // collection would throw.
            foreach (var pid in UserPIDs.Where(p => p.IsSelected).ToList())
                UserPIDs.Remove(pid);
            SaveUserPIDs();
        });

        public ICommand ClearSelectionsCommand => new Command(() =>
        {
            foreach (var pid in UserPIDs)
                pid.IsSelected = false;
        });

        public ICommand StartStopCommand => new Command(() =>
        {
            if (IsLive)
                Stop();
            else
                StartLive();
        });

        public ICommand BackCommand => new Command(() =>
        {
            Stop();
            RaiseEvent(ViewModelEventEventTypes.ChangePage, "LiveHomePage");
        });

        public void LongPressHandler(object sender, ItemTappedEventArgs e)
        {
            if (IsLive || e.Item is not UserPID pid)
                return;
            PIDToEdit = pid;
            RaiseEvent(ViewModelEventEventTypes.NavigatePage, "EditPID");
        }

        public void ItemTappedHandler(object sender, ItemTappedEventArgs e) => RefreshCanDo();

        /// <summary>
        /// A pointer over the list (desktop) changes nothing here.
        /// </summary>
        public void OnPointerMove(object sender, PointerEventArgs e)
        {
        }

        /// <summary>
        /// Fills SelectedPIDS from the selected PIDs whose request parses as hex, clears each one's
        /// last value and assigns plots in order; with six such PIDs, the first four get plots. It
        /// then marks the page live, queues a single reset task and opens the channel. Polling
        /// takes over from the first reply.
        /// </summary>
        private void StartLive()
        {
            SelectedPIDS.Clear();
            PlotData.Clear();
            int plotIndex = 0;
            foreach (var pid in UserPIDs.Where(p => p.IsSelected && p.RequestBytes() != null))
            {
                pid.Value = null;
                SelectedPIDS.Add(pid);
                if (plotIndex < PlotArray.Length)
                {
                    var plot = PlotArray[plotIndex++];
                    plot.Id = pid.Code;
                    plot.Title = pid.Name;
                    plot.PlotLabel = pid.UnitName;
                    plot.ResetData();
                    PlotData.Add(plot);
                }
            }
            ErrorExists = false;
            IsLive = true;
            IsCommunicating = true;
            RunButtonText = "Stop";
            MonitorGridTitle = "Live Data";
            StatusMessage = $"Connecting to {AppShell.CommunicationService.DeviceName}";
            pollIndex = 0;
            currentHeader = null;
            ActionQueue.Clear();
            ActionQueue.Enqueue(new Task(async () =>
            {
                StatusMessage = "Resetting device...";
                OBD2Adapter.CreateQueue(QueueSets.resetAdapter);
                ResetCommTimeout();
                // Only the reset queue's first request is sent. Its reply leads straight into
                // polling through SendNextRequest.
                await SendRequest(OBD2Adapter.GetNextQueuedRequest());
            }));
            _RetryCounter = 0;
            ConnectTimeoutCount = 0;
            Open();
        }

        /// <summary>
        /// Sends the current PID's request, after its header when that differs from the last one.
        /// </summary>
        private async Task SendNextRequest()
        {
            if (!IsLive || SelectedPIDS.Count == 0)
                return;
            // Round robin: with three PIDs, pollIndex 0, 1 and 2 pick each PID in turn, and
            // advancing from 2 wraps back to 0.
            var pid = (UserPID)SelectedPIDS[pollIndex % SelectedPIDS.Count];
            string header = string.IsNullOrEmpty(pid.Header) ? "7DF" : pid.Header;
            OBD2Adapter.CurrentQueueSet = QueueSets.normal;
            // A header change takes one exchange. Only the header request is sent, marked
            // requestModuleId so its reply is not decoded. The PID's own request follows on the
            // next reply with pollIndex unchanged. So two PIDs with different headers alternate
            // header and data requests.
            if (header != currentHeader)
            {
                currentHeader = header;
                OBD2Adapter.CurrentRequest = DeviceRequestType.requestModuleId;
                await SendRequest(OBD2Device.CreateRequest(OBD2Device.ServiceModes[0], DeviceRequestType.requestModuleId, true, header));
                return;
            }
            OBD2Adapter.CurrentRequest = DeviceRequestType.spn;
            await SendRequest($"{pid.Request}\r");
        }

        protected override async Task OnCommunicationEvent(object sender, ChannelEventArgs e)
        {
            switch (e.Event)
            {
                case CommunicationEvents.ConnectionOpen:
                    StartFirstAction();
                    break;
                case CommunicationEvents.DataReceived:
                    if (!TakeReply(e.data, out string reply))
                        return;
                    ResetCommTimeout(true);
                    // Only a reply to a PID request is decoded. The reset reply and header replies
                    // skip to SendNextRequest.
                    if (OBD2Adapter.CurrentQueueSet == QueueSets.normal && OBD2Adapter.CurrentRequest == DeviceRequestType.spn && SelectedPIDS.Count > 0)
                    {
                        var pid = (UserPID)SelectedPIDS[pollIndex % SelectedPIDS.Count];
                        byte[] request = pid.RequestBytes();
                        // Among the messages whose response byte is the service plus 0x40 (0x41
                        // for service 01), this takes the first whose bytes after that byte echo
                        // the request's PID bytes. For 010C, that is a message starting 41 0C.
                        var answer = OBD2DeviceAdapter.Messages(reply, (byte)(request[0] + 0x40))
                            .FirstOrDefault(m => m.Data.Length >= request.Length && m.Data.AsSpan(1, request.Length - 1).SequenceEqual(request.AsSpan(1)));
                        // Evaluate reads past the echoed request bytes. With 010C, ByteCount 2,
                        // Scale 0.25 and reply 41 0C 1A F8, it gives (26*256+248)*0.25 = 6904*0.25
                        // = 1726. A reply too short gives null and leaves the shown value as it
                        // was.
                        double? value = pid.Evaluate(answer.Data);
                        if (value.HasValue)
                            await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                pid.Value = value.Value;
                                // This is the plot at the PID's position in SelectedPIDS, or null
                                // past the fourth PID. Points are added on every value, but the
                                // plot is redrawn only while plots are shown.
                                var plot = PlotData.ElementAtOrDefault(SelectedPIDS.IndexOf(pid));
                                plot?.AddDataPoint(value.Value);
                                if (UsePlots)
                                    plot?.InvalidatePlot(true);
                            });
                        // The index advances even when no value was decoded, so a PID without a
                        // usable reply does not hold up the others.
                        pollIndex = (pollIndex + 1) % SelectedPIDS.Count;
                        StatusMessage = "Live Data...";
                    }
                    // Each complete reply sends the next request, which keeps polling until IsLive
                    // clears or no PIDs are selected.
                    await SendNextRequest();
                    break;
                case CommunicationEvents.ConnectionClosed:
                    OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
                    AppShell.CommunicationService.CommunicationEvent -= OnCommunicationEvent;
                    CancelCommTimeout();
                    ActivityLEDOff();
                    IsCommunicating = false;
                    IsLive = false;
                    RunButtonText = "Start";
                    if (!ErrorExists)
                        StatusMessage = "Ready";
                    break;
                case CommunicationEvents.NotConnected:
                    CloseCommService();
                    lock (dLock)
                    {
                        // Reconnects only while still live, up to three times after the first
                        // failure as ConnectTimeoutCount goes 0, 1, 2. It calls Open directly, so
                        // StartLive's setup is not repeated.
                        if (IsLive && ConnectTimeoutCount++ < 3)
                        {
                            StatusMessage = "Retrying...";
                            Open();
                            return;
                        }
                    }
                    ErrorExists = true;
                    IsLive = false;
                    IsCommunicating = false;
                    RunButtonText = "Start";
                    StatusMessage = e.Description;
                    SendHapticFeedback();
                    break;
            }
        }

        protected override void OnAdapterEvent(object sender, OBD2AdapterEventArgs e)
        {
        }

        /// <summary>
        /// A request the vehicle leaves unanswered is resent; after five, polling stops.
        /// </summary>
        protected override void OnCommTimeout(object sender)
        {
            ActivityLEDOff();
            // Unlike the snapshot, each of the first five timeouts resends the last request on a
            // worker thread, and the sixth stops polling with an error. At 2000 ms per timeout, a
            // silent vehicle gets five resends over about 12 seconds.
            if (_RetryCounter++ < 5)
            {
                ResetCommTimeout(false);
                if (_LastSentCommand != null)
                    Task.Run(() => SendRequest(_LastSentCommand));
                return;
            }
            _RetryCounter = 0;
            ErrorExists = true;
            StatusMessage = "No Response From Vehicle";
            Stop();
        }

        /// <summary>
        /// Hides CommViewModel.Start and also refreshes the can-do flags for the page.
        /// </summary>
        public new void Start()
        {
            IsBusy = false;
            RefreshCanDo();
        }

        /// <summary>
        /// IsLive is cleared before the channel closes. A reply or NotConnected event that arrives
        /// during the close then neither sends another poll nor reconnects, because both check
        /// IsLive.
        /// </summary>
        public void Stop()
        {
            IsLive = false;
            RunButtonText = "Start";
            CloseCommService();
            IsCommunicating = false;
        }
    }
}
