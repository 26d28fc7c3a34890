/*
 * Sends screen views, events and user fields to Google Analytics and keeps a dictionary of the
 * current system, Envoy, array and video values. createTracker must run before setTracker: it
 * fetches the QA and production trackers, and setTracker then stores one of them in _tracker by
 * environment. Screen, event, company and user calls all go through _tracker, but only setSreen
 * checks it for null. The system, Envoy, array and video setters write into EnvoyDict, and a null
 * argument removes the key.
 */
using System;
using System.Collections.Generic;

using Foundation;
using Google.Analytics;
using Xamarin.Forms;

using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Constants;
using Jalnevel.InstallerToolkit.WCFService;
using Jalnevel.InstallerToolkit.Localization;
using Jalnevel.InstallerToolkit.iOS;

[assembly: Xamarin.Forms.Dependency(typeof(AnalyticsService_iOS))]
namespace Jalnevel.InstallerToolkit.iOS
{
	public partial class AnalyticsService_iOS : IAnalyticsService
	{
		public ITracker _tracker;
		ITracker _QA_Tracker;
		ITracker _Production_Tracker;

		/// <summary>
		/// Seeds SYSTEM, ENVOY and ARRAY with NO_DATA so lookups of those keys find a value before
		/// any setter runs; SYSTEM_NAME, ARRAY_NAME and VIDEO_NAME start absent.
		/// </summary>
		public AnalyticsService_iOS()
		{
            // Populate dictionaries with defaults so reads work correctly
            EnvoyDict = new Dictionary<String, String>();
            EnvoyDict.Add(Configuration.SYSTEM, NO_DATA);
            EnvoyDict.Add(Configuration.ENVOY, NO_DATA);
            EnvoyDict.Add(Configuration.ARRAY, NO_DATA);
		}

        public void createTracker()
        {
			_QA_Tracker = Gai.SharedInstance.GetTracker(Settings.QA_Analytics_ID);
            _Production_Tracker = Gai.SharedInstance.GetTracker(Settings.Production_Analytics_ID);
        }

		/// <summary>
		/// The six listed environments select the QA tracker and any other value selects
		/// production; for example BETA gives QA. Both trackers are still null here if
		/// createTracker has not run.
		/// </summary>
		public void setTracker(Configuration.JalnevelEnvironment server)
		{
            if (server == Configuration.JalnevelEnvironment.ALPHA ||
                server == Configuration.JalnevelEnvironment.DEV ||
                server == Configuration.JalnevelEnvironment.BETA ||
                server == Configuration.JalnevelEnvironment.VIKING ||
                server == Configuration.JalnevelEnvironment.GAMMA ||
                server == Configuration.JalnevelEnvironment.DELTA)
            {
                this._tracker = this._QA_Tracker;
            }
			else
			{
                this._tracker = this._Production_Tracker;
			}
		}

		public void setSreen(String name)
		{
            // Skips the hit when no tracker has been chosen yet or when a memory warning was
            // recorded in the previous session.
            if (this._tracker != null && !AppCenterCrashes.HasReceivedMemoryWarningInLastSession)
            {    // If a memory warning error was reported on previous app instance do not send the setSreen request to avoid app crash
                this._tracker.Set(GaiConstants.ScreenName, name);
                this._tracker.Send(new DictionaryBuilder().CreateAppView().Build());
            }
		}

		public void setEvent(String category, String action,
							 String label = null, long? value = null)
		{
			// A missing value is passed as null and a present one is wrapped as an NSNumber.
			// _tracker is used without a null check, so setTracker must have picked a tracker
			// first.
			_tracker.Send(DictionaryBuilder.CreateEvent(category, action, label, value.HasValue ? NSNumber.FromInt64(value.Value) : null).Build());
		}

		public void setSystemId(String systemId)
		{
            // Null removes the key instead of storing null, so after setSystemId(null) the SYSTEM
            // key is gone even though the constructor seeded it.
            if(systemId == null ){
				EnvoyDict.Remove(Configuration.SYSTEM);
			}
            else{
                EnvoyDict[Configuration.SYSTEM] = systemId;
            }
		}

		public void setSystemName(String systemName)
		{
            if (systemName == null)
            {
                EnvoyDict.Remove(Configuration.SYSTEM_NAME);
            }
            else
            {
                EnvoyDict[Configuration.SYSTEM_NAME] = systemName;
            }
		}

		public void setEnvoySN(String envoySN)
		{
            if (envoySN == null)
            {
                EnvoyDict.Remove(Configuration.ENVOY);
            }
            else
            {
                EnvoyDict[Configuration.ENVOY] = envoySN;
            }
		}

		public void setArrayId(String arrayId)
		{
            if (arrayId == null)
            {
                EnvoyDict.Remove(Configuration.ARRAY);
            }
            else
            {
                EnvoyDict[Configuration.ARRAY] = arrayId;
            }
		}

		public void setArrayName(String arrayName)
		{
            if (arrayName == null)
            {
                EnvoyDict.Remove(Configuration.ARRAY_NAME);
            }
            else
            {
                EnvoyDict[Configuration.ARRAY_NAME] = arrayName;
            }
		}

		public void setCompanyId(String companyId)
		{
			// Stores custom dimension 15 on the tracker, so it goes with the hits sent after this
			// call rather than being sent by itself.
			this._tracker.Set(Fields.CustomDimension(15), companyId);
		}

		public void setVideoName(String videoName)
		{
            if (videoName == null)
            {
                EnvoyDict.Remove(Configuration.VIDEO_NAME);
            }
            else
            {
                EnvoyDict[Configuration.VIDEO_NAME] = videoName;
            }
		}

		public void setUserId(string userId)
		{
            // Like setCompanyId, this sets a field on the tracker and needs a tracker chosen
            // beforehand.
            _tracker.Set(GaiConstants.UserId, userId);
		}
	}
}
