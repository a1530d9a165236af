/*
 * Supplies the change notification every view model relies on: SetProperty stores a value and
 * raises PropertyChanged only when the value differs. IsAdsEnabled reads and writes the single
 * AdShared flag, so setting it on any view model changes it for all of them. AdCheck hands this
 * view model to AdShared.Check.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OS.OBDII
{
    /// <summary>
    /// Base of every view model: change notification, title, busy flag and the ads check.
    /// </summary>
    public class Obd2ViewModel : INotifyPropertyChanged
    {
        private string title = string.Empty;
        private bool isBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        public virtual bool IsAdsEnabled
        {
            get => AdShared.Company.EnableAds;
            set => AdShared.Company.EnableAds = value;
        }

        public virtual Task AdCheck() => AdShared.Check(pViewModel: this);

        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one under the
        /// default comparer. CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;
            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
