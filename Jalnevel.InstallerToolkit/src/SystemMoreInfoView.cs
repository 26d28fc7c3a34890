/*
 * Shows a read-only detail page for one system: sync status, site address, owner and host contact
 * cards, and, when enabled, a table of completed device replacements. The constructor builds each
 * section once through the Build methods and stacks them vertically. It then calls RefreshPage,
 * which reloads the system record from the local database and has each Refresh method fill in text
 * and toggle visibility. Build must run before Refresh, because the Refresh methods write to label
 * and layout fields that only the Build methods create. Address text comes from bindings on the
 * passed overview model, while owner and host details come from database user lookups.
 */
using System;
using Xamarin.Forms;
using Newtonsoft.Json;
using RestSharp;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit;
namespace Jalnevel.InstallerToolkit
{
	/// <summary>
	/// Page for one locally stored system. Every reappearance after the first reloads that system's
	/// record, but the replacement table is built only once, in the constructor.
	/// </summary>
	public class SystemMoreInfoView : BaseContentPage
	{
        //MEMBER VARIABLES
		private int jalnevelSystemId;
        /// <summary>
        /// Most recent record loaded by RefreshPage. Every Refresh method reads it and dereferences
        /// its System without a null check, so a failed lookup would throw there.
        /// </summary>
        private SystemInformation systemInfo;

        //VIEW VARIABLES
        private int MAIN_LAYOUT_SPACING = 7;

        private Thickness SECTION_PADDING = new Thickness(10, 10, 10, 10);
        private Color SECTION_BACKGROUND_COLOR = Color.FromHex(ColorCodes.BACKGROUND);
        private Color TEXT_COLOR = Color.White;
        /// <summary>
        /// Named font sizes are resolved when each page instance is created, because field
        /// initializers run before the constructor body.
        /// </summary>
        private Double NORMAL_TEXT_SIZE = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        private Double TITLE_TEXT_SIZE = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

        private double INFO_IMAGE_HEIGHT = 20;
        private double INFO_IMAGE_WIDTH = 20;
        /// <summary>
        /// Image files that RefreshSyncStatusLayout swaps into syncStatusInfoImage: the orange one
        /// when a sync is needed, the white one otherwise.
        /// </summary>
        private string SYNC_NEEDED_INFO_IMAGE_FILENAME = "info_orange.png";
        private string SYNC_NOT_NEEDED_INFO_IMAGE_FILENAME = "info_wht.png";

        /// <summary>
        /// Localized once per page instance. Both owner sections share the owner title, which is
        /// safe because the refresh rules make those two sections mutually exclusive.
        /// </summary>
        private string OWNER_TITLE_STRING = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("SystemOwnerLabel");
        private string HOST_TITLE_STRING = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("SystemHostLabel");

        /// <summary>
        /// Sync status texts, paired one to one with the two image files above.
        /// </summary>
        private string SYNC_NEEDED_STRING = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("SyncNeeded");
        private string SYNC_NOT_NEEDED_STRING = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("SyncNotNeeded");

        /// <summary>
        /// Controls are kept as fields so the Refresh methods can change them after the Build
        /// methods create them. A Refresh call made before its Build call would hit a null field.
        /// </summary>
        StackLayout syncStatusLayout;
        Image syncStatusInfoImage;
        Label syncStatusDescriptionLabel;

        StackLayout addressLayout;
        Label systemStreet2Label;

        StackLayout ownerCustomerLayout;
		Label ownerCustomerFirstnameLastnameLabel;
		Label ownerCustomerEmailLabel;
        Label ownerCustomerPhoneLabel;

        StackLayout ownerThirdPartyLayout;
        Label ownerThirdPartyCompanyNameLabel;
        Label ownerThirdPartyEmailLabel;
        Label ownerThirdPartyPhoneLabel;

        StackLayout hostLayout;
        Label hostFirstNameLastNameLabel;
        Label hostEmailLabel;
        Label hostPhoneLabel;

        /// <summary>
        /// True until the first OnAppearing. That first call skips refreshing because the
        /// constructor has already run RefreshPage.
        /// </summary>
        bool onWayIn = true;

