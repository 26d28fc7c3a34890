/*
 * Draws an array's modules as a zoomable, scrollable grid of image tiles, one per row and column
 * cell, and opens a node view when an occupied tile is tapped. OnElementChanged builds the view
 * tree, loads the array and its hemisphere, sets the shared SelectedGridId, and draws the grid
 * through setGridViewDetails. It also rotates the compass and fills the module counts. Each cell
 * is identified by row * 300 + column; that number becomes the tile's view Id and is decoded again
 * by getNodeFromIndexForImage. UpdateGridPage, the IUpdateGridView entry point, redraws from
 * Configuration.Instance.SelectedGridId and currentIndexPosition, which this renderer also writes.
 * When the page was reached from a scan and the array has exactly one module, a one-second timer
 * runs openNodeView to open that node without a tap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using CocosSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit.Android
{
    public class ArrayGridViewRenderer : PageRenderer, IUpdateGridView
    { 

        
        private global::Android.Views.View view;
        /// <summary>
        /// Scratch value for the cell currently being built in the grid loop; it stays -1 until the
        /// first draw.
        /// </summary>
        private int position = -1;
        /// <summary>
        /// Captured from MainActivity.activity when the renderer is constructed, and used to create
        /// every child view built in code. Layout inflation uses this.Context instead.
        /// </summary>
        private global::Android.App.Activity context = MainActivity.activity;
        private ArrayGridView arrayGridView;
        private TableLayout tableLayout;
        private JalnevelArray array;
        /// <summary>
        /// Array record reloaded on each redraw and passed to getNodeFromIndexForImage to turn cell
        /// positions into node ids.
        /// </summary>
        private JalnevelArray arrayDetails;
        private ImageView compassSouth;
        /// <summary>
        /// Set once in OnElementChanged from the system's country. It picks the compass letter and
        /// the rotation used in OnElementChanged and UpdateGridPage.
        /// </summary>
        private bool isNorthernHemisphere;


        /// <summary>
        /// Outermost pannable, zoomable container around the scrolling grid.
        /// </summary>
        private ZoomView zoomView;

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.OnElementChanged() called");
            base.OnElementChanged(e);
            arrayGridView = (Element as ArrayGridView);
            // Gives the page a reference back to this renderer so it can ask for redraws.
            arrayGridView._gridRenderer = this;
            var activity = this.Context as global::Android.App.Activity;
            // Inflated without attaching (attachToRoot false). It is added as a child only after
            // the grid has been built further down.
            view = activity.LayoutInflater.Inflate(Resource.Layout.ArrayGridView, this, false);
            tableLayout = new TableLayout(context);

            TableRow.LayoutParams tableLayoutParams = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            tableLayout.LayoutParameters = tableLayoutParams;

            global::Android.Widget.ScrollView scrollV = new global::Android.Widget.ScrollView(context);
            HorizontalScrollView scrollH = new HorizontalScrollView(context);
            // The table sits inside a horizontal scroll view inside a vertical one, so grids
            // larger than the screen can scroll both ways.
            scrollH.AddView(tableLayout);
            scrollV.AddView(scrollH);

            global::Android.Widget.RelativeLayout relativeLayout = new global::Android.Widget.RelativeLayout(context);
            relativeLayout.SetGravity(GravityFlags.CenterHorizontal | GravityFlags.CenterVertical);
            relativeLayout.AddView(scrollV);

            FrameLayout.LayoutParams layoutParams = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent);

            zoomView = new ZoomView(context);
            zoomView.setMaxZoom(20.0f);
            zoomView.SetMinimumWidth(200);
            zoomView.SetMinimumHeight(200);
            zoomView.LayoutParameters = layoutParams;

            zoomView.AddView(relativeLayout);

            LinearLayout gridLayout = view.FindViewById<LinearLayout>(Resource.Id.grid_layout_view);
            gridLayout.AddView(zoomView);
            
            // SelectedGridId must be set before setGridViewDetails runs, because that method
            // reloads the array and node lists by SelectedGridId, not by
            // arrayGridView.arrayDetails.
            array = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(arrayGridView.arrayDetails.ArrayId);
            Configuration.Instance.SelectedGridId = arrayGridView.arrayDetails.ArrayId;


            isNorthernHemisphere = Configuration.Instance.JalnevelDatabase.IsNorthernHemisphere(arrayGridView.system.Country);
            // The stored load index position decides which tile starts highlighted.
            setGridViewDetails(Configuration.Instance.JalnevelDatabase.GetLoadIndexPosition(arrayGridView.arrayDetails.ArrayId));
            AddView(view);

            ImageView module_img = view.FindViewById<ImageView>(Resource.Id.img_view_module_grid);
            TextView module_text = view.FindViewById<TextView>(Resource.Id.moduleTextView);
            TextView module_text_scanned = view.FindViewById<TextView>(Resource.Id.scannedTextView);


            compassSouth = view.FindViewById<ImageView>(Resource.Id.compass_south);

            TextView directionTermTextView = view.FindViewById<TextView>(Resource.Id.compass_direction);
            // The label shows "S" for northern-hemisphere systems and "N" for southern ones.
            if(isNorthernHemisphere)
            {
                directionTermTextView.Text = "S";
            }
            else
            {
                directionTermTextView.Text = "N";
            }

            // The compass turns against the array azimuth. For example, azimuth 30 in the north
            // gives a rotation of -30; in the south SOUTHERNHEMISPHEREOFFSET is added to that.
            int offset = (isNorthernHemisphere ? 0 : arrayGridView.SOUTHERNHEMISPHEREOFFSET);
            compassSouth.Rotation = ((float)-array.Azimuth) + offset;



            int num_mod = Configuration.Instance.JalnevelDatabase.GetAvailableModules(Configuration.Instance.SelectedGridId);
            // The module image is tappable only when the page has a systemOverview. isClickEnabled
            // is read when the tap happens, so it can be switched off later.
            if (arrayGridView.systemOverview != null)
            {
                module_img.Click += (sender, args) =>
                {
                    DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "module_img.Click called");
                    if (arrayGridView.isClickEnabled)
                    {
                        arrayGridView.OpenLocaleNodeView(this);
                    }

                };
            }
            // Each count has its own try, so a failed lookup only logs a message and leaves the
            // other count intact.
            try
            {
                module_text.Text = JalnevelLocalization.GetLocalizedString("NumberOfModules")+" "+num_mod.ToString();
            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setModules Exception message = " + ee.Message);
            }

            try
            {
                int scanned_mod = Configuration.Instance.JalnevelDatabase.GetScannedNodes(Configuration.Instance.SelectedGridId);
                module_text_scanned.Text = JalnevelLocalization.GetLocalizedString("ScannedModules") +" "+ scanned_mod.ToString();

            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setScannedModules Exception message = " + ee.Message);
            }

            // Auto-open path: clicks are disabled first so a tap cannot race the timer.
            // openNodeView returns false, so the timer fires only once, after one second.
            if ((num_mod == 1) && (arrayGridView.cameFromScanButton == true))
            {
              
                arrayGridView.isClickEnabled = false;
                Device.StartTimer(new TimeSpan(0, 0, 1), openNodeView);

            }
  
           

        }




        private bool openNodeView()
        {
            // Runs as a Device.StartTimer callback. Returning false on every path stops the timer
            // from repeating.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.openNodeView() called");
            try
            {
                // editArrayGridCommand acts as a guard: once set, later calls skip the work until
                // it is cleared again.
                if (Configuration.Instance.editArrayGridCommand == false)
                {
                    Configuration.Instance.editArrayGridCommand = true;
                        
                    // Takes the first node from the available list as the node to open. An empty
                    // list makes emptyList[0] throw, and the catch below logs it.
                    List<JalnevelNode> emptyList = Configuration.Instance.JalnevelDatabase.GetAvailableNodesForArray(Configuration.Instance.SelectedGridId);
                    int INDEX = Configuration.Instance.JalnevelDatabase.GetIndexOfNode(emptyList[0].NodeId);
                    Configuration.Instance.currentIndexPosition = INDEX;


                    // Opening needs a configured scanning input device. For the camera it also
                    // needs a permission that is already granted; this check does not prompt.
                    bool CanOpenNodeView = Configuration.Instance.IsScanningInputDeviceSet();
                    if(CanOpenNodeView && Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                    {
                        CanOpenNodeView = DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance).HaveCameraAuthorization();
                    }

                    if(CanOpenNodeView)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.openNodeView: calling ArrayGridView.LoadNodeView");
                        // On success the guard and click flags are left as they are.
                        arrayGridView.LoadNodeView(INDEX, array);
                    }
                    else
                    {
                        //clean up variable
                        arrayGridView.isClickEnabled = true;
                        // If the view cannot open, all three flags are reset so the user can tap
                        // tiles again.
                        arrayGridView.cameFromScanButton = false;
                        Configuration.Instance.editArrayGridCommand = false;
                    }
                   
                }

                return false;
            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "QuickConnectView ConnectToEnvoy Exception message = " + ee.Message);
                return false;
            }

        }
        /// <summary>
        /// Update module count based on the database data
        /// </summary>
        private void SetModuleCount()
        {
            // Looks the two text views up again on each call and fills each count in its own try.
            // setGridViewDetails calls it at the end of every redraw.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.SetModuleCount() called");
            TextView module_text = view.FindViewById<TextView>(Resource.Id.moduleTextView);
            TextView module_text_scanned = view.FindViewById<TextView>(Resource.Id.scannedTextView);

            try
            {
                int num_mod = Configuration.Instance.JalnevelDatabase.GetAvailableModules(Configuration.Instance.SelectedGridId);
                module_text.Text = JalnevelLocalization.GetLocalizedString("NumberOfModules") + " " + num_mod.ToString();
            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setModules Exception message = " + ee.Message);
            }

            try
            {
                int scanned_mod = Configuration.Instance.JalnevelDatabase.GetScannedNodes(Configuration.Instance.SelectedGridId);
                module_text_scanned.Text = JalnevelLocalization.GetLocalizedString("ScannedModules") + " " + scanned_mod.ToString();

            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "setScannedModules Exception message = " + ee.Message);
            }
        }

        public void UpdateGridPage()
        {
            // Reloads the array by SelectedGridId, redraws with currentIndexPosition as the
            // highlighted cell, and recomputes the compass.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.UpdateGridPage() called");
            array = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(Configuration.Instance.SelectedGridId);
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "UpdateGridPage:::: " + array.Azimuth.ToString());

            setGridViewDetails(Configuration.Instance.currentIndexPosition);
            if(!isNorthernHemisphere)
            {
                // In the southern hemisphere the rotation is -azimuth - 180; for example, azimuth
                // 30 gives -210, where the north would give -30.
                compassSouth.Rotation = ((float)-array.Azimuth) - 180;
            }
            else
            {
                compassSouth.Rotation =((float)-array.Azimuth);
            }
        }


        /// <summary>
        /// This is where the grid view is layed out
        /// </summary>
        /// <param name="index"></param>
        private void setGridViewDetails(int index)
        {
            // Rebuilds the whole table: it works out one tile size, then adds maxRows + 1 rows of
            // maxCols + 1 tiles. Occupied cells get module images and a click handler, and the
            // cell equal to index is highlighted.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.setGridViewDetails() called");
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.setGridViewDetails(): index = " + index.ToString());
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.setGridViewDetails(): justLocatedNode = " + arrayGridView.justLocatedNode.ToString());


          

            // Clears the old rows so a redraw replaces the grid instead of appending to it.
            tableLayout.RemoveAllViews();
            array = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(Configuration.Instance.SelectedGridId);

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "array::: " + array?.ToString());
            var str_ori = array.Orientation;
			// These are the largest row and column indices. The loops run from 0 to them
			// inclusive, hence the + 1 in the size and loop bounds.
			int maxRows = Configuration.Instance.JalnevelDatabase.GetAvailableMaxRows(Configuration.Instance.SelectedGridId);
			int maxCols = Configuration.Instance.JalnevelDatabase.GetAvailableMaxCols(Configuration.Instance.SelectedGridId);
            DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "maxRows/Cols::: " + maxRows.ToString() + "/" + maxCols.ToString());

            // availableNodes lists the occupied positions. availableNodeSN is read at the same
            // index as a position's entry in availableNodes, so the two lists must line up one to
            // one; a 0 there marks a node without a serial number.
            var availableNodes = Configuration.Instance.JalnevelDatabase.GetAvailableNodes(Configuration.Instance.SelectedGridId);
            var availableNodeSN = Configuration.Instance.JalnevelDatabase.GetAvailableNodesHaveSerialNumber(Configuration.Instance.SelectedGridId);

            

            // Ensures that at most one tile gets the highlighted image.
            bool alreadySelected = false;
            arrayDetails = Configuration.Instance.JalnevelDatabase.GetArrayByArrayId(Configuration.Instance.SelectedGridId);

            // The space left after fixed margins is split evenly. For example, screenWidth 1080
            // with maxCols 4 gives (1080 - 20) / 5 = 212.
            int width = (Configuration.Instance.screenWidth - 20) / (maxCols + 1);
            int height = (Configuration.Instance.screenHeight - 150) / (maxRows + 1);

            // Portrait tiles keep a height of twice the width, and the larger side is shrunk. For
            // example, width 212 and height 300: 424 > 300, so width becomes 150 and height stays
            // 300.
            if (!string.IsNullOrEmpty(str_ori) && str_ori.Equals("Portrait"))
            {
                if ((width * 2) > height)
                {
                    width = height / 2;
                }
                else
                {
                    height = width * 2;
                }

                // Phones get a minimum width of 26 (height 52). Other idioms get a maximum width
                // of 104 (height 208). Phones have no maximum and tablets no minimum.
                if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone)
                {
                    if (width < 26)
                    {

                        width = 26;
                        height = 26 * 2;
                    }
                }
                else 
                {
                    if (width > 104)
                    {
                        width = 104;
                        height = 104 * 2;
                    }
                }
            }
            else
            {
                // Landscape tiles mirror this with a width of twice the height, and the same
                // limits apply to the height.
                if ((height * 2) > width)
                {
                    height = width / 2;
                }
                else
                {
                    width = height * 2;
                }

                if (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone)
                {
                    if (height < 26)
                    {
                        height = 26;
                        width = 26 * 2;
                    }
                }
                else
                {
                    if (height > 104)
                    {
                        height = 104;
                        width = 104 * 2;
                    }
                }
            }

            // One shared LayoutParams gives every tile the same size.
            TableRow.LayoutParams vp = new TableRow.LayoutParams(width, height);

            for (int r = 0; r < maxRows + 1; r++)
            {
                TableRow row = new TableRow(context);

                for (int n = 0; n < maxCols + 1; n++)
                {
                    // Encodes the cell as row * 300 + column; for example, row 2, column 5 gives
                    // 605. Decoding with / 300 and % 300 gives back the same cell only while
                    // column < 300.
                    position = (r * 300) + (n);
                    ImageView image = new ImageView(context);
                    image.LayoutParameters = vp;
                    // The click handler passes this Id to OpenNodeView as the cell position.
                    image.Id = position;

                    // Linear search of the occupied positions for every cell.
                    bool isInList = (availableNodes.IndexOf(position) != -1);

                    if (isInList)
                    {
                        if (!string.IsNullOrEmpty(str_ori) && str_ori.Equals("Portrait"))
                        {
                            // The highlighted tile is marked "_orange". Its image is chosen as
                            // follows: no node found (-1) gives the power image; a null or empty
                            // inverter serial gives gray; a just-located node gives the pulsing
                            // image; anything else gives white.
                            if (!alreadySelected && index == position)
                            {
                                image.ContentDescription = position.ToString() + "_orange";

								if (getNodeFromIndexForImage(arrayDetails, position) == -1)
								{
									image.SetImageResource(Resource.Drawable.Module30p_power);
								}
								else
								{
                                    // Update UI based on NIS, that was added in 3.0.0.
                                    int nodeID = getNodeFromIndexForImage(arrayDetails, position);
                                    if(Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(nodeID) == null || Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(nodeID) == string.Empty)
                                    {
                                        image.SetImageResource(Resource.Drawable.Module30p_gray);
                                    }
                                    else if(arrayGridView.justLocatedNode == true)
                                    {
                                        // Pulsating burgundy image on the locate_node_view
                                        image.SetImageResource(Resource.Drawable.Module30p_power_burgandy_pulse);
                                    }
                                    else
                                    {
                                        image.SetImageResource(Resource.Drawable.Module30p_power_white);
                                    }

								}

								alreadySelected = true;
                            }
                            else if (availableNodeSN[availableNodes.IndexOf(position)] == 0)
                            {
                                // Other occupied tiles are gray when their serial-number flag is 0
                                // and white otherwise.
                                image.ContentDescription = position.ToString() + "_gray";
                                image.SetImageResource(Resource.Drawable.Module30p_gray);
                            }
                            else
                            {
                                image.ContentDescription = position.ToString() + "_white";
                                image.SetImageResource(Resource.Drawable.Module30p_power_white);
                            }
                        }
                        else
                        {
                            // Landscape follows the same rules as portrait, using the 60p
                            // drawables.
                            if (!alreadySelected && index == position)
                            {
                                image.ContentDescription = position.ToString() + "_orange";

                                if (getNodeFromIndexForImage(arrayDetails, position) == -1)
								{
                                    image.SetImageResource(Resource.Drawable.Module60p);
								}
								else
								{
                                    // Update UI based on NIS, that was added in 3.0.0.
                                    int nodeID = getNodeFromIndexForImage(arrayDetails, position);
                                    if (Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(nodeID) == null || Configuration.Instance.JalnevelDatabase.GetInverterSerialNumberForNodeId(nodeID) == string.Empty)
                                    {
                                        image.SetImageResource(Resource.Drawable.Module60p_gray);
                                    }
                                    else if (arrayGridView.justLocatedNode == true)
                                    {
                                        // Pulsating burgundy image on the locate_node_view
                                        image.SetImageResource(Resource.Drawable.Module60p_power_burgandy_pulse); 
                                    }
                                    else
                                    {
                                        image.SetImageResource(Resource.Drawable.Module60p_power_white);
                                    }
                                }

								alreadySelected = true;
                            }
                            else if (availableNodeSN[availableNodes.IndexOf(position)] == 0)
                            {
                                image.ContentDescription = position.ToString() + "_gray";
                                image.SetImageResource(Resource.Drawable.Module60p_gray);
                            }
                            else
                            {
                                image.ContentDescription = position.ToString() + "_white";
                                image.SetImageResource(Resource.Drawable.Module60p_power_white);
                            }
                        }

                    }
                    else
                    {
                        // Empty cells get a blank tile and no ContentDescription. Their click
                        // handler does nothing because isInList is false.
                        if (!string.IsNullOrEmpty(str_ori) && str_ori.Equals("Portrait"))
                        {
							image.SetImageResource(Resource.Drawable.Module30p_blank_power);
                        }
                        else
                        {
                            image.SetImageResource(Resource.Drawable.Module60p_blank_power);
                        }
                    }

                    // Each handler captures its own isInList and image. If no scanning device is
                    // set, the user is asked to pick one first, and the setting is then read
                    // again.
                    image.Click += async (sender, args) =>
                    {
                        if (isInList && arrayGridView.isClickEnabled)
                        {
                            if (!Configuration.Instance.IsScanningInputDeviceSet())
                            {
                                 await Utility.HandleCheckForScanningInputIsSet();
                            }

                            bool validInputDevice = Configuration.Instance.IsScanningInputDeviceSet();
                            if (validInputDevice && Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Camera)
                            {
                                // Asks for camera permission when the camera is the input device.
                                validInputDevice = await DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance).GetCameraAuthorization(false);
                                // Reads the device again after the await; if it is now Default,
                                // the tap proceeds whatever the permission answer was.
                                if(Configuration.Instance.GetCurrentScanningInputDevice() == Configuration.ScanningInputDevice.Default)
                                {
                                    validInputDevice = true;
                                }
                            }

                            if (validInputDevice)
                            {
                                arrayGridView.OpenNodeView(image.Id, this);
                            }
                        }
                    };

                    row.AddView(image);
                }
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "tableLayout:: "+tableLayout?.ToString());
                // Each row is added to the table only after all its tiles are in it.
                tableLayout.AddView(row);
            }

            SetModuleCount();
        }



        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Measures the inflated view with exact specs equal to the renderer's size and places
            // it at the origin so it fills the page.
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "AndroidArrayGridViewRenderer.OnLayout() called");
            // This is necessary, dunno why
            base.OnLayout(changed, l, t, r, b);

            int msw = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly);
            int msh = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);

            // On Android production builds, the soft keyboard is hidden on every layout pass.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android && Configuration.Instance.IsProduction())
            {
                DependencyService.Get<IKeyboardService>(DependencyFetchTarget.GlobalInstance).HideSoftKeyboard();
            }
        }

        // This is a function copied over from IOS that lets us know the Node ID
        private int getNodeFromIndexForImage(JalnevelArray arrayDetails, int index)
        {
            // Splits the position into row (index / 300) and column (index % 300); for example,
            // 605 gives row 2, column 5. Then it looks up the node id. Any exception gives -1,
            // which the grid treats as no node.
            try
            {
                int position = (index % 300);
                int rowNumber = (index / 300);
                return Configuration.Instance.JalnevelDatabase.GetNodeId(arrayDetails.ArrayId, rowNumber, position);
            }
            catch (Exception ee)
            {
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "getNodeFromIndexForImage Exception message = " + ee.Message);
                return -1;
            }
        }
    }
}
