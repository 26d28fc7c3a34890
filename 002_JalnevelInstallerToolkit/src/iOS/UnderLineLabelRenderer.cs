using System;
using System.Linq;
using Foundation;
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.iOS;
using System.Runtime.CompilerServices;

[assembly: ExportRenderer(typeof(UnderLineLabel), typeof(UnderLineLabelRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    /// <summary>
    /// Shows the label's text with a single underline.
    /// </summary>
    public class UnderLineLabelRenderer : LabelRenderer
    {
        private UILongPressGestureRecognizer longPressGestureRecognizer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // The underline is set from the text present when the element is attached; later text
            // changes do not get it.
            if (Control != null)
            {
                Control.AttributedText = new NSAttributedString
                    (Control.Text, underlineStyle: NSUnderlineStyle.Single);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadManualAssign(UILongPressGestureRecognizer recognizer)
        {
        }
    }
}