		//METHODS
		public SystemMoreInfoView(int jalnevel_system_id, int enlightenSystemId, SystemOverviewModel system_overview_model)
		{

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.Constructor() start");
            jalnevelSystemId = jalnevel_system_id;
			BindingContext = system_overview_model;
			NavigationPage.SetHasNavigationBar (this, true);

			// Edit awaits the model's edit command and then removes this page from the navigation
			// stack, so going back after an edit does not return here.
			ToolbarItems.Add(new ToolbarItem(Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Edit"), null, async () =>
			{
                DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView: Edit Button Pressed");
                await system_overview_model.ExecuteEditCommand(false);
                Navigation.RemovePage(this);
			}));

			BackgroundImage = Configuration.Instance.backgroundimage;


            StackLayout layout = new StackLayout
            {
                Spacing = MAIN_LAYOUT_SPACING
            };


            // Sections are built in the same order they are added below, which is their
            // top-to-bottom order on screen.
            BuildSyncStatusLayout();
            BuildAddressLayout();
            BuildOwnerCustomerLayout();
            BuildOwnerThirdPartyLayout();
            BuildHostLayout();

            //Add things to main layout
            layout.Children.Add(syncStatusLayout);
            layout.Children.Add(addressLayout);
            layout.Children.Add(ownerCustomerLayout);
            layout.Children.Add(ownerThirdPartyLayout);
            layout.Children.Add(hostLayout);
   

            //if the account has completed RMAs, add them to the page
            if (Configuration.Instance.GetAcmRmaEnabled())
            {
                RmaList rmaList = new RmaList();
                // Fills rmaList.completedAcmRmas, which is checked for both null and empty before
                // any controls are created.
                rmaList.GetAcmRmasFromDbForEnlightenId(enlightenSystemId);
                if (rmaList.completedAcmRmas != null && rmaList.completedAcmRmas.Count > 0)
                {
                    StackLayout rmaGroupListLayout = new StackLayout();
                    rmaGroupListLayout.Padding = 5;
                    rmaGroupListLayout.Orientation = StackOrientation.Vertical;
                    rmaGroupListLayout.VerticalOptions = LayoutOptions.Start;
                    rmaGroupListLayout.BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND);

                    StackLayout heading_layout = new StackLayout();
                    heading_layout.Padding = new Thickness(5, 0, 0, 0);
                    heading_layout.Children.Add(new Label
                    {
                        TextColor = Color.White,
                        FontSize = 15,
                        FontAttributes = FontAttributes.Bold,
                        Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("CompletedDeviceReplacements")
                    });

                    rmaGroupListLayout.Children.Add(heading_layout);

                    // A single TableSection collects one RmaCompleteCell per entry. Uneven rows
                    // let each cell size to its own content.
                    TableSection ts = new TableSection();

                    CustomTableView custom_table_view = new CustomTableView
                    {
                        Root = new TableRoot
                        {
                            ts
                        },
                        BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND),
                        HasUnevenRows = true,
                        Intent = TableIntent.Data
                    };

                
                    foreach (AcmRma acm_rma in rmaList.completedAcmRmas)
                    {
                        // Entries with a null rmas list get no cell. If every entry is null, the
                        // heading still appears above an empty table.
                        if (acm_rma.rmas == null)
                        {
                       
                            continue;
                        }
                        else
                        {
                            RmaCompleteCell rma_cell = new RmaCompleteCell(acm_rma);
                            ts.Add(rma_cell);
                        }
                    }

                    rmaGroupListLayout.Children.Add(custom_table_view);

                    layout.Children.Add(rmaGroupListLayout);
                }
            }
            



