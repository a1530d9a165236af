using OS.OBDII.ViewModels;

namespace OS.OBDII
{
    public class AdCompany
    {
        public bool EnableAds { get; set; } = UI.Constants.ADS_ARE_ACTIVE;
        public bool AdOn { get; set; } = true;
    }

    /// <summary>
    /// The ad state shared by every view model. Only the special edition runs without ads.
    /// </summary>
    public static class AdShared
    {
        public static AdCompany Company { get; } = new AdCompany();

        public static Task Check(Obd2ViewModel pViewModel)
        {
            pViewModel.IsAdsEnabled = UI.Constants.ADS_ARE_ACTIVE && !AppShellModel.Instance.AdService.IsSpecialEdition;
            (pViewModel as BaseViewModel_AdSupport)?.RefreshAdContent();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Writes the whole application log to the trace output.
    /// </summary>
    public static class Log
    {
        public static Task Full() => Task.Run(() =>
        {
            foreach (string line in AppShellModel.Instance.LogService.Entries)
                System.Diagnostics.Trace.WriteLine(line);
        });
    }
}
