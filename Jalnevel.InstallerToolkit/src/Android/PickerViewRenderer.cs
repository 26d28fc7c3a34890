/*
 * Replaces an ArrayPickerView page with a native bottom sheet holding two NumberPickers. Depending
 * on the page's SelectedString, they edit either an array's rows and columns or its tilt and
 * azimuth. OnElementChanged inflates the sheet, sets ranges and starting values and wires the
 * buttons; OnValueChange keeps the module count label and the compass image in step as the wheels
 * turn. Done writes the values back to the page's view model, or to page.array if there is none,
 * while cancel discards them; both then call page.Disconnect. OnLayout sizes the inflated view by
 * hand because it lies outside Xamarin.Forms layout.
 */
using System;

using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidView = Android.Views.View;
using Button = Android.Widget.Button;

namespace Jalnevel.InstallerToolkit.Android
{
    class PickerViewRenderer : PageRenderer, NumberPicker.IOnValueChangeListener
    {
        AndroidView view;
        TextView moduleLabel;
        NumberPicker columnsPicker, rowsPicker;
        ImageView img_south;
        TextView textSouth;

        bool isNorthernHemisphere;
        /// <summary>
        /// Added to the compass image's rotation outside the northern hemisphere; OnValueChange
        /// applies the same shift through newVal - 180.
        /// </summary>
        int SOUTHERNHEMISPHEREOFFSET = 180;

        public PickerViewRenderer()
        {
        }

        // Called when the PickerView is rendered on the device.
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            var activity = this.Context as global::Android.App.Activity;
            view = activity.LayoutInflater.Inflate(Resource.Layout.popup_bottom_sheet, this, false);
            var page = this.Element as ArrayPickerView;

            // Hemisphere is taken from the country of the system in the current list view context
            // and decides both the compass letter and the rotation offset.
            isNorthernHemisphere = Configuration.Instance.JalnevelDatabase.IsNorthernHemisphere(Configuration.Instance.currentListViewContext.systemInfo.System.Country);
            
            rowsPicker = view.FindViewById<NumberPicker>(Resource.Id.row_picker);
            columnsPicker = view.FindViewById<NumberPicker>(Resource.Id.column_picker);
            var btn_map_cancel = view.FindViewById<Button>(Resource.Id.map_cancel_button);
            var btn_map_done = view.FindViewById<Button>(Resource.Id.map_done_button);
            var textRows = view.FindViewById<TextView>(Resource.Id.txt_rows);
            var textColumns = view.FindViewById<TextView>(Resource.Id.txt_columns);
            img_south = view.FindViewById<ImageView>(Resource.Id.north);
            textSouth = view.FindViewById<TextView>(Resource.Id.txt_south);
            moduleLabel = view.FindViewById<TextView>(Resource.Id.module_count_label);
            var titleLabel = view.FindViewById<TextView>(Resource.Id.title);

            btn_map_cancel.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Cancel");
            btn_map_done.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("DoneButtonText");

            if (page.SelectedString.Equals("RowPickerLayout"))
            {
                titleLabel.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("ArraySizeTitle");
                textColumns.Text= Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Columns");
                textRows.Text= Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Rows");
                // Ranges are set before Value because NumberPicker clamps an out-of-range value
                // when wrapping is off; a stored 350 would show as 300.
                rowsPicker.MaxValue = 300;
                rowsPicker.MinValue = 1;
                rowsPicker.WrapSelectorWheel = false;
                columnsPicker.MaxValue = 300;
                columnsPicker.MinValue = 1;
                columnsPicker.WrapSelectorWheel = false;
                // The view model holds these as strings, and Int32.Parse throws on any text that
                // is not a whole number.
                rowsPicker.Value = Int32.Parse(page.addArrayViewModel.ArrayRowValue);
                columnsPicker.Value = Int32.Parse(page.addArrayViewModel.ArrayColumnValue);
            } else
            {
                titleLabel.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("TiltAzimuthInfo");
                textRows.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Tilt");
                textColumns.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Azimuth");
                img_south.Visibility = ViewStates.Visible;
                textSouth.Visibility = ViewStates.Visible;
                if (isNorthernHemisphere)
                {
                    textSouth.Text = "S";
                } else
                {
                    textSouth.Text = "N";
                }
                
                moduleLabel.Visibility = ViewStates.Gone;
                rowsPicker.MaxValue = 90;
                rowsPicker.MinValue = 0;
                rowsPicker.WrapSelectorWheel = false;
                columnsPicker.MaxValue = 359;
                columnsPicker.MinValue = 0;
                columnsPicker.WrapSelectorWheel = false;

                // Starting values come from the view model's strings when there is one, otherwise
                // from the array itself, with the float tilt truncated: 22.7 becomes 22.
                if (page.addArrayViewModel != null)
                {
                    rowsPicker.Value = Int32.Parse(page.addArrayViewModel.ArrayTiltValue);
                    columnsPicker.Value = Int32.Parse(page.addArrayViewModel.ArrayAzimuthValue);
                }
                else
                {
                    rowsPicker.Value = (int)page.array.Tilt_float;
                    columnsPicker.Value = page.array.Azimuth;
                }

                
                // Example: azimuth 90 gives rotation -90 in the northern hemisphere and -90 + 180
                // = 90 in the southern one.
                int offset = isNorthernHemisphere ? 0 : SOUTHERNHEMISPHEREOFFSET;

                img_south.Rotation = (-columnsPicker.Value) + offset;
            }

