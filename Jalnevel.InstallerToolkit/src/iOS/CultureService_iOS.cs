/*
 * iOS type registered as the ICultureService implementation, with no members of its own.
 */
using System.Runtime.CompilerServices;
using Jalnevel.InstallerToolkit.Localization;
using Foundation;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.iOS
{
    public class CultureService_iOS : ICultureService
    {
    }
}
