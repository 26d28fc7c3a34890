/*
 * Backs the page where an envoy is chosen, either for an array being added or from the system
 * overview. The constructor fills SavedEnvoyList from the database. SearchEnvoys starts network
 * discovery, and PopulateEnvoys merges each reported envoy into EnvoyList unless its serial is
 * already stored or already listed. When the page comes from the add-array flow, the entry whose
 * serial matches the array's envoy serial starts checked. The cancel and add commands stop
 * discovery before leaving the page, and cancel updates the overview according to which flow
 * opened it.
 */
using System;
using Jalnevel.InstallerToolkit.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using System.Threading.Tasks;
using Jalnevel.InstallerToolkit.Localization;

namespace Jalnevel.InstallerToolkit
{
	public class SelectEnvoyViewModel : BaseViewModel
	{
		private INavigation navigation;

		/// <summary>
		/// Stays -1 if the constructor fails before it reads the overview's system id.
		/// </summary>
		private int systemId = -1;

		private bool FromAddArrayPage;
		private AddArrayViewModel AddArrayViewModel;
		/// <summary>
		/// Kept non-null (null becomes string.Empty) so the Equals calls in the constructor and
		/// PopulateEnvoys can be made on it.
		/// </summary>
		private string _envoySerialNumber = string.Empty;

		private SystemOverviewModel systemOverviewModel;
		private SystemOverview systemOverview;
		private SelectEnvoyView selectEnvoyView;

		/// <summary>
		/// Raw records loaded by the constructor; the view binds to savedEnvoyCheckedList, which is
		/// built from them.
		/// </summary>
		public List<JalnevelEnvoy> savedEnvoyList;

		/// <summary>
		/// Reset to false by the constructor and set only through setEnvoySelected.
		/// </summary>
		public bool envoySelected;

		public SelectEnvoyViewModel(INavigation navigation, bool isFromAddArrayPage, AddArrayViewModel addArrayViewModel, SystemOverviewModel systemOverviewModel, SystemOverview systemOverview, SelectEnvoyView selectEnvoyView)
		{
			try
			{
				this.envoySelected = false;
				Configuration.Instance.addEnvoyCommand = false;

				this.navigation = navigation;
				this.selectEnvoyView = selectEnvoyView;
				this.systemId = systemOverview.systemInfo.System.SystemId;
				this.systemOverview = systemOverview;
				this.systemOverviewModel = systemOverviewModel;
				this.FromAddArrayPage = isFromAddArrayPage;
				this.AddArrayViewModel = addArrayViewModel;

				try
				{
					this.savedEnvoyList = new List<JalnevelEnvoy>();
					if(this.FromAddArrayPage && addArrayViewModel != null)
					{
						this._envoySerialNumber = addArrayViewModel.EnvoySerialNumber;
						if (string.IsNullOrEmpty(this._envoySerialNumber))
						{
							this._envoySerialNumber = string.Empty;
						}
					}

					// Source of the saved list: in the add-array flow it is the system's own
					// envoys, or every CE envoy when the system has none and is, or can switch to,
					// a CE system; otherwise every stored envoy.
					if (this.FromAddArrayPage)
					{
						var envoysForSystem = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(this.systemId);
						if (envoysForSystem.Count > 0)
						{
							this.savedEnvoyList = envoysForSystem;
						}
						else
						{
							if (systemOverview.systemInfo.System.Is_a_CE_System ||
							    systemOverview.systemInfo.System.CanSwitchCEState())
							{
								this.savedEnvoyList = Configuration.Instance.JalnevelDatabase.GetAllCEEnvoys();
							}
						}
					}
					else
					{
						this.savedEnvoyList = Configuration.Instance.JalnevelDatabase.GetAllEnvoys(false);
					}

					foreach(JalnevelEnvoy envoy in this.savedEnvoyList)
					{
						if (this.FromAddArrayPage)
						{
							// Each stored envoy is copied with its ids, and the one whose serial
							// equals _envoySerialNumber starts checked.
							this.savedEnvoyCheckedList.Add(new JalnevelEnvoyChecked{ Serial_Number = envoy.Serial_Number, IsChecked = this._envoySerialNumber.Equals(envoy.Serial_Number), IP_Address = envoy.IP_Address, Comm_Envoy = envoy.Comm_Envoy, SystemId = envoy.SystemId, EnvoyId = envoy.EnvoyId });
							this.SavedEnvoyList = this.savedEnvoyCheckedList;
						}
						else
						{
							// Outside the add-array flow only Comm_Envoy entries are kept, and
							// only when the system is, or can switch to, a CE system; all other
							// envoys are dropped.
							if (envoy.Comm_Envoy)
							{
								if (systemOverview.systemInfo.System.Is_a_CE_System ||
								    systemOverview.systemInfo.System.CanSwitchCEState())
								{
									this.savedEnvoyCheckedList.Add(new JalnevelEnvoyChecked { Serial_Number = envoy.Serial_Number, IsChecked = false, IP_Address = envoy.IP_Address, Comm_Envoy = envoy.Comm_Envoy, SystemId = envoy.SystemId, EnvoyId = envoy.EnvoyId });
								}
							}

							this.SavedEnvoyList = this.savedEnvoyCheckedList;
						}
					}
				}
				catch(Exception e)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyViewModel Exception message = " + e.Message);
				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SelectEnvoyViewModel Exception message = " + e.Message);
			}
		}

