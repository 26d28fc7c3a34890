/*
 * A Label carrying a TextKey string that raises a change notification only when a new value
 * differs, by ordinal comparison, from the current one.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class UnderLineText : Label {
        string _textKey;

        public string TextKey {
            get { return _textKey; }
            set {
                if (String.Equals(_textKey, value, StringComparison.Ordinal)) {
                    return;
                }

                _textKey = value;
                OnPropertyChanged("TextKey");
            }
        }

    }


}
