/*
 * Defines EditNsrView, a page for editing one NSR record: it shows the envoy the NSR is linked to,
 * lets the user pick another through NsrSelectEnvoyPage, and saves the record from a toolbar
 * button. EnlightenNsr maps fetched JSON fields onto a JalnevelNsr, and two value converters turn
 * bound values into display strings. The page's BindingContext and its selectedNsr field refer to
 * the same object, so the Save button persists whatever the envoy picker changed.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;
using Newtonsoft.Json;
using RestSharp;
using Xamarin.Forms;
using static Jalnevel.InstallerToolkit.Configuration;
using static Jalnevel.InstallerToolkit.DebugWrite;

namespace Jalnevel.InstallerToolkit
{
    // wrapper class for reading data from Enlighten
    public class EnlightenNsr
    {
        /// <summary>
        /// The property names keep the snake_case of the source fields so that JSON deserialization
        /// can match them by name.
        /// </summary>
        public string serial_num { get; set; }
        public string part_num { get; set; }
        public int prov_envoy_id { get; set; }

        /// <summary>
        /// Copies only the serial and part number, and prov_envoy_id is not carried into the
        /// result.
        /// </summary>
        public JalnevelNsr ToJalnevelNsr()
        {
            JalnevelNsr array = new JalnevelNsr(this.serial_num);
            array.PartNumber = this.part_num;
            return array;
        }
    }

    public class EditNsrView : BaseContentPage
    {
        /// <summary>
        /// Kept so AllowToAddEnvoy can look up the system and envoys for the NSR being edited.
        /// </summary>
        JalnevelNsr selectedNsr;
        Label serialNumberLabel;
        public CustomEntry arrayNameEntry;

        // array name length is restricted on the server, only for this control
        const int MAX_ARRAY_NAME_LENGTH = 255;

        public EditNsrView(JalnevelNsr selectedArray)
        {
            try
            {
                this.BindingContext = selectedArray;
                selectedNsr = selectedArray;
                this.Title = selectedArray.SerialNumber;
                this.BackgroundImage = Configuration.Instance.backgroundimage;
                NavigationPage.SetHasNavigationBar(this, true);
                // Save marks the record as changed locally, persists it and pops the page without
                // awaiting the navigation.
                this.ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Save"), null, () =>
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Save Button Pressed");
                    selectedArray.UpdatedLocally = true;
                    selectedArray.Save();
                    this.Navigation.PopAsync();
                }));

                // Fixed at a third of the screen width, so the serial label and the arrow share
                // the rest of the row.
                var envoyLabel = new Label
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

                serialNumberLabel = new Label
                {
                    FontSize = 18,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "EnvoySerialNumber",
                    HorizontalTextAlignment = TextAlignment.Start
                };


                // Seeds the label with the linked envoy's serial. GetEnvoyByEnvoyId must return a
                // record for this EnvoyId, because Serial_Number is read from it directly and any
                // exception falls to the constructor's catch.
                var envoySerial = Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(selectedArray.EnvoyId).Serial_Number;
                if(envoySerial != null)
                {
                    serialNumberLabel.Text = envoySerial;
                }

                // The binding then derives the text from EnvoyId through
                // EnvoyValueToLocalizedString, which looks up the same serial and gives an empty
                // string when the lookup fails.
                serialNumberLabel.SetBinding(Label.TextProperty, new Binding("EnvoyId", BindingMode.OneWay, new EnvoyValueToLocalizedString(), source: selectedArray));

                var envoyArrow = new Image
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_right.png",
                    HeightRequest = 20,
                    StyleId = "EnvoyDisclosureButton"
                };

                var envoyRow = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Spacing = 5,
                    Padding = 15,
                    VerticalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 40
                };

                envoyRow.Children.Add(envoyLabel);
                envoyRow.Children.Add(serialNumberLabel);
                envoyRow.Children.Add(envoyArrow);

                var envoyGesture = new TapGestureRecognizer();

                // Opens the picker only when AllowToAddEnvoy permits it, and otherwise the tap
                // does nothing visible. The addArrayViewCommand flag on the shared Configuration
                // is set before the push.
                envoyGesture.Tapped += async (s, e) =>
                {
                    try
                    {
                        if (AllowToAddEnvoy())
                        {
                            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture got called");
                            Configuration.Instance.addArrayViewCommand = true;
                            await this.Navigation.PushAsync(new NsrSelectEnvoyPage(selectedArray));
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "envoyGesture exception = " + ex.Message);
                    }
                };

                envoyRow.GestureRecognizers.Add(envoyGesture);

                var arrayNameLabel = new Label
                {
                    Text = JalnevelLocalization.GetLocalizedString("Name"),
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    StyleId = "Name"
                };

                // Leaves 120 units of the screen width for the Name label, so on a screen 400 wide
                // the entry asks for 280.
                arrayNameEntry = new CustomEntry
                {
                    HeightRequest = 40,
                    WidthRequest = Configuration.Instance.screenWidth - 120,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Placeholder = JalnevelLocalization.GetLocalizedString("ArrayName"),
                    StyleId = "ArrayNameTextField"
                };
                arrayNameEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
                arrayNameEntry.TextKey = "arrayView";
                // Entry.Text binds two-way by default, so typing writes straight into the bound
                // record's Label property.
                arrayNameEntry.SetBinding(Entry.TextProperty, "Label");

                var row5 = new StackLayout
                {
                    BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                    Spacing = 5,
                    Padding = 10,
                    VerticalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 40
                };
                row5.Children.Add(arrayNameLabel);
                row5.Children.Add(arrayNameEntry);

                var masterStackLayout = new StackLayout { Spacing = 10 };
                masterStackLayout.Children.Add(envoyRow);
                this.Content = masterStackLayout;
            }

            catch (Exception e)
            {
                // A failure anywhere in construction is only logged, and because Content is
                // assigned last the page is then left without content.
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AddArrayView Exception message = " + e.Message);
            }
        }

        /// <summary>
        /// Returns false only when the NSR's system is flagged Is_a_CE_System and already has at
        /// least one envoy. For example, a CE system with one envoy blocks the picker, while a
        /// non-CE system with three envoys does not.
        /// </summary>
        private bool AllowToAddEnvoy()
        {
            var system = Configuration.Instance.JalnevelDatabase.GetSystemById(selectedNsr.SystemId);
            var envoyList = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(selectedNsr.SystemId);
            if (system.Is_a_CE_System && envoyList.Count != 0)
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Returns an alert ID for the first rule that fails, or an empty string when the name is
        /// valid. Length is checked after trimming, so 255 characters plus surrounding spaces still
        /// pass. Only on success is the entry's text replaced by its trimmed form, so "  Roof A  "
        /// becomes "Roof A".
        /// </summary>
        public string ValidateArrayName()
        {
            string errorReason = string.Empty;

            // Don't allow app to save an empty Array Name
            if (string.IsNullOrWhiteSpace(arrayNameEntry.Text))
            {
                errorReason = "ArrayIsBlank";
            }
            else if (arrayNameEntry.Text.Trim().Length > MAX_ARRAY_NAME_LENGTH)
            {
                errorReason = "ArrayTooLong";
            }
            else
            {
                arrayNameEntry.Text = arrayNameEntry.Text.Trim();
                errorReason = string.Empty;
            }

            return errorReason;
        }

        /// <summary>
        /// Uses the bound value's text as a localization key, and a null value or a failed lookup
        /// gives an empty string.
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
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Turns a bound EnvoyId into that envoy's serial, and any exception during the lookup,
        /// including one from a value that is not a boxed int, gives an empty string.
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

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