            //Set Layout
            RefreshPage();
			Content = layout;

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.Constructor() end");
        }

        /// <summary>
        /// Runs each time the page becomes visible. Only the first time is skipped, since the
        /// constructor already loaded fresh data; after that, for example on returning from a
        /// pushed page, data is reloaded.
        /// </summary>
        protected override void OnAppearing()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.OnAppearing() start");
            base.OnAppearing();

            // Clearing the flag here makes every later appearance fall through to RefreshPage.
            if(onWayIn == true)
            {
                onWayIn = false;
            }
            else
            {
                RefreshPage();
            }

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.OnAppearing() end");
        }

        /// <summary>
        /// Reads the record again on every call, so changes saved by other pages appear when this
        /// page comes back. The Refresh calls come after the assignment because each one reads
        /// systemInfo.
        /// </summary>
        private void RefreshPage()
        {
            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.RefreshPage() start");

            systemInfo = Configuration.Instance.JalnevelDatabase.GetSystemInformation(jalnevelSystemId);
            // Title follows the reloaded system name, so a rename made elsewhere updates the
            // header on the next appearance.
            Title = systemInfo.System.SystemName;

            RefreshSyncStatusLayout();
            RefreshAddressLayout();
            RefreshOwnerCustomerLayout();
            RefreshOwnerThirdPartyLayout();
            RefreshHostLayout();

            DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemMoreInfoView.RefreshPage() end");

        }

        private void BuildSyncStatusLayout()
        {
            // Horizontal row that places the status icon to the left of the text block.
            syncStatusLayout = new StackLayout()
            {
                Padding = SECTION_PADDING,
                BackgroundColor = SECTION_BACKGROUND_COLOR,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill,            
            };

            //Sync Status Info Image
            syncStatusInfoImage = new Image
            {
                Source = "asdf asdf asdf asdf asdf asdf asdf asdf asdf asdfasdf asdf asdf asdf asdf",
                HeightRequest = INFO_IMAGE_HEIGHT,
                WidthRequest = INFO_IMAGE_WIDTH,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                StyleId = "syncStatusInfoImage"
            };

            // The icon is added before the text wrapper so it sits first in the horizontal row.
            syncStatusLayout.Children.Add(syncStatusInfoImage);

            syncStatusDescriptionLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "syncStatusDescriptionLabel"
            };
         
            //Content in a Stacklayout to give the text a bottom margin
            StackLayout layoutWithMargins = new StackLayout
            {
                BackgroundColor = SECTION_BACKGROUND_COLOR,
                Padding = new Thickness(0, 0, 0, 10),
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand, 

            };

            layoutWithMargins.Children.Add(syncStatusDescriptionLabel);
            syncStatusLayout.Children.Add(layoutWithMargins);
        }

        /// <summary>
        /// A single call to systemNeedsSyncing picks both the text and the icon, so the two always
        /// change together on each refresh.
        /// </summary>
        private void RefreshSyncStatusLayout()
        {
            if(systemInfo.System.systemNeedsSyncing())
            {
                syncStatusDescriptionLabel.Text = SYNC_NEEDED_STRING;
                syncStatusInfoImage.Source = SYNC_NEEDED_INFO_IMAGE_FILENAME;
            }
            else
            {
                syncStatusDescriptionLabel.Text = SYNC_NOT_NEEDED_STRING;
                syncStatusInfoImage.Source = SYNC_NOT_NEEDED_INFO_IMAGE_FILENAME;
            }
        }

        /// <summary>
        /// These labels take their text from bindings on the overview model, not from systemInfo.
        /// Binding paths are plain strings, so a renamed model property leaves its label blank
        /// without any exception.
        /// </summary>
        private void BuildAddressLayout()
        {
            //Address Layout
            addressLayout = new StackLayout
            {
                Padding = SECTION_PADDING,
                BackgroundColor = SECTION_BACKGROUND_COLOR,
            };

            // Bold first line of the address card, bound to AddressText.
            Label systemNameAndRefLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = TITLE_TEXT_SIZE,
                FontAttributes = FontAttributes.Bold,
                StyleId = "systemNameAndRefLabel"
            };
            systemNameAndRefLabel.SetBinding(Label.TextProperty, "AddressText");

            Label systemStreet1Label = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "systemStreet1Label"
            };
            systemStreet1Label.SetBinding(Label.TextProperty, "AddressDetailsStreet1Text");

            // Street 2 is the only address label kept as a field, because RefreshAddressLayout
            // toggles its visibility after it is built.
            systemStreet2Label = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "systemStreet2Label"
            };
            systemStreet2Label.SetBinding(Label.TextProperty, "AddressDetailsStreet2Text");

            Label systemCityStateZipLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "systemCityStateZipLabel"
            };
            systemCityStateZipLabel.SetBinding(Label.TextProperty, "AddressDetailsCityTownText");

            Label systemCountryLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "systemCountryLabel"
            };
            systemCountryLabel.SetBinding(Label.TextProperty, "AddressDetailsCountryText");

            addressLayout.Children.Add(systemNameAndRefLabel);
            addressLayout.Children.Add(systemStreet1Label);
            addressLayout.Children.Add(systemStreet2Label);
            addressLayout.Children.Add(systemCityStateZipLabel);
            addressLayout.Children.Add(systemCountryLabel);
        }

        /// <summary>
        /// Visibility follows systemInfo.System.Street_2, while the displayed text comes from the
        /// binding. For example, a Street_2 of null or "" collapses the row so no blank line
        /// appears between street 1 and the city line.
        /// </summary>
        private void RefreshAddressLayout()
        {
            if (string.IsNullOrEmpty(systemInfo.System.Street_2))
            {
                systemStreet2Label.IsVisible = false;
            }
            else
            {
                systemStreet2Label.IsVisible = true;
            }
        }

        /// <summary>
        /// Card for a customer-owned system. The title text is fixed; the other three labels start
        /// empty and are filled by RefreshOwnerCustomerLayout.
        /// </summary>
        private void BuildOwnerCustomerLayout()
        {
            ownerCustomerLayout = new StackLayout
            {
                Padding = SECTION_PADDING,
                BackgroundColor = SECTION_BACKGROUND_COLOR
            };

            Label ownerCustomerTitleLabel = new Label
            {
                Text = OWNER_TITLE_STRING,
                TextColor = TEXT_COLOR,
                FontSize = TITLE_TEXT_SIZE,
                FontAttributes = FontAttributes.Bold,
                StyleId = "ownerCustomerTitleLabel"
            };

            ownerCustomerFirstnameLastnameLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerCustomerFirstnameLastnameLabel"
            };

            ownerCustomerEmailLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerCustomerEmailLabel"
            };

            ownerCustomerPhoneLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerCustomerPhoneLabel"
            };

            ownerCustomerLayout.Children.Add(ownerCustomerTitleLabel);
            ownerCustomerLayout.Children.Add(ownerCustomerFirstnameLastnameLabel);
            ownerCustomerLayout.Children.Add(ownerCustomerEmailLabel);
            ownerCustomerLayout.Children.Add(ownerCustomerPhoneLabel);
        }

        /// <summary>
        /// Shown only for non-CE systems that are not third-party owned, and only when the owner
        /// lookup returns a nonzero UserId. Name and email are always written even if empty, and
        /// only the phone row hides. Example: ThirdPartyOwned false, owner UserId 42 with no phone
        /// gives a visible card with name and email and no phone row.
        /// </summary>
        private void RefreshOwnerCustomerLayout()
        {
            // CE systems hide this card and skip the database lookup completely.
            if (systemInfo.System.Is_a_CE_System)
            {
                ownerCustomerLayout.IsVisible = false;
                return;
            }

            if(systemInfo.System.ThirdPartyOwned == false)
            {
                JalnevelUser owner = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(systemInfo.System.OwnerUserId);
                // A UserId of 0 is treated as no owner found and hides the whole card instead of
                // showing blank lines.
                if (owner.UserId != 0)
                {
                    // Built as first name, a space, then last name. A user with only a last name
                    // therefore shows a leading space.
                    ownerCustomerFirstnameLastnameLabel.Text = owner.FirstName + " " + owner.LastName;
                    ownerCustomerEmailLabel.Text = owner.Email;
                    if (!String.IsNullOrEmpty(owner.Phone))
                    {
                        ownerCustomerPhoneLabel.Text = owner.Phone;
                        ownerCustomerPhoneLabel.IsVisible = true;
                    }
                    else
                    {
                        ownerCustomerPhoneLabel.IsVisible = false;
                    }
                    ownerCustomerLayout.IsVisible = true;
                }
                else
                {
                    ownerCustomerLayout.IsVisible = false;
                }
            }
            else
            {
                ownerCustomerLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Card for a third-party-owned system. It reuses the owner title, and its three detail
        /// labels are filled or hidden one by one during refresh.
        /// </summary>
        private void BuildOwnerThirdPartyLayout()
        {
            ownerThirdPartyLayout = new StackLayout
            {
                Padding = SECTION_PADDING,
                BackgroundColor = SECTION_BACKGROUND_COLOR
            };

            Label ownerThirdPartyTitleLabel = new Label
            {
                Text = OWNER_TITLE_STRING,
                TextColor = TEXT_COLOR,
                FontSize = TITLE_TEXT_SIZE,
                FontAttributes = FontAttributes.Bold,
                StyleId = "ownerThirdPartyTitleLabel"
            };

            ownerThirdPartyCompanyNameLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerThirdPartyCompanyNameLabel"
            };

            ownerThirdPartyEmailLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerThirdPartyEmailLabel"
            };

            ownerThirdPartyPhoneLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "ownerThirdPartyPhoneLabel"
            };

            ownerThirdPartyLayout.Children.Add(ownerThirdPartyTitleLabel);
            ownerThirdPartyLayout.Children.Add(ownerThirdPartyCompanyNameLabel);
            ownerThirdPartyLayout.Children.Add(ownerThirdPartyEmailLabel);
            ownerThirdPartyLayout.Children.Add(ownerThirdPartyPhoneLabel);
        }

        /// <summary>
        /// Mirror of the customer card for third-party-owned systems. Here company, email and phone
        /// each hide on their own when null or empty, and no personal name is shown.
        /// </summary>
        private void RefreshOwnerThirdPartyLayout()
        {
            if (systemInfo.System.Is_a_CE_System)
            {
                ownerThirdPartyLayout.IsVisible = false;
                return;
            }

            if (systemInfo.System.ThirdPartyOwned == true)
            {
                // Uses the same OwnerUserId as the customer card. Which card appears depends only
                // on ThirdPartyOwned.
                JalnevelUser owner = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(systemInfo.System.OwnerUserId);
                if (owner.UserId != 0)
                {
                    if (!String.IsNullOrEmpty(owner.CompanyName))
                    {
                        ownerThirdPartyCompanyNameLabel.Text = owner.CompanyName;
                        ownerThirdPartyCompanyNameLabel.IsVisible = true;
                    }
                    else
                    {
                        ownerThirdPartyCompanyNameLabel.IsVisible = false;
                    }

                    if (!String.IsNullOrEmpty(owner.Email))
                    {
                        ownerThirdPartyEmailLabel.Text = owner.Email;
                        ownerThirdPartyEmailLabel.IsVisible = true;
                    }
                    else
                    {
                        ownerThirdPartyEmailLabel.IsVisible = false;
                    }

                    if (!String.IsNullOrEmpty(owner.Phone))
                    {
                        ownerThirdPartyPhoneLabel.Text = owner.Phone;
                        ownerThirdPartyPhoneLabel.IsVisible = true;
                    }
                    else
                    {
                        ownerThirdPartyPhoneLabel.IsVisible = false;
                    }

                    // The card shows only if at least one detail row is visible. Example: with
                    // company and email empty but phone set, the card shows the title and the
                    // phone row; with all three empty, the card is hidden.
                    ownerThirdPartyLayout.IsVisible = ownerThirdPartyCompanyNameLabel.IsVisible || ownerThirdPartyEmailLabel.IsVisible || ownerThirdPartyPhoneLabel.IsVisible;
                }
                else
                {
                    ownerThirdPartyLayout.IsVisible = false;
                }
            }
            else
            {
                ownerThirdPartyLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Host contact card. Its structure matches the customer owner card, but it is filled from
        /// a separate user lookup.
        /// </summary>
        private void BuildHostLayout()
        {
            hostLayout = new StackLayout
            {
                Padding = SECTION_PADDING,
                BackgroundColor = SECTION_BACKGROUND_COLOR
            };

            Label hostTitleLabel = new Label
            {
                Text = HOST_TITLE_STRING,
                TextColor = TEXT_COLOR,
                FontSize = TITLE_TEXT_SIZE,
                FontAttributes = FontAttributes.Bold,
                StyleId = "hostTitleLabel"
            };

            hostFirstNameLastNameLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "hostFirstnameLastnameLabel"
            };

            hostEmailLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "hostEmailLabel"
            };

            hostPhoneLabel = new Label
            {
                Text = "",
                TextColor = TEXT_COLOR,
                FontSize = NORMAL_TEXT_SIZE,
                StyleId = "hostPhoneLabel"
            };

            hostLayout.Children.Add(hostTitleLabel);
            hostLayout.Children.Add(hostFirstNameLastNameLabel);
            hostLayout.Children.Add(hostEmailLabel);
            hostLayout.Children.Add(hostPhoneLabel);
        }

        /// <summary>
        /// The host card appears only for third-party-owned, non-CE systems. A customer-owned
        /// system never shows a host, even if HostUserId is set.
        /// </summary>
        private void RefreshHostLayout()
        {
            if (systemInfo.System.Is_a_CE_System)
            {
                hostLayout.IsVisible = false;
                return;
            }

            if (systemInfo.System.ThirdPartyOwned == true)
            {
                // Looked up by HostUserId rather than OwnerUserId, so the owner and host cards can
                // show different people for the same system.
                JalnevelUser host = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(systemInfo.System.HostUserId);
                // As with the owner cards, a UserId of 0 hides the whole host card.
                if (host.UserId != 0)
                {
                    // Name and email are written even when empty; only the phone row below can
                    // hide on its own.
                    hostFirstNameLastNameLabel.Text = host.FirstName + " " + host.LastName;
                    hostEmailLabel.Text = host.Email;
                    if (!String.IsNullOrEmpty(host.Phone))
                    {
                        hostPhoneLabel.Text = host.Phone;
                        hostPhoneLabel.IsVisible = true;
                    }
                    else
                    {
                        hostPhoneLabel.IsVisible = false;
                    }
                    hostLayout.IsVisible = true;
                }
                else
                {
                    hostLayout.IsVisible = false;
                }
            }
            else
            {
                hostLayout.IsVisible = false;
            }
        }
        public void onRmaGetAttemptComplete(bool success) { }
    }
}