            // Runs in both modes; in tilt mode its label is hidden, so it has no visible effect
            // there.
            SetModuleCount();
            rowsPicker.SetOnValueChangedListener(this);
            columnsPicker.SetOnValueChangedListener(this);

            btn_map_done.Click += (object sender, EventArgs args) =>
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "value:: " + rowsPicker.Value);

                if (page.SelectedString.Equals("RowPickerLayout"))
                {
                    // Caps the module count at 1000. 40 rows by 30 columns gives 1200, so the
                    // alert is shown and the handler returns without saving or closing; 25 by 40
                    // gives exactly 1000 and is accepted.
                    if ((rowsPicker.Value * columnsPicker.Value) > 1000)
                    {
                        Alerts.ToolkitAlerts.DisplayAlertWithId("ArrayWouldExceedMaxNumberOfModulesPerEnvoy");
                        return;
                    }
                    page.addArrayViewModel.ArrayRowValue = rowsPicker.Value.ToString();
                    page.addArrayViewModel.ArrayColumnValue = columnsPicker.Value.ToString();
                }
                else if (page.addArrayViewModel != null)
                {
                    page.addArrayViewModel.ArrayTiltValue = rowsPicker.Value.ToString();
                    page.addArrayViewModel.ArrayAzimuthValue = columnsPicker.Value.ToString();
                }
                else
                {
                    // Without a view model, the picked whole-number tilt is written straight into
                    // the array's float field.
                    page.array.Tilt_float = rowsPicker.Value;
                    page.array.Azimuth = columnsPicker.Value;
                }
                
                page.Disconnect();
                
            };
            btn_map_cancel.Click += (object sender, EventArgs args) =>
            {
                page.Disconnect();
            };

            // Add the inflated view to our view hierarchy.
            this.AddView(view);
        }


        
        /// <summary>
        /// Gets changes from both pickers, since OnElementChanged registers this renderer as the
        /// listener for each.
        /// </summary>
        public void OnValueChange(NumberPicker picker, int oldVal, int newVal)
        {
            int newValue;
            var page = this.Element as ArrayPickerView;

            // Row or tilt changes do not affect the compass and only refresh the module count
            // below.
            if (picker.Id == Resource.Id.row_picker) // Rows (tilt or number of modules)
            {
            }
            else // Columns (azimuth or number of modules)
            {
                if (!page.SelectedString.Equals("RowPickerLayout")) // rotate the compass when setting azimuth
                {
                    // Rotate the icon to the proper azimuth
                    if (!isNorthernHemisphere)
                    {
                        // Matches the offset used in OnElementChanged: newVal 90 gives -(90 - 180)
                        // = 90, the same as -90 + 180, so the image keeps its angle when the wheel
                        // first moves.
                        newValue = newVal - 180;
                        img_south.Rotation = -(newValue);
                    }
                    else
                    {
                        img_south.Rotation = -(newVal);
                    }
                    
                }
            }

            SetModuleCount();
        }

        // base.OnLayout() is implemented to do the work that Page "normally" does.
        // This notices our new child and lays it out to fill our view rectangle.
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            // Both specs are Exactly, which forces the view to this renderer's size; Layout then
            // starts at 0,0 because child positions are relative to this view.
            int msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            int msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            // Explicitly do the layout of our inflated view (which is totally independent of Xamarin.Forms). 
            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        void SetModuleCount()
        {
            // Only a product of exactly 1 gets the singular word; for example, 12 by 20 gives "240
            // " followed by the plural word.
            int value = rowsPicker.Value * columnsPicker.Value;
            if (value == 1)
            {
                moduleLabel.Text = value.ToString() + " " + Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("ModuleSingular");
            }
            else
            {
                moduleLabel.Text = value.ToString() + " " + Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("ModulePlural");
            }
        }
    }
}
