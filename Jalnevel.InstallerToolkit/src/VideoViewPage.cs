/*
 * Page base that hides the navigation bar and starts with an empty VideoView list for subclasses;
 * each time it appears it forces a fresh layout pass after the base handler runs.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    public class VideoViewPage : BaseContentPage
    {
        protected List<VideoView> videoView;

        public VideoViewPage()
        {
            NavigationPage.SetHasNavigationBar(this, false); // We create the toolbar manually

            videoView = new System.Collections.Generic.List<VideoView>();
        }

        #region Override methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ForceLayout();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        #endregion
    }
}
