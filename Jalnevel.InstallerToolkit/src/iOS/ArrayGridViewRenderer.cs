/*
 * Native page for the array grid. ViewDidLoad replaces the view with a vertically bouncing scroll
 * view, embeds the installer grid taken from arrayGridViewModel, and lays out a scanned-modules
 * label, an azimuth dial carrying a label, and a footer with a lock-toggle button. The form factor
 * from Config (a "ta" prefix means tablet) and the hemisphere from the ArrayLatitude setting
 * choose positions and styles. It then sends every node of the current array to the node web
 * service. Tapping the dial switches the array design to "S" when needed and pushes a
 * PickerViewPage filled from the current array. arrayGridViewModel must be set before the view
 * loads, and its AssignedModuleCount changes keep the scanned label current.
 */
using CoreGraphics;
using UIKit;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.iOS;
using Jalnevel.InstallerToolkit.Data;
using Jalnevel.InstallerToolkit.Localization;
using Foundation;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

[assembly: ExportRenderer(typeof(ArrayGridView), typeof(ArrayGridViewRenderer))]
namespace Jalnevel.InstallerToolkit.iOS
{
    public class ArrayGridViewRenderer : PageRenderer
    {
        ArrayGridView page;

        private UIImageView arrowImageView;

        /// <summary>
        /// Set to 0 in ViewDidLoad and not changed afterwards, so both the footer height and the
        /// content size are driven by the grid's own row count.
        /// </summary>
        private nint max_rows;

        private UILabel scannedLabel;
        private UILabel moduleLabel;

        /// <summary>
        /// Compared with the current array's node list near the end of ViewDidLoad;
        /// setGridViewDetails replaces it and also hands it to the grid options.
        /// </summary>
        public JalnevelArray arrayDetails;
        public ArrayGridViewModel arrayGridViewModel;
        JalnevelArray array;

        /// <summary>
        /// True when ArrayLatitude is unset or converts to a positive integer; 35 gives north,
        /// while 0 or -33 gives south.
        /// </summary>
        private Boolean isNorthernHemisphere;

        private UIScrollView scrollView;

        UIView footerView;
        UILabel sLabel;
        private int footerHeight;

