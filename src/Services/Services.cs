using Microsoft.Extensions.Logging;
using OS.OBDII.Interfaces;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Services
{
    public class LogService
    {
        private readonly List<string> entries = new List<string>();

        public IReadOnlyList<string> Entries
        {
            get { lock (entries) return entries.ToList(); }
        }

        public void AppendLog(LogLevel level, string message)
        {
            lock (entries)
                entries.Add($"{DateTime.Now:HH:mm:ss.fff} {level}: {message}");
        }
    }

    public class AdService
    {
        public bool IsSpecialEdition => UI.Constants.SPECIAL_EDITION;
    }

    /// <summary>
    /// Keeps the application's style set matched to the screen's density when a page opens,
    /// as AboutPage does for itself: the small set above 340 DPI, the large one otherwise.
    /// </summary>
    public class DynamicResourcesService : IDynamicResourcesService
    {
        public void NotifyPageOpened()
        {
            var merged = Application.Current?.Resources.MergedDictionaries;
            if (merged == null)
                return;
            bool small = AppShellModel.Instance.DeviceScreenDPI > 340d;
            if (merged.Any(d => small ? d is Views.Styles.Styles_sm : d is Views.Styles.Styles_lg))
                return;
            foreach (var old in merged.Where(d => d is Views.Styles.Styles_sm or Views.Styles.Styles_lg).ToList())
                merged.Remove(old);
            merged.Add(small ? new Views.Styles.Styles_sm() : new Views.Styles.Styles_lg());
        }
    }
}
