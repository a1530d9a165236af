/*
 * Wraps the ad settings as properties that raise change notification, for use by data binding.
 * IsAdsEnabled and AdOn keep no state of their own: they read and write AdShared.Company, so every
 * holder of that object sees the same values. AdMobOnline keeps its value in a local field.
 * MvvmBase overrides AdCheck to call Log.Full and then hands itself to AdShared.Check.
 */
using OS.OBDII;
using System;
using System.ComponentModel.Design;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace OS.OBDII_Ads;
public partial class MainViewModel : MvvmBase
{
    #region Ads Properties
    public override bool IsAdsEnabled
    {
        get => AdShared.Company.EnableAds;
        set
        {
            // Returning early when the value is unchanged avoids raising PropertyChanged with no
            // real change.
            if (AdShared.Company.EnableAds ==value)return;
            AdShared.Company.EnableAds = value;
            this.OnPropertyChanged();
        }
    }

    bool _AdMobOnline = false;
    public bool AdMobOnline
    {
        get => _AdMobOnline;
        set
        {
            if (_AdMobOnline == value) return;
            _AdMobOnline = value;
            this.OnPropertyChanged();
        }
    }

    #region AdOnline
    /// <summary>
    /// Gets or sets a value that can Control Ad Visibility
    /// </summary>
    public bool AdOn
    {
        get => AdShared.Company.AdOn;
        set
        {
            if (AdShared.Company.AdOn == value)
                return;
            AdShared.Company.AdOn = value;
            this.OnPropertyChanged();
        }
    }
    #endregion
    #endregion
}


public class MvvmBase : Obd2ViewModel
{
    #region adsys
    public override async Task AdCheck()
    {
        // Log.Full's result is discarded and never awaited.
        _= Log.Full();
        // Passes this view model so the shared check can work on this instance.
        await AdShared.Check(pViewModel: this);
    }
    #endregion
}
