// Stands in for the Android head's AlertService_Android (src/Android/AlertService_Android.cs):
// the app's alerts by id, shown on the text screen and answered with `answer <code>`.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit.Host
{
    public class AlertService : IAlertService
    {
        readonly Screen screen;

        public AlertService(Screen screen) { this.screen = screen; }

        public void Displayalert(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText, Action<int> action)
        {
            screen.ShowAlert(alertId, title, message, Buttons(button1Text, button2Text, button3Text, cancelButtonText),
                answer => action?.Invoke(answer));
        }

        public Task<int> DisplayalertAsync(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText)
        {
            var tcs = new TaskCompletionSource<int>();
            screen.ShowAlert(alertId, title, message, Buttons(button1Text, button2Text, button3Text, cancelButtonText),
                answer => tcs.SetResult(answer));
            return tcs.Task;
        }

        /// <summary>
        /// The buttons by the code each answers with: button 1 → 1, 2 → 2, 3 → 3, cancel → 0. The
        /// marker "DisplayAlertWithTwoButtonsVertically" in button 3 means buttons 1 and 2 stacked.
        /// </summary>
        static List<KeyValuePair<int, string>> Buttons(string b1, string b2, string b3, string cancel)
        {
            var buttons = new List<KeyValuePair<int, string>>();
            if (b3 == "DisplayAlertWithTwoButtonsVertically")
                b3 = null;
            if (!string.IsNullOrEmpty(b1)) buttons.Add(new KeyValuePair<int, string>(1, b1));
            if (!string.IsNullOrEmpty(b2)) buttons.Add(new KeyValuePair<int, string>(2, b2));
            if (!string.IsNullOrEmpty(b3)) buttons.Add(new KeyValuePair<int, string>(3, b3));
            buttons.Add(new KeyValuePair<int, string>(0, cancel ?? ""));
            return buttons;
        }
    }
}
