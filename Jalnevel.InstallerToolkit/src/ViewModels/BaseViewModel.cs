using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit.ViewModels
{
    /// <summary>
    /// Base of the view models: change notices for bound properties, and the DonePop chain that
    /// child view models override to pop their page and hand on to their parent.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy = false;
        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        string title = string.Empty;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        bool refresh = false;
        /// <summary>
        /// Views listen for the "Refresh" notice to rebuild what the model cannot bind.
        /// </summary>
        public bool Refresh
        {
            get { return refresh; }
            set { SetProperty(ref refresh, value); }
        }

        /// <summary>
        /// Stores the value and raises the change notice only when it differs from the stored one.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// A model with no page of its own has nothing to pop; overrides pop their page and pass
        /// popToView on to their parent view model.
        /// </summary>
        public virtual Task DonePop(object popToView)
        {
            return Task.FromResult(0);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
