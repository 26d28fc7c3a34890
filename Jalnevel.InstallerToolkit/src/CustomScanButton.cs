using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Simple extension of the Xamarin.Forms button
    /// </summary>
    /// <remarks>
    /// Extends to be able to support Button Label Alignment
    /// </remarks>
    public class CustomScanButton : Button
    {
        #region Public Properties
        // Alignment
        public string Alignment
        {
            get { return (string)GetValue(AlignmentProperty); }
            set
            {
                if (String.Equals(Alignment, value, StringComparison.Ordinal))
                {
                    return; // Do nothing - no change
                }

                SetValue(AlignmentProperty, value);
                OnPropertyChanged("Alignment");
            }
        }
        public static readonly BindableProperty AlignmentProperty =
            BindableProperty.Create("Alignment", typeof(string),
        typeof(CustomScanButton), "Center");
        #endregion
    }
}
