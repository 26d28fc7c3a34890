/*
 * Renders CheckBoxView as a UIButton whose Selected state picks one of two bundled images, and
 * hands the renderer to the view so shared code can drive it. A tap flips Selected and writes the
 * new value to the view's boundParameter. toggle fires a simulated tap on the main thread, so it
 * takes the same path. setIsChecked changes only Selected and writes nothing back to the view.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using UIKit;
using CoreGraphics;

[assembly: ExportRenderer(typeof(CheckBoxView), typeof(CheckBoxViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CheckBoxViewRenderer : ViewRenderer<CheckBoxView, UIButton> , ICheckBoxViewRenderer
    {
        CheckBoxView view;
       
        UIButton nativeButton;

        bool On = false;

        string checkbox_on_image = "checkbox_on.png";
        string checkbox_off_image = "checkbox_off.png";

        protected override void OnElementChanged(ElementChangedEventArgs<CheckBoxView> e)
        {
            base.OnElementChanged(e);

            view = Element as CheckBoxView;
            if (view == null) return;

            nativeButton = new UIButton();

            // Selected shows the on image and Normal shows the off image, so Selected alone
            // decides what the user sees.
            nativeButton.SetBackgroundImage(UIImage.FromBundle(checkbox_on_image), UIControlState.Selected);
            nativeButton.SetBackgroundImage(UIImage.FromBundle(checkbox_off_image), UIControlState.Normal);

            // Lets shared code reach toggle, setIsChecked and enableTouch through the view.
            view.Renderer = this;
			if (nativeButton != null)
			{
				nativeButton.TouchUpInside += eventHandler;
			}

            SetNativeControl(nativeButton);
        }

        /// <summary>
        /// On is taken from the button's Selected state at each tap; setIsChecked changes only
        /// Selected, so On catches up on the next tap.
        /// </summary>
        protected void eventHandler(object sender, EventArgs e){
            On = !nativeButton.Selected;
            localToggle();
            view.boundParameter = On;
        }

        private void localToggle(){
            if (nativeButton.Selected){
                nativeButton.Selected = false;
            }else{
                nativeButton.Selected = true;
            }
        }

        public void toggle(){
            
            // Control is the button passed to SetNativeControl, so this reaches eventHandler just
            // as a real tap would.
            Device.BeginInvokeOnMainThread(() => { Control.SendActionForControlEvents(UIControlEvent.TouchUpInside); });

        }
        public void setIsChecked(bool isChecked){
            // If OnElementChanged has not yet created the button, the call is dropped rather than
            // queued.
            if (nativeButton == null) return; 
            Device.BeginInvokeOnMainThread(() =>
            {
                if (isChecked)
                {
                    nativeButton.Selected = true;
                }
                else
                {
                    nativeButton.Selected = false;
                }

            });

        }

        public void enableTouch(bool enableTouch){
            Device.BeginInvokeOnMainThread(() => { Control.Enabled = enableTouch; });  
        }

    }
}
