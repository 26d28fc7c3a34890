/*
 * Hosts the root master-detail layout: the slideout menu as master and whichever page the menu
 * selects as detail. The constructor creates the shared systems list and the menu, then asks the
 * menu to show home, which calls back into setDetailPage. The menu's tap handler writes
 * lastClicked before closing the menu, and the IsPresentedChanged handler here reads it to send
 * one analytics event per close. That handler skips changes that come within 600 ms of the
 * previous one it handled.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Path used to show the slideout menu from the left side.
    /// </summary>
    public class SystemListMasterPage : MasterDetailPage
    {
        public SlideoutMenuPage slideoutMenu;
        public SlideoutMenuItem lastClicked    = null;
        public DateTime lastClickedTime = DateTime.Now;

        public SystemListMasterPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            this.IsGestureEnabled = false; // don't allow the gesture at this root level

            SystemsList systemList = new SystemsList(false);
            slideoutMenu = new SlideoutMenuPage(this, systemList);
            this.Master = slideoutMenu;
            // Runs after Master is set and fills Detail with the landing view through
            // setDetailPage.
            slideoutMenu.setPage(slideoutMenu.home);

            IsPresentedChanged += (object sender, EventArgs e) =>
                {
                    // don't log analytics too quickly, if items are slected too quickly analytics can't keep up?
                    TimeSpan timeSinceLastClick = DateTime.Now - lastClickedTime;
                    // Example: a change 400 ms after the last handled one is ignored entirely and
                    // lastClickedTime is not updated, so the next change is measured from the same
                    // earlier time.
                    TimeSpan ts1 = new TimeSpan(0, 0, 0, 0, 600);

                    if (timeSinceLastClick > ts1)
                    {
                        DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, IsPresented);
                        // On close, lastClicked is matched by reference against the menu items; no
                        // match, including null after the menu was opened and closed without a
                        // tap, logs Close. On open, lastClicked is cleared so a later close
                        // without a tap is not credited to an old item.
                        if (!IsPresented)
                        {
                            string action = "Close"; // default value
                            if (this.lastClicked == this.slideoutMenu.home)
                            {
                                action = "Home";
                            }
                            else if (this.lastClicked == slideoutMenu.connectToEnvoy)
                            {
                                action = "Connect";
                            }
                            else if (this.lastClicked == this.slideoutMenu.systemListMenuItem)
                            {
                                action = "Systems";
                            }
                            else if (this.lastClicked == this.slideoutMenu.swapEnvoysListMenuItem)
                            {
                                action = "SwapEnvoys";
                            }
                            else if (this.lastClicked == this.slideoutMenu.settings)
                            {
                                action = "Settings";
                            }
                            else if (this.lastClicked == this.slideoutMenu.debugMenuItem)
                            {
                                action = "Debug";
                            }
                            else if (this.lastClicked == this.slideoutMenu.videoLibrary)
                            {
                                action = "Video";
                            }
                            else if (this.lastClicked == this.slideoutMenu.helpMenuItem)
                            {
                                action = "Help";
                            }

                            DependencyService.Get<IAnalyticsService>().setEvent("Main_Menu", "Click",
                                                                                action);
                        }
                        else
                        {
                            this.lastClicked = null;
                        }
                        this.lastClickedTime = DateTime.Now;
                    }
                };
        }

        /// <summary>
        /// Wraps the page in a new NavigationPage each time, replacing the previous detail and its
        /// whole navigation stack. A null color code gives a black bar.
        /// </summary>
        public void setDetailPage(Xamarin.Forms.Page newPage, string backgroundColorCode = null)
        {
            if (Device.RuntimePlatform == "Android")
            {
                // on android the keyboard is manually managed, if it's showing then hide it before changing
                // views
                DependencyService.Get<IKeyboardService>().HideSoftKeyboard();
            }

            Color barBackgroundColor;
            if (backgroundColorCode == null)
            {
                barBackgroundColor = Color.Black;
            }
            else
            {
                barBackgroundColor = Color.FromHex(backgroundColorCode);
            }

            // set an id of the top nav menu on the page
            string styleid = "_NavMenu";
            // The suffix is appended only if it is not already there, so a reused page such as the
            // systems list does not collect repeats.
            if (!newPage.StyleId.Contains(styleid))
            {
                newPage.StyleId = newPage.StyleId + styleid;
            }

            this.Detail = new NavigationPage(newPage)
            {
                BarBackgroundColor = barBackgroundColor,
                BarTextColor = Color.White
            };
        }
    }
}