        /// <summary>
        /// Pops without animation.
        /// </summary>
        public void BackButtonClicked()
        {
            this.NavigationController.PopViewController(false);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Force Nav Bar Title to not show Array Name
            ((ArrayGridView)this.Element).Title = "";

            // Turns off the edge-swipe back gesture while this page is shown.
            NavigationController.InteractivePopGestureRecognizer.Enabled = false;

            scrollView = new UIScrollView(new CGRect(0, 0, View.Bounds.Width, View.Bounds.Height));
            scrollView.AlwaysBounceVertical = true;
            // The scroll view becomes the page's root view, so every later View.Add or AddSubview
            // lands on the scroll view.
            View = scrollView;
            array = ((ArrayGridView)this.Element).Array;

            // Fallback with an empty node list so the node comparison later in this method has a
            // list to call Equals on when setGridViewDetails was not called first.
            if (arrayDetails == null)
            {
                arrayDetails = new JalnevelArray();
                arrayDetails.nodes = new List<JalnevelNode>();
            }

            Boolean isDefault = AppSettings.defaultArrayDesign;
            object hemisphereSetting = UserPreferences.UserSettings("ArrayLatitude");
            // A setting that is not a whole number makes Convert.ToInt32 throw here.
            this.isNorthernHemisphere = hemisphereSetting == null || Convert.ToInt32(hemisphereSetting) > 0;


            // The grid's native view is the first subview, so labels, footer and dial added later
            // draw above it.
            this.scrollView.AddSubview(this.arrayGridViewModel.GetInstallerGrid().View);
            // Handled by OnPropertyChanged, which rewrites the scanned label whenever the count
            // changes.
            arrayGridViewModel.PropertyChanged += OnPropertyChanged;
            UIView view = new UIView(UIScreen.MainScreen.Bounds);

            // Set background color (may have to do this in ArrayGridModel as well?)
            arrayGridViewModel.GetInstallerGrid().BackgroundColor = Color.FromRgb(14, 14, 14);
            // Uses the same RGB as the background set on the line above.
            arrayGridViewModel.GetInstallerGrid().Options.Colors.SelectedFillColor = Color.FromRgb(14, 14, 14);

            // Arrow Custom Image View
            arrowImageView = new UIImageView(new CGRect(52, 348, 34, 34));

            // Max rows value
            max_rows = 0;

            // Scanned Page Vs Editable Page
            if (Config.editable.Trim().ToLower().Equals("yes"))
            {
                // set the formfactor for iPhone Vs iPad
                if (Config.formFactor.Length >= 2 && Config.formFactor.Substring(0, 2).ToLower().Equals("ta"))
                {
                    // Tablet Text and Positioning
                    scannedLabel = new UILabel(new CGRect(0, 400, 280, 26));
                    scannedLabel.Font = UIFont.FromName("Helvetica-Bold", 20f);
                    // The text is the localized scannedModules string, a space and the current
                    // count, for example the prefix followed by 12; OnPropertyChanged rewrites it
                    // in the same form.
                    scannedLabel.Text = $"{Resx.ArrayGrid.String("scannedModules")} {arrayGridViewModel.AssignedModuleCount}";
                    arrowImageView.Frame = new CGRect(15, 465, 34, 34);

                    // set azimuth label and arrow position
                    sLabel = new UILabel(new CGRect(10, 515, 200, 30));

                    // Northern placement uses SetTabletUI on both phone and tablet, even though
                    // its name says tablet; southern placement instead gives sLabel a wider frame
                    // and a gray 18-point font.
                    if (isNorthernHemisphere)
                    {
                        this.SetTabletUI();
                    }
                    else {
                        sLabel.Frame = new CGRect(15, 480, 345, 20);
                        sLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                        sLabel.TextColor = UIColor.FromRGB(119, 119, 119);
                    }
                }
                else {
                    // set azimuth label and arrow position
                    sLabel = new UILabel(new CGRect(15, 420, 200, 30));

                    if (isNorthernHemisphere)
                    {
                        this.SetTabletUI();
                    }
                    else {
                        sLabel.Frame = new CGRect(15, 420, 345, 20);
                        sLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                        sLabel.TextColor = UIColor.FromRGB(119, 119, 119);
                    }

                    // Phone Text and Positioning
                    scannedLabel = new UILabel(new CGRect(15, 340, 180, 20));

                    // No saved language or "en-US" keeps the 18-point font; any other saved
                    // language drops it to 10 points.
                    if (UserPreferences.UserSettings("SelectedLanguage") == null || UserPreferences.UserSettings("SelectedLanguage").Equals("en-US"))
                    {
                        scannedLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                    }
                    else {
                        scannedLabel.Font = UIFont.FromName("Helvetica-Bold", 10f);
                    }
                    scannedLabel.Text = $"{Resx.ArrayGrid.String("scannedModules")} {arrayGridViewModel.AssignedModuleCount}";
                }

            }
            else {
                // set the formfactor for iPhone Vs iPad
                if (Config.formFactor.Length >= 2 && Config.formFactor.Substring(0, 2).ToLower().Equals("ta"))
                {
                    // Tablet Text and Positioning
                    scannedLabel = new UILabel(new CGRect(0, 400, 280, 26));
                    scannedLabel.Font = UIFont.FromName("Helvetica-Bold", 20f);
                    scannedLabel.Text = $"{Resx.ArrayGrid.String("scannedModules")} {arrayGridViewModel.AssignedModuleCount}";

                    // set azimuth label and arrow position
                    sLabel = new UILabel(new CGRect(10, 515, 200, 30));
                    arrowImageView.Frame = new CGRect(15, 465, 34, 34);
                    if (isNorthernHemisphere)
                    {
                        this.SetTabletUI();
                    }
                    else {
                        sLabel.Frame = new CGRect(15, 480, 345, 20);
                        sLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                        sLabel.TextColor = UIColor.FromRGB(119, 119, 119);
                    }
                }
                else {
                    // Phone Text and Positioning
                    scannedLabel = new UILabel(new CGRect(15, 340, 180, 20));
                    scannedLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                    scannedLabel.Text = $"{Resx.ArrayGrid.String("scannedModules")} {arrayGridViewModel.AssignedModuleCount}";

                    // set azimuth label and arrow position
                    sLabel = new UILabel(new CGRect(15, 420, 200, 30));
                    if (isNorthernHemisphere)
                    {
                        this.SetTabletUI();
                    }
                    else {
                        sLabel.Frame = new CGRect(15, 420, 345, 20);
                        sLabel.Font = UIFont.FromName("Helvetica-Bold", 18f);
                        sLabel.TextColor = UIColor.FromRGB(119, 119, 119);
                    }
                }
            }


            // set the footerview layout 
            footerView = new UIView(new CGRect(0, 430 + 68 * (arrayGridViewModel.GetInstallerGrid().RowCount - 1), View.Bounds.Width, 120));
            // The footer starts 430 points down plus 68 for each row after the first: 5 rows put
            // it at 430 + 4 × 68 = 702. A ZPosition of -1 sorts its layer behind its siblings.
            footerView.Layer.ZPosition = -1;

            // With max_rows at 0, any row count gives 140.
            footerHeight = arrayGridViewModel.GetInstallerGrid().RowCount >= max_rows ? 140 : 0;

            // Only a phone form factor adds scannedLabel to the scroll view and sLabel to the
            // footer. On tablets scannedLabel is never added, and sLabel only enters the view tree
            // further down when it is placed on the arrow.
            if (Config.formFactor.Length >= 2 && !Config.formFactor.Substring(0, 2).ToLower().Equals("ta"))
            { // do this only for Phone form factor.
                scrollView.AddSubview(scannedLabel);
                footerView.AddSubview(sLabel);
            }

            // Manual Image View
            UIImageView manualImageView = new UIImageView(new CGRect(0, 0, 45, 45));
            // Loads the dial image into the arrow and the change image into manualImageView in one
            // call.
            ImageService.Instance.LoadFromStream(
                new List<ImageInformation>
                {
                    new ImageInformation
                    {
                        imageView = arrowImageView,
                        resource = ImageResources.dial
                    },
                    new ImageInformation
                    {
                        imageView = manualImageView,
                        resource = ImageResources.change
                    }
                }
            );

            // Add arrowImageView to footerView
            footerView.AddSubview(arrowImageView);
            // Add subView (parent view for azimuth label) to footerView
            arrowImageView.Layer.AnchorPoint = new CGPoint(0.5, 0.790);
            // Shifts the position by anchor times size. For the phone frame (52, 348, 34, 34) the
            // position (69, 365) becomes (69 − 17, 365 − 26.86) = (52, 338.14).
            arrowImageView.Layer.Position = new CGPoint(arrowImageView.Layer.Position.X - arrowImageView.Layer.AnchorPoint.X * arrowImageView.Layer.Bounds.Size.Width, arrowImageView.Layer.Position.Y - arrowImageView.Layer.AnchorPoint.Y * arrowImageView.Layer.Bounds.Size.Height);
            // Stays hidden until the design branch below decides whether the dial shows.
            arrowImageView.Hidden = true;

            array = ((ArrayGridView)this.Element).Array;
            // Check if this is the default design
            if (AppSettings.defaultArrayDesign)
            {
                arrayGridViewModel.GetInstallerGrid().HideAE = false;

                // If array hasn't been selected, or if it has been, but is set to AE
                if (!(((ArrayGridView)this.Element).Array != null && ((ArrayGridView)this.Element).Array.design != null && ((ArrayGridView)this.Element).Array.design.Equals("S")))
                {
                    if (((ArrayGridView)this.Element).Array != null) {
                        ((ArrayGridView)this.Element).Array.design = "AE";
                    }
                    
                    UIButton button = new UIButton(new CGRect(0, 0, 110, 30));
                    button.SetTitle("ArrayEditor", UIControlState.Normal);
                    button.SetTitleColor(UIColor.FromRGB(77, 77, 77), UIControlState.Normal);
                    button.BackgroundColor = UIColor.FromRGB(245, 245, 245);
                    button.Layer.CornerRadius = 5;
                    // When the grid is locked, the user is asked before unlocking, unless
                    // ShouldHideLockDialogKey exists and is true, in which case the answer saved
                    // under ArrayWillUnlockKey is reused. Every prompt saves its answer under that
                    // key. An unlocked grid toggles without asking. Exceptions are written to the
                    // console so they don't leave the async handler.
                    button.TouchUpInside += async (object sender, EventArgs ea) => {
                        try
                        {
                            // Can't unlock from any cells
                            if (arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().checkLock() == true)
                            {
                                NSUserDefaults preferences = NSUserDefaults.StandardUserDefaults;
                                bool dialogResult;

                                //check if we should display the dialog
                                if (preferences.ValueForKey(new NSString(Constants.Preferences.ShouldHideLockDialogKey)) != null)
                                {
                                    // The value read from the hide key is named
                                    // shouldDisplayDialog, but true here means the prompt is
                                    // skipped.
                                    bool shouldDisplayDialog = preferences.BoolForKey(Constants.Preferences.ShouldHideLockDialogKey);

                                    if (shouldDisplayDialog)
                                    {
                                        //Dialog should not be displayed, so return the dialog result
                                        dialogResult = preferences.BoolForKey(Constants.Preferences.ArrayWillUnlockKey);
                                    }
                                    else
                                    {
                                        //Dialog should be displayed, create an alert and get user choice with it
                                        dialogResult = await ((ArrayGridView)this.Element).DisplayAlert(Resx.ArrayGrid.String("unlockArray"), Resx.ArrayGrid.String("unlockArrayWarning"), Resx.ArrayGrid.String("alertYes"), Resx.ArrayGrid.String("alertNo"));
                                        preferences.SetBool(dialogResult, Constants.Preferences.ArrayWillUnlockKey);
                                    }
                                }
                                else
                                {
                                    //no value exists in user defaults, create alert with user choice 
                                    dialogResult = await ((ArrayGridView)this.Element).DisplayAlert(Resx.ArrayGrid.String("unlockArray"), Resx.ArrayGrid.String("unlockArrayWarning"), Resx.ArrayGrid.String("alertYes"), Resx.ArrayGrid.String("alertNo"));
                                    preferences.SetBool(dialogResult, Constants.Preferences.ArrayWillUnlockKey);
                                }
                                if (dialogResult)
                                {
                                    arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().ToggleLockStatus();
                                }
                            }
                            else
                            {
                                arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().ToggleLockStatus();
                            }

                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }
                    };
                    footerView.AddSubview(button);
                    // Centers the 110-point button across the footer at its top edge: a 375-point
                    // width gives x = 187.5 − 55 = 132.5.
                    button.Frame = new CGRect(View.Bounds.Width / 2 - button.Bounds.Width / 2, 0, button.Bounds.Width, button.Bounds.Height);
                    arrowImageView.Hidden = true;
                }
                else {
                    arrowImageView.Hidden = false;
                }

            }
            else
            {
                arrowImageView.Hidden = false;

                // Add the "Reset" button.
                UIButton btn = new UIButton(new CGRect(0, 0, 110, 30));
                btn.SetTitle(Resx.ArrayGrid.String("reset"), UIControlState.Normal);
                btn.SetTitleColor(UIColor.FromRGB(77, 77, 77), UIControlState.Normal);
                btn.BackgroundColor = UIColor.FromRGB(245, 245, 245);
                btn.Layer.CornerRadius = 5;


                // The same lock-and-prompt flow as the ArrayEditor button, without the surrounding
                // try/catch.
                btn.TouchUpInside += async (object sender, EventArgs ea) => {
                    // Can't unlock from any cells
                    if (arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().checkLock() == true)
                    {
                        NSUserDefaults preferences = NSUserDefaults.StandardUserDefaults;
                        bool dialogResult;

                        //check if we should display the dialog
                        if (preferences.ValueForKey(new NSString(Constants.Preferences.ShouldHideLockDialogKey)) != null)
                        {
                            bool shouldDisplayDialog = preferences.BoolForKey(Constants.Preferences.ShouldHideLockDialogKey);

                            if (shouldDisplayDialog)
                            {
                                //Dialog should not be displayed, so return the dialog result
                                dialogResult = preferences.BoolForKey(Constants.Preferences.ArrayWillUnlockKey);
                            }
                            else
                            {
                                //Dialog should be displayed, create an alert and get user choice with it
                                dialogResult = await ((ArrayGridView)this.Element).DisplayAlert(Resx.ArrayGrid.String("unlockArray"), Resx.ArrayGrid.String("unlockArrayWarning"), Resx.ArrayGrid.String("alertYes"), Resx.ArrayGrid.String("alertNo"));
                                preferences.SetBool(dialogResult, Constants.Preferences.ArrayWillUnlockKey);
                            }
                        }
                        else
                        {
                            //no value exists in user defaults, create alert with user choice 
                            dialogResult = await ((ArrayGridView)this.Element).DisplayAlert(Resx.ArrayGrid.String("unlockArray"), Resx.ArrayGrid.String("unlockArrayWarning"), Resx.ArrayGrid.String("alertYes"), Resx.ArrayGrid.String("alertNo"));
                            preferences.SetBool(dialogResult, Constants.Preferences.ArrayWillUnlockKey);
                        }
                        if (dialogResult)
                        {
                            arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().ToggleLockStatus();
                        }
                    }
                    else
                    {
                        arrayGridViewModel.GetInstallerGrid().AsInstallerGrid().ToggleLockStatus();
                    }
                };

                footerView.AddSubview(btn);
                btn.Frame = new CGRect(View.Bounds.Width / 2 - btn.Bounds.Width / 2, 0, btn.Bounds.Width, btn.Bounds.Height);
            }

            // The content is 630 points plus 68 per row, so 5 rows give 630 + 340 = 970 of scroll
            // height.
            scrollView.ContentSize = new CGSize(View.Bounds.Width, 630 + 68 * Math.Max(max_rows, arrayGridViewModel.GetInstallerGrid().RowCount));

            // Here we need to submit the final azimuth option to the database, (only if it has changed).
            NativeUIUser userTemp;

            // When the node lists are List objects, Equals compares references, so two different
            // lists holding the same nodes still take this branch. Both branches send every node
            // through UpdateNode; only this one also reassigns CurrentArray and stores its design
            // in LocalData.
            if (!arrayDetails.nodes.Equals(NativeUIUser.Instance.CurrentArray.nodes))
            {
                JalnevelNode tempNode;

                userTemp = NativeUIUser.Instance;
                // Runs from index 0 to Count − 1, which covers each node once; an empty list makes
                // no calls.
                for (int i = 0; i <= NativeUIUser.Instance.CurrentArray.nodes.Count - 1; i++)
                {
                    tempNode = userTemp.CurrentArray.nodes[i];
                    Constants.Node.gridWS.UpdateNode(tempNode);
                }
                NativeUIUser.Instance.CurrentArray = userTemp.CurrentArray;
                // The same LocalData slot that the dial tap sets to "S".
                NativeUIUser.Instance.LocalData[22, 1, 1] = userTemp.CurrentArray.design;
            }
            else {
                JalnevelNode tempNode;

                userTemp = NativeUIUser.Instance;
                for (int i = 0; i <= NativeUIUser.Instance.CurrentArray.nodes.Count - 1; i++)
                {
                    tempNode = userTemp.CurrentArray.nodes[i];
                    Constants.Node.gridWS.UpdateNode(tempNode);
                }
            }

            // Check if the user used AE
            if (StorageMethods.checkDBForDesign()) {
                // Set JalnevelSystem design to S
                NativeUIUser.Instance.CurrentEnvoy.setDesign("S");
                // Update the System and Envoy objects
                StorageMethods.updateSqliteEnvoy(NativeUIUser.Instance.CurrentEnvoy);
            }

            NativeUIUser.Instance.LocalData[NativeUIUser.Instance.CurrentSystemIndex, NativeUIUser.Instance.CurrentEnvoyIndex, 6] = "1";

            // The label becomes a child of the arrow so it moves and rotates with the dial; on
            // phones this takes it out of the footer, because a view has only one superview.
            arrowImageView.AddSubview(sLabel);

            // Image views ignore touches by default, so the tap recognizer below needs this.
            arrowImageView.UserInteractionEnabled = true;
            arrowImageView.AddGestureRecognizer(new UITapGestureRecognizer(() => {
                String heading = sLabel.Text;
                // A null array or any non-"S" design switches to "S": the array is updated if
                // present, in default-design mode the grid's view is added again to the scroll
                // view and LocalData is updated, and the Envoy design is saved. The picker page is
                // pushed in every case.
                if (!"S".Equals(((ArrayGridView)this.Element).Array?.design)) {
                    if (((ArrayGridView)this.Element).Array != null)
                    {
                        ((ArrayGridView)this.Element).Array.design = "S";
                    }
                    
                    if (AppSettings.defaultArrayDesign) {
                        arrayGridViewModel.GetInstallerGrid().RemoveFromSuperview();
                        arrayGridViewModel.GetInstallerGrid().HideAE = false;
                        this.scrollView.AddSubview(arrayGridViewModel.GetInstallerGrid().View);
                        NativeUIUser.Instance.LocalData[22, 1, 1] = "S";
                    }

                    NativeUIUser.Instance.CurrentEnvoy.setDesign("S");
                    StorageMethods.updateSqliteEnvoy(NativeUIUser.Instance.CurrentEnvoy);
                    SetTabletUI();
                }

                // Push the azimuth page.
                PickerViewPage newPage = new PickerViewPage();
                newPage.Title = Resx.GrahamAzimuthScreens.String("arrayDetailTitle");

                // Set the page's model to the current array.
                EnvoyReportEstimateModel model = new EnvoyReportEstimateModel();
                NativeUIUser tempUser = NativeUIUser.Instance;

                // The count is rows times columns of the constructed grid, so 3 × 4 gives 12.
                model.ModuleCount = tempUser.CurrentArray.currentlyConstructedGridRows * tempUser.CurrentArray.currentlyConstructedGridColumns;
                model.Azimuth = tempUser.CurrentArray.orientation;
                model.RoofType = tempUser.CurrentArray.roofType; 
                model.Title = tempUser.CurrentArray.name;
                model.Ac_module_type = tempUser.CurrentArray.ac_module_type; 

                model.userID = tempUser.userID;
                model.systemID = tempUser.SysID;
                model.envoyID = tempUser.EnvoyID;
                model.arrayID = tempUser.CurrentArray.id;

                // Init in ViewWillAppear rereads this flag from ArrayLatitude, so the picker
                // receives the stored hemisphere.
                model.IsNorthernHemisphere = this.isNorthernHemisphere;
                newPage.Model = model;

                ((ArrayGridView)this.Element).Navigation.PushAsync(newPage);
            }));

			this.View.BackgroundColor = UIColor.FromRGB(0, 0, 0);

			this.View.Add(footerView);
            // The arrow was added to the footer earlier; adding it here moves it onto the scroll
            // view, above the footer.
            this.View.Add(arrowImageView);

			base.ViewDidLoad();
        }

