using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Simple extension of the Xamarin.Forms Switch, with an optional text strings on
    /// or off, so that you can distinguish states directly on the Switch object
    /// rather than having to put it inside another control just for the text.
    /// </summary>
    /// <remarks>
    /// We've overridden the Android renderer as the default one doesn't show the
    /// text correctly. This subclass works for other platforms tho.
    /// </remarks>
    public class CustomSwitch : Switch
    {
        #region Public Properties

        // TextOn
        /// <summary>
        /// Property representing the text to be shown on the 'on' state of the switch
        /// </summary>
        /// <remarks>
        /// We allow this and the off state to provide text on the switch so that we
        /// don't need to have a label to the side of a switch to explain whats shown.
        /// NOTE: set the property names as defined in the constructor (works
        /// oddly in Xamarin.Forms custom renderer otherwise)
        /// </remarks>
        public string TextOn
        {
            get { return (string)GetValue(TextOnProperty); }
            set
            {
                // Ordinal comparison skips redundant SetValue and change notifications when the
                // text is unchanged.
                if (String.Equals(TextOn, value, StringComparison.Ordinal))
                {
                    return; // Do nothing - no change
                }

                SetValue(TextOnProperty, value);
                // Raises an extra notification with the literal name, which must match the name
                // registered in TextOnProperty for the renderer to pick it up.
                OnPropertyChanged("TextOn");
            }
        }
        /// <summary>
        /// The default is a localised "yes" string, resolved once when the class is first loaded,
        /// so a later language change does not affect it.
        /// </summary>
        public static readonly BindableProperty TextOnProperty =
            BindableProperty.Create("TextOn", typeof(string),
        typeof(CustomSwitch), JalnevelLocalization.GetLocalizedString("AnswerYes"));

        #endregion

        // TextOff
        /// <summary>
        /// Property representing the text to be shown on the 'off' state of the switch
        /// </summary>
        /// <remarks>
        /// We allow this and the on state to provide text on the switch so that we
        /// don't need to have a label to the side of a switch to explain whats shown.
        /// NOTE: set the property names as defined in the constructor (works
        /// oddly in Xamarin.Forms custom renderer otherwise)
        /// </remarks>
        public string TextOff
        {
            get { return (string)GetValue(TextOffProperty); }
            set
            {
                if (String.Equals(TextOff, value, StringComparison.Ordinal))
                {
                    return; // Do nothing - no change
                }

                // SetValue with a changed value already notifies; this explicit call adds a second
                // notification by name.
                SetValue(TextOffProperty, value);
                OnPropertyChanged("TextOff");
            }
        }
        /// <summary>
        /// The default is a localised "no" string, likewise fixed when the type is initialised.
        /// </summary>
        public static readonly BindableProperty TextOffProperty =
            BindableProperty.Create("TextOff", typeof(string),
        typeof(CustomSwitch), JalnevelLocalization.GetLocalizedString("AnswerNo"));
    }
}
