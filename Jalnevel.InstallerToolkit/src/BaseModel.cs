using System.ComponentModel;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Base of the bindable row models: Name from BaseObject, and change notices.
    /// </summary>
    public class BaseModel : BaseObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
