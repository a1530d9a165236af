/*
 * Holds compile-time settings for the UI layer, and inherits the base constants class so callers
 * reach both sets through one name.
 */
namespace OS.OBDII.UI
{
    public class Constants : OS.OBDII.Constants
    {
        public const bool ADS_ARE_ACTIVE = true;

        public const string STRING_LOG_TAG = "OSOBDII";
        public const int MIN_WINDOW_WIDTH_WINDOWS = 500;
        public const int MIN_WINDOW_HEIGHT_WINDOWS = 600;

        public const bool SPECIAL_EDITION = false;
        public const bool DEV_EDITION = false;
        
        public const string TEST_BANNER_AD_ID = "ca-app-pub-3940256099942544/6300978111";
        public const string REAL_BANNER_AD_ID = "ca-app-pub-XXXXXXXXXXXXXXXX/XXXXXXXXXX";
        /// <summary>
        /// Picks which banner ID is used. Being const, its value is copied into callers at compile
        /// time, so changing it needs those callers rebuilt.
        /// </summary>
        public const string BANNER_AD_ID = REAL_BANNER_AD_ID;

    }
}
