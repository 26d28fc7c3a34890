/*
 * Hosts the direct provisioning screen: it inflates the layout and keeps its status text view,
 * which other code updates through the ChangeProvStatus method updateStatus. The text view is held
 * in a static field, so updates always go to the view of the most recently created renderer.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Jalnevel.InstallerToolkit.Android
{
    class ProvEnvoyDirectViewRenderer : PageRenderer, ChangeProvStatus
    {
        private ProvEnvoyDirectView provEnvoyDirectView;
        /// <summary>
        /// Static and shared across instances: each new renderer overwrites it, and it stays null
        /// until OnElementChanged has run.
        /// </summary>
        public static TextView provisioningStatus;

        global::Android.Views.View view;

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            provEnvoyDirectView = (Element as ProvEnvoyDirectView);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provEnvoyDirectView" + provEnvoyDirectView?.ToString());
            var activity = this.Context as global::Android.App.Activity;
            view = activity.LayoutInflater.Inflate(Resource.Layout.ProvEnvoyDirectConnectView, this, false);
            provisioningStatus = view.FindViewById<TextView>(Resource.Id.provisioning_status);
            AddView(view);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // This is necessary, dunno why
            base.OnLayout(changed, l, t, r, b);

            int msw = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly);
            int msh = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// Replaces the status text. Because it touches an Android view, it has to be called on the
        /// UI thread.
        /// </summary>
        public void updateStatus(string statusText)
        {

            provisioningStatus.Text = statusText;
        }
    } 
}
