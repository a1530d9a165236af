using OS.OBDII.Models;

namespace OS.OBDII.Interfaces
{
    /// <summary>
    /// What every page's code-behind calls on its view model.
    /// </summary>
    public interface IViewModel
    {
        event ViewModelEvent ModelEvent;
        bool IsBusy { get; set; }
        void Start();
        void Stop();
    }

    /// <summary>
    /// The shared application model handed to each view model.
    /// </summary>
    public interface IOBDIICommonUI
    {
        ICommunicationService CommunicationService { get; }
        string UserCANID { get; }
        bool UseHeader { get; }
        bool UseMetric { get; set; }
        void SendHapticFeedback();
    }

    /// <summary>
    /// The channel to the ELM327 adapter.
    /// </summary>
    public interface ICommunicationService
    {
        event Communication.ChannelEventHandler CommunicationEvent;
        string DeviceName { get; }
        bool IsConnected { get; }
        Task Open();
        Task Send(string request);
        void Close();
    }

    /// <summary>
    /// Keeps the dynamic resources (screen-dependent sizes) current for the page being opened.
    /// </summary>
    public interface IDynamicResourcesService
    {
        void NotifyPageOpened();
    }
}