		public const string SearchStatusTextPropertyName = "SearchStatusText";
		private string searchStatusText = JalnevelLocalization.GetLocalizedString("SearchingEnvoysLabel");
		public string SearchStatusText
		{
			get
			{
				return searchStatusText;
			}
			set
			{
				// An ordinal comparison skips SetProperty when the text is unchanged.
				if (string.Equals(searchStatusText, value, StringComparison.Ordinal))
					return;

				SetProperty(ref searchStatusText, value, SearchStatusTextPropertyName);
			}
		}

		public const string HeightPropertyName = "ListHeight";
		private int listHeight = 0;
		public int ListHeight
		{
			get
			{
				return this.listHeight;
			}
			set
			{
				if (listHeight == value)
					return;

				SetProperty(ref this.listHeight, value, HeightPropertyName);
			}
		}

		public const string SavedTextPropertyName = "SavedStatusText";
		private string savedStatusText = JalnevelLocalization.GetLocalizedString("SavedEnvoys");
		public string SavedStatusText
		{
			get
			{
				return this.savedStatusText;
			}
			set
			{
				if (string.Equals(this.savedStatusText, value, StringComparison.Ordinal))
					return;

				SetProperty(ref this.savedStatusText, value, SavedTextPropertyName);
			}
		}
		private Command cancelCommand;
		public const string CancelCommandPropertyName = "CancelCommand";
		/// <summary>
		/// Created on first access and reused for every later binding.
		/// </summary>
		public Command CancelCommand =>
			this.cancelCommand ?? (this.cancelCommand = new Command(async () => await this.ExecuteCancelCommand()));

		private Command addEnvoyCommand;
		public const string AddEnvoyCommandPropertyName = "AddEnvoyCommand";
		public Command AddEnvoyCommand =>
			this.addEnvoyCommand ?? (this.addEnvoyCommand = new Command(async () => await this.ExecuteAddEnvoyCommand()));

		public void setEnvoySelected()
		{
			this.envoySelected = true;
		}
		/// <summary>
		/// Sets the global addEnvoyCommand flag and halts discovery, then pushes AddEnvoyView with
		/// this view model and the add-array context.
		/// </summary>
		public async Task ExecuteAddEnvoyCommand()
		{
			try
			{
				Configuration.Instance.addEnvoyCommand = true;

				this.StopEnvoyDiscovery();

				await this.navigation.PushAsync(new AddEnvoyView(this.FromAddArrayPage, this.AddArrayViewModel, this.systemOverviewModel, this.systemOverview, this));
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteAddEnvoyCommand Exception message = " + e.Message);
			}
		}

		protected async Task ExecuteCancelCommand()
		{
			try
			{
				// Discovery is stopped first. The add-array flow then clears its global flag and
				// recomputes the overview's list height; any other flow refreshes the whole
				// overview page before the pop.
				this.systemOverview.systemOverviewModel.isSequenceDiagramInterrupted = false;

				this.StopEnvoyDiscovery();

				if (this.FromAddArrayPage)
				{
					Configuration.Instance.addArrayViewCommand = false;
					this.systemOverview.SetListViewHeight();
				}
				else
				{
					this.systemOverview.refreshPage();
				}
				await this.navigation.PopAsync();
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ExecuteCancelCommand Exception message = " + e.Message);
			}
		}

