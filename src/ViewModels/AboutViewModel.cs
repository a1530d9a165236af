/*
 * Backs the About page. It supplies fixed display text, a version string that depends on the ad
 * service's special-edition flag, and a button width computed from the screen size. Its commands
 * either open a web page in the default browser or ask a listener to change page. This class never
 * navigates itself: it fills a ViewModelEventArgs and raises ModelEvent, so navigation happens
 * only if a handler is attached. The IViewModel lifecycle methods only reset the busy flag,
 * refresh the width binding or send haptic feedback.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;

namespace OS.OBDII.ViewModels
{
    public class AboutViewModel : BaseViewModel_AdSupport, IViewModel
    {
        public string PlatformDescription
        {
            get
            {
                return "for Android";
            }
        }

        private string description = String.Empty;

        private string appName = string.Empty;
        private string appVersion = string.Empty;
        public event ViewModelEvent? ModelEvent;
        public event RequestPopup? NeedYesNoPopup;

        public AboutViewModel()
            : base(AppShellModel.Instance)
        {
            
            base.Title = "About...";
            Description = "This app is designed to operate with ELM327-based Bluetooth, WiFi and Wired OBDII adapters.";

            OpenWebCommand = new Command(async () => await Browser.Default.OpenAsync("https://www.maker.example/odb2mobiledownload#revision-history"));
            // The link comes from the command parameter. Because it is cast with as, a parameter
            // that is not a string becomes null.
            WebNavigationCommand = new Command<object>(async (arg) => await Browser.Default.OpenAsync(arg as string));

            OpenVinLookupWebCommand = new Command(async () =>
            {
                // IsBusy is set here and this command never clears it; Start and Initialize reset
                // it to false.
                base.IsBusy = true;
                await Task.Run(() =>
                {
                    // The event is raised from a background task through InvokeOnMainThreadAsync,
                    // so the listener runs on the UI thread.
                    Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        
                        if (ModelEvent != null)
                        {
                            base.IsBusy = true;
                            using (ViewModelEventArgs args = new ViewModelEventArgs())
                            {
                                args.EventType = ViewModelEventEventTypes.ModelChangePage;
                                args.dataObject = "VINLookupPage";
                                // Data is an empty byte array, because encoding an empty string as
                                // ASCII yields no bytes.
                                args.Data = System.Text.Encoding.ASCII.GetBytes(String.Empty);
                                ModelEvent(this, args);
                            }
                                
                        }
                    });
                });
            });
            NavigateToFullVersionCommand = new Command(async () => await Browser.Default.OpenAsync("https://play.google.com/store/apps/details?id=com.example.obd2_full"));
            base.IsBusy = false;
        }

        public ICommand NavigateHomeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    
                    // With no subscriber the command does nothing and leaves IsBusy unchanged.
                    if (ModelEvent != null)
                    {
                        base.IsBusy = true;
                        using (ViewModelEventArgs args = new ViewModelEventArgs())
                        {
                            args.EventType = ViewModelEventEventTypes.Navigate;
                            args.dataObject = "HomePage";
                            ModelEvent(this, args);
                        }

                    }
                    
                });
            }
        }

        public double LaunchButtonWidth
        {
            get
            {
                double screenWidthPixels = AppShellModel.Instance.DeviceScreenWidth;
                double screenDensity = AppShellModel.Instance.DeviceScreenDPI;
                // Divides the pixel width by the reported density. For example, 1080 pixels at
                // 2.75 gives about 392.7, and the button gets 0.67 of that, about 263.1. Any
                // result above 2000 is replaced by a fixed 500.
                double screenWidth = screenWidthPixels / screenDensity;
                if (screenWidth > 2000)
                {
                    return 500;
                }
                else
                {
                    return screenWidth * .67;
                }

            }
        }

        public bool ShowFullAppLink
        { 
            get
            {
                // The link to the full version is shown only while the base class reports that ads
                // are active.
                return base.AdsAreActive;
            }
        }

        public string Description
        {
            get => description;
            set => base.SetProperty(ref description, value);
        }

        public ICommand WebNavigationCommand
        {
            get;
        }

        public ICommand OpenWebCommand
        { 
            get;
        }

        public ICommand OpenVinLookupWebCommand
        {
            get;
        }

        public string AppName
        {
            get
            {
                return "OS OBDII Interface";
            }
        }

        public string AppVersion
        {
            get { 
                
                // In special-edition builds, "Special Edition" appears on its own line above the
                // version text.
                if (AppShellModel.Instance.AdService.IsSpecialEdition)
                {
                    return "Special Edition" + Environment.NewLine + "Version " + OS.OBDII.VersionInfo.AppVersion;
                }
                else
                {
                    return "Version " + OS.OBDII.VersionInfo.AppVersion;
                }
            }
        }


        public ICommand NavigateToFullVersionCommand
        {
            // Directs the user to the full ads-free version of the app
            get;
        }

        public void Start()
        {
            // Raises a change notification for the computed width so bindings read it again with
            // the current screen values when the page starts.
            base.OnPropertyChanged("LaunchButtonWidth");
            base.IsBusy = false;
        }

        public void Initialize()
        {
            base.IsBusy = false;
        }

        public void Stop()
        {
            
        }

        public void CloseCommService()
        {
            // Sends haptic feedback through the shared shell model and does nothing else.
            AppShellModel.Instance.SendHapticFeedback();
        }
    }
}
