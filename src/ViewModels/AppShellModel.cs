/*
 * Keeps one shared instance, created on first access, that exposes the log, ad and communication
 * services. It also holds settings kept in Preferences and the main display's metrics. A setting
 * with no stored value falls back to the default given in its getter. Screen values are read from
 * the display each time they are asked for, so they follow the current display state.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using OS.OBDII.Communication;
using OS.OBDII.Interfaces;
using OS.OBDII.Services;

namespace OS.OBDII.ViewModels
{
    /// <summary>
    /// The application's shared model: settings, screen metrics and the services every view
    /// model uses.
    /// </summary>
    public class AppShellModel : IOBDIICommonUI
    {
        private static AppShellModel instance;

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static AppShellModel Instance => instance ??= new AppShellModel();

        public LogService LogService { get; } = new LogService();

        public AdService AdService { get; } = new AdService();

        public ICommunicationService CommunicationService { get; } = new WiFiCommunicationService();

        public string UserCANID => Preferences.Get(nameof(UserCANID), "7DF");

        public bool UseHeader => Preferences.Get(nameof(UseHeader), false);

        public bool UseMetric
        {
            get => Preferences.Get(nameof(UseMetric), true);
            set => Preferences.Set(nameof(UseMetric), value);
        }

        public string LastValidVIN
        {
            get => Preferences.Get(nameof(LastValidVIN), string.Empty);
            set => Preferences.Set(nameof(LastValidVIN), value);
        }

        public int PlotHeight => Preferences.Get(nameof(PlotHeight), 200);

        /// <summary>
        /// Width and height are in physical pixels, as DeviceDisplay reports them, not in
        /// device-independent units.
        /// </summary>
        public double DeviceScreenWidth => DeviceDisplay.Current.MainDisplayInfo.Width;

        public double DeviceScreenHeight => DeviceDisplay.Current.MainDisplayInfo.Height;

        /// <summary>
        /// Dots per inch: 160 for each unit of display density.
        /// </summary>
        public double DeviceScreenDPI => DeviceDisplay.Current.MainDisplayInfo.Density * 160;

        /// <summary>
        /// Any exception from the haptic call, such as on a device without haptics, is logged as a
        /// warning and not passed to the caller.
        /// </summary>
        public void SendHapticFeedback()
        {
            try
            {
                HapticFeedback.Default.Perform(HapticFeedbackType.Click);
            }
            catch (Exception ex)
            {
                LogService.AppendLog(LogLevel.Warning, $"SendHapticFeedback - {ex.Message}");
            }
        }
    }
}
