using System.Text;
using Microsoft.Maui.Storage;
using OS.OBDII.Communication;
using OS.OBDII.Interfaces;

namespace OS.OBDII.ViewModels
{
    public class ProtocolItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Base of the view models that talk to the adapter: the channel, the queue of steps, the
    /// reply timeout with its retries, and the status the header and status line show.
    /// </summary>
    public abstract class CommViewModel : BaseViewModel_AdSupport
    {
        /// <summary>
        /// How long a reply may take before OnCommTimeout runs.
        /// </summary>
        public const int CommTimeoutMilliseconds = 2000;

        private bool isCommunicating, dataIsTransmitting, errorExists;
        private string statusMessage = string.Empty, emptyGridMessage = string.Empty;

        protected CommViewModel(IOBDIICommonUI appShell) : base(appShell)
        {
            _CommTimer = new Timer(_ => OnCommTimeout(this), null, Timeout.Infinite, Timeout.Infinite);
        }

        protected abstract OBD2DeviceAdapter OBD2Adapter { get; }

        /// <summary>
        /// Cold tasks, started one after another as each step of the exchange ends.
        /// </summary>
        protected Queue<Task> ActionQueue { get; } = new Queue<Task>();

        protected string _LastSentCommand;
        protected Timer _CommTimer;
        protected int _RetryCounter;
        protected int ConnectTimeoutCount;
        protected bool IsConnecting;
        protected readonly object dLock = new object();
        private readonly StringBuilder replyChunks = new StringBuilder();

        protected abstract Task OnCommunicationEvent(object sender, ChannelEventArgs e);

        protected abstract void OnAdapterEvent(object sender, OBD2AdapterEventArgs e);

        protected virtual void OnCommTimeout(object sender)
        {
        }

        /// <summary>
        /// Restarts the reply timeout; a reply that arrived also resets the retries.
        /// </summary>
        public void ResetCommTimeout(bool resetRetries = true)
        {
            if (resetRetries)
                _RetryCounter = 0;
            _CommTimer.Change(CommTimeoutMilliseconds, Timeout.Infinite);
        }

        public void CancelCommTimeout()
        {
            _CommTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Subscribes the adapter's and the channel's events, then opens the channel; the
        /// ConnectionOpen event starts the first queued action.
        /// </summary>
        protected void Open()
        {
            OBD2Adapter.OBD2AdapterEvent -= OnAdapterEvent;
            OBD2Adapter.OBD2AdapterEvent += OnAdapterEvent;
            AppShell.CommunicationService.CommunicationEvent -= OnCommunicationEvent;
            AppShell.CommunicationService.CommunicationEvent += OnCommunicationEvent;
            IsConnecting = true;
            replyChunks.Clear();
            Task.Run(AppShell.CommunicationService.Open);
        }

        /// <summary>
        /// The channel is open: the first queued action starts.
        /// </summary>
        protected void StartFirstAction()
        {
            IsConnecting = false;
            if (ActionQueue.Count > 0)
                ActionQueue.Dequeue().Start();
        }

        /// <summary>
        /// Gathers a reply's chunks; true once the adapter's prompt ends it, with the whole reply.
        /// A reply that is the adapter's own message (UNABLE TO CONNECT, BUS ERROR...) is an error:
        /// it becomes the status and the channel closes.
        /// </summary>
        protected bool TakeReply(byte[] data, out string reply)
        {
            replyChunks.Append(Encoding.ASCII.GetString(data));
            ActivityLEDOff();
            reply = null;
            if (data[^1] != OBD2Device.PROMPT)
                return false;
            reply = replyChunks.ToString();
            replyChunks.Clear();
            if (!OBD2Device.CheckForDongleMessages(reply, out string message))
                return true;
            ErrorExists = true;
            StatusMessage = message;
            CloseCommService();
            return false;
        }

        protected async Task SendRequest(string request)
        {
            _LastSentCommand = request;
            DataIsTransmitting = true;
            // Every request waits for its reply; the retries counted so far are kept.
            ResetCommTimeout(false);
            await AppShell.CommunicationService.Send(request);
        }

        public virtual void CloseCommService()
        {
            CancelCommTimeout();
            IsConnecting = false;
            AppShell.CommunicationService.Close();
        }

        public virtual bool IsCommunicating
        {
            get => isCommunicating;
            set => SetProperty(ref isCommunicating, value);
        }

        public bool DataIsTransmitting
        {
            get => dataIsTransmitting;
            set => SetProperty(ref dataIsTransmitting, value);
        }

        public bool ErrorExists
        {
            get => errorExists;
            set => SetProperty(ref errorExists, value);
        }

        public string StatusMessage
        {
            get => statusMessage;
            set => SetProperty(ref statusMessage, value);
        }

        public string EmptyGridMessage
        {
            get => emptyGridMessage;
            set => SetProperty(ref emptyGridMessage, value);
        }

        public virtual bool UseMetric
        {
            get => AppShell.UseMetric;
            set
            {
                AppShell.UseMetric = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The protocol the adapter is set to (ATSP); 0 lets it search.
        /// </summary>
        public ProtocolItem SelectedProtocol => new ProtocolItem { Id = Preferences.Get("ProtocolId", 0) };

        protected void ActivityLEDOff() => DataIsTransmitting = false;

        protected void SendHapticFeedback() => AppShell.SendHapticFeedback();

        public virtual void Back()
        {
            CloseCommService();
        }

        public void Start()
        {
            IsBusy = false;
        }
    }
}
