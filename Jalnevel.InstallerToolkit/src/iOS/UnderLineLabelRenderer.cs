/*
 * Renders each UnderLineLabel on iOS as a native label whose whole text has a single underline.
 * The attributed text is rebuilt from the control's plain text when the element is attached and
 * again whenever the Text property changes; null text becomes an empty string.
 */
using System;
using System.Linq;
using Foundation;
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.iOS;
using System.Runtime.CompilerServices;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(UnderLineLabel), typeof(UnderLineLabelRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class UnderLineLabelRenderer : LabelRenderer
    {
        private UILongPressGestureRecognizer longPressGestureRecognizer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // The underline is set from the text present when the element is attached, and again
            // whenever the text changes.
            if (Control != null)
            {
                Control.AttributedText = new NSAttributedString
                    (Control.Text ?? string.Empty, underlineStyle: NSUnderlineStyle.Single);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The base call runs first so that Control.Text already holds the new text when the
            // underlined copy is built.
            base.OnElementPropertyChanged(sender, e);

            // Changes to other properties leave the current attributed text as it is.
            if (Control != null && e.PropertyName == Label.TextProperty.PropertyName)
            {
                Control.AttributedText = new NSAttributedString
                    (Control.Text ?? string.Empty, underlineStyle: NSUnderlineStyle.Single);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadManualAssign(UILongPressGestureRecognizer recognizer)
        {
        }
    }
}
