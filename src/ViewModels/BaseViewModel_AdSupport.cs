using OS.OBDII.Controls;
using OS.OBDII.Interfaces;

namespace OS.OBDII.ViewModels
{
    /// <summary>
    /// A page's view model in the ads edition: while ads are active its AdContent is the banner.
    /// </summary>
    public class BaseViewModel_AdSupport : Obd2ViewModel
    {
        private View adContent;

        public BaseViewModel_AdSupport(IOBDIICommonUI appShell)
        {
            AppShell = appShell;
            _ = AdCheck();
        }

        protected IOBDIICommonUI AppShell { get; }

        public bool AdsAreActive => UI.Constants.ADS_ARE_ACTIVE && IsAdsEnabled && AdShared.Company.AdOn;

        public View AdContent
        {
            get => adContent;
            private set => SetProperty(ref adContent, value);
        }

        /// <summary>
        /// Shows the banner while ads are active, else nothing.
        /// </summary>
        public void RefreshAdContent()
        {
            if (!AdsAreActive)
                AdContent = null;
            else if (AdContent == null)
            {
                var banner = new AdMobView { AdUnitId = UI.Constants.BANNER_AD_ID };
                banner.AdClosed += AdClosed;
                AdContent = banner;
            }
            OnPropertyChanged(nameof(AdsAreActive));
        }

        protected virtual void AdClosed(object sender, EventArgs e)
        {
            IsBusy = false;
        }
    }
}
