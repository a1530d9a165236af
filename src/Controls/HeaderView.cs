/*
 * Holds three controls the pages use. HeaderView only exposes bindable properties for a header's
 * title, back-button command and indicator lights; its template binds to them. OSHapticButton asks
 * the shared shell model for haptic feedback on every press. AdMobView carries a banner's ad unit
 * id, and its handler reports back through it: the loaded banner's height becomes the view's
 * height, and a closed banner raises AdClosed, which BaseViewModel_AdSupport subscribes to so it
 * can clear IsBusy.
 */
using System.Windows.Input;
using OS.OBDII.ViewModels;

namespace OS.OBDII.Controls
{
    /// <summary>
    /// A page's header: back button, title and the connected, activity and error lights. Its
    /// look is the HeaderViewControlTemplate resource.
    /// </summary>
    public class HeaderView : ContentView
    {
        /// <summary>
        /// Defaults: an empty title, the indicator shown, every light off, and the back button
        /// enabled.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(HeaderView), string.Empty);
        public static readonly BindableProperty UseIndicatorProperty = BindableProperty.Create(nameof(UseIndicator), typeof(bool), typeof(HeaderView), true);
        public static readonly BindableProperty ConnectedLEDOnProperty = BindableProperty.Create(nameof(ConnectedLEDOn), typeof(bool), typeof(HeaderView), false);
        public static readonly BindableProperty ActivityLEDOnProperty = BindableProperty.Create(nameof(ActivityLEDOn), typeof(bool), typeof(HeaderView), false);
        public static readonly BindableProperty ErrorExistsProperty = BindableProperty.Create(nameof(ErrorExists), typeof(bool), typeof(HeaderView), false);
        /// <summary>
        /// No default is given, so the command stays null until a page binds one.
        /// </summary>
        public static readonly BindableProperty NavCommandProperty = BindableProperty.Create(nameof(NavCommand), typeof(ICommand), typeof(HeaderView));
        public static readonly BindableProperty NavButtonIsEnabledProperty = BindableProperty.Create(nameof(NavButtonIsEnabled), typeof(bool), typeof(HeaderView), true);
        public static readonly BindableProperty TitleHorizontalOptionsProperty = BindableProperty.Create(nameof(TitleHorizontalOptions), typeof(TextAlignment), typeof(HeaderView), TextAlignment.Center);

        /// <summary>
        /// These wrappers only forward to GetValue and SetValue. Bindings and styles set the
        /// bindable properties directly and skip these setters, so any extra logic belongs in a
        /// property-changed callback.
        /// </summary>
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public bool UseIndicator { get => (bool)GetValue(UseIndicatorProperty); set => SetValue(UseIndicatorProperty, value); }
        public bool ConnectedLEDOn { get => (bool)GetValue(ConnectedLEDOnProperty); set => SetValue(ConnectedLEDOnProperty, value); }
        public bool ActivityLEDOn { get => (bool)GetValue(ActivityLEDOnProperty); set => SetValue(ActivityLEDOnProperty, value); }
        public bool ErrorExists { get => (bool)GetValue(ErrorExistsProperty); set => SetValue(ErrorExistsProperty, value); }
        public ICommand NavCommand { get => (ICommand)GetValue(NavCommandProperty); set => SetValue(NavCommandProperty, value); }
        public bool NavButtonIsEnabled { get => (bool)GetValue(NavButtonIsEnabledProperty); set => SetValue(NavButtonIsEnabledProperty, value); }
        public TextAlignment TitleHorizontalOptions { get => (TextAlignment)GetValue(TitleHorizontalOptionsProperty); set => SetValue(TitleHorizontalOptionsProperty, value); }
    }

    /// <summary>
    /// A button that gives haptic feedback when pressed.
    /// </summary>
    public class OSHapticButton : Button
    {
        public OSHapticButton()
        {
            // The lambda is attached once for the button's lifetime. It fires on Pressed, so
            // feedback comes when the finger goes down rather than on release, and
            // AppShellModel.Instance must exist by then.
            Pressed += (s, e) => AppShellModel.Instance.SendHapticFeedback();
        }
    }

    /// <summary>
    /// The banner ad slot. The platform's handler loads the banner into it (Android); elsewhere
    /// it stays an empty view.
    /// </summary>
    public class AdMobView : ContentView
    {
        public static readonly BindableProperty AdUnitIdProperty = BindableProperty.Create(nameof(AdUnitId), typeof(string), typeof(AdMobView), string.Empty);

        public string AdUnitId { get => (string)GetValue(AdUnitIdProperty); set => SetValue(AdUnitIdProperty, value); }

        public event EventHandler AdClosed;

        /// <summary>
        /// Called by the handler once the banner has loaded: the view takes the banner's height.
        /// </summary>
        public void SendAdHeightReady(int height)
        {
            // The height is set on the main thread, so the handler can report from any thread. The
            // change is queued and may land after this method returns.
            MainThread.BeginInvokeOnMainThread(() => HeightRequest = height);
        }

        /// <summary>
        /// With no subscriber, this call does nothing.
        /// </summary>
        public void SendAdClosed() => AdClosed?.Invoke(this, EventArgs.Empty);
    }
}
