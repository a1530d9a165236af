/*
 * Reads a vehicle identification number from an OBD-II adapter over the shared communication
 * service, then decodes it by posting it to a web VIN decoder and copying the returned XML fields
 * into bindable properties. A command queues a cold initialization task in ActionQueue and opens
 * the channel. OnCommunicationEvent starts that task when the Open event arrives, gathers Data
 * chunks in rawStringData until the adapter prompt arrives, and sends the adapter's next queued
 * request. When the VIN request's queue is exhausted, the gathered reply goes to
 * OBD2Adapter.ParseResponse. That reply comes back through OnAdapterEvent, which validates the VIN
 * and starts LookupVIN. Timeouts, dongle messages, failed connections and exceptions all close the
 * service and report through StatusMessage and ErrorExists.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Windows.Input;
using System.Xml;

using Microsoft.Extensions.DependencyInjection;

using OS.OBDII.Models;
using OS.OBDII.Communication;
using OS.OBDII.Interfaces;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace OS.OBDII.ViewModels
{
    /// <summary>
    /// View model for the VIN page. Connection plumbing such as Open, SendRequest,
    /// ResetCommTimeout, CloseCommService and ActionQueue comes from CommViewModel, and this class
    /// decides what to send and when.
    /// </summary>
    public class VINLookupViewModel : CommViewModel, IViewModel
    {
        /// <summary>
        /// Builds the request queues and parses replies. The handlers below read its
        /// CurrentQueueSet and CurrentRequest to choose the next command to send.
        /// </summary>
        protected override OBD2DeviceAdapter OBD2Adapter { get; } = new OBD2DeviceAdapter(null);

        /// <summary>
        /// Holds the text of Data events across chunks until a full reply, ending in the adapter
        /// prompt, has arrived. It is cleared before each new request is sent and when a session
        /// ends, so each reply is examined only once.
        /// </summary>
        protected StringBuilder rawStringData = new StringBuilder();

        /// <summary>
        /// Starts from the persisted preference; the RememberVIN setter writes every change back.
        /// </summary>
        private bool    rememberVIN         = Preferences.Get("RememberVIN", false);
        private string  otherData           = string.Empty;
        private string  vehicleType         = string.Empty;
        /// <summary>
        /// The placeholder year that ResetFields restores; it shows until the decoder returns a
        /// year that parses.
        /// </summary>
        private int     modelYear           = 1900;
        private string  modelManufacturer   = string.Empty;
        private string  model               = string.Empty;
        private string  make                = string.Empty;
        private string  fuelType            = string.Empty;
        private string  engineModel         = string.Empty;
        private string  driveType           = string.Empty;
        private int     hp                  = 0;
        private int     engineCylinders     = 0;
        private double  engineLiters        = 0;
        private string  vin                 = string.Empty;
        /// <summary>
        /// Raised by the VIN setter whenever the text changes. Start uses it to decide whether a
        /// new lookup is due, and the lookup paths clear it.
        /// </summary>
        private bool    vinChanged          = false;
        private int     dtcCount            = 0;

        /// <summary>
        /// Checked on every complete Data reply. When true, the adapter queue is dropped and the
        /// channel is closed instead of sending anything further.
        /// </summary>
        private bool StopAll = false;

        Readiness tempReadinessObject = new Readiness();

        List<int> CodesToRemove = new List<int> { };
        /// <summary>
        /// Reused to build the ATCP command and cleared before each use.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        public event ViewModelEvent ModelEvent;
        public event RequestPopup NeedYesNoPopup;

        /// <summary>
        /// When no VIN is passed, the last valid VIN is restored only if RememberVIN is on, and
        /// VinChanged is forced true. When a VIN is passed, the VIN setter raises VinChanged itself
        /// because the new text differs from the empty starting value. Either way, Start will run a
        /// lookup for a valid VIN.
        /// </summary>
        public VINLookupViewModel(IOBDIICommonUI appShell, string _vin = "") : base (appShell)
        {
            Title = "VIN Lookup";

            // Runs before VIN is assigned, so the decoded fields show their placeholders until a
            // lookup fills them.
            ResetFields();

            if (string.IsNullOrEmpty(_vin))
            {
                if (this.RememberVIN)
                    this.VIN = AppShellModel.Instance.LastValidVIN;
                this.VinChanged = true;
            }
            else
            {
                this.VIN = _vin;
            }
        }

        /// <summary>
        /// Each assignment is saved to Preferences straight away, even when the value has not
        /// changed.
        /// </summary>
        public bool RememberVIN
        {
            get => rememberVIN;
            set
            {
                SetProperty(ref rememberVIN, value);
                Preferences.Set("RememberVIN", value);
            }
        }

        public string OtherData { get => otherData; set => SetProperty(ref otherData, value); }

        public string VehicleType { get => vehicleType; set => SetProperty(ref vehicleType, value); }

        public int ModelYear { get => modelYear; set => SetProperty(ref modelYear, value); }

        public string ModelManufacturer { get => modelManufacturer; set => SetProperty(ref modelManufacturer, value); }

        public string Model { get => model; set => SetProperty(ref model, value); }

        public string Make { get => make; set => SetProperty(ref make, value); }

        public string FuelType { get => fuelType; set => SetProperty(ref fuelType, value); }

        public string EngineModel { get => engineModel; set => SetProperty(ref engineModel, value); }

        public string DriveType { get => driveType; set => SetProperty(ref driveType, value); }

        public int HP { get => hp; set => SetProperty(ref hp, value); }

        public int EngineCylinders { get => engineCylinders; set => SetProperty(ref engineCylinders, value); }

        public double EngineLiters { get => engineLiters; set => SetProperty(ref engineLiters, value); }

        /// <summary>
        /// CompareTo runs against the old value before SetProperty stores the new one. Because of
        /// the |=, this setter can only raise VinChanged, never clear it. For example, setting
        /// "ABC" while "ABC" is stored leaves the flag as it was.
        /// </summary>
        public string VIN { get => vin; set { VinChanged |= vin.CompareTo(value) != 0; SetProperty(ref vin, value); } }

        public bool VinChanged { get => vinChanged; set => SetProperty(ref vinChanged, value); }

        /// <summary>
        /// Rebuilt on every read from the current VIN. No change notification is raised for it when
        /// VIN changes.
        /// </summary>
        public string WebSource => "https://www.vinsite.example/vinlookup/" + this.VIN + "?header=0";

        public int DTCCount { get => dtcCount; set => SetProperty(ref dtcCount, value); }

        /// <summary>
        /// Stops the timer first so it cannot fire again while this timeout is being handled.
        /// </summary>
        protected override void OnCommTimeout(object sender)
        {
            _CommTimer.Change(Timeout.Infinite, Timeout.Infinite);

            base.OnCommTimeout(sender);

            ActivityLEDOff();

            // The post-increment allows five retries. Counter values 0 to 4 pass and rearm the
            // timeout. When the counter reaches 5, the next timeout fails the test and the session
            // is abandoned.
            if (_RetryCounter++ < 5)
            {
                ResetCommTimeout(false);

                if (AppShellModel.Instance.CommunicationService.IsConnected)
                {
                    switch (OBD2Adapter.CurrentQueueSet)
                    {
                        default:
                            break;
                    }
                }
            }
            else
            {
                // The counter is reset so the next session starts with the full five retries.
                _RetryCounter = 0;
                this.ErrorExists = true;
                CloseCommService();
                RunButtonText = "Go";
                this.EmptyGridMessage = this.StatusMessage = "No Response From Vehicle";
            }
        }
        /// <summary>
        /// Adapter events are marshalled to the UI thread because they write bound properties.
        /// </summary>
        protected override void OnAdapterEvent(object sender, OBD2AdapterEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    switch (e.EventType)
                    {
                        case OBD2AdapterEventTypes.PropertyChanged:
                            try
                            {
                                // The event names a property of this class, which is set through
                                // reflection. An unknown name returns from the lambda only, so the
                                // event is ignored. A value whose type does not match makes
                                // SetValue throw, and the surrounding catch swallows that.
                                PropertyInfo propertyInfo = this.GetType().GetProperty(e.propertyName);

                                if (propertyInfo == null)
                                    return;

                                propertyInfo.SetValue(this, e.dataObject);

                                // Receiving the VIN ends the adapter session. The property change
                                // is then raised explicitly, whether or not the setter reported
                                // one.
                                if (e.propertyName == "VIN")
                                {
                                    CloseCommService();
                                    this.OnPropertyChanged("VIN");

                                    // ValidateVIN returns null for a valid VIN. Only then is the
                                    // web lookup started, without waiting for it to finish.
                                    if (VinUtils.ValidateVIN(this.VIN) == null)
                                    {
                                        this.VinChanged = false;
                                        LookupVIN().ConfigureAwait(false);
                                    }
                                    else if (string.IsNullOrEmpty(this.VIN))
                                    {
                                        this.StatusMessage = "Unable To Read VIN";
                                    }
                                    else
                                    {
                                        // A VIN that is non-empty but fails validation is kept for
                                        // display. The flag is still cleared, so Start will not
                                        // look it up automatically.
                                        this.VinChanged = false;
                                        this.StatusMessage = "VIN may be invalid";
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                            break;
                        // Stop closes the service and returns the buttons to their idle state.
                        case OBD2AdapterEventTypes.NoResponseFromDevice:
                            this.EmptyGridMessage = this.StatusMessage = "No Response From Vehicle";
                            this.ErrorExists = true;
                            Stop();
                            break;
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// DataIsTransmitting stays true for the whole handler. The finally block clears it on
        /// every exit, including the early returns.
        /// </summary>
        protected override async Task OnCommunicationEvent(object sender, ChannelEventArgs e)
        {
            try
            {
                DataIsTransmitting = true;

                switch (e.Event)
                {
                    // The queued actions are cold tasks made with new Task, so calling Start here
                    // is what runs them. That first queued action then sends the first request of
                    // its queue.
                    case CommunicationEvents.Open:
                        IsCommunicating =
                            CanStop = true;
                        CanSend = true;
                        this.StatusMessage = "Connected...";
                        this.EmptyGridMessage = "Connected...";
                        if (ActionQueue.Count > 0)
                            ActionQueue.Dequeue().Start();
                        else
                            RunButtonText = "Go";
                        break;
                    // Detaches from the adapter and the shared service, so no further events reach
                    // this instance after the session ends. The button flags are set on the main
                    // thread.
                    case CommunicationEvents.Close:
                        OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
                        AppShellModel.Instance.CommunicationService.CommunicationEvent -= OnCommunicationEvent;

                        CancelCommTimeout();

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            RunButtonText = "Go";
                            IsBusy = false;
                            IsCommunicating = false;
                            CanStop = false;
                            CanStartStop = true;
                            CanSend = false;
                        });

                        // On error, the earlier error message stays on screen and only haptic
                        // feedback is added. Otherwise the status becomes "Stopped".
                        if (this.ErrorExists)
                            this.SendHapticFeedback();
                        else
                            this.StatusMessage = "Stopped";
                        ActivityLEDOff();
                        break;
                    // The bytes are decoded as UTF-8 and appended. A chunk that does not end with
                    // OBD2Device.PROMPT is only part of a reply, so the handler waits for more.
                    case CommunicationEvents.Data:
                        rawStringData.Append(Encoding.UTF8.GetString(e.data));
                        ActivityLEDOff();

                        if (e.data[e.data.Length - 1] != OBD2Device.PROMPT)    // not done reading the data
                        {
                            DataIsTransmitting = false;
                            return;
                        }

                        // If the gathered reply contains a dongle status message, that message is
                        // shown, the buffer is dropped and the session is closed.
                        if (OBD2Device.CheckForDongleMessages(rawStringData.ToString(), out string statusMessage, true))
                        {
                            this.ErrorExists = true;
                            this.StatusMessage =
                                this.EmptyGridMessage = statusMessage;
                            rawStringData.Clear();
                            CloseCommService();
                            return;
                        }
                        else
                        {
                            // Each complete reply rearms the timeout for the next request.
                            ResetCommTimeout(true);

                            if (StopAll)
                            {
                                DataIsTransmitting = IsCommunicating = false;
                                OBD2Adapter.ClearQueue();
                                CanStop = false;
                                CanStartStop = true;
                                IsBusy = false;

                                AppShellModel.Instance.CommunicationService?.Close();
                                this.EmptyGridMessage = this.StatusMessage = "Communication Stopped";
                                break;
                            }

                            switch (OBD2Adapter.CurrentQueueSet)
                            {
                                // For the reset queue, each reply triggers the next queued
                                // request. When the queue is empty, the next queued action starts,
                                // or the service closes if no action is left.
                                case QueueSets.AdapterReset:
                                    string buffer;

                                    if ((buffer = OBD2Adapter.GetNextQueuedRequest(true, true)) != null)
                                    {
                                        rawStringData.Clear();
                                        await SendRequest(buffer);
                                    }
                                    else
                                    {
                                        rawStringData.Clear();
                                        if (ActionQueue.Count < 1)
                                        {
                                            CloseCommService();
                                            break;
                                        }
                                        ActionQueue.Dequeue().Start();
                                    }
                                    break;
                                case QueueSets.InitializeAdapter:
                                    // For a CAN ID longer than six characters, the reply to the
                                    // set-header request triggers an extra ATCP command built from
                                    // the ID's first two characters. For example, "18DB33F1" sends
                                    // "ATCP18". CurrentRequest is then set to None, so the reply
                                    // to ATCP goes back to the queue below.
                                    if (OBD2Adapter.CurrentRequest == DeviceRequestType.AT_SH_SetHeader && AppShellModel.Instance.UserCANID.Length > 6)
                                    {
                                        sb.Clear();
                                        sb.Append($"ATCP{AppShellModel.Instance.UserCANID[0..2].PadLeft(2, '0')}");
                                        sb.Append('\r');
                                        await SendRequest(sb.ToString());
                                        OBD2Adapter.CurrentRequest = DeviceRequestType.None;
                                    }
                                    else
                                    {
                                        if ((buffer = OBD2Adapter.GetNextQueuedRequest(true)) != null)
                                        {
                                            switch (OBD2Adapter.CurrentRequest)
                                            {
                                                case DeviceRequestType.AT_SH_SetHeader:
                                                    // With headers enabled, the header uses the last six
                                                    // characters of a long ID, for example "18DB33F1"
                                                    // gives "DB33F1", or a left-zero-padded short ID,
                                                    // for example "7DF" gives "0007DF".
                                                    if (AppShellModel.Instance.UseHeader)
                                                    {
                                                        if (AppShellModel.Instance.UserCANID.Length > 6)
                                                        {
                                                            string smallID = AppShellModel.Instance.UserCANID[^6..];
                                                            await SendRequest($"{buffer}{smallID}\r");
                                                        }
                                                        else
                                                        {
                                                            string smallID = AppShellModel.Instance.UserCANID.PadLeft(6, '0');
                                                            await SendRequest($"{buffer}{smallID}\r");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With headers disabled, the queued header command
                                                        // is not sent. The VIN request is sent in its place,
                                                        // and CurrentRequest is set so the end-of-queue
                                                        // branch recognises the reply.
                                                        rawStringData.Clear();
                                                        EmptyGridMessage = "Reading VIN...";
                                                        OBD2Adapter.CurrentRequest = DeviceRequestType.PID_09_VINCALID;
                                                        await SendRequest($"{OBD2Device.ELM327CommandDictionary[DeviceRequestType.PID_09_VINCALID].Code}\r");
                                                    }

                                                    break;
                                                case DeviceRequestType.AT_SP_SetCANBaudRate:
                                                    // The protocol id is formatted as uppercase hex, so
                                                    // 6 gives "6" and 10 gives "A".
                                                    await SendRequest($"{buffer}{SelectedProtocol.Id:X}\r");
                                                    break;
                                                case DeviceRequestType.PID_33_TEST_CAN_2:
                                                    await SendRequest($"{buffer}80\r");
                                                    break;
                                                default:
                                                    await SendRequest($"{buffer}\r");
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // The queue is exhausted. If the last request was the
                                            // VIN read, its reply is parsed, and the parser
                                            // reports the VIN through OnAdapterEvent. The session
                                            // is closed and the buffer cleared only after parsing
                                            // has taken its copy of the text.
                                            CancelCommTimeout();
                                            if (OBD2Adapter.CurrentRequest == DeviceRequestType.PID_09_VINCALID)
                                            {
                                                // An empty reply to the VIN request is reported as
                                                // an invalid VIN and nothing is parsed.
                                                if (string.IsNullOrEmpty(rawStringData.ToString()))
                                                {
                                                    this.ErrorExists = true;
                                                    this.StatusMessage = "Invalid VIN";
                                                }
                                                else
                                                {
                                                    this.OBD2Adapter.CurrentQueueSet = QueueSets.InitializeAdapter;
                                                    OBD2Adapter.ParseResponse(rawStringData.ToString());
                                                }
                                            }
                                            CloseCommService();
                                            rawStringData.Clear();
                                        }
                                    }
                                    break;
                            }

                        }

                        break;
                    case CommunicationEvents.DeviceRequest:
                        break;
                    case CommunicationEvents.CantConnectToDevice:
                        CloseCommService();

                        // While a device name is set and the app is still connecting, up to three
                        // retries run: counts 0, 1 and 2 pass. GetVIN(false) keeps the count
                        // across retries. The break leaves the switch, so the failure handling
                        // below is skipped.
                        lock (dLock)
                        {
                            if (!string.IsNullOrEmpty(AppShellModel.Instance.CommunicationService.DeviceName))
                            {
                                if (IsConnecting && ConnectTimeoutCount++ < 3)
                                {
                                    EmptyGridMessage = "Retrying...";
                                    Task.Factory.StartNew(() => GetVIN(false));
                                    break;
                                }
                            }
                        }

                        // Retries are used up or no device is named, so the failure is shown and
                        // the buttons are returned to idle.
                        ActivityLEDOff();
                        this.ErrorExists = true;
                        RunButtonText = "Start";
                        CanStop = false;
                        CanStartStop = true;
                        CanSend = false;
                        if (!string.IsNullOrEmpty(e.Description))
                            StatusMessage =
                                this.EmptyGridMessage = e.Description;
                        MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
                        SendHapticFeedback();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the handler is shown to the user and ends the session.
                this.ErrorExists = true;
                this.StatusMessage =
                    this.EmptyGridMessage = ex.Message;
                CloseCommService();
            }
            finally
            {
                DataIsTransmitting = false;
            }
        }

        /// <summary>
        /// Returns a cold task that ActionQueue holds until the Open event starts it. It builds the
        /// reset queue and sends the first request; the Data handler sends the rest.
        /// </summary>
        private Task ResetDevice()
        {
            return new Task(async () =>
            {
                this.StatusMessage =
                    this.EmptyGridMessage = "Resetting device...";

                OBD2Adapter.CreateQueue(QueueSets.AdapterReset);
                string buffer = OBD2Adapter.GetNextQueuedRequest(true, true);
                if (buffer != null)
                {
                    ResetCommTimeout(true);
                    await SendRequest(buffer);
                }
            });
        }

        /// <summary>
        /// A new Command is built on every read. The init task is only queued here; it runs when
        /// the channel reports Open. Both retry counters are reset so the new session starts fresh.
        /// </summary>
        public ICommand InitializeDeviceCommand
            => new Command(
                execute: async () =>
                {
                    ErrorExists = false;
                    IsCommunicating = true;
                    await Task.Run(() =>
                    {
                        ActionQueue.Enqueue(InitializeDevice());
                        _RetryCounter = 0;
                        ConnectTimeoutCount = 0;
                        Open();
                    });
                },
                canExecute: () => !IsCommunicating
            );

        /// <summary>
        /// Returns a cold task that the Open event starts. It clears the decoded fields, disables
        /// the controls, builds the initialization queue and sends its first request. The Data
        /// handler then walks the rest of the queue reply by reply.
        /// </summary>
        protected Task InitializeDevice()
        {
            return new Task(async () =>
            {
                this.StatusMessage =
                    this.EmptyGridMessage = "Initializing...";
                Clear();
                // Device not yet initialized
                IsCommunicating = true;
                CanStop = false;
                CanStartStop = false;
                CanSend = false;

                OBD2Adapter.CreateQueue(QueueSets.InitializeAdapter);
                string buffer = OBD2Adapter.GetNextQueuedRequest(true, true);

                if (buffer != null)
                {
                    ResetCommTimeout(true);
                    await SendRequest(buffer);
                }
            });
        }
        /// <summary>
        /// Does nothing unless a listener is attached to ModelEvent. Otherwise it stops the session
        /// first, then raises a navigation request carrying "Exit".
        /// </summary>
        public ICommand NavigateHomeCommand
            => new Command(
                execute: () =>
                {
                    if (ModelEvent != null)
                    {
                        Stop();
                        IsBusy = true;
                        using (ViewModelEventArgs args = new ViewModelEventArgs())
                        {
                            args.EventType = ViewModelEventEventTypes.NavigationRequest;
                            args.dataObject = "Exit";
                            ModelEvent(this, args);
                        }
                    }
                }
            );
        /// <summary>
        /// Closes the communication service and returns the run and send controls to their idle
        /// state.
        /// </summary>
        public void Stop()
        {
            RunButtonText = "Start";
            CloseCommService();
            RunButtonText = "Start";
            CanStop = false;
            CanStartStop = true;
            CanSend = false;

            ActivityLEDOff();
        }
        /// <summary>
        /// Acts only when the named preference key exists, and removes it so the next Start skips
        /// this block. A changed, valid VIN starts a background lookup with fresh fields. Every
        /// other path clears IsBusy at once.
        /// </summary>
        public virtual void Start()
        {
            if (Preferences.ContainsKey("UserPIDSViewModel_discover_pids"))
            {
                Preferences.Remove("UserPIDSViewModel_discover_pids");
                this.Initialize();
                if (this.VinChanged)
                {
                    IsBusy = true;
                    if (VinUtils.ValidateVIN(this.VIN) == null)
                    {
                        ResetFields();
                        this.VinChanged = false;
                        IsBusy = true;
                        IsCommunicating = true;
                        Task.Factory.StartNew(async () =>
                                {
                                    await LookupVIN();
                                    IsBusy = false;
                                    IsCommunicating = false;
                                });
                        // The lookup clears the busy flag when it ends.
                        return;
                    }
                }
             
                IsBusy = false;
               
            }
            else
            {
                IsBusy = false;
            }
        }
        public void Initialize()
        {
            RunButtonText = "Start";
            StatusMessage = string.Empty;
        }
        /// <summary>
        /// Resets only the decoded vehicle fields; VIN is left as it is.
        /// </summary>
        public void Clear()
        {
            ResetFields();
        }

        /// <summary>
        /// Restores the placeholders used before a lookup: empty text, year 1900 and zero numbers.
        /// VIN, VehicleType, FuelType and OtherData are left as they are.
        /// </summary>
        private void ResetFields()
        {
            this.Make =
                this.ModelManufacturer =
                    this.Model =
                        string.Empty;
            ModelYear = 1900;
            EngineModel = string.Empty;
            EngineCylinders = 0;
            EngineLiters = 0.0;
            HP = 0;
            DriveType = string.Empty;

        }
        private string monitorGridTitle = "Since DTCs Cleared";
        public string MonitorGridTitle { get => monitorGridTitle; set => SetProperty(ref monitorGridTitle, value); }
        private bool showOnlyNotReady = false;
        public bool ShowOnlyNotReady
        {
            get => showOnlyNotReady;
            set => SetProperty(ref showOnlyNotReady, value);
        }
        private string communicationChannel = "<None>";
        public string CommunicationChannel
        {
            get => communicationChannel;
            set => SetProperty(ref communicationChannel, value);
        }
        /// <summary>
        /// CanSend, CanStop and CanStartStop are switched together by the open, close, failure and
        /// stop paths to enable or disable the page's controls.
        /// </summary>
        private bool canSend = false;
        public bool CanSend { get => canSend; set => SetProperty(ref canSend, value); }
        private bool canStop = false;
        public bool CanStop { get => canStop; set => SetProperty(ref canStop, value); }
        private bool canStartStop = true;
        public bool CanStartStop { get => canStartStop; set => SetProperty(ref canStartStop, value); }
        private string runButtonText = "Go";
        public string RunButtonText { get => runButtonText; set => SetProperty(ref runButtonText, value); }

        /// <summary>
        /// One client is shared by every instance. Its base address is read from the
        /// "VinDecoderAddress" preference once, when the type is initialized, so later changes to
        /// that preference are not seen by this client.
        /// </summary>
        private static HttpClient sharedClient { get; set; } = new()
        {
            BaseAddress = new Uri(Preferences.Get("VinDecoderAddress", "https://vpic.nhtsa.dot.gov/api/vehicles/DecodeVINValuesBatch/"))
        };
        private static async Task GetAsync(HttpClient httpClient)
        {
            Console.WriteLine("****************REQUEST************\n");
            HttpResponseMessage httpResponseMessage = await httpClient.GetAsync("home");

            httpResponseMessage.EnsureSuccessStatusCode()
                .WriteRequestToConsole();

            string response = await httpResponseMessage.Content.ReadAsStringAsync();

            Console.WriteLine("****************RESPONSE************\n");
            Console.WriteLine($"{response}\n");
        }
        /// <summary>
        /// Shows which device is being contacted, then runs GetVIN on a background task.
        /// </summary>
        public ICommand ReadVINCommand
            => new Command(
                execute: async () =>
                {
                    this.StatusMessage = $"Connecting to {AppShellModel.Instance.CommunicationService.DeviceName}";

                    await Task.Factory.StartNew(() => { GetVIN(); });
                }
            );
        /// <summary>
        /// Clears any queued actions so only the initialization task runs on Open. Emptying VIN
        /// raises VinChanged if a VIN was set. Retry passes call this with false so
        /// ConnectTimeoutCount keeps counting.
        /// </summary>
        private void GetVIN(bool resetRetries = true)
        {
            IsCommunicating = true;
            this.ErrorExists = false;
            ResetFields();
            ActionQueue.Clear();
            ActionQueue.Enqueue(this.InitializeDevice());
            VIN = string.Empty;
            this.StatusMessage = "Reading VIN...";
            ResetCommTimeout(true);
            if (resetRetries)
                ConnectTimeoutCount = 0;
            Open();
        }
        /// <summary>
        /// Validates the VIN before anything else. An invalid VIN clears the fields and stops
        /// there. A valid one is stored as LastValidVIN before the lookup runs, so it can be
        /// restored later.
        /// </summary>
        public ICommand LookupVINCommand
            => new Command(
                execute: async () =>
                {
                    this.ErrorExists = false;

                    if (VinUtils.ValidateVIN(VIN) != null)
                    {
                        ResetFields();
                        StatusMessage = "Invalid VIN";
                        this.ErrorExists = true;
                        return;
                    }
                    StatusMessage = "Connecting to nhtsa.dot.gov...";
                    AppShellModel.Instance.LastValidVIN = VIN;
                    VinChanged = false;
                    await Task.Factory.StartNew(LookupVIN);
                },
                canExecute: () => !IsCommunicating
            );
        /// <summary>
        /// Flags are cleared after the post whether it succeeded or not, because PostToVINApi
        /// catches its own failures.
        /// </summary>
        public async Task LookupVIN()
        {
            IsCommunicating = true;
            ResetFields();

            await PostToVINApi(sharedClient);

            IsCommunicating = false;
            IsBusy = false;
        }
        private async Task<string> PostToVINApi(HttpClient httpClient)
        {
            // The body is form-encoded with a single "data" field holding the VIN.
            FormUrlEncodedContent formContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("data", VIN), // POST data            
                });
            try
            {
                Console.WriteLine("****************Command************\n");

                // An empty relative address posts to the client's base address itself.
                HttpResponseMessage httpResponseMessage = await httpClient.PostAsync("", formContent);

                // A non-success status throws here and is reported by the catch below. A body that
                // is not XML makes LoadXml throw and is handled the same way.
                httpResponseMessage.EnsureSuccessStatusCode()
                    .WriteRequestToConsole();

                DataIsTransmitting = true;

                this.StatusMessage = $"VIN: {VIN}";

                string response = await httpResponseMessage.Content.ReadAsStringAsync();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                // Only the first element with each tag name is used. A missing tag leaves the
                // value ResetFields set.
                XmlNodeList matchingNodes = doc.GetElementsByTagName("Model");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Model: {matchingNodes[0].InnerText}");
                    Model = matchingNodes[0].InnerText;
                }

                matchingNodes = doc.GetElementsByTagName("Manufacturer");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Model Manufacturer: {matchingNodes[0].InnerText}");
                    ModelManufacturer = matchingNodes[0].InnerText;
                }

                matchingNodes = doc.GetElementsByTagName("Make");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Make: {matchingNodes[0].InnerText}");
                    Make = matchingNodes[0].InnerText;
                }

                matchingNodes = doc.GetElementsByTagName("ModelYear");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Model Year: {matchingNodes[0].InnerText}");
                    // Numeric fields are parsed straight into their backing fields, and a change
                    // notification is raised only when parsing succeeds.
                    if (int.TryParse(matchingNodes[0].InnerText, out modelYear))
                            OnPropertyChanged(nameof(ModelYear));
                }

                matchingNodes = doc.GetElementsByTagName("EngineModel");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Engine Model: {matchingNodes[0].InnerText}");
                    EngineModel = matchingNodes[0].InnerText;
                }

                matchingNodes = doc.GetElementsByTagName("DisplacementL");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Engine Size: {matchingNodes[0].InnerText}");
                    // The registry writes the value with a dot, whatever the device's culture.
                    if (double.TryParse(matchingNodes[0].InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out engineLiters))
                            OnPropertyChanged(nameof(EngineLiters));
                }

                matchingNodes = doc.GetElementsByTagName("EngineCylinders");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Engine Cylinders: {matchingNodes[0].InnerText}");
                    if (int.TryParse(matchingNodes[0].InnerText, out engineCylinders))
                        OnPropertyChanged(nameof(EngineCylinders));
                }

                matchingNodes = doc.GetElementsByTagName("DriveType");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Drive Type: {matchingNodes[0].InnerText}");
                    DriveType = matchingNodes[0].InnerText;
                }

                matchingNodes = doc.GetElementsByTagName("EngineHP");
                if (matchingNodes.Count > 0)
                {
                    Console.WriteLine($"Engine HP: {matchingNodes[0].InnerText}");
                    if (int.TryParse(matchingNodes[0].InnerText, out hp))
                            OnPropertyChanged(nameof(HP));
                }

                Console.Write($"****************RESPONSE************\nContent:\n{response}\n");

                DataIsTransmitting = false;
                // The caller receives the raw XML text, or null if the request or parsing failed.
                return response;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"API failure - {ex.Message}");
                this.ErrorExists = true;
                this.StatusMessage = "Unable to connect to nhtsa.dot.gov";
            }
            return null;
        }

        /// <summary>
        /// After the base class handles the closed ad, the start/stop control is enabled again.
        /// </summary>
        protected override void AdClosed(object sender, EventArgs e)
        {
            base.AdClosed(sender, e);
            CanStartStop = true;
        }
    }
}
