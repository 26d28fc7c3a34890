/*
 * Renders a CheckBoxView as an Android CheckBox and registers itself on the view as its renderer.
 * Shared code can then read or change the native box through isChecked, toggle, setIsChecked and
 * enableTouch, and native check changes are forwarded back to the view through raiseEvent.
 */
using Android.Content;
using Android.Widget;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    public class CheckBoxViewRenderer : ViewRenderer<CheckBoxView, CheckBox>, ICheckBoxViewRenderer
    {
        private CheckBoxView view;
        protected CheckBox checkBox;

        protected override void OnElementChanged(ElementChangedEventArgs<CheckBoxView> e)
        {
            base.OnElementChanged(e);
            if (Element != null)
            {
                // A new CheckBox is built every time the element changes, so the previous one is
                // detached first.
                if (checkBox != null)
                    checkBox.RemoveFromParent();

                view = Element;
                view.renderer = this;

                checkBox = new CheckBox(Context);
                checkBox.CheckedChange += eventHandler;
                if (view.lightTheme)
                {
                    checkBox.SetButtonDrawable(Resource.Drawable.check_box_light);
                }
                else
                {
                    checkBox.SetButtonDrawable(Resource.Drawable.check_box_dark);
                }
                // Initial state and clickability come from the view. The instance methods below
                // need this to have run, since checkBox is null before it.
                checkBox.Checked = view.IsChecked;

                checkBox.Clickable = view.touchEnabled;

                SetNativeControl(checkBox);
            }           
            
        }

        public bool isChecked()
        {
            return checkBox.Checked;
        }

        protected void eventHandler(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            view.raiseEvent(sender, e);
        }

        public void toggle()
        {
            checkBox.Toggle();
        }

        public void setIsChecked(bool isChecked)
        {
            checkBox.Checked = isChecked;
        }

        public void enableTouch(bool enableTouch)
        {
            checkBox.Clickable = enableTouch;
        }
    }
}