		private List<JalnevelEnvoyChecked> envoyList = new List<JalnevelEnvoyChecked>();
		public const string EnvoyListPropertyName = "EnvoyList";
		public List<JalnevelEnvoyChecked> EnvoyList
		{
			get
			{
				return this.envoyList;
			}
			set
			{
				if (Equals(this.envoyList, value))
					return;

				SetProperty(ref this.envoyList, value, EnvoyListPropertyName);
				// The height is 44 per entry, so 5 envoys give 220; it writes the field, not the
				// ListHeight property.
				this.listHeight = this.envoyList.Count * 44;
			}
		}

		/// <summary>
		/// The same list object that SavedEnvoyList returns; the constructor adds to it directly.
		/// </summary>
		public List<JalnevelEnvoyChecked> savedEnvoyCheckedList = new List<JalnevelEnvoyChecked>();

		public const string SavedEnvoyListPropertyName = "SavedEnvoyList";
		public List<JalnevelEnvoyChecked> SavedEnvoyList
		{
			get
			{
				return this.savedEnvoyCheckedList;
			}
			set
			{
				SetProperty(ref this.savedEnvoyCheckedList, value, SavedEnvoyListPropertyName);
			}
		}

		/// <summary>
		/// Starts discovery. Each envoy found is reported through PopulateEnvoys, possibly more
		/// than once, and each report is handled on the main thread.
		/// </summary>
		public void SearchEnvoys()
		{
			try
			{
				this.IsBusy = true;
				try
				{
					// IsBusy stays true once discovery starts; it is cleared only when
					// DiscoverEnvoys itself throws.
					DependencyService.Get<INetworkServices>().DiscoverEnvoys(envoy => Device.BeginInvokeOnMainThread(() => this.PopulateEnvoys(envoy)));
				}
				catch (System.Net.WebException wex)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "WebException:: " + wex.Message);
					this.IsBusy = false;
				}
				catch (System.Exception ex)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception:: " + ex.Message);
					this.IsBusy = false;
				}
			}
			catch (System.Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "SearchEnvoys Exception message = " + ex.Message);
			}
		}

		public void StopEnvoyDiscovery()
		{
			try
			{
				DependencyService.Get<INetworkServices>().StopEnvoysDiscovery();
			}
			catch (System.Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "StopEnvoyDiscovery Exception message = " + e.Message);
			}
		}

		private void PopulateEnvoys(JalnevelEnvoy envoy)
		{
			try
			{
				// An envoy is added only when its serial is in neither the database nor EnvoyList,
				// so repeated reports and already-saved envoys change nothing.
				if (Configuration.Instance.JalnevelDatabase.GetAllEnvoys(false).Find(e1 => e1.Serial_Number.Equals(envoy.Serial_Number)) == null && this.EnvoyList.Find(e1 => e1.Serial_Number.Equals(envoy.Serial_Number)) == null)
				{
					var jalnevelEnvoyChecked = new JalnevelEnvoyChecked { Serial_Number = envoy.Serial_Number, IsChecked = false, IP_Address = envoy.IP_Address, Comm_Envoy = envoy.Comm_Envoy };
					if (this.FromAddArrayPage)
					{
						// In the add-array flow a newly found envoy is checked when it matches the
						// array's envoy serial.
						jalnevelEnvoyChecked.IsChecked = this._envoySerialNumber.Equals(jalnevelEnvoyChecked.Serial_Number);
					}
					this.EnvoyList.Add(jalnevelEnvoyChecked);

					this.SearchStatusText = JalnevelLocalization.GetLocalizedString("EnvoysFound");

					// Assigning a new sorted list, a different reference, lets the EnvoyList
					// setter raise its notification and recompute the height; the Add above alone
					// does not go through the setter.
					this.EnvoyList = this.EnvoyList.OrderBy(e => e.Serial_Number).ToList();
				}
				// The view's height is changed on the main thread.
				Device.BeginInvokeOnMainThread(() => { this.selectEnvoyView.SetListViewHeight(); });
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "PopulateEnvoys Exception message = " + e.Message);
			}
		}

		/// <summary>
		/// Pops the top page of this view model's navigation stack.
		/// </summary>
		public async Task DonePop()
		{
			await this.navigation.PopAsync();
		}
	}
}
