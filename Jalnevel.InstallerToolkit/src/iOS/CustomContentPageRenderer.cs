/*
 * Renderer for every ContentPage. It scales the page content to 85% when the page appears and
 * whenever Content is replaced, and it shortens the native view by the status bar height minus 4
 * points while the page is shown, adding that back when it disappears.
 */
using CoreGraphics;
using UIKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.iOS;

[assembly: ExportRenderer(typeof(ContentPage), typeof(CustomContentPageRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class CustomContentPageRenderer : PageRenderer
	{
		ContentPage page;

		protected override void OnElementChanged(VisualElementChangedEventArgs e)
		{
			base.OnElementChanged(e);

			this.page = e.NewElement as ContentPage;

			if (this.page is ContentPage)
			{
				// A non-ContentPage element gives null from the as-cast, so no handler is added.
				this.page.PropertyChanged += OnPropertyChanged;
			}
		}

		private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName == "Content")
			{
				ContentPage cPage = (ContentPage)page;
				cPage.Content.Scale = 0.85;
				if (cPage.Content is AbsoluteLayout)
				{
					AbsoluteLayout aPage = (AbsoluteLayout)cPage.Content;

					foreach (View child in aPage.Children)
					{
						// Writes each child's current bounds back as its absolute layout bounds,
						// fixing it at its present position and size.
						AbsoluteLayout.SetLayoutBounds(child, child.Bounds);
					}
				}
			}
		}

		public override void ViewWillAppear(bool animated)
		{
			// With a 20-point status bar the height drops by 16; ViewWillDisappear adds the same
			// 16 back, so the two overrides must stay paired.
			View.Frame = new CGRect(View.Frame.X, View.Frame.Y, View.Frame.Width, View.Frame.Height - UIApplication.SharedApplication.StatusBarFrame.Size.Height + 4);

			// Auto-scale content to 85% of its size
			var page = Element as ContentPage;
			if (page != null)
			{
				page.Content.Scale = 0.85;
			}
			base.ViewWillAppear(animated);
        }

        public override void ViewWillDisappear(bool animated)
		{
			View.Frame = new CGRect(View.Frame.X, View.Frame.Y, View.Frame.Width, View.Frame.Height + UIApplication.SharedApplication.StatusBarFrame.Size.Height - 4);

			base.ViewWillDisappear(animated);
		}
	}
}
