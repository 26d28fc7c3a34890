/*
 * Shows a "connecting" page for the selected device: it inflates the layout, fills in the
 * localized description and the selected envoy's IP address, and starts the connection animation.
 * OnLayout sizes the inflated view to the renderer's full bounds.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit.Android
{
    class CommEnvoyViewRenderer : PageRenderer
    {

        global::Android.Views.View view;
        CommEnvoyView commEnvoyView;

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            commEnvoyView = (Element as CommEnvoyView);
            var activity = this.Context as global::Android.App.Activity;
            // Inflated unattached and added as the only child once it has been filled in.
            view = activity.LayoutInflater.Inflate(Resource.Layout.CommEnvoyView, this, false);


            TextView description = view.FindViewById<TextView>(Resource.Id.connect_envoy_description);
            description.Text = JalnevelLocalization.GetLocalizedString("CEEnvoyDescription");

            ImageView connect_gif = view.FindViewById<ImageView>(Resource.Id.connecting_envoy_device);
            TextView ip_addr = view.FindViewById<TextView>(Resource.Id.connecting_envoy_ip_addr);

            // The page's selectedEnvoy must be set before this renderer is created, since it is
            // dereferenced here.
            ip_addr.Text = commEnvoyView.selectedEnvoy.IP_Address;

            ((AnimationDrawable)(connect_gif.Drawable)).Start();

            AddView(view);

        }


        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // This is necessary, dunno why
            base.OnLayout(changed, l, t, r, b);

            // Measures with exact specs equal to the renderer's size so the inflated view fills
            // the page.
            int msw = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly);
            int msh = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

    }
}
