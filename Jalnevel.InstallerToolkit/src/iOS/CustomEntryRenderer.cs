/*
 * Makes CustomEntryRenderer the iOS renderer for every Xamarin.Forms Entry; since its override
 * only calls the base, entries look and behave as with the stock EntryRenderer.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using System.Runtime.CompilerServices;

[assembly: ExportRenderer(typeof(Entry), typeof(Jalnevel.InstallerToolkit.iOS.CustomEntryRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class CustomEntryRenderer : EntryRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
        }
    }
}
