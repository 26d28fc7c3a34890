/*
 * Envoy detail view model that hands navigation results back to the SystemOverview it was opened
 * from. On a notice answer it detaches the selected envoy from its system by setting SystemId to
 * 0, saves it, has the overview recompute its list height and then pops the page. On an error
 * answer it only pops. Failures in each step are logged, not rethrown.
 */
using System;
using Jalnevel.InstallerToolkit.Models;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalnevel.InstallerToolkit
{
	public class EnvoyDetailViewModel : ConnectEnvoyBaseViewModel
	{
		public EnvoyDetailViewModel(INavigation navigation, JalnevelEnvoy selectedEnvoy, List<JalnevelArray> relatedArrays, SystemOverview systemOverview) : base(navigation, selectedEnvoy)
		{
			this.systemOverview = systemOverview;
			try
			{
				// The global flag is cleared when the page is built; the constructor swallows any
				// failure here, so the page still opens.
				Configuration.Instance.backEnvoyDetailCommand = false;
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "EnvoyDetailViewModel Exception message = " + e.Message);
			}
		}
		public override async Task DonePop(Object popToView)
		{
			try
			{
				// Only pops aimed at another view are forwarded to the overview; a pop that
				// targets this page stops here.
				if (popToView != this)
				{
					await this.systemOverview.DonePop(popToView);
				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "DonePop Exception message = " + e.Message);
			}
		}

		public override async void ConnectEnvoyBaseViewModel_HandleError(int answer)
		{
			try
			{
				await this.navigation.PopAsync();
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleError exception::" + e.Message);
			}
		}

		public override async void ConnectEnvoyBaseViewModel_HandleNotice(int answer)
		{
			try
			{
				this.selectedEnvoy.SystemId = 0;
				Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(this.selectedEnvoy);

				this.systemOverview.SetListViewHeight();

				await this.navigation.PopAsync();
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "HandleNotice exception::" + e.Message);
			}
		}
	}
}
