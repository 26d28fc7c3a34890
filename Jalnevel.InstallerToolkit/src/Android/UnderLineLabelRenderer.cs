/*
 * Renders an UnderLineText label on Android in one of two ways chosen by its TextKey:
 * "WhiteUnderline" underlines the whole text, and any other key makes the label respond to click
 * and long click. Both handlers copy the label's text into selectedlabeltext, which the Delete
 * methods later use as their lookup key. isDeleteInProgress blocks repeated long-press handling
 * until a Delete method or HandleError clears it. The Delete methods take a dialog answer and act
 * only on 1 or -1.
 */
using System;
using Android.Content;
using Android.Support.V7.App;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ILogger = Jalnevel.InstallerToolkit.Common.Logging.ILogger;

namespace Jalnevel.InstallerToolkit.Android
{
    class UnderLineLabelRenderer : LabelRenderer
    {
        public string selectedlabeltext = string.Empty;
        bool isDeleteInProgress = false;
        /// <summary>
        /// This is a field initializer, so the list view context is read once when the renderer is
        /// created, and later changes to that property are not seen here.
        /// </summary>
        SystemOverview context = Configuration.Instance.currentListViewContext;
        JalnevelSystem selectedSystem;
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            UnderLineText view = Element as UnderLineText;
            if (view == null)
                return;
            global::Android.Widget.TextView textView = Control as global::Android.Widget.TextView;

            if (view.TextKey.Equals("WhiteUnderline"))
            {
                using (SpannableString content = new SpannableString(view.Text))
                using (UnderlineSpan underlineSpan = new UnderlineSpan())
                {
                    // The span runs from index 0 to the full length, so every character is
                    // underlined.
                    content.SetSpan(underlineSpan, 0, content.Length(), 0);
                    textView.TextFormatted = content;
                }
            }
            else
            {
                textView.Click += delegate (object sender, System.EventArgs ex)
                {

                    global::Android.Widget.TextView tView = (global::Android.Widget.TextView)sender;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Single Click called" + tView.Text);
                    selectedlabeltext = tView.Text;
                    // Only sets the shared selection flag; nothing in this renderer clears it.
                    if (Configuration.Instance.IsSelectionInProgress == false)
                    {
                        Configuration.Instance.IsSelectionInProgress = true;
                    }
                    if (view.TextKey.Equals("SecretLocationButton"))
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Android UnderLineLabelRenderer called for SecretLocationButton");
                        Configuration.Instance.currentNodeViewContext.DelayThenFocusSerialNumberEntry();
                    }
                    

                };

                textView.LongClick += delegate (object sender, global::Android.Views.View.LongClickEventArgs ex)
                {

                    global::Android.Widget.TextView tView = (global::Android.Widget.TextView)sender;
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "LongPress called" + tView.Text);
                    selectedlabeltext = tView.Text;
                    // Gate for long presses. For SecretLocationButton the flag is cleared right
                    // after the view loads; for any other key it stays set, and further long
                    // presses do nothing until DeleteSystem, DeleteArray, DeleteEnvoy or
                    // HandleError runs.
                    if (isDeleteInProgress == false)
                    {
                        isDeleteInProgress = true;
                        if (view.TextKey.Equals("SecretLocationButton"))
                        {                            
                            Configuration.Instance.currentNodeViewContext.loadSerialAssignView();
                            isDeleteInProgress = false;
                        }
                    }
                    
                };
            }


        }

        public void DeleteSystem(int answer)
        {
            // Answers 1 and -1 both lead to deletion; any other answer only clears the flag below.
            if (answer == 1 || answer == -1)
            {
                // The system is found by the label text, as DeleteArray and DeleteEnvoy find theirs.
                selectedSystem = Configuration.Instance.JalnevelDatabase.GetSystemByName(selectedlabeltext);
                selectedSystem.DeleteSystem();
                isDeleteInProgress = false;
            }

            isDeleteInProgress = false;
        }

        public void DeleteArray(int answer)
        {
            if (answer == 1 || answer == -1)
            {
                // Deletes every array with the label's name, not only the first. The system's
                // report-data flag is then cleared, the system is saved and the list height is
                // recomputed.
                var array = Configuration.Instance.JalnevelDatabase.GetArraysByArrayName(selectedlabeltext);
                foreach (var item in array)
                {
                    item.DeleteArray(); 
                }
                context.systemInfo.System.Have_envoy_Report_Data = false;
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(context.systemInfo.System);
                isDeleteInProgress = false;

                context.SetListViewHeight();

                 
            }

            isDeleteInProgress = false;
        }

        public void DeleteEnvoy(int answer)
        {
            // Cleared before the answer is checked, so the flag is reset on every path.
            isDeleteInProgress=false;
            if (answer == 1 || answer == -1)
            {
                // The label text is looked up as a serial number. After the deletion the system is
                // marked as locally updated and saved, and envoys are reassigned by its system id.
                Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(selectedlabeltext).DeleteEnvoy();
                JalnevelSystem system = context.systemInfo.System;
                system.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateSystemInDb(system);
                SyncUtility.AutoAssignEnvoys(system.SystemId);
                context.SetListViewHeight();
            }
        }

        /// <summary>
        /// Ignores the answer and only reopens the long-press gate.
        /// </summary>
        public void HandleError(int answer)
        {
            
            isDeleteInProgress=false;
        }
    }
}
