/*
 * Runs a home page that starts its view model when the page appears or the app configuration
 * changes, and stops it when the page disappears. Handlers for the app's ConfigurationChanged and
 * the view model's ModelEvent are added in OnAppearing and removed in OnDisappearing. Navigation
 * requests raised by the view model become pushes or pops on the navigation stack.
 */
using Microsoft.Maui.Storage;
using OS.OBDII.Interfaces;
using OS.OBDII.Models;
using OS.OBDII.UI;

namespace OS.OBDII.Views
{
    public partial class LiveHomePage : ContentPage
    {
        IViewModel viewModel = null;

        public LiveHomePage()
        {
            InitializeComponent();

            // Read after InitializeComponent, which loads the XAML; a binding context that is not
            // an IViewModel leaves viewModel null.
            viewModel = BindingContext as IViewModel;
        }

        void OnConfigurationChanged(object sender, EventArgs e)
        {
            // The null-conditional skips Start when no view model was bound.
            viewModel?.Start();
        }

        protected override void OnAppearing()
        {
            App app = (App)Application.Current;

            app.ConfigurationChanged += OnConfigurationChanged;

            viewModel.ModelEvent += OnViewModelEvent;

            viewModel?.Start();

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            viewModel.IsBusy = true;

            viewModel?.Stop();

            // Removing both handlers undoes OnAppearing; without this, each return to the page
            // would add another subscription and handle every event once more.
            viewModel.ModelEvent -= OnViewModelEvent;

            App app = (App)Application.Current;

            app.ConfigurationChanged -= OnConfigurationChanged;

            base.OnDisappearing();
        }

        void OnViewModelEvent(object sender, ViewModelEventArgs e)
        {
            // only 1 event for now...
            switch (e.EventType)
            {
                case ViewModelEventEventTypes.NavigatePage:

                    App app = (App)Application.Current;

                    // The target page name arrives in dataObject; names not matched below are
                    // ignored.
                    string page = e.dataObject as string;

                    switch (page)
                    {
                        case "HomePage":
                            // Pops the top page without animation.
                            Navigation.PopAsync(false);
                            break;
                        case "OBD2PIDSPage":
                            Preferences.Set("UserPIDSViewModel_discover_pids", true);
                            // Pages are created once and kept on App, so later navigations reuse
                            // the same instance and its state.
                            if (app.OBD2PIDSPage == null)
                                app.OBD2PIDSPage = new OBD2PIDSPage();
                            Navigation.PushAsync(app.OBD2PIDSPage, false);
                            break;
                        case "UserPIDSPage":
                            Preferences.Set("UserPIDSViewModel_discover_pids", true);
                            if (app.UserPIDSPage == null)
                                app.UserPIDSPage = new UserPIDSPage();
                            Navigation.PushAsync(app.UserPIDSPage, false);
                            break;
                        case "VINLookupPage":
                            Preferences.Set("UserPIDSViewModel_discover_pids", true);
                            if (app.VINLookupPage == null)
                                app.VINLookupPage = new VINLookupPage();
                            Navigation.PushAsync(app.VINLookupPage, false);
                            break;
                    }
                    break;
            }
        }
    }
}
