using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// A holder of font sizes.
    /// We set the font size here to keep it consistent throughtout the installation toolkit. 
    /// Normally, we use this and rely on Xamarin to size the font based on the target device's font resolution.
    /// </summary>
    public static class FontResources
    {
        /// <summary>
        /// Each size is read once, when the class is first used, and then stays fixed for the rest
        /// of the process.
        /// </summary>
        public static readonly double LargeFontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
        public static readonly double MediumFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
        public static readonly double SmallFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        public static readonly double MicroFontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
    }
}
