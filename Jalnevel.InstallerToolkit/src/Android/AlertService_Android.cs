/*
 * Shows modal Android alert dialogs and reports which button was pressed as a number: 1, 2 or 3
 * for the choice buttons and 0 for cancel. Displayalert and the vertical-layout methods report
 * through a callback stored in _action. The custom-layout dialog is stored in alertDialog so the
 * shared click handlers can close it, and each such call overwrites both fields. DisplayalertAsync
 * instead completes a TaskCompletionSource made for that call, from inline handlers. If
 * button3Text has text, or is the exact layout-selecting string, the buttons come from an inflated
 * vertical layout instead of the dialog's built-in button slots.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Jalnevel.InstallerToolkit.Common;
using JalnevelAlerts = Jalnevel.InstallerToolkit.Alerts;

namespace Jalnevel.InstallerToolkit.Android
{
    class AlertService_Android : IAlertService
    {
        /// <summary>
        /// Callback of the most recent callback-style alert; every click handler below reads this
        /// field when it runs, so a click goes to whichever callback was stored last.
        /// </summary>
        private Action<int> _action;
        /// <summary>
        /// Set only by the custom-layout methods; FirstButtonClick through FourthButtonClick
        /// dismiss whatever dialog this field holds at click time.
        /// </summary>
        private ToolkitAlertDialog alertDialog;

        /// <summary>
        /// Picks one of three layouts: the exact text "DisplayAlertWithTwoButtonsVertically" in
        /// button3Text selects the two-button vertical layout, an empty button3Text uses the
        /// built-in slots, and any other text uses the three-button vertical layout. Unlike
        /// DisplayalertAsync, this method does not switch to the UI thread itself.
        /// </summary>
        public void Displayalert(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText, Action<int> action)
        {
            // button3Text doubles as a layout switch here: this text is never shown as a label,
            // and cancelButtonText is passed on for the third button in the layout.
            if (button3Text == "DisplayAlertWithTwoButtonsVertically")
            {
                DisplayAlertWithTwoButtonsVertically(alertId, title, message, button1Text, button2Text, cancelButtonText, action);
                return;
            }
            if (string.IsNullOrEmpty(button3Text))
            {
                // Stored before the dialog exists because the slot handlers below read only the
                // field, not this parameter.
                _action = action;

                ToolkitAlertDialog alert = new ToolkitAlertDialog(MainActivity.activity);

                alert.accessiblityText = alertId;
                
                alert.SetTitle(title);
                alert.SetMessage(message);
                // An empty text leaves its slot unset, so only named buttons appear; the cancel
                // slot is set on every call, even when its text is empty.
                if (!string.IsNullOrEmpty(button1Text))
                {
                    alert.SetButton2(button1Text, button1Handler);
                }

                if (!string.IsNullOrEmpty(button2Text))
                {
                    alert.SetButton3(button2Text, button2Handler);
                }

                alert.SetButton(cancelButtonText, buttonCancelHandler);
                // Back-button and outside-tap dismissal are off, so the dialog can only end
                // through one of its buttons, and each button reports a code.
                alert.SetCancelable(false);
                alert.Show();
            }
            else
            {
                DisplayAlertWithThreeButtonsVertically(alertId, title, message, button1Text, button2Text, button3Text, cancelButtonText, action);
            }
        }

        /// <summary>
        /// Uses the same dispatch as Displayalert, but builds the dialog inside RunOnUiThread so
        /// the method can be awaited from any thread. The task stays pending until a button is
        /// pressed, and because the dialog is not cancelable there is no other way to finish it.
        /// </summary>
        public Task<int> DisplayalertAsync(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText)
        {
            if (button3Text == "DisplayAlertWithTwoButtonsVertically")
            {
                return DisplayAlertWithTwoButtonsVerticallyForAsync(alertId, title, message, button1Text, button2Text, cancelButtonText);
            }

            // Each call captures its own completion source in the lambdas below, so this path does
            // not share a result channel through _action.
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            MainActivity.activity.RunOnUiThread(() =>
            {
                if (string.IsNullOrEmpty(button3Text))
                {
                    ToolkitAlertDialog alert = new ToolkitAlertDialog(MainActivity.activity);

                    alert.accessiblityText = alertId;
                    alert.SetTitle(title);
                    alert.SetMessage(message);

                    if (!string.IsNullOrEmpty(button1Text))
                    {
                        // Built-in slot buttons close the dialog by themselves after a press, so
                        // these lambdas only set the result and call no Dismiss.
                        alert.SetButton2(button1Text, (sender, buttonArgs) =>
                        {
                            tcs.SetResult(1);
                        });
                    }

                    if (!string.IsNullOrEmpty(button2Text))
                    {
                        alert.SetButton3(button2Text, (sender, buttonArgs) =>
                        {
                            tcs.SetResult(2);
                        });
                    }

                    alert.SetButton(cancelButtonText, (sender, buttonArgs) =>
                    {
                        tcs.SetResult(0);
                    });

                    alert.accessiblityText = alertId;
                    alert.SetCancelable(false);
                    alert.Show();
                }
                else
                {
                    var activity = MainActivity.activity;

                    ToolkitAlertDialog alert = new ToolkitAlertDialog(activity);

                    alert.accessiblityText = alertId;
                    alert.SetTitle(title);
                    alert.SetMessage(message);

                    // The first child of the activity's content frame serves only as the parent
                    // for layout parameters; passing false to Inflate keeps the view detached
                    // until SetView places it in the dialog.
                    var viewGroup = (ViewGroup)((ViewGroup)activity.FindViewById(global::Android.Resource.Id.Content)).GetChildAt(0);
                    View dialogView = activity.LayoutInflater.Inflate(Resource.Layout.alert_dialog_3button, viewGroup, false);
                    alert.SetView(dialogView);

                    Button btnOne = dialogView.FindViewById<Button>(Resource.Id.firstbutton);
                    Button btnTwo = dialogView.FindViewById<Button>(Resource.Id.secondbutton);
                    Button btnThree = dialogView.FindViewById<Button>(Resource.Id.thirdbutton);
                    Button btnCancel = dialogView.FindViewById<Button>(Resource.Id.cancelbutton);

                    btnOne.Text = button1Text;
                    btnTwo.Text = button2Text;
                    btnThree.Text = button3Text;
                    btnCancel.Text = cancelButtonText;

                    // Buttons inside a custom view do not close the dialog on their own, so each
                    // handler sets the result and then dismisses. For example, pressing the third
                    // button completes the task with 3.
                    btnOne.Click += (sender, buttonArgs) =>
                    {
                        tcs.SetResult(1);
                        alert.Dismiss();
                    };
                    btnTwo.Click += (sender, buttonArgs) =>
                    {
                        tcs.SetResult(2);
                        alert.Dismiss();
                    };
                    btnThree.Click += (sender, buttonArgs) =>
                    {
                        tcs.SetResult(3);
                        alert.Dismiss();
                    };
                    btnCancel.Click += (sender, buttonArgs) =>
                    {
                        tcs.SetResult(0);
                        alert.Dismiss();
                    };
                    alert.SetCancelable(false);
                    alert.Show();
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Async form of the two-button vertical layout, reached from DisplayalertAsync through the
        /// layout-selecting text; it returns 1, 2 or 0. Unlike the three-button async branch, it
        /// stores the dialog in the alertDialog field.
        /// </summary>
        public Task<int> DisplayAlertWithTwoButtonsVerticallyForAsync(string alertId, string title, string message, string button1Text, string button2Text, string cancelButtonText)
        {
            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            MainActivity.activity.RunOnUiThread(() =>
            {
                var activity = MainActivity.activity;

                alertDialog = new ToolkitAlertDialog(activity);

                alertDialog.accessiblityText = alertId;
                alertDialog.SetTitle(title);
                alertDialog.SetMessage(message);

                var viewGroup = (ViewGroup)((ViewGroup)activity.FindViewById(global::Android.Resource.Id.Content)).GetChildAt(0);
                View dialogView = activity.LayoutInflater.Inflate(Resource.Layout.popup_two_button_edit_details, viewGroup, false);
                alertDialog.SetView(dialogView);

                Button btnOne = dialogView.FindViewById<Button>(Resource.Id.buttonOne);
                Button btnTwo = dialogView.FindViewById<Button>(Resource.Id.buttonTwo);
                Button btnCancel = dialogView.FindViewById<Button>(Resource.Id.cancelButton);

                btnOne.Text = button1Text;
                btnTwo.Text = button2Text;
                btnCancel.Text = cancelButtonText;

                btnOne.Click += (sender, buttonArgs) =>
                {
                    tcs.SetResult(1);
                    alertDialog.Dismiss();
                };
                btnTwo.Click += (sender, buttonArgs) =>
                {
                    tcs.SetResult(2);
                    alertDialog.Dismiss();
                };
                btnCancel.Click += (sender, buttonArgs) =>
                {
                    tcs.SetResult(0);
                    alertDialog.Dismiss();
                };

                alertDialog.SetCancelable(false);
                alertDialog.Show();
            });

            return tcs.Task;
        }

        /// <summary>
        /// Callback form of the two-button vertical layout. Its cancel button is wired to
        /// FourthButtonClick, so cancel reports 0, as it does in the three-button layout.
        /// </summary>
        public void DisplayAlertWithTwoButtonsVertically(string alertId, string title, string message, string button1Text, string button2Text, string cancelButtonText, Action<int> action)
        {
            _action = action;
            var activity = MainActivity.activity;

            alertDialog = new ToolkitAlertDialog(activity);

            alertDialog.accessiblityText = alertId;
            alertDialog.SetTitle(title);
            alertDialog.SetMessage(message);

            var viewGroup = (ViewGroup)((ViewGroup)activity.FindViewById(global::Android.Resource.Id.Content)).GetChildAt(0);
            View dialogView = activity.LayoutInflater.Inflate(Resource.Layout.popup_two_button_edit_details, viewGroup, false);
            alertDialog.SetView(dialogView);

            Button btnOne = dialogView.FindViewById<Button>(Resource.Id.buttonOne);
            Button btnTwo = dialogView.FindViewById<Button>(Resource.Id.buttonTwo);
            Button btnCancel = dialogView.FindViewById<Button>(Resource.Id.cancelButton);

            btnOne.Text = button1Text;
            btnTwo.Text = button2Text;
            btnCancel.Text = cancelButtonText;

            // The named handlers read _action and alertDialog from the fields, which the lines
            // above have already set for this dialog.
            btnOne.Click += FirstButtonClick;
            btnTwo.Click += SecondButtonClick;
            btnCancel.Click += FourthButtonClick;

            alertDialog.SetCancelable(false);
            alertDialog.Show();
        }

        public void DisplayAlertWithThreeButtonsVertically(string alertId, string title, string message, string button1Text, string button2Text, string button3Text, string cancelButtonText, Action<int> action)
        {
            _action = action;
            var activity = MainActivity.activity;

            alertDialog = new ToolkitAlertDialog(activity);

            alertDialog.accessiblityText = alertId;
            alertDialog.SetTitle(title);
            alertDialog.SetMessage(message);

            var viewGroup = (ViewGroup)((ViewGroup)activity.FindViewById(global::Android.Resource.Id.Content)).GetChildAt(0);
            View dialogView = activity.LayoutInflater.Inflate(Resource.Layout.alert_dialog_3button, viewGroup, false);
            alertDialog.SetView(dialogView);

            Button btnOne = dialogView.FindViewById<Button>(Resource.Id.firstbutton);
            Button btnTwo = dialogView.FindViewById<Button>(Resource.Id.secondbutton);
            Button btnThree = dialogView.FindViewById<Button>(Resource.Id.thirdbutton);
            Button btnCancel = dialogView.FindViewById<Button>(Resource.Id.cancelbutton);

            btnOne.Text = button1Text;
            btnTwo.Text = button2Text;
            btnThree.Text = button3Text;
            btnCancel.Text = cancelButtonText;

            btnOne.Click += FirstButtonClick;
            btnTwo.Click += SecondButtonClick;
            btnThree.Click += ThirdButtonClick;
            btnCancel.Click += FourthButtonClick;

            alertDialog.SetCancelable(false);
            alertDialog.Show();
        }

        /// <summary>
        /// Click events arrive on the UI thread, where RunOnUiThread runs the dismissal at once, so
        /// the dialog is already closed when the callback receives 1.
        /// </summary>
        private void FirstButtonClick(object sender, EventArgs e)
        {
            MainActivity.activity.RunOnUiThread(() =>
            {
                alertDialog.Dismiss();
            });

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FirstButtonClick");
            _action?.Invoke(1);
        }

        private void SecondButtonClick(object sender, EventArgs e)
        {
            MainActivity.activity.RunOnUiThread(() =>
            {
                alertDialog.Dismiss();
            });

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SecondButtonClick");
            _action?.Invoke(2);
        }

        private void ThirdButtonClick(object sender, EventArgs e)
        {
            MainActivity.activity.RunOnUiThread(() =>
            {
                alertDialog.Dismiss();
            });

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ThirdButtonClick");
            _action?.Invoke(3);
        }

        private void FourthButtonClick(object sender, EventArgs e)
        {
            MainActivity.activity.RunOnUiThread(() =>
            {
                alertDialog.Dismiss();
            });

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "FourthButtonClick");
            _action?.Invoke(0);
        }

        /// <summary>
        /// For the built-in slots the callback runs first and the sender, which is the dialog
        /// itself, is dismissed afterwards; the codes match the vertical layouts: first 1, second
        /// 2, cancel 0.
        /// </summary>
        void button1Handler(object sender, DialogClickEventArgs e)
        {
            _action?.Invoke(1);
            ((AlertDialog)sender).Dismiss();
        }

        void button2Handler(object sender, DialogClickEventArgs e)
        {
            _action?.Invoke(2);
            ((AlertDialog)sender).Dismiss();
        }

        void buttonCancelHandler(object sender, DialogClickEventArgs e)
        {
            _action?.Invoke(0);
            ((AlertDialog)sender).Dismiss();
        }
    }
}
