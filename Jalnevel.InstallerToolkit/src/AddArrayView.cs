/*
 * Builds the page that adds a new array or edits an existing one, and wires each row of the form
 * to an AddArrayViewModel used as the BindingContext. The constructor creates five rows inside
 * try/catch and then sets the page content: Envoy, name, size (rows and columns), orientation, and
 * position (tilt and azimuth). Tapping a row opens another page that works on the same view model.
 * ArrayPickerView opens as a modal with either "RowPickerLayout" or "TiltPickerLayout",
 * SelectEnvoyView and OrientationSettingsPage are pushed, and the Save toolbar item hands off to
 * the view model's ExecuteSaveCommand. ValidateArrayName checks the name field and trims its text
 * in place.
 */
using System;
using Xamarin.Forms;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The page passes itself to its view model and exposes arrayNameEntry and ValidateArrayName
    /// publicly, so code outside the page can read and change the name field.
    /// </summary>
    public class AddArrayView : BaseContentPage
    {
        /// <summary>
        /// Its first text is the serialNumber argument, but the binding to EnvoySerialNumber takes
        /// over the displayed value once it is attached.
        /// </summary>
        Label serialNumberLabel;
        /// <summary>
        /// Public so that code holding the page can reach the name field. ValidateArrayName reads
        /// it and may rewrite its Text.
        /// </summary>
        public CustomEntry arrayNameEntry;

        /// <summary>
        /// Checked against the trimmed name, so a 255-character name with spaces on either side
        /// still passes.
        /// </summary>
        const int MAX_ARRAY_NAME_LENGTH = 255;
        /// <summary>
        /// One-way converter that looks up the localized text for the bound value's string form.
        /// For example, "Portrait" is used as the lookup key for the orientation label.
        /// </summary>
        public class OrientationValueToLocalizedString : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                                                          System.Globalization.CultureInfo culture)
            {
                try
                {
                    // A null value makes ToString throw. The catch below turns that, and any
                    // failure inside the lookup, into an empty label.
                    return JalnevelLocalization.GetLocalizedString(value.ToString());
                }
                catch
                {
                    // Returning an empty string keeps the binding from failing, so the label shows
                    // nothing instead of raising an exception.
                    return "";
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter,
                                                              System.Globalization.CultureInfo culture)
            {
                // Never reached by the orientation binding in this page, because that binding is
                // OneWay.
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Everything except serialNumber, isFromEditArray and selectedArray goes straight to the
        /// view model. selectedArray is read here only in edit mode, and systemOverView.systemInfo
        /// is read each time the Envoy row is tapped.
        /// </summary>
        public AddArrayView(string serialNumber, Jalnevel.InstallerToolkit.Models.JalnevelArray selectedArray, bool isFromEditArray, SystemOverviewModel systemOverviewViewModel, SystemOverview systemOverView, ArrayGridView arrayView, IUpdateGridView gridRenderer)
        {
            try
            {
                // The view model receives both the page's Navigation and the page itself, so it
                // can push pages and reach this view.
                var addArrayViewModel = new AddArrayViewModel(Navigation, this, selectedArray, isFromEditArray, systemOverviewViewModel, systemOverView, arrayView, gridRenderer);
                // Set before any SetBinding call, so every path-only binding below resolves
                // against this view model as soon as it is attached.
                BindingContext = addArrayViewModel;

                BackgroundImage = Configuration.Instance.backgroundimage;
                NavigationPage.SetHasNavigationBar(this, true);

                // The async lambda runs later, when the item is tapped. By then the constructor
                // has returned, so the surrounding try/catch does not cover the save. The log line
                // runs only after the awaited save completes without throwing.
                ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Save"), null, async () =>
                {
                    await addArrayViewModel.ExecuteSaveCommand();

                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Save Button Pressed");
                }, 0, 0));

                // The same page serves both modes, and only the title text differs here. Edit-mode
                // changes to the rows come further down.
                if (!isFromEditArray)
                {
                    Title = JalnevelLocalization.GetLocalizedString("AddArrayScreenTitle");
                }
                else
                {
                    Title = JalnevelLocalization.GetLocalizedString("EditArray");
                }

                // Takes a third of the configured screen width, which lines up with the other
                // one-third labels in the rows below.
                Label envoyLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Envoy"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Envoy",
                    WidthRequest = Configuration.Instance.screenWidth / 3
                };

                serialNumberLabel = new Label()
                {
                    Text = serialNumber,
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "EnvoySerialNumber",
                    HorizontalTextAlignment = TextAlignment.Start
                };
                // BindingContext is already the view model, so this binding takes effect
                // immediately.
                serialNumberLabel.SetBinding(Label.TextProperty, "EnvoySerialNumber");

                Image disclosureButton = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    StyleId = "EnvoyDisclosureButton"
                };

                // The arrow is shown only while the view model's IsBusy value is true.
                disclosureButton.SetBinding(Image.IsVisibleProperty, "IsBusy");

                // Opens the rows-and-columns picker as a modal on the same view model.
                // PushModalAsync is not awaited, so the catch only sees exceptions thrown before
                // the navigation task is returned, such as ones from the ArrayPickerView
                // constructor.
                var sizeGesture = new TapGestureRecognizer();
                sizeGesture.Tapped += (s, e) =>
                {
                    const string layoutIdentifier = "RowPickerLayout";
                    try
                    {
                        // The "as" cast yields null if BindingContext has been replaced by
                        // something that is not an AddArrayViewModel.
                        Navigation.PushModalAsync(new ArrayPickerView(layoutIdentifier, BindingContext as AddArrayViewModel, isFromEditArray));
                    }
                    catch (Exception ex)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "TapGestureRecognizer Exception " + ex.Message);
                    }
                };

                // Same pattern as the size picker, but with the tilt layout identifier. It is
                // attached to the tilt and azimuth row.
                var positionGesture = new TapGestureRecognizer();
                positionGesture.Tapped += (s, e) =>
                {
                    const string layoutIdentifier = "TiltPickerLayout";
                    try
                    {
                        Navigation.PushModalAsync(new ArrayPickerView(layoutIdentifier, BindingContext as AddArrayViewModel, isFromEditArray));
                    }
                    catch (Exception ex)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception:: " + ex.Message);
                    }
                };

                // Horizontal row with label, serial number and arrow. Tapping anywhere in it
                // starts Envoy selection through the gesture added below.
                StackLayout envoyLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Children = { envoyLabel, serialNumberLabel, disclosureButton },
                    Padding = 15,
                    Spacing = 5,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 40,

                };

                // Does nothing on tap when AllowToAddEnvoy refuses. Otherwise it sets the shared
                // addArrayViewCommand flag before constructing SelectEnvoyView, so the flag is
                // already true when that page is built.
                var envoyGesture = new TapGestureRecognizer();
                envoyGesture.Tapped += (s, e) =>
                {
                    try
                    {
                        // A null systemOverView or systemInfo throws here. The catch below logs
                        // the error, and the tap has no other effect.
                        if(AllowToAddEnvoy(systemOverView.systemInfo))
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture got called");
                            Configuration.Instance.addArrayViewCommand = true;
                            Navigation.PushAsync(new SelectEnvoyView(true, BindingContext as AddArrayViewModel, null,systemOverView));
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture exception = " + ex.Message);
                    }
                };

                envoyLayout.GestureRecognizers.Add(envoyGesture);

                // The label shares the row with the entry, and its width is adjusted only on
                // tablets further down.
                Label nameLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Name"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Name"
                };

                // The default width leaves 120 units of the screen for the label and padding.
                // Tablet branches below replace this width and the horizontal alignment.
                arrayNameEntry = new CustomEntry()
                {
                    HeightRequest = 40,
                    WidthRequest = Configuration.Instance.screenWidth - 120,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    Placeholder = JalnevelLocalization.GetLocalizedString("ArrayName"),
                    StyleId = "ArrayNameTextField",
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Keyboard = Keyboard.Create(KeyboardFlags.None),
                };

                this.arrayNameEntry.TextKey = "arrayView";
                // Entry.Text binds two-way by default, so typing updates ArrayName, and the trim
                // in ValidateArrayName flows back to the view model too.
                arrayNameEntry.SetBinding(Entry.TextProperty, "ArrayName");
                StackLayout nameLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Children = { nameLabel, arrayNameEntry },
                    Padding = 10,
                    Spacing = 5,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 40,
                };

                // Starts empty and gets its label and value columns and arrow near the end of the
                // constructor. It is hidden in edit mode, so rows and columns can only be chosen
                // when adding.
                StackLayout sizeLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 15,
                    Spacing = 5,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 50,
                    StyleId = "SizePicker",
                    GestureRecognizers = { sizeGesture }
                };

                Label orientationLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Orientation"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Orientation"
                };
                // Has no static text. Its text comes only from the converter binding below.
                Label orientationTypeValueLabel = new Label()
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "orientationType",
                    HorizontalTextAlignment = TextAlignment.Start
                };
                // The source is given explicitly as addArrayViewModel instead of relying on
                // BindingContext. For example, ArrayOrientation "Landscape" passes through the
                // converter and shows the localized string for that key.
                orientationTypeValueLabel.SetBinding(Label.TextProperty,
                                             new Binding("ArrayOrientation", BindingMode.OneWay,
                                                         new OrientationValueToLocalizedString(),null,null,addArrayViewModel));
                Image arrowImage = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    StyleId = "EnvoyDisclosureButton",
                };
                StackLayout orientationLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Children = { orientationLabel, orientationTypeValueLabel, arrowImage },
                    Padding = 15,
                    Spacing = 5,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 40,
                };

                // Pushes the orientation page with the captured view model instance directly, not
                // through BindingContext.
                var orientationGesture = new TapGestureRecognizer();
                orientationGesture.Tapped += (s, e) =>
                {
                    try
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "orientationGesture got called");
                        Navigation.PushAsync(new OrientationSettingsPage(addArrayViewModel));
                    }
                    catch (Exception ex)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture exception = " + ex.Message);
                    }

                };
                orientationLayout.GestureRecognizers.Add(orientationGesture);

                // Like sizeLayout, it starts without children and is filled once the tilt and
                // azimuth columns are built.
                StackLayout positionLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Padding = 15,
                    Spacing = 5,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 50,
                    StyleId = "PositionPicker",
                    GestureRecognizers = { positionGesture }
                };

                Label rowsLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Rows"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Rows",
                    WidthRequest = Configuration.Instance.screenWidth / 3,
                };

                // Shows the view model's ArrayRowValue through the binding set just after it.
                Label rowsValueLabel = new Label
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "rows_1_",
                    HorizontalTextAlignment = TextAlignment.Start,
                };
                rowsValueLabel.SetBinding(Label.TextProperty, "ArrayRowValue");


                Label columnLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Columns"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Columns",
                    WidthRequest = Configuration.Instance.screenWidth / 3,
                };

                // Shows ArrayColumnValue and sits under the rows value in the right-hand column,
                // so each label lines up with its value by position.
                Label columnValue = new Label
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "columns_1_",
                    HorizontalTextAlignment = TextAlignment.Start
                };
                columnValue.SetBinding(Label.TextProperty, "ArrayColumnValue");

                Image rightimage = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    StyleId = "disclosure_arrow.png_10010_",
                };
                // Left column of the size row holds the captions in the same order as the values
                // in positionRigtLayout: rows first, then columns.
                StackLayout positionLeftLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Children = { rowsLabel, columnLabel },
                    VerticalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    HeightRequest = 50
                };
                StackLayout positionRigtLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    HeightRequest = 50
                };
                // Children are added in this order so the rows value sits beside the Rows caption
                // and the columns value beside the Columns caption.
                positionRigtLayout.Children.Add(rowsValueLabel);
                positionRigtLayout.Children.Add(columnValue);
                sizeLayout.Children.Add(positionLeftLayout);
                sizeLayout.Children.Add(positionRigtLayout);
                sizeLayout.Children.Add(rightimage);


                Label tiltLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Tilt"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Tilt",
                    WidthRequest = WidthRequest = Configuration.Instance.screenWidth / 2
                };

                // A fixed 50-unit width with end alignment keeps the number right-aligned next to
                // its degree sign.
                Label tiltValueLabel = new Label
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalTextAlignment = TextAlignment.End,
                    StyleId = "tilt_0_",
                    WidthRequest = 50
                };
                tiltValueLabel.SetBinding(Label.TextProperty, "ArrayTiltValue");
                Label azimuthLabel = new Label()
                {
                    Text = JalnevelLocalization.GetLocalizedString("Azimuth"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Azimuth",
                    WidthRequest = WidthRequest = Configuration.Instance.screenWidth / 2
                };

                // Shows ArrayAzimuthValue with the same fixed width and alignment as the tilt
                // value, so both numbers form one column.
                Label azimuthValueLabel = new Label
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    HorizontalTextAlignment = TextAlignment.End,
                    WidthRequest = 50
                };
                azimuthValueLabel.SetBinding(Label.TextProperty, "ArrayAzimuthValue");

                // The degree signs are separate labels placed after each value, so the bound
                // values stay plain numbers.
                Label tiltDegreesLabel = new Label()
                {
                    Text = "°",
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    StyleId = "tiltDegreesLabel"
                };
                Label azimuthDegreesLabel = new Label()
                {
                    Text = "°",
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    StyleId = "AzimuthDegreesLabel"
                };
                Image azimuthImage = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    StyleId = "disclosure_arrow.png_10011_"
                };
                // The tilt row mirrors the size row: captions on the left, and on the right one
                // horizontal pair per line (value plus °), then the disclosure arrow.
                StackLayout tiltLeftLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    VerticalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    HeightRequest = 50
                };
                StackLayout labelStackLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                StackLayout valueStackLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                StackLayout tiltrightLayout = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    VerticalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Spacing = 5,
                };
                // The tilt pair is added first and the azimuth pair second, matching the caption
                // order in tiltLeftLayout.
                labelStackLayout.Children.Add(tiltValueLabel);
                labelStackLayout.Children.Add(tiltDegreesLabel);
                valueStackLayout.Children.Add(azimuthValueLabel);
                valueStackLayout.Children.Add(azimuthDegreesLabel);
                tiltrightLayout.Children.Add(labelStackLayout);
                tiltrightLayout.Children.Add(valueStackLayout);
                tiltLeftLayout.Children.Add(tiltLabel);
                tiltLeftLayout.Children.Add(azimuthLabel);
                positionLayout.Children.Add(tiltLeftLayout);
                positionLayout.Children.Add(tiltrightLayout);
                positionLayout.Children.Add(azimuthImage);

                // In edit mode the orientation is normalized from the selected array. Only an
                // exact, case-sensitive "Portrait" stays Portrait, and any other value, for
                // example "portrait", becomes "Landscape". A null selectedArray or Orientation
                // throws here, and the outer catch then leaves the page without content.
                if (isFromEditArray)
                {
                    sizeLayout.IsVisible = false;
                    if (selectedArray.Orientation.Equals("Portrait"))
                    {
                        addArrayViewModel.ArrayOrientation = "Portrait";
                    }
                    else
                    {
                        addArrayViewModel.ArrayOrientation = "Landscape";
                    }
                }

                // Platform and tablet adjustments run after the defaults above and override them.
                // For a screen width of 900, iOS tablets get 300 for the one-third columns and 420
                // for the name entry (900 / 2 - 30), while Android tablets get 450 for the entry.
                if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
                {
                    tiltrightLayout.HeightRequest = 50;
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        serialNumberLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                        positionRigtLayout.WidthRequest = Configuration.Instance.screenWidth / 3;
                        tiltrightLayout.WidthRequest = Configuration.Instance.screenWidth / 3;
                        arrayNameEntry.WidthRequest = Configuration.Instance.screenWidth / 2 - 30;
                        arrayNameEntry.HorizontalOptions = LayoutOptions.StartAndExpand;
                        orientationLayout.Spacing = 0;
                        nameLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                        orientationLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                    }
                }
                else if (Xamarin.Forms.Device.RuntimePlatform == "Android")
                {
                    // On Android the degree signs are limited to 15 units of height, and the tilt
                    // value column gets 80 instead of the iOS 50.
                    azimuthDegreesLabel.HeightRequest = 15;
                    tiltDegreesLabel.HeightRequest = 15;
                    tiltrightLayout.HeightRequest = 80;
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        serialNumberLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                        positionRigtLayout.WidthRequest = Configuration.Instance.screenWidth / 3;
                        tiltrightLayout.WidthRequest = Configuration.Instance.screenWidth / 3;
                        arrayNameEntry.WidthRequest = Configuration.Instance.screenWidth / 2;
                        arrayNameEntry.HorizontalOptions = LayoutOptions.StartAndExpand;
                        orientationLayout.Spacing = 0;
                        nameLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                        orientationLabel.WidthRequest = Configuration.Instance.screenWidth / 3;
                    }
                }

                // Sets the top-to-bottom order of the form: Envoy, name, size, orientation,
                // position.
                StackLayout arrayLayout = new StackLayout
                {
                    Children = { envoyLayout, nameLayout, sizeLayout, orientationLayout, positionLayout },
                    Spacing = 10,
                };

                // Content is assigned last, so if any earlier step throws, the catch below only
                // logs it and the page shows no form.
                Content = arrayLayout;
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddArrayView Exception message = " + ex.Message);
            }
        }
        /// <summary>
        /// For a system whose Is_a_CE_System is true, a new Envoy is allowed only when none is
        /// listed yet. For example, a count of 1 returns false and a count of 0 returns true. Any
        /// other system always returns true.
        /// </summary>
        private bool AllowToAddEnvoy(Models.SystemInformation systemInfo)
        {
            if (systemInfo.System.Is_a_CE_System)
            {
                if (systemInfo.Envoys.Count >= 1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns an empty string when the name is acceptable, "ArrayIsBlank" for null, empty or
        /// whitespace-only text, and "ArrayTooLong" when the trimmed text exceeds
        /// MAX_ARRAY_NAME_LENGTH. Only an accepted name is trimmed in place. For example, "  Roof A
        /// " becomes "Roof A" and the result is empty, while 256 letters give "ArrayTooLong" and
        /// the text is left as typed.
        /// </summary>
        public string ValidateArrayName()
        {
            string strArrayNameErrMsg = string.Empty;

            if (string.IsNullOrWhiteSpace(arrayNameEntry.Text))
            {
                strArrayNameErrMsg = "ArrayIsBlank";
            }
            else if (arrayNameEntry.Text.Trim().Length > MAX_ARRAY_NAME_LENGTH)
            {
                strArrayNameErrMsg = "ArrayTooLong";
            }
            else
            {
                // Writing the trimmed text back updates the entry and, through its two-way
                // binding, the view model's ArrayName.
                arrayNameEntry.Text = arrayNameEntry.Text.Trim();
                strArrayNameErrMsg = string.Empty;
            }

            return strArrayNameErrMsg;

        }
        /// <summary>
        /// Sets padding of 5 on the left and right, 20 on top and 0 at the bottom. A null argument
        /// throws, and the exception is caught and logged.
        /// </summary>
        void SetUIAlignments(StackLayout StackLayout)
        {
            try
            {
                StackLayout.Padding = new Thickness(5, 20, 5, 0);
            }
            catch (Exception ex)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SetUIAlignments Exception message = " + ex.Message);
            }
        }
    }
}
