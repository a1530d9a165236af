namespace OS.OBDII.Models
{
    /// <summary>
    /// What a view model asks of its page. Each page waits for the name its own view model sends.
    /// </summary>
    public enum ViewModelEventEventTypes
    {
        NotSet,
        Navigate,
        NavigatePage,
        Navigation,
        NavigationRequest,
        ChangePage,
        ModelChangePage,
    }

    public delegate void ViewModelEvent(object sender, ViewModelEventArgs e);

    public delegate Task<bool> RequestPopup(object sender, string title, string message);

    public class ViewModelEventArgs : EventArgs, IDisposable
    {
        public ViewModelEventEventTypes EventType { get; set; }

        /// <summary>
        /// The page name, or the request, the event carries.
        /// </summary>
        public object dataObject { get; set; }

        public byte[] Data { get; set; } = Array.Empty<byte>();

        public void Dispose()
        {
            dataObject = null;
        }
    }
}
