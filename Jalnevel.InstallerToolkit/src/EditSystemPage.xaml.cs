/*
 * Creates or edits one system record. The constructor loads the system, either fresh from the
 * database by id or as a new record seeded from saved settings, together with its owner and host
 * users. It binds all three to the page's entries through the nested value converters and wires up
 * focus order, pickers and delete handlers. Envoy and array deletions tapped in the lists are only
 * queued in DeletedEnvoys and DeletedArrays; nothing is written until the Save toolbar item runs
 * CheckValidation. CheckValidation runs the validators in a fixed order, shows the first failure
 * as an alert, and calls SaveSystem only when every check passes. SaveSystem applies the queued
 * deletions, stores the users and the system, attaches an optional envoy, brings the AC battery
 * array to the expected count and leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Localization; 

namespace Jalnevel.InstallerToolkit
{ 
	public partial class EditSystemPage : BaseContentPage
	{
		/// <summary>
		/// The record every system binding on the page uses as its source; validators read it and
		/// SaveSystem writes it back to the database.
		/// </summary>
		JalnevelSystem system;
		/// <summary>
		/// Owner and host users looked up by the ids on the system. The entries and locked labels
		/// bind to these instances, and the validators trim and overwrite their fields before
		/// SaveSystem reads them.
		/// </summary>
		JalnevelUser ownerUser;
		JalnevelUser hostUser;

		/// <summary>
		/// Envoys and arrays the user confirmed for deletion; they are removed from the lists at
		/// once but deleted from the database only in SaveSystem, so leaving without saving
		/// discards them.
		/// </summary>
		List<JalnevelEnvoy> DeletedEnvoys = new List<JalnevelEnvoy>();
		List<JalnevelArray> DeletedArrays = new List<JalnevelArray>();
		/// <summary>
		/// Optional envoy passed by the caller; SaveSystem uses it only when the saved system was
		/// new (SystemId 0 before the save).
		/// </summary>
		JalnevelEnvoy envoyToAdd;

		/// <summary>
		/// Read in OnAppearing to move focus to the AC battery count entry once the page is shown.
		/// </summary>
		bool setFocusToAcbEntry;

		/// <summary>
		/// True when the caller passed an existing system; it decides whether zero counts display
		/// as 0 or as an empty entry.
		/// </summary>
		bool isEdit;
		List<JalnevelState> stateData;
		/// <summary>
		/// Shared by the state entry binding; OpenSelectCountry replaces its stateData list when
		/// the country changes, so the binding converts against the new country's states.
		/// </summary>
		StateCodeToStateName stateCodeConverter;
		List<JalnevelCountry> countryData;
		/// <summary>
		/// Passed alongside countryData to the country picker.
		/// </summary>
		List <JalnevelCountry> supportedCountries;

		/// <summary>
		/// Item sources of the two list views; removing an item here updates the list on screen
		/// immediately.
		/// </summary>
		ObservableCollection<JalnevelEnvoy> Envoys;
		ObservableCollection<JalnevelArray> Arrays;

		/// <summary>
		/// Upper bound on trimmed length for owner and host first name, last name, email and phone:
		/// 255 characters pass, 256 fail.
		/// </summary>
		private const int MAX_OWNER_FIELD_NAME = 255;
		/// <summary>
		/// Horizontal page padding used in every width calculation below, e.g. a full-width control
		/// is screenWidth minus 2 × 10.
		/// </summary>
		private const int pagePadding = 10;
		// Width of the heading column beside the gateway and array lists.
		private const int HeadingWidth = 100;
		/// <summary>
		/// Resolved once when the page is built; CANCEL_STRING is also compared with the action
		/// sheet result to detect a cancel.
		/// </summary>
		private string SELECT_EMAIL_ADDRESS_TITLE_STRING = JalnevelLocalization.GetLocalizedString("SelectEmailAddressTitle");
		private string CANCEL_STRING = JalnevelLocalization.GetLocalizedString("Cancel");

		public EditSystemPage(JalnevelSystem selectedSystem, bool setFocusToAcbEntry, JalnevelEnvoy envoyToAdd = null)
		{
			InitializeComponent();

			this.setFocusToAcbEntry = setFocusToAcbEntry;

			// if selectedSystem is null, new system was created, if not, existing system was selected from list
			isEdit = selectedSystem != null;

			// The Save toolbar item is the only path into validation and saving; the system is not
			// written anywhere else on this page except by DeleteSystem.
			this.ToolbarItems.Add(new ToolbarItem(JalnevelLocalization.GetLocalizedString("Save"), null, async () =>
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Save Button Pressed");

				await CheckValidation();
			}));

			//if system already exists, we need to get its values
			if (isEdit)
			{
				// The system is reloaded by id, so the page edits a fresh database instance rather
				// than the object the caller holds.
				system = Configuration.Instance.JalnevelDatabase.GetSystemById(selectedSystem.SystemId); 
			}
			// else new system needs to be created
			else
			{
				system = new JalnevelSystem();
				system.InitJalnevelSystem();
				// A new system starts with the country saved by the last SaveSystem call, falling
				// back to the company country when that setting is empty.
				system.Country = DependencyService.Get<ISettingsService>().GetValueOrDefault<string>("PreviouslySelectedCountry", "");
				if (string.IsNullOrEmpty(system.Country))
				{
					system.Country = Configuration.Instance.getCompanyCountry();
				}
				// The owner type defaults to the last saved choice; for third-party ownership the
				// last third-party owner id is preloaded so the owner user lookup below finds that
				// person.
				system.ThirdPartyOwned = Configuration.Instance.getLastThirdPartyOwnedChoice();
				if(system.ThirdPartyOwned)
				{
					system.OwnerUserId = Configuration.Instance.getLastThirdPartyOwnerId();
				}
			} 

			// Must run after system is settled so the ids reflect either the stored record or the
			// new-system defaults set above.
			ownerUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.OwnerUserId);
			hostUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(system.HostUserId);
			this.envoyToAdd = envoyToAdd;

			// Completed handlers chain focus through the form in entry order: name, reference,
			// modules, then batteries or the country picker.
			SystemNameEntry.SetBinding(Entry.TextProperty, new Binding("SystemName", source: system));
			SystemNameEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			SystemNameEntry.Completed += (object sender, EventArgs e) =>
			{
				InstallerRefEntry.Focus();
			};

			InstallerRefEntry.SetBinding(Entry.TextProperty, new Binding("Ref_id", source: system));
			InstallerRefEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			InstallerRefEntry.Completed += (object sender, EventArgs e) =>
			{
				ModulesEntry.Focus();
			};

			// Passed to IntToString as the converter parameter: "EDIT" makes a zero count display
			// as 0, while an empty parameter (new system) shows a zero count as an empty entry.
			string whenToShowEnvoyAndArrayDetails = string.Empty;
			if (isEdit)
			{
				whenToShowEnvoyAndArrayDetails = "EDIT";
			}
			ModulesEntry.SetBinding(Entry.TextProperty, new Binding("Expected_PCU_Count", BindingMode.Default, new IntToString(), whenToShowEnvoyAndArrayDetails, source: system));

			// With AC batteries supported, the modules entry hands focus to the battery entry and
			// the battery entry opens the country picker; otherwise the modules entry opens the
			// picker directly and the battery section is hidden. Both the Completed and handler
			// events are hooked on each entry.
			if (Configuration.Instance.GetAcbSupported())
			{
				ModulesEntry.Completed += (object sender, EventArgs e) =>
				{
					ACBatteriesEntry.Focus();
				};

				ModulesEntry.handler += (object sender, EventArgs e) =>
				{
					ACBatteriesEntry.Focus();
				};

				ACBatteriesEntry.SetBinding(Entry.TextProperty, new Binding("Expected_ACB_Count", BindingMode.Default, new IntToString(), whenToShowEnvoyAndArrayDetails, source: system));
				ACBatteriesEntry.handler += OpenSelectCountry;
				ACBatteriesEntry.Completed += OpenSelectCountry;
			}
			else
			{
				ModulesEntry.handler += OpenSelectCountry;
				ModulesEntry.Completed += OpenSelectCountry;

				ACBatterySection.IsVisible = false;
			}

			// States are loaded for the current country; the state controls are shown only when
			// that country has at least one state, the same rule OpenSelectCountry applies after a
			// country change.
			stateData = Configuration.Instance.JalnevelDatabase.GetStates(system.Country);
            stateCodeConverter = new StateCodeToStateName(stateData);
			if (stateData.Count >= 1)
            {
                StateProvinceEntry.IsVisible = true;
                StateProvinceButton.IsVisible = true;
				StateProvinceLayout.IsVisible = true;
            }
            else
            {
				StateProvinceEntry.IsVisible = false;
				StateProvinceButton.IsVisible = false;
				StateProvinceLayout.IsVisible = false;
            }

			countryData = Configuration.Instance.JalnevelDatabase.GetCountries();
			supportedCountries = Configuration.Instance.JalnevelDatabase.GetSupportedCountries();
			// The entry displays the country name but writes back the country code through
			// CountryCodeToCountryName, so system.Country always holds a code or an empty string.
			CountryEntry.SetBinding(Entry.TextProperty, new Binding("Country", BindingMode.Default, new CountryCodeToCountryName(countryData), source: system));
			// For example, with a 360 unit screen the country entry and button are 360 − 20 = 340
			// wide.
			CountryEntry.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 2;
			// Focusing the entry hides the soft keyboard and opens the picker, so the country is
			// only ever chosen from the list, never typed.
			CountryEntry.Focused += (object sender, FocusEventArgs e) =>
			{
				DependencyService.Get<IKeyboardService>().HideSoftKeyboard();
				OpenSelectCountry(sender, e);
			};

			CountryButton.Clicked += OpenSelectCountry;
			CountryButton.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 2;


			Street1Entry.SetBinding(Entry.TextProperty, new Binding("Street_1", source: system));
			Street1Entry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			Street1Entry.Completed += (object sender, EventArgs e) =>
			{
				Street2Entry.Focus();
			};

			Street2Entry.SetBinding(Entry.TextProperty, new Binding("Street_2", source: system));
			Street2Entry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			Street2Entry.Completed += (object sender, EventArgs e) =>
			{
				CityEntry.Focus();
			};

			CityEntry.SetBinding(Entry.TextProperty, new Binding("City_Town", source: system));
			CityEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			// From the city, focus goes to the state picker only when the state controls are
			// visible for this country; otherwise it goes straight to the postal code.
			CityEntry.Completed += (object sender, EventArgs e) =>
			{
				if (StateProvinceEntry.IsVisible)
				{
					OpenSelectStateProvince(sender, e);
				}
				else
				{
					PostalEntry.Focus();
				}
			};

			StateProvinceEntry.SetBinding(Entry.TextProperty, new Binding("State", converter: stateCodeConverter, source: system));
			StateProvinceEntry.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 2;
			// Like the country entry, focusing the state entry opens the picker instead of
			// accepting typed text.
			StateProvinceEntry.Focused += (object sender, FocusEventArgs e) =>
			{
				DependencyService.Get<IKeyboardService>().HideSoftKeyboard();
				OpenSelectStateProvince(sender, e);
			};

			StateProvinceButton.Clicked += OpenSelectStateProvince;
			StateProvinceButton.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 2;


			PostalEntry.SetBinding(Entry.TextProperty, new Binding("Postal_Code", source: system));
 			PostalEntry.Keyboard = Keyboard.Create(KeyboardFlags.None);
			// A third-party owner shows only the email field, because first name, last name and
			// phone are hidden by OwnerTypeToOwnerFieldsVisible, so focus skips to OwnerEmail.
			PostalEntry.Completed += (object sender, EventArgs e) =>
			{
				if (system.ThirdPartyOwned)
				{
					OwnerEmail.Focus();
				}
				else
				{
					OwnerFirstName.Focus();
				}
			};

			OwnerFirstName.Keyboard = Keyboard.Create(KeyboardFlags.None);
			OwnerFirstName.Completed += (object sender, EventArgs e) =>
			{
				OwnerLastName.Focus();
			};
			OwnerLastName.Keyboard = Keyboard.Create(KeyboardFlags.None);
			OwnerLastName.Completed += (object sender, EventArgs e) =>
			{
				OwnerEmail.Focus();
			};
			OwnerEmail.Keyboard = Keyboard.Create(KeyboardFlags.None);
			// Skips the hidden owner phone field for third-party ownership and moves on to the
			// host fields.
			OwnerEmail.Completed += (object sender, EventArgs e) =>
			{
				if (system.ThirdPartyOwned)
				{
					HostFirstName.Focus();
				}
				else
				{
					OwnerPhoneNumber.Focus();
				}
			};
			OwnerPhoneNumber.Keyboard = Keyboard.Create(KeyboardFlags.None);
			OwnerPhoneNumber.Completed += (object sender, EventArgs e) =>
			{
				HostFirstName.Focus();
			};

			HostFirstName.Keyboard = Keyboard.Create(KeyboardFlags.None); 
			HostFirstName.Completed += (object sender, EventArgs e) =>
			{
				HostLastName.Focus();
			};
			HostLastName.Keyboard = Keyboard.Create(KeyboardFlags.None);
			HostLastName.Completed += (object sender, EventArgs e) =>
			{
				HostEmail.Focus();
			};
			HostEmail.Keyboard = Keyboard.Create(KeyboardFlags.None);
			HostEmail.Completed += (object sender, EventArgs e) =>
			{
				HostPhoneNumber.Focus();
			};
			HostPhoneNumber.Keyboard = Keyboard.Create(KeyboardFlags.None);

			var emailSelectionTapped = new TapGestureRecognizer();
			// Offers the emails of stored third-party owners, skipping users with an empty email,
			// but only while the owner is not locked in. A chosen address is written to
			// OwnerEmail.Text, and its binding carries it into ownerUser.Email.
			emailSelectionTapped.Tapped += async (s, e) =>
			{
				if (!system.OwnerUserIdLockedIn)
				{
					List<JalnevelUser> previousThirdPartyUsers = Configuration.Instance.JalnevelDatabase.GetUsersWhoAreThirdPartyOwnersInDb();
					List<string> emailList = new List<string>();
					if (previousThirdPartyUsers != null && previousThirdPartyUsers.Count > 0)
					{
						foreach(JalnevelUser user in previousThirdPartyUsers)
						{
							if(!string.IsNullOrEmpty(user.Email))
							{
								emailList.Add(user.Email);
							}
						}
					}

					string[] emailArray = emailList.ToArray();
					string choice = await DisplayActionSheet(SELECT_EMAIL_ADDRESS_TITLE_STRING, CANCEL_STRING, null, emailArray);
					// Any result other than the cancel text, including a picked address, replaces
					// the owner email.
					if (choice != CANCEL_STRING)
					{
						OwnerEmail.Text = choice;
					}
				}
			};
			EmailSelector.GestureRecognizers.Add(emailSelectionTapped);

			var ownerSelectionTapped = new TapGestureRecognizer();
			// The owner type can change only while neither the owner nor the host is locked in. A
			// response of 1 means customer-owned, 2 means third-party; any other response leaves
			// ThirdPartyOwned as it was.
			ownerSelectionTapped.Tapped += async (s, e) =>
			{
				if (!system.OwnerUserIdLockedIn && !system.HostUserIdLockedIn)
				{
					int customerOwned = 1;
					int thirdPartyOwned = 2;
					int response = await ToolkitAlerts.DisplayCustomAlertWithIdAsync(
						"SelectSystemOwner", null);
					if (response == customerOwned)
					{
						system.ThirdPartyOwned = false;
					}
					else if (response == thirdPartyOwned)
					{
						system.ThirdPartyOwned = true;
					}
				}
			};
			OwnerSelect.GestureRecognizers.Add(ownerSelectionTapped);
			// Both the editable and the locked sections show the same owner type label, converted
			// from the ThirdPartyOwned flag.
			OwnerType.SetBinding(Label.TextProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerName(), source: system));
			OwnerLockedType.SetBinding(Label.TextProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerName(), source: system));

			// The email chooser is visible only for a third-party owned system with at least one
			// stored third-party owner.
			EmailSelector.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new ThirdPartyOwnedToEmailSelectionVisibility(), source: system));

			OwnerFirstName.SetBinding(Entry.TextProperty, new Binding("FirstName", source: ownerUser));
			OwnerLastName.SetBinding(Entry.TextProperty, new Binding("LastName", source: ownerUser));
			OwnerEmail.SetBinding(Entry.TextProperty, new Binding("Email", source: ownerUser));
			OwnerPhoneNumber.SetBinding(Entry.TextProperty, new Binding("Phone", source: ownerUser));

			OwnerLockedFirstName.SetBinding(Label.TextProperty, new Binding("FirstName", source: ownerUser));
			OwnerLockedLastName.SetBinding(Label.TextProperty, new Binding("LastName", source: ownerUser));
			OwnerLockedEmail.SetBinding(Label.TextProperty, new Binding("Email", source: ownerUser));
			OwnerLockedPhoneNumber.SetBinding(Label.TextProperty, new Binding("Phone", source: ownerUser));

			// First name, last name and phone are shown only for customer ownership; a third-party
			// owner is identified by email alone.
			OwnerFirstName.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerFieldsVisible(), source: system));
			OwnerLastName.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerFieldsVisible(), source: system));
			OwnerPhoneNumber.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerFieldsVisible(), source: system));
			OwnerLockedFirstName.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerFieldsVisible(), source: system));
			OwnerLockedLastName.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, new OwnerTypeToOwnerFieldsVisible(), source: system));
			// The locked phone label is hidden when the owner has no phone, so an empty row is not
			// shown.
			OwnerLockedPhoneNumber.SetBinding(IsVisibleProperty, new Binding("Phone", BindingMode.OneWay, new StringContentToVisibility(), source: ownerUser));

			// OwnerUserIdLockedIn selects the read-only labels or the editable entries; the two
			// bindings are inverses, so exactly one section is visible.
			OwnerLockedSection.SetBinding(IsVisibleProperty, new Binding("OwnerUserIdLockedIn", BindingMode.OneWay, source: system));
			OwnerSection.SetBinding(IsVisibleProperty, new Binding("OwnerUserIdLockedIn", BindingMode.OneWay, new InvertBool(), source: system));

			HostFirstName.SetBinding(Entry.TextProperty, new Binding("FirstName", source: hostUser));
			HostLastName.SetBinding(Entry.TextProperty, new Binding("LastName", source: hostUser));
			HostEmail.SetBinding(Entry.TextProperty, new Binding("Email", source: hostUser));
			HostPhoneNumber.SetBinding(Entry.TextProperty, new Binding("Phone", source: hostUser));

			HostLockedFirstName.SetBinding(Label.TextProperty, new Binding("FirstName", source: hostUser));
			HostLockedLastName.SetBinding(Label.TextProperty, new Binding("LastName", source: hostUser));
			HostLockedEmail.SetBinding(Label.TextProperty, new Binding("Email", source: hostUser));
			HostLockedPhoneNumber.SetBinding(Label.TextProperty, new Binding("Phone", source: hostUser));
			HostLockedPhoneNumber.SetBinding(IsVisibleProperty, new Binding("Phone", BindingMode.OneWay, new StringContentToVisibility(), source: hostUser));

			// The host section follows the same locked-or-editable rule, driven by
			// HostUserIdLockedIn.
			HostLockedSection.SetBinding(IsVisibleProperty, new Binding("HostUserIdLockedIn", BindingMode.OneWay, source: system));
			HostUnlockedSection.SetBinding(IsVisibleProperty, new Binding("HostUserIdLockedIn", BindingMode.OneWay, new InvertBool(), source: system));

			// The whole owner and host block is hidden for CE systems. The host divider and
			// section appear only for third-party ownership, and ValidateHostFields checks the
			// host only in that case.
			OwnerHostSection.SetBinding(IsVisibleProperty, new Binding("Is_a_CE_System", BindingMode.OneWay, new InvertBool(), source: system));
			HostDivider.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, source: system));
			HostSection.SetBinding(IsVisibleProperty, new Binding("ThirdPartyOwned", BindingMode.OneWay, source: system));

			// Lists are loaded by system id; a new system has id 0, and its list layouts are
			// hidden further down.
			Envoys = new ObservableCollection<JalnevelEnvoy>(
				Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(system.SystemId));
			Arrays = new ObservableCollection<JalnevelArray>(
				Configuration.Instance.JalnevelDatabase.GetArraysBySystemId(system.SystemId));

			// Each list's height is its row count × 46, so the list is sized to show every row;
			// for example, 3 envoys give 138. The height is recomputed after every tap.
			int rowHeight = 46;

			EnvoyListView.ItemTemplate = new DataTemplate(typeof(SystemEnvoyViewCell));
			EnvoyListView.ItemsSource = Envoys;
			// The lists sit beside a 100 wide heading column; for example, a 360 screen gives 360
			// − 30 − 100 = 230.
			EnvoyListView.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 3 - HeadingWidth;
			EnvoyListView.HeightRequest = Envoys.Count * rowHeight;
			// Tapping an envoy asks to delete it, showing its serial number. Choice 0 confirms:
			// the envoy is queued in DeletedEnvoys and removed from the visible list, and the
			// database is updated only in SaveSystem.
			EnvoyListView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
			{
				var envoyToDelete = (JalnevelEnvoy)e.Item;

				Dictionary<string, string> alertTokens = new Dictionary<string, string>();
				alertTokens.Add("%{serialNumber}", envoyToDelete.Serial_Number);
				var choice = await ToolkitAlerts.DisplayAlertWithIdAsync("DeleteEnvoy?", alertTokens);
				if (choice == 0)
				{
					DeletedEnvoys.Add(envoyToDelete);
					Envoys.Remove((JalnevelEnvoy)e.Item);
					EnvoyListView.ItemsSource = Envoys;
				}

				// The selection is cleared whether or not the envoy was deleted, and the height
				// shrinks by one row after a removal.
				EnvoyListView.SelectedItem = null;
				EnvoyListView.HeightRequest = Envoys.Count * rowHeight;
			};

			ArrayListView.HasUnevenRows = true;
			ArrayListView.ItemTemplate = new DataTemplate(typeof(SystemArrayViewCell));
			ArrayListView.ItemsSource = Arrays;
			ArrayListView.WidthRequest = Configuration.Instance.screenWidth - pagePadding * 3 - HeadingWidth;
			ArrayListView.HeightRequest = Arrays.Count * rowHeight;
			// Tapping an array asks to delete it, with a different alert depending on RMA state,
			// CE provisioning and how many scanned devices the array holds. A confirmed deletion
			// is queued like envoy deletions.
			ArrayListView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
			{
				var arrayToDelete = (JalnevelArray)e.Item;
				// Count of accepted and scanned devices on the array; it selects the alert text
				// and fills its numberScanned token.
				int acceptedAndScanned = Configuration.Instance.JalnevelDatabase.GetScannedNodes(arrayToDelete.ArrayId);

				// An array with a pending RMA for this system cannot be deleted; only an
				// informational alert is shown.
				if (arrayToDelete.ArrayContainsPendingRma(system.EnlightenSystemId))
				{
					await ToolkitAlerts.DisplayAlertWithIdAsync("ArrayDeleteBlockedByRma");
				}
				else
				{
					// A CE system with report data whose provisioned array holds scanned devices
					// gets its own confirmation alert.
					if (system.Is_a_CE_System && !string.IsNullOrEmpty(system.Envoy_Report_Data) &&
						arrayToDelete.isProvisioned && acceptedAndScanned > 0)
					{
						var choice = await ToolkitAlerts.DisplayAlertWithIdAsync("CEDoneArrayDelete?");
						// For array alerts, choice 1 confirms deletion, whereas the envoy and
						// system delete alerts confirm with 0.
						if (choice == 1)
						{
							DeletedArrays.Add(arrayToDelete);
							Arrays.Remove((JalnevelArray)e.Item);
							ArrayListView.ItemsSource = Arrays;
						}
					}

					else
					{
						// The alert key follows the scanned count: 0 uses ArrayDeleteEmpty, 1 uses
						// the singular text and 2 or more use the plural. For example, 4 scanned
						// devices show ArrayDeleteNotEmptyPlural with numberScanned "4".
						string alertString = "ArrayDeleteEmpty";
						if (acceptedAndScanned == 1)
						{
							alertString = "ArrayDeleteNotEmptySingular";
						}
						else if (acceptedAndScanned > 1)
						{
							alertString = "ArrayDeleteNotEmptyPlural";
						}
						Dictionary<string, string> alertTokens = new Dictionary<string, string>();
						alertTokens.Add("%{arrayName}", arrayToDelete.Label);
						alertTokens.Add("%{numberScanned}", acceptedAndScanned.ToString());
						var choice = await ToolkitAlerts.DisplayAlertWithIdAsync(alertString, alertTokens);
						if (choice == 1)
						{
							DeletedArrays.Add(arrayToDelete);
							Arrays.Remove((JalnevelArray)e.Item);
							ArrayListView.ItemsSource = Arrays;
						}
					}
				}
				
				ArrayListView.SelectedItem = null;
				ArrayListView.HeightRequest = Arrays.Count * rowHeight;
			};

			// A system with id 0 has never been stored, so the page is titled as an add, and
			// deletion and the envoy and array lists are hidden.
			if (system.SystemId == 0)
			{
				this.Title = JalnevelLocalization.GetLocalizedString("AddSystem");

				DeleteSystemButton.IsEnabled = false;
				DeleteSystemButton.IsVisible = false;
				DeleteSystemDivider.IsVisible = false;

				EnvoysLayout.IsVisible = false;
				EnvoysLayoutDivider.IsVisible = false;
				ArraysLayout.IsVisible = false;
				ArraysLayoutDivider.IsVisible = false;
			}
	
			DeleteSystemButton.BackgroundColor = Color.FromHex(ColorCodes.BTN_DANGER);
			// Unlike envoy and array removal, deleting the whole system acts immediately instead
			// of waiting for Save.
			DeleteSystemButton.Clicked += async(sender, e) =>
			{
				// Deletion is refused while the system has unsent RMAs.
				if (system.SystemContainsUnsentRmas())
				{
					await ToolkitAlerts.DisplayAlertWithIdAsync("SystemDeleteBlockedByRma");
				}
				else
				{
					int choice;
					Dictionary<string, string> alertTokens = new Dictionary<string, string>();
					alertTokens.Add("%{systemName}", system.SystemName);

					// The warning depends on sync state. If the system needs syncing and has
					// neither an Enlighten id nor a CE id, it was never synced; if it needs
					// syncing but has one of them, it changed since the last sync; otherwise the
					// plain confirmation is shown.
					if (system.systemNeedsSyncing())
					{
						if (system.EnlightenSystemId == 0 && 
							 string.IsNullOrEmpty(system.System_Id_CE)) 
						{
							choice = await ToolkitAlerts.DisplayAlertWithIdAsync(
								"SystemDeleteNeverSynced", alertTokens);
						}
						else
						{
							choice = await ToolkitAlerts.DisplayAlertWithIdAsync(
								"SystemDeleteChangedSinceSync", alertTokens);
						}
					}
					else
					{
						choice = await ToolkitAlerts.DisplayAlertWithIdAsync(
							"SystemDelete?", alertTokens);
					}

					// Choice 0 confirms the system deletion.
					if (choice == 0)
					{
						system.DeleteSystem();

						// Removes every page between the root and this one, then pops this page,
						// so the user lands on the root page. For example, a stack of root, list,
						// detail, edit becomes root, list, edit, then root, edit, and finally
						// root.
						while (this.Navigation.NavigationStack.Count > 2)
						{
							this.Navigation.RemovePage(this.Navigation.NavigationStack[this.Navigation.NavigationStack.Count - 2]);
						}

						await Navigation.PopAsync();
					}
				}
			};
		}

		/// <summary>
		/// Runs the base OnAppearing first; focus is set afterwards, once the bound data is on
		/// screen.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

			if(setFocusToAcbEntry)
			{
				//focus this AFTER the OnAppearing() call to Bind the data to the UI.
				ACBatteriesEntry.Focus();
			}
		}

		/// <summary>
		/// Converts the int counts on the system to entry text and back, using the "EDIT" parameter
		/// to decide how a zero is shown.
		/// </summary>
		public class IntToString : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				string strParameter = parameter as string;
				bool isEdit = !string.IsNullOrEmpty(strParameter) && strParameter.Equals("EDIT");


				// A zero count shows as an empty entry when creating a system, so the field starts
				// blank. In edit mode the boxed int 0 is returned; any other value becomes its
				// decimal text, e.g. 12 becomes "12".
				if ((int)value == 0)
				{
					//if in edit mode show: 0
					//if in create new mode show: ""
					if (isEdit)
					{
						return 0;
					}
					return string.Empty;
				}

				//in all other cases show actual number
				return ((int)value).ToString();
			}
			/// <summary>
			/// Text that does not parse as an int stores 0: "12" gives 12, while "" or "abc" give
			/// 0. This means clearing the field sets the count to zero.
			/// </summary>
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				int count;
				if (Int32.TryParse((string)value, out count))
				{
					return count;
				}
				else
				{
					return 0;
				}
			}
		}
		/// <summary>
		/// Maps a state code to its position in stateData. Convert gives −1 for an unknown code;
		/// ConvertBack returns null for any index that fails, including −1 or a non-int value.
		/// </summary>
		public class StateCodeToStateIndex : IValueConverter
		{
			public List<JalnevelState> stateData;

			public StateCodeToStateIndex(List<JalnevelState> stateData)
			{
				this.stateData = stateData;
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
                return stateData.FindIndex(state => state.statecode == (string)value);
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				try
				{
					return stateData[(int)value].statecode;
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Maps a state code to its display name and back. An unknown code displays as an empty
		/// string, and a name not in the list stores an empty code; OpenSelectCountry can swap the
		/// stateData list at runtime.
		/// </summary>
		public class StateCodeToStateName : IValueConverter
		{
			public List<JalnevelState> stateData;

			public StateCodeToStateName(List<JalnevelState>stateData)
			{
				this.stateData = stateData;
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				JalnevelState jalnevelState = stateData.Find(state => state.statecode == (string)value);
				string name = string.Empty;
				if (jalnevelState != null)
				{
					name = jalnevelState.StateName;
				}

				return name;
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				JalnevelState jalnevelState = stateData.Find(state => state.StateName == (string)value);
				string code = string.Empty;
				if (jalnevelState != null)
				{
					code = jalnevelState.statecode;
				}

				return code;
			}
		}

		/// <summary>
		/// Maps a country code to its index in countryData; Convert gives −1 for an unknown code,
		/// and ConvertBack indexes the list directly with no guard.
		/// </summary>
		public class CountryCodeToCountryIndex : IValueConverter
		{
			List<JalnevelCountry> countryData;

			public CountryCodeToCountryIndex(List<JalnevelCountry>countryData)
			{
				this.countryData = countryData;
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
                return countryData.FindIndex(country => country.countrycode == (string)value);
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				return countryData[(int)value].countrycode;
			}
		}

		/// <summary>
		/// Shows the country name for the stored code and stores the code for the chosen name.
		/// Convert matches codes to Name, while ConvertBack matches the entry text against
		/// CountryName, which is the property OpenSelectCountry writes into the entry. Either
		/// direction yields an empty string when nothing matches.
		/// </summary>
		public class CountryCodeToCountryName : IValueConverter
		{
			List<JalnevelCountry> countryData;

			public CountryCodeToCountryName(List<JalnevelCountry> countryData)
			{
				this.countryData = countryData;
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				JalnevelCountry jalnevelCountry = countryData.Find(country => country.countrycode == (string)value);
				string name = string.Empty;
				if (jalnevelCountry != null)
				{
					name = jalnevelCountry.Name;
				}

				return name;
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				JalnevelCountry jalnevelCountry = countryData.Find(country => country.CountryName == (string)value);
				string code = string.Empty;
				if (jalnevelCountry != null)
				{
					code = jalnevelCountry.countrycode;
				}

				return code;
			}
		}

		/// <summary>
		/// Turns the ThirdPartyOwned flag into the localized customer or third-party owner label;
		/// the binding is one-way only.
		/// </summary>
		public class OwnerTypeToOwnerName : IValueConverter
		{
			public OwnerTypeToOwnerName()
			{
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				string labelText = JalnevelLocalization.GetLocalizedString("SystemOwnerCustomerLabel");
				if ((bool)value)
				{
					labelText = JalnevelLocalization.GetLocalizedString("SystemOwnerThirdPartyLabel");
				}
				return labelText;
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Makes the owner's name and phone fields visible only when the system is not third-party
		/// owned.
		/// </summary>
		public class OwnerTypeToOwnerFieldsVisible : IValueConverter
		{
			public OwnerTypeToOwnerFieldsVisible()
			{
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				return !((bool)value);
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Shows the email chooser only for third-party ownership, and only when the database holds
		/// at least one third-party owner. The database is queried on every conversion.
		/// </summary>
		public class ThirdPartyOwnedToEmailSelectionVisibility : IValueConverter
		{
			public ThirdPartyOwnedToEmailSelectionVisibility()
			{
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				bool isVisible = false;
				if((bool)value)
				{
					isVisible = Configuration.Instance.JalnevelDatabase.GetUsersWhoAreThirdPartyOwnersInDb().Count > 0;
				}
				return isVisible;
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Negates a bool; used to show the editable sections when the locked flags are false and
		/// to hide the owner and host block for CE systems.
		/// </summary>
		public class InvertBool : IValueConverter
		{
			public InvertBool()
			{
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				return !((bool)value);
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// True for any non-empty string; hides locked phone labels that would otherwise show an
		/// empty row.
		/// </summary>
		public class StringContentToVisibility : IValueConverter
		{
			public StringContentToVisibility()
			{
			}

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (String.IsNullOrEmpty((string)value))
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Opened from the country entry's focus, the country button, and the completion of the
		/// modules or AC battery entry. It awaits the picker, then updates the country and the
		/// state controls.
		/// </summary>
		async void OpenSelectCountry(object sender, EventArgs e)
		{

			JalnevelCountry selectedCountry = await SelectStringPage<JalnevelCountry>.GetSelection(countryData, supportedCountries);
			if (selectedCountry != null)
			{
				// Setting the text goes through the two-way binding and
				// CountryCodeToCountryName.ConvertBack, so system.Country already holds the new
				// code when the states are reloaded on the next line.
				CountryEntry.Text = selectedCountry.CountryName;

				stateData = Configuration.Instance.JalnevelDatabase.GetStates(system.Country);
				// The state is cleared only when the current state's details are not among the new
				// country's states, and only then does the shared converter switch to the new
				// state list.
				if (!stateData.Contains(Configuration.Instance.JalnevelDatabase.GetStateDetails(system.State)))
				{
					StateProvinceEntry.Text = string.Empty;
					stateCodeConverter.stateData = stateData;
				}

				// Same visibility rule as in the constructor: the state controls appear only when
				// the country has states.
				if (stateData.Count >= 1)
				{
					StateProvinceEntry.IsVisible = true;
					StateProvinceButton.IsVisible = true;
					StateProvinceLayout.IsVisible = true;
				}
				else
				{
					StateProvinceEntry.IsVisible = false;
					StateProvinceButton.IsVisible = false;
					StateProvinceLayout.IsVisible = false;
				}

			}

			// Focus moves on to the street entry whether or not a country was picked.
			Street1Entry.Focus();
		}

		/// <summary>
		/// Lets the user pick from the states loaded for the current country. The name written to
		/// the entry is converted back to a state code on the system, and focus then moves to the
		/// postal code even when the picker is cancelled.
		/// </summary>
		async void OpenSelectStateProvince(object sender, EventArgs e)
		{
            JalnevelState selectedState = await SelectStringPage<JalnevelState>.GetSelection(stateData, null);
			if (selectedState != null)
			{
				StateProvinceEntry.Text = selectedState.StateName;
			}
			PostalEntry.Focus();
		}

		/// <summary>
		/// Runs after Save is pressed. It logs the values, then checks the fields in page order and
		/// stops at the first failure, which is shown as an alert keyed by the returned string.
		/// SaveSystem runs only when every check returns empty.
		/// </summary>
		async Task CheckValidation()
		{
			try
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EditSystemPage values to validate:\n\n");
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SystemName:  " + system.SystemName);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ReferenceId:  " + system.Ref_id);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "TotalModules: " + system.Expected_PCU_Count.ToString());
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Street1Name:  " + system.Street_1);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Street2Name:  " + system.Street_2);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "CityName:     " + system.City_Town);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ZipName:      " + system.Postal_Code);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "country:      " + system.Country);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StateName:    " + system.State);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ThirdPartyOwned:        " + system.ThirdPartyOwned.ToString());
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OwnerCustomerFirstName: " + ownerUser.FirstName);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OwnerCustomerLastName:  " + ownerUser.LastName);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OwnerCustomerEmail:     " + ownerUser.Email);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "OwnerCustomerPhone:     " + ownerUser.Phone);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HostFirstName:          " + hostUser.FirstName);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HostLastName:           " + hostUser.LastName);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HostEmail:              " + hostUser.Email);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HostPhone:              " + hostUser.Phone);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "");

                string validationString = string.Empty;

                // Order: name, reference id, module count, battery count, street, city, state,
                // postal code, customer owner, third-party owner, host, then duplicate name. An
                // empty string from a validator means the field passed.
                validationString = system.ValidateSystemName();
				if (validationString == string.Empty)
				{
					validationString = system.ValidateSystemReferenceId();
					if (string.IsNullOrEmpty(validationString))
					{
						int totalScanned = 0;
						// The validator also reports, through ref, how many modules are already
						// scanned; that number fills the alert's numberScanned token if the target
						// is rejected.
						validationString = system.ValidateTargetModules(ref totalScanned);
						if (string.IsNullOrEmpty(validationString))
						{
							int totalScannedAcb = 0;
							validationString = system.ValidateTargetACBatteries(ref totalScannedAcb);
							if (string.IsNullOrEmpty(validationString))
							{
								validationString = system.ValidateSystemAddressStreetName();
								if (string.IsNullOrEmpty(validationString))
								{
									validationString = system.ValidateSystemAddressCityTownName();
									if (string.IsNullOrEmpty(validationString))
									{
										validationString = system.ValidateSystemAddressStateName();
										if (string.IsNullOrEmpty(validationString))
										{
											validationString = system.ValidateSystemAddressPostalCode();
											if (string.IsNullOrEmpty(validationString))
											{
												validationString = ValidateOwnerCustomerFields();
												if (string.IsNullOrEmpty(validationString))
												{
													validationString = ValidateOwnerThirdPartyFields();
													if (string.IsNullOrEmpty(validationString))
													{
														validationString = ValidateHostFields();
														if (string.IsNullOrEmpty(validationString))
														{
															// The duplicate-name check runs last, after every
															// field is valid.
															validationString = system.ValidateSystemNameNotDuplicate();
															if (string.IsNullOrEmpty(validationString))
															{
																await SaveSystem();
															}
															else
															{
																// A duplicate name always shows the
																// DuplicateSystemName alert rather than the string
																// the validator returned.
																ToolkitAlerts.DisplayAlertWithId("DuplicateSystemName");
															}
														}
														else
														{
															ToolkitAlerts.DisplayAlertWithId(validationString);
														}
													}
													else
													{
														ToolkitAlerts.DisplayAlertWithId(validationString);
													}
												}
												else
												{
													ToolkitAlerts.DisplayAlertWithId(validationString);
												}
											}
											else
											{
												// Postal code messages include the country name,
												// looked up from the stored country code and
												// trimmed.
												Dictionary<string, string> tokens = new Dictionary<string, string>();

												tokens.Add("%{countryName}", Configuration.Instance.JalnevelDatabase.GetCountryDetails(system.Country).CountryName.Trim());

												ToolkitAlerts.DisplayAlertWithId(
													validationString, tokens);
											}
										}
										else
										{
											ToolkitAlerts.DisplayAlertWithId(validationString);
										}
									}
									else
									{
										ToolkitAlerts.DisplayAlertWithId(validationString);
									}
								}
								else
								{
									ToolkitAlerts.DisplayAlertWithId(validationString);
								}
							}
							else
							{
								// Battery count messages carry the number of batteries already
								// scanned and the fixed maximum of 39.
								Dictionary<string, string> tokens = new Dictionary<string, string>();

								tokens.Add("%{numberACBatteriesScanned}", totalScannedAcb.ToString());
								tokens.Add("%{maxACBatteriesCount}", 39.ToString());

								ToolkitAlerts.DisplayAlertWithId(validationString, tokens);
							}
						}
						else
						{
							Dictionary<string, string> tokens = new Dictionary<string, string>();
							tokens.Add("%{numberScanned}", totalScanned.ToString());

							ToolkitAlerts.DisplayAlertWithId(validationString, tokens);
						}
					}
					else
					{
						ToolkitAlerts.DisplayAlertWithId(validationString);
					}
				}
				else
				{
					ToolkitAlerts.DisplayAlertWithId(validationString);
				}

			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Edit System CheckValidation exception::" + e.Message);
			}
		}

		/// <summary>
		/// Checks the owner of a customer-owned system, trimming and overwriting fields of
		/// ownerUser as it goes; it returns an alert key, or an empty string when the owner passes
		/// or the system is third-party owned.
		/// </summary>
		string ValidateOwnerCustomerFields()
		{
			string validationString = string.Empty;
			if (!system.ThirdPartyOwned)
			{
				// A phone number makes first name, last name and email required, and the
				// missing-fields key returns at once.
				if (!string.IsNullOrEmpty(ownerUser.Phone))
				{
					// Phone number is provided, so everything else is required.
					if (string.IsNullOrEmpty(ownerUser.FirstName) ||
						string.IsNullOrEmpty(ownerUser.LastName) ||
						string.IsNullOrEmpty(ownerUser.Email))
					{
						validationString = "OwnerFieldsMissing";
						return validationString;
					}
				}
				else
				{
					// A missing phone becomes "", so the Trim and length checks further down can
					// run on it.
					ownerUser.Phone = "";
				}

				// All three fields blank is allowed, except when the system is synced, has an
				// owner whose stored user also has an Enlighten id, and that owner is locked in.
				if (string.IsNullOrEmpty(ownerUser.FirstName) &&
					string.IsNullOrEmpty(ownerUser.LastName) &&
					string.IsNullOrEmpty(ownerUser.Email))
				{
					bool is_an_edit = true;
					if(system.EnlightenSystemId != 0 && system.OwnerUserId != 0)
					{
						if (Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(
							system.OwnerUserId).EnlightenUserId != 0 &&
							system.OwnerUserIdLockedIn)
						{
							is_an_edit = false;
						}
					}
						
					if (!is_an_edit)
					{
						// A customer was selected and then changed to blank, but the system exists so its in the sync'd state.
						// Lets require the owner fields at this state since they exist in Enlighten
						validationString = "OwnerFieldsMissing";
					}
					// else fine, no user data is good data in the create system state.
				}
				else
				{
					// Some fields are filled in, require the first name, last name, and email
					if (string.IsNullOrEmpty(ownerUser.FirstName) ||
						string.IsNullOrEmpty(ownerUser.LastName) ||
						string.IsNullOrEmpty(ownerUser.Email))
					{
						// A partly filled owner, for example a first name with no email, fails
						// with OwnerFieldsMissing.
						validationString = "OwnerFieldsMissing";
					}
					else
					{
						// Fields are not empty, normalize and check field length
						ownerUser.Email = ownerUser.Email.Trim().ToLower();
						ownerUser.FirstName = ownerUser.FirstName.Trim();
						ownerUser.LastName = ownerUser.LastName.Trim();
						ownerUser.Phone = ownerUser.Phone.Trim();

						// Checks run in this order and the first failure wins: email format, then
						// the 255 limit on first name, last name, email and phone.
						if (EmailFormatInvalid(ownerUser.Email))
						{
							validationString = "OwnerEmailAddressInvalid";
						}
						else if (ownerUser.FirstName.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "OwnerFirstNameTooLong";
						}
						else if (ownerUser.LastName.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "OwnerLastNameTooLong";
						}
						else if (ownerUser.Email.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "OwnerEmailAddressTooLong";
						}
						else if (ownerUser.Phone.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "OwnerPhoneTooLong";
						}
					}

					if(string.IsNullOrEmpty(validationString))
					{ 
						// The owner appears valid, make sure if it exists in Enlighten that it isn't any changes from what that user profile has 
						JalnevelUser existingUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(ownerUser.Email);

						// datbase could have a blank string for phone instead of a real ""
						if (ownerUser.Phone == null)
						{
							// Null phones on either side are turned into "" so the
							// case-insensitive comparison below can call ToLower on both.
							ownerUser.Phone = "";
						}
						if (existingUser.Phone == null)
						{
							existingUser.Phone = "";
						}
								
						// Applies only when the email matches a user stored locally (UserId not 0)
						// who also has an Enlighten id. If last name, first name or phone differ
						// ignoring case, an alert shows the stored values and they replace what
						// was typed.
						if (existingUser.UserId != 0 && existingUser.EnlightenUserId != 0)
						{
							if ((existingUser.LastName.ToLower() != ownerUser.LastName.ToLower() ||
								 existingUser.FirstName.ToLower() != ownerUser.FirstName.ToLower() ||
						        (existingUser.Phone.ToLower()     != ownerUser.Phone.ToLower())))
							{
								Dictionary<string, string> tokens = new Dictionary<string, string>();
								tokens.Add("%{first}", existingUser.FirstName);
								tokens.Add("%{last}", existingUser.LastName);
								tokens.Add("%{email}", existingUser.Email);
								tokens.Add("%{phone}", existingUser.Phone);

								ToolkitAlerts.DisplayAlertWithId(
									"OwnerInfoUpdated", tokens);  

								// if there is a difference the case or data is from what was populated.
								// so update the lock in UI to the existing from db
								ownerUser.Email =      existingUser.Email;
								// The alert does not stop the save; validation still returns
								// empty, so the stored user's details are what SaveSystem uses.
								ownerUser.FirstName =  existingUser.FirstName;
								ownerUser.LastName =   existingUser.LastName;
								ownerUser.Phone =      existingUser.Phone;
							}
						}
					}
				}
			}
			return validationString;
		}
		/// <summary>
		/// For a third-party owned system only the owner's email is checked. A blank email fails
		/// only under the same synced, Enlighten-linked and locked-in condition used for customer
		/// owners.
		/// </summary>
		string ValidateOwnerThirdPartyFields()
		{
			string validationString = string.Empty;
			if (system.ThirdPartyOwned)
			{

				if (string.IsNullOrEmpty(ownerUser.Email))
				{
					bool is_an_edit = true;
					if (system.EnlightenSystemId != 0 && system.OwnerUserId != 0)
					{
						if (Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(
							system.OwnerUserId).EnlightenUserId != 0 &&
							system.OwnerUserIdLockedIn)
						{
							is_an_edit = false;
						}
					}

					if (!is_an_edit)
					{
						validationString = "OwnerFieldsMissing";
					}
				}
				else
				{
					// Field is not empty, normalize and check field length
					ownerUser.Email = ownerUser.Email.Trim().ToLower();

					// A filled email is trimmed and lowercased, then must match the email pattern
					// and stay within the 255 character limit.
					if (EmailFormatInvalid(ownerUser.Email))
					{
						validationString = "OwnerEmailAddressInvalid";
					}
					else if (ownerUser.Email.Length > MAX_OWNER_FIELD_NAME)
					{
						validationString = "OwnerEmailAddressTooLong";
					}
				}
			}
			return validationString;
		}
		/// <summary>
		/// Checks the host of a third-party owned system with the same rules as the customer owner:
		/// a phone requires name and email, all blank passes unless the host is synced and locked
		/// in, and partly filled fails.
		/// </summary>
		string ValidateHostFields()
		{
			string validationString = string.Empty;
			if (system.ThirdPartyOwned)
			{
				if (!string.IsNullOrEmpty(hostUser.Phone))
				{
					// Phone number is provided, so everything else is required.
					if (string.IsNullOrEmpty(hostUser.FirstName) ||
					    string.IsNullOrEmpty(hostUser.LastName) ||
					    string.IsNullOrEmpty(hostUser.Email))
					{
						validationString = "HostFieldsMissing";
						return validationString;
					}
				}
				else
				{
					hostUser.Phone = "";
				}

				if (string.IsNullOrEmpty(hostUser.FirstName) &&
					    string.IsNullOrEmpty(hostUser.LastName) &&
					    string.IsNullOrEmpty(hostUser.Email) )
				{
					bool is_an_edit = true;
					if (system.EnlightenSystemId != 0 && system.HostUserId != 0)
					{
						if (Configuration.Instance.JalnevelDatabase.GetUserFromDbForUserId(
							system.HostUserId).EnlightenUserId != 0 &&
							system.HostUserIdLockedIn)
						{
							is_an_edit = false;
						}
					}
					
					if (!is_an_edit)
					{
						// A host was selected and then changed to blank, but the system exists so its in the sync'd state.
						// Lets require the host fields at this state since they exist in Enlighten
						validationString = "HostFieldsMissing";
					}
					// else fine, no user data is good data in the create system state.
				}
				else
				{
					// Some fields are filled in, require the first name, last name, and email
					if (string.IsNullOrEmpty(hostUser.FirstName) ||
					    string.IsNullOrEmpty(hostUser.LastName) ||
					    string.IsNullOrEmpty(hostUser.Email))
					{
						validationString = "HostFieldsMissing";
					}
					else
					{
						// Fields are not empty, normalize and check field length
						hostUser.Email = hostUser.Email.Trim().ToLower();
						// Normalizing and length checks mirror the owner's, with the Host keys;
						// the first failing check decides the key.
						hostUser.FirstName = hostUser.FirstName.Trim();
						hostUser.LastName = hostUser.LastName.Trim();
						hostUser.Phone = hostUser.Phone.Trim();

						if (EmailFormatInvalid(hostUser.Email))
						{
							validationString = "HostEmailAddressInvalid";
						}
						else if (hostUser.FirstName.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "HostFirstNameTooLong";
						}
						else if (hostUser.LastName.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "HostLastNameTooLong";
						}
						else if (hostUser.Email.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "HostEmailAddressTooLong";
						}
						else if (hostUser.Phone.Length > MAX_OWNER_FIELD_NAME)
						{
							validationString = "HostPhoneTooLong";
						}
					}

					if (string.IsNullOrEmpty(validationString))
					{
						// The host appears valid, make sure if it exists in Enlighten that it isn't any changes from what that user profile has 
						JalnevelUser existingUser = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(hostUser.Email);

						// datbase could have a blank string for phone instead of a real ""
						if (existingUser.Phone == null)
						{
							existingUser.Phone = "";
						}

						// When the email matches a stored user with an Enlighten id, the alert
						// appears only if last name, first name or phone differ ignoring case. The
						// host fields are copied from the stored user in every such case, not only
						// when the alert is shown.
						if (existingUser.UserId != 0 && existingUser.EnlightenUserId != 0)
						{
							if ((existingUser.LastName.ToLower()  != hostUser.LastName.ToLower() ||
								 existingUser.FirstName.ToLower() != hostUser.FirstName.ToLower() ||
								(existingUser.Phone.ToLower()     != hostUser.Phone.ToLower())))
							{
								Dictionary<string, string> tokens = new Dictionary<string, string>();
								tokens.Add("%{first}", existingUser.FirstName);
								tokens.Add("%{last}", existingUser.LastName);
								tokens.Add("%{email}", existingUser.Email);
								tokens.Add("%{phone}", existingUser.Phone);

								ToolkitAlerts.DisplayAlertWithId(
									"HostInfoUpdated", tokens);
							}

							// update the lock in UI to the existing from db
							hostUser.Email =      existingUser.Email;
							hostUser.FirstName =  existingUser.FirstName;
							hostUser.LastName =   existingUser.LastName;
							hostUser.Phone =      existingUser.Phone;
						}
					}
				}
			}
			return validationString;
		}


		public bool EmailFormatInvalid(string emailAddress)
		{
			Regex regex = new Regex(@"\A[a-zA-Z0-9._%'-]+(\+){0,1}([\w-]+)?@([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}\z");
			return !regex.IsMatch(emailAddress);
		}

		/// <summary>
		/// Writes everything collected by the page. Queued deletions go first, then users, then the
		/// system, the optional envoy and the AC battery array, and finally the page is popped.
		/// </summary>
		public async Task SaveSystem()
		{
			foreach (JalnevelEnvoy envoy in DeletedEnvoys)
			{
				// Each queued envoy is reloaded by id before its own delete runs.
				Configuration.Instance.JalnevelDatabase.GetEnvoyByEnvoyId(envoy.EnvoyId).DeleteEnvoy();
			}

			foreach (JalnevelArray array in DeletedArrays)
			{
				array.DeleteArray(false);

				// Deleting any array clears the system's report-data flag.
				system.Have_envoy_Report_Data = false;
			}

			// Remembered so the next new system starts with the same owner type.
			Configuration.Instance.SetLastThirdPartyOwnedChoice(system.ThirdPartyOwned);

			if (system.ThirdPartyOwned)
			{
				// Add the host 
				if (!string.IsNullOrEmpty(hostUser.Email))
				{
					// The record found by the host email is stored first, and the id it returns
					// becomes the host id. When that record has no Enlighten id, the page's
					// hostUser, now carrying the returned id, is stored as well so the typed
					// details are kept.
					JalnevelUser user = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(hostUser.Email);
					hostUser.UserId = Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(user);
					system.HostUserId = hostUser.UserId;

					if (user.EnlightenUserId == 0)
					{
						Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(hostUser);
					}
				}
				else
				{
					// With no host email the system carries no host.
					system.HostUserId = 0;
				}

				if (!string.IsNullOrEmpty(ownerUser.Email))
				{
					// Only the email is copied onto the stored third-party owner record, and its
					// id is saved as the last third-party owner for the next new system.
					JalnevelUser user = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(ownerUser.Email);
					user.Email = ownerUser.Email;
					system.OwnerUserId = Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(user);

					Configuration.Instance.SetLastThirdPartyOwnerId(system.OwnerUserId);
				}
				else
				{
					// Don't save the email or user as empty
					system.OwnerUserId = 0;
				}

				// Records the owner type and email of this save in settings and persists them.
				DependencyService.Get<ISettingsService>().AddOrUpdateValue("MostRecentlySavedThirdPartyOwned", true);
				DependencyService.Get<ISettingsService>().AddOrUpdateValue("MostRecentlySavedThirdPartyEmail", ownerUser.Email);
				DependencyService.Get<ISettingsService>().Save();
			}
			else
			{
				// A customer owner is stored the same way as the host: the record found by email
				// first, then the page's typed details when that record has no Enlighten id.
				if (!string.IsNullOrEmpty(ownerUser.Email))
				{
					JalnevelUser user = Configuration.Instance.JalnevelDatabase.GetUserFromDbByEmail(ownerUser.Email);
					ownerUser.UserId = Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(user);
					system.OwnerUserId = ownerUser.UserId;

					if (user.EnlightenUserId == 0)
					{
						Configuration.Instance.JalnevelDatabase.AddOrUpdateUserInDb(ownerUser);
					}
				}
				else
				{
					// Don't save the email or user as empty
					system.OwnerUserId = 0;
				}
				// A customer-owned system never keeps a host.
				system.HostUserId = 0;

				DependencyService.Get<ISettingsService>().AddOrUpdateValue("MostRecentlySavedThirdPartyOwned", false);
				DependencyService.Get<ISettingsService>().Save();
			}

			system.Updated_Locally = true;

			// Read before the save below; the id returned by that save is the one used for the
			// envoy and battery work that follows.
			bool newSystemAdded = system.SystemId == 0;

			//Create it or update it. We will sync up any arrays we deleted in sendSystemDataToCloud
			int newSystemId = Configuration.Instance.JalnevelDatabase.AddOrUpdateSystemInDb(system);

			if (newSystemAdded)
			{
				// After creating a new system and need to check if the envoy is coming from a disconnect against an Envoy
				if (envoyToAdd != null)
				{
					// A new system created from an envoy takes that envoy over: it is detached
					// from its previous system, assigned and stored, and its unassigned inverters
					// are moved to the new system.
					envoyToAdd.UnassociateEnvoy();
					envoyToAdd.SystemId = newSystemId;
					Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(envoyToAdd);

					envoyToAdd.AssociateUnassignedInvertersFromEnvoyToSystem();

					// The battery target comes from the envoy's prescanned batteries, which may
					// change the value the user entered, so the system is saved again.
					system.Expected_ACB_Count = envoyToAdd.CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(system);
					Configuration.Instance.JalnevelDatabase.AddOrUpdateSystemInDb(system);

					DependencyService.Get<IAnalyticsService>().setEvent("Edit_System", "Create", "Disconnect", null);

					// Add the inverter the envoy has scanned to the unassigned list.
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EditSystemPage.SaveSystem(): Disconnected from an Envoy and created a system - Update the unassigned inverter list.");

					// Inverters the envoy reports but the device does not hold are added to the
					// unassigned list under this envoy and system.
					List<JalnevelInverter> invertersFromEnvoyNotOnDevice = await envoyToAdd.DetermineInvertersOnEnvoyButNotOnDevice();
					if (invertersFromEnvoyNotOnDevice.Count != 0)
					{
						JalnevelDeviceUnassigned.AddUnassignedInverterSerialNumbers(invertersFromEnvoyNotOnDevice,
						                                                       envoyToAdd.EnvoyId, envoyToAdd.SystemId);
					}
				}
				else
				{
					DependencyService.Get<IAnalyticsService>().setEvent("Edit_System", "Create", "SystemList", null);
				}
			}

			// Only arrays not flagged as deleted are considered.
			List<JalnevelAcbArray> activeAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(newSystemId, false);
			if (system.Expected_ACB_Count > 0)
			{
				JalnevelAcbArray acbArrayToAddBatteriesTo = null;

				// we can have multiple arrays in DB, but we only allow one and just reuse it and update the target count on it.
				if (activeAcbArrays == null || activeAcbArrays.Count == 0)
				{
					acbArrayToAddBatteriesTo = new JalnevelAcbArray();
					acbArrayToAddBatteriesTo.SystemId = newSystemId;

					List<JalnevelEnvoy> associatedEnvoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(newSystemId);
					// The new array is tied to an envoy only when the system has exactly one.
					if (associatedEnvoys != null && associatedEnvoys.Count == 1)
					{
						acbArrayToAddBatteriesTo.EnvoyId = associatedEnvoys[0].EnvoyId;
					}

					acbArrayToAddBatteriesTo.Updated_Locally = true;
					Configuration.Instance.JalnevelDatabase.AddAcbArrayToDb(acbArrayToAddBatteriesTo);
				}
				else
				{
					acbArrayToAddBatteriesTo = activeAcbArrays[0];
				}

				// now that we have an acbArray we can add new blank cell modems to it based on target acb count
				List<JalnevelAcBattery> existingAcBatteries = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acbArrayToAddBatteriesTo.ArrayId);

				// Blank batteries are added only for the shortfall; for example, a target of 5
				// with 2 existing adds 3.
				if (existingAcBatteries == null || existingAcBatteries.Count < system.Expected_ACB_Count)
				{
					int acBatteriesToAdd = system.Expected_ACB_Count;

					if (existingAcBatteries != null)
					{
						acBatteriesToAdd = acBatteriesToAdd - existingAcBatteries.Count;
					}

					bool addedNewBatteries = false;
					// Batteries are laid out in rows of about the square root of the count,
					// rounded up except for exact squares: 3 gives round(1.732 + 0.4999) = 2 per
					// row, while 4 gives 2 and 5 gives 3.
					int row_max = (int)Math.Round(Math.Sqrt(acBatteriesToAdd) + 0.4999);

					for (int i = 0; i < acBatteriesToAdd; i += 1)
					{
						JalnevelAcBattery battery = new JalnevelAcBattery();
						battery.ArrayId = acbArrayToAddBatteriesTo.ArrayId;

						// The first row sits at top −200, and each later row moves down by 200 and
						// each column right by 300. With 2 per row, batteries 0, 1 and 2 land at
						// (−200, 0), (−200, 300) and (0, 0).
						battery.Enlighten_Top = ((i / row_max) - 1) * 200;
						battery.Enlighten_Left = (i % row_max) * 300;
						Configuration.Instance.JalnevelDatabase.AddBatteryToDb(battery);

						addedNewBatteries = true;
					}

					// The array is marked changed only when at least one battery was added.
					if (addedNewBatteries)
					{
						acbArrayToAddBatteriesTo.Updated_Locally = true;
						Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArrayToAddBatteriesTo);
					}
				}
			}
			else
			{
				// A zero battery target deletes every active AC battery array of the system.
				activeAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(newSystemId, false);
				if (activeAcbArrays != null && activeAcbArrays.Count > 0)
				{
					foreach (JalnevelAcbArray acb in activeAcbArrays)
					{
						acb.DeleteAcbArray(false);
					}
				}
			}

			// Now that we've created the acbArray and added battery modems to it, we need to trim down or add too the count by wiping out ones without
			// scanned data and keeping any that have any scanned data, this is primarily ones we synced a system to enlighten with, then updated the 
			// count expected to be more or greater than what we sent over
			{
				// When the first active array holds more batteries than the target, the excess is
				// removed. Blank batteries with no Enlighten module id go first, then blank ones
				// that have one. For example, a target of 2 with 5 batteries removes 3.
				activeAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemIdWithDeletionFlag(newSystemId, false);
				if (activeAcbArrays != null && activeAcbArrays.Count > 0)
				{
					JalnevelAcbArray acb = activeAcbArrays[0];
					List<JalnevelAcBattery> acbModems = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(acb.ArrayId);
					if (system.Expected_ACB_Count < acbModems.Count)
					{
						int modemsToRemove = acbModems.Count - system.Expected_ACB_Count;

						List<JalnevelAcBattery> batteriesWithSerialNumbers = new List<JalnevelAcBattery>();
						List<JalnevelAcBattery> batteriesWithNoserialNumbers = new List<JalnevelAcBattery>();
						// Only batteries with an empty serial number are sorted into the two
						// lists; batteries with a serial number go into neither, so this block
						// does not remove them.
						foreach (JalnevelAcBattery modem in acbModems)
						{
							if (string.IsNullOrEmpty(modem.Serial_Number))
							{
								if (modem.EnlightenModuleId == 0)
								{
									batteriesWithNoserialNumbers.Add(modem);
								}
								else
								{
									batteriesWithSerialNumbers.Add(modem);
								}
							}
						}


						foreach (JalnevelAcBattery modem in batteriesWithNoserialNumbers)
						{
							if (modemsToRemove <= 0)
							{
								break;
							}
							modemsToRemove--;
							Configuration.Instance.JalnevelDatabase.DeleteBatteryFromDb(modem.BatteryId);
						}

						// The second list is used only if removing the first list's batteries did
						// not reach the needed count.
						if (modemsToRemove > 0)
						{
							foreach (JalnevelAcBattery modem in batteriesWithSerialNumbers)
							{
								if (modemsToRemove <= 0)
								{
									break;
								}
								modemsToRemove--;
								Configuration.Instance.JalnevelDatabase.DeleteBatteryFromDb(modem.BatteryId);
							}
						}

						acb.Updated_Locally = true;
						Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acb);
					}
				}
			}

			// Saved so the next new system defaults to this country.
			DependencyService.Get<ISettingsService>().AddOrUpdateValue("PreviouslySelectedCountry", system.Country);

			// Returns to the previous page once everything is stored.
			await Navigation.PopAsync();
		}
	}
}
