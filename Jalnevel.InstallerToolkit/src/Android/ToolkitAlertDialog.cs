/*
 * AlertDialog that marks its window-state accessibility event with the alert id set by the alert
 * service, so the event tells which alert opened.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.Accessibility;
using Android.Widget;

namespace Jalnevel.InstallerToolkit.Android
{
    public class ToolkitAlertDialog : AlertDialog
    {
        public string accessiblityText;

        public ToolkitAlertDialog(Context context) : base(context)
        {
        }

        public override bool DispatchPopulateAccessibilityEvent(AccessibilityEvent e)
        {
            // Returns without calling the base, so the dialog's own text is not added to this
            // event.
            if (e.EventType == EventTypes.WindowStateChanged)
            {
                e.ContentDescription = "toolkit_alert_" + accessiblityText;
                return true;
            }
            else
            {
                return base.DispatchPopulateAccessibilityEvent(e);
            }
        }
    }
}
