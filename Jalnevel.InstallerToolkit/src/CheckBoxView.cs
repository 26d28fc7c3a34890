/*
 * A check box view that holds its own checked state and passes drawing and touch changes to an
 * ICheckBoxViewRenderer assigned through renderer. IsChecked and renderer raise property changes
 * only when their value actually changes. raiseEvent flips the state and then fires checkChanged,
 * while setIsChecked and enableTouch update local state first and forward to the renderer only
 * when one is set.
 */
using System;

using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class CheckBoxView : View
    {
        public event EventHandler checkChanged;

        private ICheckBoxViewRenderer cpv = null;
        public ICheckBoxViewRenderer renderer
        {
            get => cpv;
            set
            {
                if (Equals(cpv, value))
                {
                    return;
                }

                cpv = value;
                OnPropertyChanged(nameof(renderer));
            }
        }

        private bool checkBoxChecked;
        public bool IsChecked
        {
            get => checkBoxChecked;
            set
            {
                if (checkBoxChecked == value)
                {
                    return;
                }

                checkBoxChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public bool touchEnabled = true;
        public bool lightTheme = true;

        public CheckBoxView(bool lightTheme = true)
        {
            this.lightTheme = lightTheme;
            IsChecked = false;
        }

        public bool isChecked()
        {
            return IsChecked;
        }

        /// <summary>
        /// Flips IsChecked before notifying, so checkChanged handlers already see the new state.
        /// </summary>
        public void raiseEvent(object sender, EventArgs e)
        {
            this.IsChecked = !this.IsChecked;

            if (null != checkChanged)
            {
                checkChanged(sender, e);
            }
        }

        public void toggle()
        {
            renderer.toggle();
        }

        /// <summary>
        /// Local state is set first, so it is kept even when no renderer is attached yet.
        /// </summary>
        public void setIsChecked(bool isChecked)
        {
            IsChecked = isChecked;

            if (renderer != null)
            {
                renderer.setIsChecked(isChecked);
            }
        }

        public void enableTouch(bool enableTouch)
        {
            this.touchEnabled = enableTouch;

            if (renderer != null)
            {
                renderer.enableTouch(enableTouch);
            }
        }
    }
}
