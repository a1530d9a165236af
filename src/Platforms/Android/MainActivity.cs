/*
 * Hosts the MAUI app as Android's launcher activity and starts the mobile ads SDK once the
 * activity is created. It passes configuration changes, pauses and resumes on to whoever
 * subscribes to its events. Screen size, orientation, UI mode, layout and density are listed in
 * ConfigurationChanges, so Android delivers those to OnConfigurationChanged instead of recreating
 * the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Gms.Ads;
using Android.OS;

namespace OS.OBDII
{
    [Activity(Theme = "@style/Maui.MainTheme.NoActionBar", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity, IActivity
    {
        public event Action<Configuration> ConfigurationChanged;
        public event EventHandler Paused;
        public event EventHandler Resumed;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            MobileAds.Initialize(this);
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            ConfigurationChanged?.Invoke(newConfig);
            (Microsoft.Maui.Controls.Application.Current as App)?.OnConfigurationChanged();
        }

        /// <summary>
        /// Paused is raised before the base pause and Resumed after the base resume. So subscribers
        /// run before Android pauses the activity and after it has resumed.
        /// </summary>
        protected override void OnPause()
        {
            Paused?.Invoke(this, EventArgs.Empty);
            base.OnPause();
        }

        protected override void OnResume()
        {
            base.OnResume();
            Resumed?.Invoke(this, EventArgs.Empty);
        }
    }
}
