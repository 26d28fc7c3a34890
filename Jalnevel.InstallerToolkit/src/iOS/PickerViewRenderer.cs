/*
 * Renderer for PickerViewPage, which shows an array's azimuth. ViewDidLoad sets a 180-degree
 * southern offset; ViewWillAppear reads the page model and writes the azimuth text into sLabel;
 * ViewDidAppear unhides the pickers and arrow, loads the compass image, and rotates it by the
 * azimuth in the north or hides it in the south. StatusPickerViewModel holds a renderer, picker
 * and image view and logs selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit.Models;

using UIKit;
using CoreGraphics;
using Foundation;
using RestSharp;
using Jalnevel.InstallerToolkit.Localization;

[assembly: ExportRenderer(typeof(PickerViewPage), typeof(PickerViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public class PickerViewRenderer : PageRenderer
	{
		String rowValue;
		String columnValue;
		UILabel titleLabel = null;
		Boolean isNorthernHemisphere;
		/// <summary>
		/// Zero until ViewDidLoad sets it, which happens before ViewWillAppear uses it.
		/// </summary>
		int SOUTHERNHEMISPHEREOFFSET;
		UIImageView image_arrow;
		string azimuthValue;
		UIView subView;
		UILabel sLabel;
		UIPickerView pickerView;
		UIPickerView columnPickerView; // module + edge lengths

		#region Binable properties.

		/// <summary>
		/// These properties are write-only and only store values in the fields.
		/// </summary>
		public String MyRowValue
		{
			set
			{
				this.rowValue = value;
			}
		}

		public String MyColumnValue
		{
			set 
			{ 
				this.columnValue = value;
			}
		}

		public UILabel MyModuleValue
		{
			set
			{
				this.columnLabel = value;
			}
		}

		UILabel columnLabel;
		UILabel rowLabel;

		#endregion

		public void DoneButtonClicked()
		{
		}



		public void CancelButtonClicked()
		{
		}

		public override void ViewDidAppear(bool animated)
		{
			base.ViewDidAppear(animated);

			// Load up the rest of the dialog

			this.pickerView.Hidden = false;
			this.columnPickerView.Hidden = false;
			this.image_arrow.Hidden = false;

            ImageService.Instance.LoadFromStream(
                new List<ImageInformation>
                {
                    new ImageInformation
                    {
                        imageView = this.image_arrow,
                        resource = ImageResources.compassblue
                    }
                }
            );

			// The pivot sits three quarters down the image; Center is set afterwards, so that
			// pivot lands at (200, 330).
			image_arrow.Layer.AnchorPoint = new CGPoint(0.5, 0.75);
			image_arrow.Center = new CGPoint(200.00, 330.00);
            if(isNorthernHemisphere) {
				CGAffineTransform arrowTransform = CGAffineTransform.MakeIdentity();
				arrowTransform.Rotate((float)Convert.ToDouble(azimuthValue) * (float)(Math.PI / 180));
				image_arrow.Transform = arrowTransform;
			}
			else { // don't show arrow if rotation is not 0.
				image_arrow.Hidden = true;
			}
		}

		public override void ViewWillAppear(bool animated)
		{
			base.ViewWillAppear(animated);

			// Set dialog settings.
			string dialogTitle = Resx.EstimateScreens.String("azimuth");
			this.titleLabel.Text = dialogTitle;

			string dialogBody = Resx.EstimateScreens.String("probabilisticEstimateScreenBodyAzimuth");

			EnvoyReportEstimateModel model = ((PickerViewPage)this.Element).Model;
			if (model != null) {
				double orientation = model.Azimuth;
				string roofType = model.RoofType;

                isNorthernHemisphere = model.IsNorthernHemisphere ? true : false;

				// Roof type "E" forces "0"; any other roof type uses the model's orientation as
				// text.
				azimuthValue = roofType == "E" ? "0" : orientation.ToString();

				if(isNorthernHemisphere == false) {
					// The southern hemisphere subtracts 180, which ViewDidLoad sets before this
					// runs. 200 becomes 20 and 90 becomes -90. A fractional string such as "12.5"
					// keeps its fractional part.
					azimuthValue = (Convert.ToDouble(azimuthValue) - SOUTHERNHEMISPHEREOFFSET).ToString();
				}

				// The southern branch replaces this with the counter-clockwise heading; for roof
				// type E the heading is not shown at all.
				string labeledAzimuthValue = AzimuthHeading.orientationFromAzimuth(azimuthValue);

                if (isNorthernHemisphere == false && roofType != "E") {
					labeledAzimuthValue = AzimuthHeading.orientationFromAzimuth_CCL(azimuthValue);
				}

				// Roof type E shows only the number followed by a space, and in the south that
				// number is "-180", since the offset is taken from "0".
				sLabel.Text = $"{azimuthValue} {(roofType == "E" ? "" : labeledAzimuthValue)}";
			}

			this.sLabel.Hidden = false;
		}

		public override void ViewDidLoad()
		{
			// Set before the base call so the offset is ready before the first ViewWillAppear.
			this.SOUTHERNHEMISPHEREOFFSET = 180;
			base.ViewDidLoad();
		}

		/// this is the initializer that is called from our Xamarin dialog implmentation
		public PickerViewRenderer()
		{
		}

		private void columnPickerView_LayoutSubviews(object sender, EventArgs e)
		{
			this.columnPickerView.LayoutSubviews();
		}

		private void pickerView_LayoutSubviews(object sender, EventArgs e)
		{
			this.pickerView.LayoutSubviews();
		}
	}

	public class StatusPickerViewModel : UIPickerViewModel
	{
		private PickerViewRenderer renderer;
		private ArrayPickerView arrayPickerView;
		private Boolean isNorthernHemisphere;
		private UIImageView imageView;

		#region Binable properties.

		/// <summary>
		/// Sets my renderer.
		/// </summary>
		/// <value>My renderer.</value>
		public PickerViewRenderer MyRenderer
		{
			set 
			{ 
				renderer = (PickerViewRenderer)value;
			}
		}

		/// <summary>
		/// Sets my picker view.
		/// </summary>
		/// <value>My picker view.</value>
		public ArrayPickerView MyPickerView
		{
			set 
			{ 
				this.arrayPickerView = value;
			}
		}

		/// <summary>
		/// Sets my image view.
		/// </summary>
		/// <value>My image view.</value>
		public UIImageView MyImageView
		{
			set 
			{ 
				this.imageView = value;
			}
		}
		#endregion

		System.nint getRowValue;
		System.nint getColumnValue;

		/// <summary>
		/// Only writes the row and component to the console.
		/// </summary>
		public override void Selected(UIPickerView picker, nint row, nint component)
		{
			Console.WriteLine($"Row: {row} Picker: {component}");
		}
	}
}
