/*
 * Extends Entry with a TextKey string that raises a change notification only when its value
 * differs, and exposes callback fields callers can set.
 */
using System;
using Jalnevel.InstallerToolkit.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Jalnevel.InstallerToolkit {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class CustomEntry : Entry {
        public CustomEntry() {

            IsEnabled = true;
        }

        string _textKey;

        public string TextKey {
            get {
                return _textKey;
            }
            set {
                // Ordinal match, so keys differing only in case still notify; assigning an equal
                // key does nothing.
                if (String.Equals(_textKey, value, StringComparison.Ordinal)) {
                    return;
                }

                _textKey = value;
                OnPropertyChanged("TextKey");
            }
        }

        public Action OnCompleteAction;

        public EventHandler handler;
    }
}