        public override void ViewWillAppear(bool animated)
        {
            base.ViewWillAppear(animated);
            // Init runs on every appearance, so the hemisphere flag follows the current
            // ArrayLatitude setting.
            Init();
        }

        public override void ViewDidAppear(bool animated)
        {
            base.ViewDidAppear(animated);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // The sender is cast directly: a null sender is ignored, but a sender of another type
            // throws.
            ArrayGridModel model = (ArrayGridModel)sender;
            if (model == null || args.PropertyName != "AssignedModuleCount") return;

            this.scannedLabel.Text = $"{Resx.ArrayGrid.String("scannedModules")} {model.AssignedModuleCount}";
        }

        public override void ViewWillDisappear(bool animated)
        {
            base.ViewWillDisappear(animated);
        }

        //Set List of Nodes for current array.
        public void setGridViewDetails(JalnevelArray arrayDetails, nint index)
        {
            // Also hands the array to the grid options; call it after arrayGridViewModel is set
            // and before ViewDidLoad so the node comparison there sees this array.
            this.arrayDetails = arrayDetails;
            this.arrayGridViewModel.GetInstallerGrid().Options.ConstructedArray = arrayDetails;
        }

        /// <summary>
        /// Makes the arrow fully opaque through its layer while leaving Hidden false. The
        /// azimuth label is styled as a white badge with an orange border.
        /// </summary>
        private void SetTabletUI()
        {
            // sLabel's position (55, 70) is in its superview's coordinates, which after
            // ViewDidLoad is the arrow image.
            this.arrowImageView.Layer.Opacity = 1.0f;
            this.sLabel.Hidden = false;
            this.sLabel.Layer.Position = new CGPoint(55, 70);


            sLabel.Font = UIFont.FromName("Helvetica-Bold", 12f);
            sLabel.TextColor = UIColor.White;
            sLabel.Layer.BorderWidth = 2.0f;
            sLabel.Layer.BorderColor = ColorPalette.EnlightenOrange.CGColor;
            sLabel.Layer.CornerRadius = 10;
            sLabel.TextAlignment = UITextAlignment.Center; 

            UITapGestureRecognizer tap = new UITapGestureRecognizer(delegate
            {
                // Toggle design Here....

                if (arrowImageView.Hidden == true)
                {
                    arrowImageView.Hidden = false;
                    sLabel.Hidden = false;
                }
            });

            // During ViewDidLoad's layout branches footerView is still null, so nothing is
            // attached then; later calls from the dial tap each attach another recognizer to the
            // footer.
            footerView?.AddGestureRecognizer(tap);
            arrowImageView.Layer.AnchorPoint = new CGPoint(0.5, 0.45);
        }

        public void MySelector(object sender, EventArgs args)
        {
            // Plays the dial sound through Util; its signature fits an EventHandler.
            Util.playSound(Constants.Sounds.DialSound);
        }

        private void Init()
        {
            // Sends one App Center event on each appearance.
            Analytics.TrackEvent("Array Design Screen");
            // Rereads the hemisphere flag from settings on every appearance.
            object hemisphereSetting = UserPreferences.UserSettings("ArrayLatitude");
            isNorthernHemisphere = hemisphereSetting == null || Convert.ToInt32(hemisphereSetting) > 0;
        }
    }
}
