using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class ExtendedViewCell : ViewCell
    {
    }
}
