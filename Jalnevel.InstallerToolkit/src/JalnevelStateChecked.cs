/*
 * Adds IsChecked and IsValid flags to the state model for list rows. Both start false and notify
 * only on change. StateGroups sets IsValid on every row and leaves IsChecked false.
 */
namespace Jalnevel.InstallerToolkit
{
    public class JalnevelStateChecked : JalnevelState
    {
        private bool _IsChecked = false;

        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                if (_IsChecked == value)
                    return;

                _IsChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        private bool _IsValid = false;

        public JalnevelStateChecked()
        {
        }

        public bool IsValid
        {
            get { return _IsValid; }
            set
            {
                if (_IsValid == value)
                    return;

                _IsValid = value;
                RaisePropertyChanged("IsValid");
            }
        }
    }
}
