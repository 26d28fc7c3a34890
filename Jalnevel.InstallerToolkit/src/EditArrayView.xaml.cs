/*
 * Builds, in code, a page for editing one array, with three rows: envoy serial, array name and
 * tilt/azimuth. All rows read from the array, which is set as BindingContext. The Save toolbar
 * item marks the array Updated_Locally, writes it through the database and pops the page. Tapping
 * the envoy row pushes ArraySelectEnvoyPage, but only when AllowToAddEnvoy permits it. Tapping the
 * tilt/azimuth row opens ArrayPickerView modally. ValidateArrayName can be called from outside: it
 * returns a failure key, or an empty string when the name is usable, and on success it trims the
 * entry text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
    public class EditArrayView :  BaseContentPage
    {
    	/// <summary>
    	/// Kept so that AllowToAddEnvoy can read the array's SystemId after construction. The
    	/// constructor's lambdas capture the parameter of the same name, which refers to the same
    	/// array.
    	/// </summary>
    	private Models.JalnevelArray selectedArray;
    	private Label serialNumberLabel;
    	/// <summary>
    	/// Public, and read by ValidateArrayName, so it must be assigned before that method is
    	/// called.
    	/// </summary>
    	public CustomEntry arrayNameEntry;
    	/// <summary>
    	/// Compared against the trimmed length, so a 255-character name passes and a 256-character
    	/// name fails.
    	/// </summary>
    	private const int MAX_ARRAY_NAME_LENGTH = 255;
        #region Constructor
        public EditArrayView(Models.JalnevelArray selectedArray)
        {
    	// Wraps the whole construction, so any exception is only logged. Content is assigned at
    	// the very end, so a failure anywhere before that leaves the page without content.
    	try{
    	    // Set before any SetBinding call, so the later path-only bindings (Label, Tilt_float,
    	    // Azimuth) resolve against this array.
    	    this.BindingContext = selectedArray;
    		this.selectedArray = selectedArray;
            this.BackgroundImage = Configuration.Instance.backgroundimage;
            
    		
    		NavigationPage.SetHasNavigationBar(this, true);
            
            this.ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Save"), null, () =>
            {
            	DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Save Button Pressed");
                // The flag is set before the update, so the row written to the database carries
                // it.
                selectedArray.Updated_Locally = true;
                Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(selectedArray);
                // PopAsync is not awaited, so the handler returns before the navigation animation
                // completes.
                Navigation.PopAsync();
            }, ToolbarItemOrder.Default,0));

            this.Title = JalnevelLocalization.GetLocalizedString("EditArray");
    		
    		Label envoyLabel = new Label
            {
                Text = JalnevelLocalization.GetLocalizedString("Envoy"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions=LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                StyleId = "Envoy",
                WidthRequest = Configuration.Instance.screenWidth/3
            };
            
    	serialNumberLabel = new Label(){FontSize=18,StyleId = "EnvoySerialNumber",TextColor=Color.White,HorizontalOptions=LayoutOptions.StartAndExpand,VerticalOptions=LayoutOptions.Center};
    	serialNumberLabel.HorizontalTextAlignment = TextAlignment.Start;
    	string serialStr = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(selectedArray.EnvoyId).Serial_Number;
    	if(serialStr != null)
    	{
    	    
    		serialNumberLabel.Text = serialStr;
    	}
    	 
    	// Uses selectedArray as an explicit source with OneWay mode, so the label shows the serial
    	// number that the converter looks up from EnvoyId. If the model raises a change
    	// notification for EnvoyId after ArraySelectEnvoyPage sets it, the label looks the serial
    	// up again.
    	serialNumberLabel.SetBinding(Label.TextProperty, new Binding("EnvoyId", BindingMode.OneWay, new EnvoyValueToLocalizedString(), null, null, selectedArray));
    	
    	Image envoyImage = new Image()
            {
                HorizontalOptions=LayoutOptions.EndAndExpand,
                VerticalOptions   = LayoutOptions.Center,
                Source            = "arrow_right.png",
                HeightRequest     = 20,
                StyleId = "EnvoyDisclosureButton"
            };

            // Attached to the tilt/azimuth row, not to the envoy row. It passes the
            // "TiltPickerLayout" key and the array to ArrayPickerView.
            TapGestureRecognizer envoyGesture = new TapGestureRecognizer();
            envoyGesture.Tapped += (s, e) => {
                string settingsvalue = "TiltPickerLayout";
                try {

                   // The push is not awaited, so the catch only sees exceptions thrown
                   // synchronously, such as one from the ArrayPickerView constructor.
                   this.Navigation.PushModalAsync((Page)new ArrayPickerView(settingsvalue, selectedArray, true));
                }
                catch(Exception ex){DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception:: " + ex.Message);}
            };
            StackLayout EnvoyLayout = new StackLayout
            {
                Spacing = 5,
                Padding = 15,
                VerticalOptions   = LayoutOptions.Center,
                Orientation=StackOrientation.Horizontal,
                
                HorizontalOptions=LayoutOptions.FillAndExpand,
                HeightRequest = 40,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Children ={envoyLabel,serialNumberLabel,envoyImage}
            };
            // The handler for the envoy row, attached to EnvoyLayout once that layout is built.
            TapGestureRecognizer envoyGesture1 = new TapGestureRecognizer();
            envoyGesture1.Tapped += (s, e) => {
    		try{
                    // When AllowToAddEnvoy returns false, the tap does nothing: no page opens and
                    // nothing is logged.
                    if(AllowToAddEnvoy())
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture got called");
                        // The shared flag on Configuration.Instance is set before the push, so it
                        // is already true while ArraySelectEnvoyPage is being constructed.
                        Configuration.Instance.addArrayViewCommand = true;
                        this.Navigation.PushAsync((Page)new ArraySelectEnvoyPage(selectedArray));
                     }
    		}
    		catch(Exception ex){
    		DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture exception = "+ ex.Message);
    		}
            };
            EnvoyLayout.GestureRecognizers.Add(envoyGesture1);
            

            Label nameLabel = new Label
            {
                Text = JalnevelLocalization.GetLocalizedString("Name"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions=LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                StyleId = "Name"
            };

            arrayNameEntry = new CustomEntry()
            {
                VerticalOptions   = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                StyleId           = "ArrayNameTextField",
                Placeholder       = JalnevelLocalization.GetLocalizedString("ArrayName"),
                HeightRequest     = 40,
                WidthRequest = Configuration.Instance.screenWidth - 120,
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };
            arrayNameEntry.TextKey = "arrayView";
            // Entry.Text binds TwoWay by default, so typing writes straight into the array's
            // Label, and that is the value Save later stores.
            arrayNameEntry.SetBinding(Entry.TextProperty, nameof(Models.JalnevelArray.Label));

            StackLayout nameLayout = new StackLayout
            {
                HeightRequest = 40,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Spacing = 5,
                Padding = 10,
                VerticalOptions   = LayoutOptions.End,
                Orientation       = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children          = { nameLabel, arrayNameEntry }
            };

            StackLayout tiltAndOrientationLabelLayout = new StackLayout
            {
                HeightRequest = 50,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                Spacing = 5,
                Padding = 15,
                VerticalOptions   = LayoutOptions.End,
                Orientation       = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                StyleId = "PositionPicker"
            };
            // The whole tilt/azimuth row, including its disclosure arrow, responds to the tap that
            // opens the picker.
            tiltAndOrientationLabelLayout.GestureRecognizers.Add(envoyGesture);

            Label tiltLabel = new Label
            {
                Text = JalnevelLocalization.GetLocalizedString("Tilt"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions=LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = WidthRequest = Configuration.Instance.screenWidth/2,
                StyleId = "Tilt"
            };
    	Label tiltValueLabel = new Label(){TextColor=Color.White,FontSize=18,HorizontalOptions=LayoutOptions.End,
    	      VerticalOptions=LayoutOptions.EndAndExpand,
                WidthRequest = 50,
                HorizontalTextAlignment = TextAlignment.End,
                StyleId = "tilt_0_"};
    	// Shows the array's Tilt_float as resolved from the BindingContext. The degree sign is a
    	// separate label placed beside it.
    	tiltValueLabel.SetBinding(Label.TextProperty, new Binding("Tilt_float"));

            Label azimuthLabel = new Label
            {
                Text = JalnevelLocalization.GetLocalizedString("Azimuth"),
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalOptions=LayoutOptions.StartAndExpand,
                VerticalOptions   = LayoutOptions.Center,
                WidthRequest = WidthRequest = Configuration.Instance.screenWidth/2,
                StyleId = "Azimuth"
            };

    	Label azimuthValue = new Label(){TextColor=Color.White,FontSize=18,HorizontalOptions=LayoutOptions.End,
    	      VerticalOptions=LayoutOptions.EndAndExpand,
                WidthRequest = 50,
                HorizontalTextAlignment = TextAlignment.End,
    	    };
    	// Bound to the array's Azimuth. This value label has no StyleId, unlike the tilt value
    	// label.
    	azimuthValue.SetBinding(Label.TextProperty, new Binding("Azimuth"));

            Label degreesSymbol = new Label
            {
                Text = "°",
                FontSize = 18,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                StyleId = "tiltDegreesLabel"
            };

            Label degreesSymbol1 = new Label
            {
                Text = "°",
                FontSize = 18,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                StyleId = "AzimuthDegreesLabel"
            };

            Image disclosureArrow = new Image()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Source = "arrow_right.png",
                HeightRequest = 20,
                StyleId = "disclosure_arrow.png_10011_"
            };
           
        // The left column of the row, holding the Tilt caption above the Azimuth caption. The
        // values sit in tiltAzimuthStackLayout, so captions and values line up only through the
        // height settings.
        StackLayout pickerLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                VerticalOptions= LayoutOptions.End,
                Orientation=StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = 50,
            };

            StackLayout tiltStackLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            StackLayout azimuthStackLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                VerticalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            StackLayout tiltAzimuthStackLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                VerticalOptions = LayoutOptions.End,
                Orientation=StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing=5
            };
            // Assembles the row from left to right: the caption column, then the value column
            // (each value paired with its degree sign), then the arrow.
            pickerLayout.Children.Add(tiltLabel);
            pickerLayout.Children.Add(azimuthLabel);
            tiltStackLayout.Children.Add(tiltValueLabel);
            tiltStackLayout.Children.Add(degreesSymbol);
            azimuthStackLayout.Children.Add(azimuthValue);
            azimuthStackLayout.Children.Add(degreesSymbol1);
            tiltAzimuthStackLayout.Children.Add(tiltStackLayout);
            tiltAzimuthStackLayout.Children.Add(azimuthStackLayout);
            tiltAndOrientationLabelLayout.Children.Add(pickerLayout);
            tiltAndOrientationLabelLayout.Children.Add(tiltAzimuthStackLayout);
            tiltAndOrientationLabelLayout.Children.Add(disclosureArrow);
    	  // Platform tweaks applied after assembly. On iOS the value column is 50 high. On Android
    	  // the degree labels are 15 and the value column is 80. On tablets, widths derive from
    	  // screenWidth: with screenWidth 768, serialNumberLabel, nameLabel and the value column
    	  // each get 256, and the name entry gets 354 on iOS (384 − 30) or 384 on Android.
    	  if (Device.RuntimePlatform == Device.iOS)
            { 
                tiltAzimuthStackLayout.HeightRequest = 50; 
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    serialNumberLabel.WidthRequest = (Configuration.Instance.screenWidth/3) ; 
                    tiltAzimuthStackLayout.WidthRequest = (Configuration.Instance.screenWidth/3) ; 
                    arrayNameEntry.WidthRequest = (Configuration.Instance.screenWidth/2) - 30; 
                    arrayNameEntry.HorizontalOptions = LayoutOptions.StartAndExpand; 
                    nameLabel.WidthRequest = (Configuration.Instance.screenWidth/3) ;
                } 
            }
            else if (Device.RuntimePlatform == Device.Android) 
            { 
                degreesSymbol1.HeightRequest = 15; 
                degreesSymbol.HeightRequest = 15; 
                tiltAzimuthStackLayout.HeightRequest = 80; 
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    serialNumberLabel.WidthRequest = (Configuration.Instance.screenWidth/3) ; 
                    tiltAzimuthStackLayout.WidthRequest = (Configuration.Instance.screenWidth/3) ; 
                    arrayNameEntry.WidthRequest = (Configuration.Instance.screenWidth/2) ; 
                    arrayNameEntry.HorizontalOptions = LayoutOptions.StartAndExpand; 
                    nameLabel.WidthRequest = (Configuration.Instance.screenWidth/3) ;
                } 
            }

            // Stacks the rows top to bottom in the order envoy, name, tilt/azimuth, 10 units
            // apart.
            StackLayout stackLayout = new StackLayout
            {
                Spacing = 10,
                Children = { EnvoyLayout, nameLayout, tiltAndOrientationLabelLayout }
            };

            
            

            Content = stackLayout;
            }
            catch(Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddArrayView Exception message = "+ ex.Message);
            }
        }
    	/// <summary>
    	/// Returns false only when the array's system is a CE system that already has at least one
    	/// envoy. For example, a CE system with 1 envoy gives false, a CE system with 0 envoys
    	/// gives true, and a non-CE system with 3 envoys gives true. It counts envoys in the whole
    	/// system, not just those on this array.
    	/// </summary>
    	private System.Boolean AllowToAddEnvoy()
        {
            Models.JalnevelSystem system = Configuration.Instance.JalnevelDatabase
                                                          .GetSystemById(selectedArray.SystemId);
            List<Models.JalnevelEnvoy> envoys = Configuration.Instance.JalnevelDatabase
                                                            .GetEnvoysBySystemId(selectedArray.SystemId);
            if(system.Is_a_CE_System && envoys.Count != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run in order: first blank (null, empty or whitespace only) gives "ArrayIsBlank",
        /// then a trimmed length over 255 gives "ArrayTooLong", and otherwise the result is empty.
        /// On success the text is trimmed, for example "  East  " becomes "East", and through the
        /// TwoWay binding that also updates the array's Label.
        /// </summary>
        public String ValidateArrayName()
        {
            String failureReason = string.Empty;

            if(String.IsNullOrWhiteSpace(arrayNameEntry.Text))
            {
                failureReason = "ArrayIsBlank";
            }
            else if(arrayNameEntry.Text.Trim().Length > MAX_ARRAY_NAME_LENGTH)
            {
                failureReason = "ArrayTooLong";
            }
            else
            {
                arrayNameEntry.Text = arrayNameEntry.Text.Trim();
                failureReason       = String.Empty;
            }

            return failureReason;
        }

        #endregion

        #region UI

        /// <summary>
        /// Sets a padding of 5 on the left and right, 20 on top and 0 at the bottom, and logs any
        /// exception instead of throwing it.
        /// </summary>
        void SetUIAlignments(StackLayout StackLayout)
        {
            try
            {
                StackLayout.Padding = new Thickness(5, 20, 5, 0);
            }
            catch(Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetUIAlignments Exception message = "+ ex.Message);
            }
        }

        #endregion

        #region Value converters

        /// <summary>
        /// Uses value.ToString() as the localization key. Any failure, including a null value,
        /// yields an empty string. ConvertBack throws, so this converter only works in OneWay
        /// bindings.
        /// </summary>
        public class OrientationValueToLocalizedString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    return JalnevelLocalization.GetLocalizedString(value.ToString());
                }
                catch
                {
                    return "";
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }



        /// <summary>
        /// Converts an envoy id into that envoy's Serial_Number through the database. The value
        /// must be a boxed int for the cast to succeed. A failed cast, a failed lookup or any other
        /// exception yields an empty string.
        /// </summary>
        public class EnvoyValueToLocalizedString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    return Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId((int)value).Serial_Number;
                }
                catch
                {
                    return "";
                }
            }

            /// <summary>
            /// Throws, which is why the serial-number binding that uses this converter is OneWay.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        #endregion
    }

}
