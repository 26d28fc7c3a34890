using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Jalnevel.InstallerToolkit.Alerts;
using System.Xml;
using System.Net;
using System.Text;
using System.Net.Http;
using Xamarin.Forms;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace Jalnevel.InstallerToolkit.Models
{
	public class JalnevelEnvoy
	{
		[AutoIncrement, PrimaryKey]
		public int EnvoyId { get; set; }
		public int EnlightenEnvoyId { get; set; }
		public bool Comm_Envoy { get; set; }
		public string IP_Address { get; set; }
		public string Label { get; set; }
		public string Part_Number { get; set; }
		public string Serial_Number { get; set; }
		public string Software_Version { get; set; }
		public int SystemId { get; set; }
		public static DateTime NoDateValue = DateTime.MinValue;
		public string Envoy_Report_Data { get; set; }
		public string Envoy_Report_Data_Date { get; set; }

		const int MAX_UPGRADE_TIME_MIN = 12;
		public bool upgradeInProgressState { get; set; }
		public DateTime UpgradeInProgressStartTime { get; set; }

		public const int MAX_AC_BATTERIES_ALLOWED = 39;

		#region NonReportFilelds

		public bool isFakeEnvoy;

		public EnvoyBundle bundleInfo;
		public string defaultCountryCode;
		public string defaultStateCode;

		public bool hasInternalMeters = true;
		public bool HaveReportData
		{
			get
			{
				return !string.IsNullOrEmpty(Envoy_Report_Data);
			}
		}
		public bool IsUpgradeInProgress()
		{
			// Once the start time is set, an upgrade is reported as finished 12 minutes after it
			// began, even if upgradeInProgressState was never cleared. Without a start time, only
			// the flag counts.
			if (UpgradeInProgressStartTime != NoDateValue)
			{
				TimeSpan minutesSinceUpgradeStarted = DateTime.Now - UpgradeInProgressStartTime;
				if (minutesSinceUpgradeStarted > TimeSpan.FromMinutes(MAX_UPGRADE_TIME_MIN))
				{
					return false;
				}
			}
			return upgradeInProgressState;
		}
		public void SetUpgradeInProgress(bool inProgress)
		{
			if (inProgress)
			{
				// The start time is stamped only when an upgrade starts. Clearing the flag leaves
				// the old timestamp in place.
				UpgradeInProgressStartTime = DateTime.Now;
			}
			upgradeInProgressState = inProgress;
		}

		/// <summary>
		/// A communications envoy, or one that still has unassigned inverters, keeps its record.
		/// Only the system links are cleared. Any other envoy is deleted from the local database
		/// after being unassociated.
		/// </summary>
		public void DeleteEnvoy()
		{
			bool isCommLegacy = Comm_Envoy;
			var unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(EnvoyId);
			if (unassignedInverters != null && unassignedInverters.Count > 0)
			{
				isCommLegacy = true;
			}
			// Unassociation runs first for every envoy, because it clears the envoy links on
			// arrays, inverters, batteries and NSRs before the row may be deleted.
			UnassociateEnvoy();
			if (isCommLegacy)
			{
				UnassociateUnassignedInvertersFromSystem();
			}
			else
			{
				Configuration.Instance.JalnevelDatabase.DeleteEnvoyFromDb(EnvoyId);
			}
		}

		public string GetEnvoyReportDataDate
		{
			get
			{
				return (string.IsNullOrEmpty(Envoy_Report_Data)) ? "" : Envoy_Report_Data_Date;
			}
		}

		/// <summary>
		/// Returns null when the version is empty or does not match. With a null version, the
		/// "&gt;=" feature checks below give false and the "&lt;" checks give true, following how
		/// System.Version compares against null.
		/// </summary>
		public Version GetSoftwareVersion()
		{
			if (string.IsNullOrEmpty(Software_Version))
			{
				return null;
			}

			string versionString = Software_Version;
			// An optional single leading letter is dropped and three numeric groups are kept. For
			// example, "D4.10.35" becomes 4.10.35. Anything else, such as a four-part version,
			// gives null.
			Match versionMatch = Regex.Match(versionString, "^[a-zA-Z]?(\\d+).(\\d+).(\\d+)$");
			if (versionMatch.Success)
			{
				versionString = versionMatch.Groups[1].Value + "." + versionMatch.Groups[2].Value + "." + versionMatch.Groups[3].Value;
			}
			else
			{
				return null;
			}

			try
			{
				return new Version(versionString);
			}
			catch
			{
				return null;
			}
		}

		public string GetHiddenSerialNumber
		{
			get
			{
				return "Hidden SN: " + Serial_Number;
			}
		}

		public DateTime lastGetInfoTime = new DateTime(1970, 1, 1);
		public int ENVOY_BACKBONE_MAX_TIMEOUTS = 12;
		public int ENVOY_BACKBONE_MAX_ERRORS = 12;
		public int ENVOY_BACKBONE_MAX_LOAD_TIME_IN_MS = 30000;

		#endregion

		public JalnevelEnvoy()
		{
			Initialize();
		}

		public void Initialize()
		{
			EnvoyId = 0;
			EnlightenEnvoyId = 0;
			Comm_Envoy = false;
			IP_Address = string.Empty;
			Label = string.Empty;
			Part_Number = string.Empty;
			Serial_Number = string.Empty;
			Software_Version = string.Empty;
			SystemId = 0;
			Envoy_Report_Data = string.Empty;
			Envoy_Report_Data_Date = string.Empty;
			upgradeInProgressState = false;
			hasInternalMeters = false;
			UpgradeInProgressStartTime = NoDateValue;
		}

		public JalnevelEnvoy(string ip)
		{
			IP_Address = ip;
			upgradeInProgressState = false;
		}

		public override string ToString()
		{
			return Serial_Number;
		}

		public async Task<EnvoyResponse> GetEnvoyInformation(bool getRealIP = false, bool forceGetNow = false)
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Getting Enovy Information: " + IP_Address);

			if (string.IsNullOrEmpty(IP_Address)) return EnvoyResponse.ProvEnvoyIpAddressMissing;

			// A fake envoy may use a host name, so the IP check is skipped for it. For a real one
			// the address must already be a valid IP, so the DNS branch below can only run for a
			// fake envoy.
			if ((isFakeEnvoy == false) && Utility.IsValidIPAddress(IP_Address) == false)
			{
				return EnvoyResponse.ProvEnvoyIpAddressBad;
			}

			if (getRealIP && !Utility.IsValidIPAddress(IP_Address))
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Attempting Dns.GetHostEntry: " + IP_Address);

				try
				{
					// The first address that passes the IP check replaces the host name. If none
					// does, IP_Address stays unchanged.
					IPAddress[] ips = Dns.GetHostEntry(IP_Address).AddressList;

					foreach (var ip in ips)
					{
						var ipStr = ip.ToString();
						if (Utility.IsValidIPAddress(ipStr))
						{
							IP_Address = ipStr;
							break;
						}
					}

				}
				catch
				{
					return EnvoyResponse.GeneralEnvoyNetworkError;
				}

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Done with Dns.GetHostEntry: " + IP_Address);
			}

			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "About to check for WifiAvailable: ");

			if (!Configuration.Instance.IsWifiNetworkAvailable())
			{
				return EnvoyResponse.NotConnectedToInternet;
			}

			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Wifi is available: ");

			string envoyAPIUrl = "http://" + IP_Address;
			if (isFakeEnvoy)
			{
				envoyAPIUrl += ":" + Configuration.Instance.FakeEnvoyPort();
			}
			envoyAPIUrl += "/info";

			DebugWrite.WriteLine(DBG_LEVEL.DEBUGGING, "Info URL: " + envoyAPIUrl);
			long getInfoStartTime = (long)DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			long getInfoEndTime = getInfoStartTime;

			if (!forceGetNow)
			{
				// Within 60 seconds of the last fully parsed /info, this returns OK without
				// contacting the gateway, so the fields keep their earlier values. Pass
				// forceGetNow to bypass this.
				if (((TimeSpan)(DateTime.Now - lastGetInfoTime)).TotalSeconds < 60)
				{
					getInfoEndTime = (long)DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
					DebugWrite.WriteLine(DBG_LEVEL.HIGH, "Too soon to ask again using old data ...GetInfoDuration - " + (getInfoEndTime - getInfoStartTime).ToString() + "ms");
					return EnvoyResponse.OK;
				}
			}
			try
			{
				EnvoySendResult envoyInfoSendResult = await InvokeEnvoyAPIWithSendResult("GET", "/info", null);

				if (!envoyInfoSendResult.success)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Get Envoy Information bad response code:: " + envoyInfoSendResult.statusCode.ToString());
					getInfoEndTime = (long)DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
					DebugWrite.WriteLine(DBG_LEVEL.HIGH, "...GetInfoDuration - " + (getInfoEndTime - getInfoStartTime).ToString() + "ms");
					return EnvoyResponse.GeneralEnvoyNetworkError;
				}

				XmlDocument responseXML = new XmlDocument();
				responseXML.LoadXml(envoyInfoSendResult.content);


				#region ParseDevice

				XmlNode serialNumXmlNode = responseXML.SelectSingleNode("/envoy_info/device/sn");
				XmlNode typeXmlNode = responseXML.SelectSingleNode("/envoy_info/mode");
				XmlNode partnumberXmlNode = responseXML.SelectSingleNode("/envoy_info/device/pn");
				XmlNode softwareVersionXmlNode = responseXML.SelectSingleNode("/envoy_info/device/software");
				XmlNode hasInternalMeterXmlNode = responseXML.SelectSingleNode("/envoy_info/device/imeter");
				XmlNodeList packages = responseXML.SelectNodes("/envoy_info/package");

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy IP::" + IP_Address);

				// A serial number is required. An envoy without one (null or empty) takes the
				// gateway's; a different one is rejected for a real envoy, so a stored record
				// cannot be silently re-bound to another device.
				if (serialNumXmlNode != null)
				{
					if (string.IsNullOrEmpty(Serial_Number))
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Serial Number:: " + serialNumXmlNode.InnerText);
						Serial_Number = serialNumXmlNode.InnerText;
					}
					else if (Serial_Number != serialNumXmlNode.InnerText && isFakeEnvoy == false)
					{
						return EnvoyResponse.EnvoySerialMismatch;
					}
				}
				else
				{
					return EnvoyResponse.GeneralEnvoyNetworkError;
				}

				// Only mode "cte" marks a communications envoy. A missing mode node counts as a
				// regular envoy.
				if (typeXmlNode != null && typeXmlNode.InnerText.Equals("cte"))
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Envoy Type " + typeXmlNode.InnerText);
					Comm_Envoy = true;
				}
				else
				{
					Comm_Envoy = false;
				}

				if (partnumberXmlNode != null)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Part Number::" + partnumberXmlNode.InnerText);
					Part_Number = partnumberXmlNode.InnerText;
				}
				else
				{
					return EnvoyResponse.GeneralEnvoyNetworkError;
				}

				if (softwareVersionXmlNode != null)
				{
					Software_Version = softwareVersionXmlNode.InnerText;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Software version::" + Software_Version);
				}
				else
				{
					return EnvoyResponse.GeneralEnvoyNetworkError;
				}
				// The gateway's imeter flag wins when present. Otherwise only the listed
				// 800-series part numbers are treated as having internal meters.
				if (hasInternalMeterXmlNode != null)
				{
					hasInternalMeters = hasInternalMeterXmlNode.InnerText.Equals("true");
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Has iMeter::" + hasInternalMeters.ToString());
				}
				else
				{
					hasInternalMeters = false;
					Regex InternalMeterRegex = new Regex("800-[0-9]*"); // currently we are interested in series 800 envoys.)
					Match match = InternalMeterRegex.Match(Part_Number);
					if (match.Success)
					{
						string partNumberWithExtraSuffixes = match.Value;
						if (partNumberWithExtraSuffixes.Equals("800-00547") ||
						    partNumberWithExtraSuffixes.Equals("800-00550") ||
						    partNumberWithExtraSuffixes.Equals("800-00552") ||
						    partNumberWithExtraSuffixes.Equals("800-00554") ||
						    partNumberWithExtraSuffixes.Equals("800-00555"))
						{
							hasInternalMeters = true;
						}
					}
				}

				// bundleInfo is rebuilt on every successful fetch. A package missing its version,
				// build, pn or name throws, and the whole call then reports a network error.
				bundleInfo = new EnvoyBundle(Part_Number);
				foreach (XmlNode package in packages)
				{
					XmlNode versionNode = package.SelectSingleNode(".//version");
					XmlNode buildNode = package.SelectSingleNode(".//build");
					XmlNode pnNode = package.SelectSingleNode(".//pn");
					XmlNode packageNameNode = package.Attributes.GetNamedItem ("name");
					var packageVersion = new Version(versionNode.InnerText);
					var packageBuild = buildNode.InnerText;
					var packagePn = pnNode.InnerText;
					string packageName = packageNameNode.InnerText;
					// A package named "full" is stored under "rootfs-full".
					if (packageName == "full")
					{
						packageName = "rootfs-full";
					}
					bundleInfo.packages.Add(packageName, new EnvoyPackageVersion("",packageName,packageVersion,packageBuild,null,null));
				}

				#endregion

				// The cache time is set only after everything parsed, so a failed or partial fetch
				// is retried on the next call.
				lastGetInfoTime = DateTime.Now;
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Get Envoy Information Exception:: " + ex.Message);
				ex.Data["Where"] = "GetEnvoyInformation";
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "ex.Message:: " + ex.Message);
				getInfoEndTime = (long)DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
				DebugWrite.WriteLine(DBG_LEVEL.HIGH, "...GetInfoDuration - " + (getInfoEndTime - getInfoStartTime).ToString() + "ms");
				return EnvoyResponse.GeneralEnvoyNetworkError;
			}

			getInfoEndTime = (long)DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			DebugWrite.WriteLine(DBG_LEVEL.HIGH, "...GetInfoDuration - " + (getInfoEndTime - getInfoStartTime).ToString() + "ms");
			return EnvoyResponse.OK;

		}

		public static string SsidForEnvoyAPSerialNumber(string envoySerialNumber)
		{
			// Uses the last six characters of the serial. For example, "122334455667" gives
			// "ENVOY_455667". A serial shorter than six characters gives just "ENVOY_", and a null
			// serial throws.
			String lastSixDigits = envoySerialNumber.Substring(Math.Max(0, envoySerialNumber.Length - 6));
			if (lastSixDigits.Length < 6) lastSixDigits = string.Empty;

			return "ENVOY_" + lastSixDigits;
		}

		public string SsidForEnvoyAP()
		{
			return SsidForEnvoyAPSerialNumber(Serial_Number);
		}

		public bool ValidBackboneRelease()
		{
			// The baseline rule is software 3.9.0 or newer. For non-communications envoys, the
			// version checker's verdicts replace this baseline whenever it reports isOutOfBounds.
			// Any exception leaves the result false.
			var result = false;

			try
			{
				var backboneVersion = GetSoftwareVersion();
				result = (backboneVersion >= new Version("3.9.0"));

				// Part number based checking doesn't currently apply to Envoy C.
				if (Comm_Envoy)
				{
					return result;
				}

				bool isOutOfBounds;
				var preventingConnection = AppVersionChecker
					.Instance
					.envoySoftwareIsTooOldToConnectTo(backboneVersion, out isOutOfBounds);
				if (isOutOfBounds)
				{
					result = !preventingConnection;
				}

				// The second check only runs when the first did not already block the connection.
				if (!preventingConnection)
				{
					preventingConnection = AppVersionChecker
						.Instance
						.toolkitIsPreventedFromConnectingToEnvoy(backboneVersion, out isOutOfBounds);
					if (isOutOfBounds)
					{
						result = !preventingConnection;
					}
				}
			}
			catch
			{
			}
			return result;
		}

		public bool envoySupportsAGF()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.4.0");
			}
			catch
			{
				return false;
			}
		}

		public bool envoySupportsFastData()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.8.0");
			}
			catch
			{
				return false;
			}
		}

		public bool envoySupportsACBatteries()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.4.0") && this.hasInternalMeters;
			}
			catch
			{
				return false;
			}
		}

		public bool envoyCanDecideTimingForItself()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.4.25");
			}
			catch
			{
				return false;
			}
		}

		public bool envoySupportsDutch()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("3.12.48");
			}
			catch
			{
				return false;
			}
		}
		public bool envoySupportsSessionIds()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.4.0");
			}
			catch
			{
				return false;
			}
		}

		public bool envoySupportsFullLocaleCode()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.5.0");
			}
			catch
			{
				return false;
			}
		}

		public bool VersionUsesPort8888()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion < new Version("4.0.0");
			}
			catch
			{
				return false;
			}
		}

		public bool BackboneSupportsAjaxInfo()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.0.40");
			}
			catch
			{
				return false;
			}
		}

		public bool BackboneNeedsRegion()
		{
			try
			{
				var backboneVersion = GetSoftwareVersion();
				return backboneVersion >= new Version("4.1.0") && backboneVersion < new Version("4.3.0");
			}
			catch
			{
				return false;
			}
		}

		public bool VersionURLsUsePort9094()
		{
			try
			{
				var softwareVersion = GetSoftwareVersion();
				return softwareVersion < new Version("4.0.0");
			}
			catch
			{
				return false;
			}
		}

		public bool AskUserIfEnvoyUsesCellularForForcedUpgrade()
		{
			try
			{
				return IsEnvoySBased() && GetSoftwareVersion() < new Version("4.1.34");
			}
			catch
			{
				return false;
			}
		}

		public bool _4_OrLaterRelease()
		{
			try
			{
				return GetSoftwareVersion() >= new Version("4.0.0");
			}
			catch
			{
				Console.WriteLine("_4_OrLaterRelease it happened");
				return false;
			}
		}

		public bool _4_4_OrLaterRelease()
		{
			try
			{
				return GetSoftwareVersion() >= new Version("4.4.0");
			}
			catch
			{
				Console.WriteLine("_4_4_OrLaterRelease it happened");
				return false;
			}
		}

		/// <summary>
		/// The version checker's answer is used when it reports isOutOfBounds. Otherwise the fixed
		/// part number list decides. Matching is by substring, so part numbers with extra suffixes
		/// still match.
		/// </summary>
		public bool EnvoyPartNumberKnownToSupportConnection()
		{
			bool isOutOfBounds;
			var result = AppVersionChecker
				.Instance
				.toolkitSupportsConnectionToEnvoy(this.Part_Number,
					out isOutOfBounds);
			if (isOutOfBounds)
			{
				return result;
			}

			if (this.Part_Number.Contains(Configuration.Instance.ENVOY_R_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_R_EU) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_R_C250) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_EU) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_C250) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_3P) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_3P) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ_M))
			{
				result = true;
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Unexpected Envoy part number " + this.Part_Number);
				result = false;
			}
			return result;
		}

		public bool IsEnvoyIQ()
		{
			bool isOutOfBounds;
			var result = AppVersionChecker
				.Instance
				.envoyIsAnEnvoyIQ(this.Part_Number, out isOutOfBounds);
			if (isOutOfBounds)
			{
				return result;
			}

			if (this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ) ||
				this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ_M))
			{
				result = true;				
			}
			else
			{
				result = false;
			}
			return result;
		}

		// This method is motivated by the need to enable ChangeNetwork when connected to a
		// select range of Envoys based on S SW architecture.
		public bool IsEnvoySBased()
		{
			bool isOutOfBounds;
			var result = (AppVersionChecker.Instance.envoyIsAnEnvoyS(this.Part_Number,
				out isOutOfBounds) == true) || (AppVersionChecker.Instance.envoyIsAnEnvoyIQ(
				this.Part_Number, out isOutOfBounds) == true);
			if (isOutOfBounds)
			{
				return result;
			}

			if (this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_3P) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_3P) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ) ||
				this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ_M))
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// The checks run in a fixed order, and the first one that fails shows its alert and stops.
		/// A "too new" result blocks the connection, while "kinda new" only shows a warning that is
		/// not awaited.
		/// </summary>
		public bool canConnectToBackbone()
		{
			if (isFakeEnvoy)
			{
				return true;
			}

			var FWVersion = GetSoftwareVersion();

			if (string.IsNullOrEmpty(Serial_Number))
			{
				ToolkitAlerts.DisplayAlertWithId("CannotConnectToEnvoy");
				return false;
			}

			if (!EnvoyPartNumberKnownToSupportConnection())
			{
				ToolkitAlerts.DisplayAlertWithId("EnvoyCannotBeUsedForBackbone");
				return false;
			}

			if (!ValidBackboneRelease())
			{
				ToolkitAlerts.DisplayAlertWithId("EnvoySoftwareUpdate");
				return false;
			}

			bool isOutOfBounds;
			var veResult = AppVersionChecker.Instance.envoySoftwareIsTooNewToConnectTo(
				FWVersion, out isOutOfBounds);
			if (isOutOfBounds && veResult)
			{
				ToolkitAlerts.DisplayAlertWithId("UpdateRequiredToConnectToThisEnvoy");
				return false;
			}

			var vmResult = AppVersionChecker.Instance.shouldWarnThatEnvoyVersionIsKindaNew(
				FWVersion, out isOutOfBounds);
			if (isOutOfBounds && vmResult)
			{
				#pragma warning disable 4014
				ToolkitAlerts.DisplayAlertWithIdAsync("EnvoyIsNewerThanToolkit");
				#pragma warning restore 4014
			}

			return true;
		}

		/// <summary>
		/// Returns the region string for NA, EU or commercial (NACOM), or "" for an unknown part
		/// number. Callers compare the result with envTypeNA, envTypeEU and envTypeNACOM.
		/// </summary>
		public string getEnvoyType()
		{
			bool isOutOfBounds;
			var result = AppVersionChecker.Instance.getEnvoyRegion(
				this.Part_Number, out isOutOfBounds);
			if (isOutOfBounds)
			{
				return result;
			}

			if (this.Part_Number.Contains(Configuration.Instance.ENVOY_R_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M_proto) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_M) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_3P) ||
			    this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ) ||
				this.Part_Number.Contains(Configuration.Instance.ENVOY_S_NA_IQ_M))
			{
				result = Configuration.Instance.envTypeNA.ToString();
			}
			else if (this.Part_Number.Contains(Configuration.Instance.ENVOY_R_EU) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_EU) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_proto) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M_proto) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_M) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_EU_3P))
			{
				result = Configuration.Instance.envTypeEU.ToString();
			}
			else if (this.Part_Number.Contains(Configuration.Instance.ENVOY_RH_C250) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250_M) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_S_C250) ||
			         this.Part_Number.Contains(Configuration.Instance.ENVOY_R_C250))
			{
				result = Configuration.Instance.envTypeNACOM.ToString();
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Unexpected Envoy Type / partnumber " + Part_Number);
				result = "";
			}
			return result;
		}

		public bool hasContextualHelp()
		{
			try
			{
				var ver = GetSoftwareVersion().ToString();
				string error;
				string path;
				List<EnvoyContextualHelp> helpInfo;
				var success = EnvoyHelpDownload.GetHelpForEnvoyRelease(ver, out error, out path, out helpInfo);
				return (success == 0) && (helpInfo.Count > 0);
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "hasContextualHelp(): exception: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Commercial envoys always allow it. Otherwise, with no system linked (SystemId 0), the
		/// answer is true. When a system is linked, the system record decides.
		/// </summary>
		public bool userCanViewTPMForEnvoy()
		{
			var result = true;
			// Opportunistic TPM does not take effect for any company with a Com Envoy
			// or Com Meter.
			if (!getEnvoyType().Equals(Configuration.Instance.envTypeNACOM.ToString()))
			{
				if (this.SystemId != 0)
				{
					JalnevelSystem system = Configuration.Instance.JalnevelDatabase.GetSystemById(this.SystemId);
					result = system.userCanViewTPMForSystem();
				}
			}
			return result;
		}

		/// <summary>
		/// An unknown region falls back to the NA inverter part number.
		/// </summary>
		public string getDefaultInverterPartNumber()
		{
			var result = string.Empty;
			if (getEnvoyType().Equals(Configuration.Instance.envTypeNA.ToString()))
			{
				result = Configuration.Instance.DEFAULT_NA_INVERTER_PN;
			}
			else if (getEnvoyType().Equals(Configuration.Instance.envTypeEU.ToString()))
			{
				result = Configuration.Instance.DEFAULT_EU_AU_INVERTER_PN;
			}
			else if (getEnvoyType().Equals(Configuration.Instance.envTypeNACOM.ToString()))
			{
				result = Configuration.Instance.DEFAULT_COM_INVERTER_PN;
			}
			else
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "No Default Inverter Partnumber for this Type");
				result = Configuration.Instance.DEFAULT_NA_INVERTER_PN;
			}
			return result;
		}

		public string getDefaultACBatteryPartNumber()
		{
			return Configuration.Instance.DEFAULT_AC_BATTERY_PN;
		}
		public string getDefaultNSRPartNumber()
		{
			return Configuration.Instance.DEFAULT_NSR_PN;
		}

		/// <summary>
		/// This path has no query string yet, so force is added with "?". The xapi variant already
		/// has "?f=" and uses "&amp;".
		/// </summary>
		public async Task<string> startUpgrade()
		{
			var path = "/installer/upgrade_start";
			var forceOption = AppVersionChecker.Instance.getEnvoyUpgradeForceOption();
			if (!String.IsNullOrEmpty(forceOption))
			{
				path += "?force=" + forceOption;
			}
			return await InvokeEnvoyAPI("GET", path, null);
		}

		public async Task<string> xapiUpgradeStatus()
		{
			return await InvokeEnvoyAPI("GET", "/installer/xapi?f=" + XAPI_FUNCTION_STATUS, null);
		}

		public async Task<string> upgradeStatus()
		{
			return await InvokeEnvoyAPI("GET", "/installer/upgrade_status", null);
		}

		public async Task<EnvoySendResult> getSessions()
		{
			return await InvokeEnvoyAPIWithSendResult("GET", "/api/v1/sessions", null);
		}

		public async Task<EnvoySendResult> deleteSession(string sessionId)
		{
			return await InvokeEnvoyAPIWithSendResult("DELETE", "/api/v1/sessions?sessionId="+sessionId, null, false);
		}

		public async Task<EnvoySendResult> deleteAllSessions()
		{
			return await InvokeEnvoyAPIWithSendResult("DELETE", "/api/v1/sessions", null, false);
		}


		public const string XAPI_FUNCTION_VERSION = "api_version";
		public const string XAPI_FUNCTION_STATUS = "upgrade_status";
		public const string XAPI_FUNCTION_INIT = "upgrade_init";
		public const string XAPI_FUNCTION_START = "upgrade_start";
		public const string XAPI_FUNCTION_UPLOAD = "upload";

		public async Task<string> xapiStartUpgrade()
		{
			var path = "/installer/xapi?f=" + XAPI_FUNCTION_START;
			var forceOption = AppVersionChecker.Instance.getEnvoyUpgradeForceOption();
			if (!String.IsNullOrEmpty(forceOption))
			{
				path += "&force=" + forceOption;
			}
			return await InvokeEnvoyAPI("GET", path, null);
		}

		public async Task<EnvoySendResult> xapiGet(string function)
		{
			return await InvokeEnvoyAPIWithSendResult("GET", "/installer/xapi?f=" + function, null);
		}

		public async Task<string> getAgfIndex()
		{
			return await InvokeEnvoyAPI("GET", "/installer/agf/index.json", null);
		}

		public async Task<IRestResponse> UploadAGFProfiles(
			string filePath, HttpClient httpClientTest = null)
		{
			CancellationTokenSource cancelUploadTokenSource =
				new CancellationTokenSource();
			return await UploadFile("/installer/agf/upload_profile_package",
				filePath, cancelUploadTokenSource.Token, httpClientTest);
		}

		public async Task<IRestResponse> UploadEnvoyUpgradeFile(
			string filePath, CancellationToken cancelUploadToken,
			HttpClient httpClientTest = null)
		{
			return await UploadFile("installer/upload.json",
				filePath, cancelUploadToken, httpClientTest);
		}

		public async Task<IRestResponse> UploadEncryptedEnvoyUpgradeFile(
			string filePath, CancellationToken cancelUploadToken,
			HttpClient httpClientTest = null)
		{
			return await UploadFile("installer/xapi?f=" + XAPI_FUNCTION_UPLOAD,
				filePath, cancelUploadToken, httpClientTest);
		}

		public async Task<IRestResponse> UploadFile(string apiPath, string filePath,
			CancellationToken externalCancelUploadToken,
			HttpClient httpClientTest = null)
		{
			CancellationToken cancelUploadToken;
			// A 500 status is preset so that callers see a failure even when no request ever
			// returns.
			IRestResponse response = new RestResponse();
			response.StatusCode = HttpStatusCode.InternalServerError;
			var localFilename = System.IO.Path.GetFileName(filePath);

			// Determine per-request timeout based on the envoy build
			// size, with a 1 to 5 minute range assuming a 1MB/sec
			// data transfer rate.
			FileInfo info = new FileInfo(filePath);
			var libMinMB = 1; // 1MB/1min range
			var libMaxMB = 50;
			// Sizes count in decimal megabytes (1,000,000 bytes), rounded down, so anything under
			// 1 MB counts as 0.
			var libSizeMB = (int)(info.Length / (1000 * 1000));
			var timeoutInMinMin = 1;
			var timeoutInMinMax = 5;
			int timeoutInMin = (timeoutInMinMin + ((libSizeMB - libMinMB)
				* (timeoutInMinMax - timeoutInMinMin) // numerator
				/ (libMaxMB - libMinMB)));
			timeoutInMin = Math.Min(timeoutInMin, timeoutInMinMax);
			timeoutInMin = Math.Max(timeoutInMin, timeoutInMinMin);
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Timeout" +
				" in minutes: " + timeoutInMin);
			int retryCount = 3; //Max 3 retries per request
			int singleRequestTimeoutDurationInMs = 60 * 1000 * timeoutInMin;

			// We link our local cancel token with the external one in
			// order to ensure that either individual requests can be
			// cancelled and/or the overall file upload.

			CancellationTokenSource localCancelTokenSource = new CancellationTokenSource();
			// The linked token is cancelled when either the caller's token or the local timer
			// source fires, and either one aborts the request in progress.
			cancelUploadToken = System.Threading.CancellationTokenSource
				.CreateLinkedTokenSource(
				externalCancelUploadToken, localCancelTokenSource.Token).Token;
			// This watchdog caps the whole upload at three request timeouts plus 10 ms. It cancels
			// through the local source, so the linked token ends every request still in flight.
			new Task(async obj => {
				await Task.Delay(singleRequestTimeoutDurationInMs * retryCount + 10);
				if (!cancelUploadToken.IsCancellationRequested)
				{
					localCancelTokenSource.Cancel();
				}
			}, TaskCreationOptions.None).Start();
			do
			{
				RestRequest request;
				// This per-attempt timer fires after one request timeout. It cancels a source of
				// this attempt's own, linked to the upload's token, so a later attempt is not
				// cut short by it.
				CancellationTokenSource attemptCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelUploadToken);
				new Task(async obj => {
					await Task.Delay(singleRequestTimeoutDurationInMs);
					if (!attemptCancelTokenSource.IsCancellationRequested)
					{
						attemptCancelTokenSource.Cancel();
					}
				}, TaskCreationOptions.None).Start();
				try
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Upload "+
						"file (" + apiPath + ") " + localFilename + "" +
						" Retries left: " + retryCount);
					// The base address ends in "/", so the upload paths are given without a
					// leading slash. This connection always uses the default HTTP port, whatever
					// the software version.
					RestClient client = new RestClient("http://" + IP_Address + "/");
					client.Authenticator = new DigestAuthenticator("installer", GetPasswordForEnvoy());

					request = new RestRequest(apiPath, Method.POST);
					request.Timeout = singleRequestTimeoutDurationInMs;
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "*** localFilename: " + localFilename);
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "*** localPath: " + filePath);
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");

					request.AddFile("file", filePath);
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "*** About to send POST to Envoy ***");
					response = await client.ExecuteTaskAsync(request, attemptCancelTokenSource.Token);

					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Upload Response: " + response.Content);

					// Only HTTP 200 ends the loop early. Any other status, or an exception, falls
					// through to another attempt.
					if (response.StatusCode == HttpStatusCode.OK)
					{
						request = null; //if we don't do this, retry sometimes crashes
						break;//success
					}
				}
				catch (Exception ex)
				{
					//Continue the retries on failure - but if external cancel token (i.e. whole file upload) is used, then don't retry at all
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception while uploading the file " + localFilename + "::" + ex.Message);
				}
				// Only the caller's token stops the retries. A cancellation from a local timer
				// alone still lets the loop go on to the next attempt.
				if (externalCancelUploadToken.IsCancellationRequested)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Upload file " + localFilename + "" +
						" cancelation requested - giving up.");
					break;
				}

				// Up to three attempts in total, with a 20 second pause between them and none
				// after the last. If every attempt fails, the last response is returned; if no
				// request completed, that is the preset 500 response.
				retryCount--;
				if (retryCount > 0)
				{
					await Task.Delay(new TimeSpan(0, 0, 20));//Pause before the next retry
				}
				else
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Upload file " + localFilename + "" +
						" ran out of retries - giving up.");
				}
			}
			while (retryCount > 0);
			return response;
		}

		public async Task<string> InvokeEnvoyAPI(string method, string path, string body, bool doRetries=true, HttpClient httpClientTest = null)
		{
			EnvoySendResult sendResult = await InvokeEnvoyAPIWithSendResult(method, path, body, doRetries, httpClientTest);
			return sendResult.content;
		}

		public async Task<EnvoySendResult> InvokeEnvoyAPIWithSendResult(string method, string path, string body, bool doRetries = true, HttpClient httpClientTest=null)
		{
			EnvoySendResult sendResult = new EnvoySendResult();
			// "FAILED" is a sentinel. InvokeEnvoyAPI returns it as the content, and the
			// provisioning methods compare against it to detect failure, so it must not change.
			sendResult.content = "FAILED";

			string portString = "";
			// Any path containing "/info" skips the 9094 port rule, and it only gets a custom port
			// for a fake envoy. All other paths get PORT_9094 when the software version is below
			// 4.0.0 or cannot be parsed.
			if (path.Contains("/info"))
			{
				if (isFakeEnvoy)
				{
					portString = ":" + Configuration.Instance.FakeEnvoyPort();
				}
			}
			else if (VersionURLsUsePort9094())
			{
				portString = Configuration.Instance.PORT_9094;
			}

			string full_path = "http://" + IP_Address + portString + path;


			RestClient client = new RestClient("http://" + IP_Address + portString + "/");
			client.Authenticator = new DigestAuthenticator("installer", GetPasswordForEnvoy());
			// Three attempts with doRetries, one without. The session delete calls ask for a
			// single attempt.
			var retryCount = 3;
			if (!doRetries)
			{
				retryCount = 1;
			}

			for (var retry = 0; retry < retryCount; ++retry)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Invoking API " + method);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, full_path);
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Try Number: " + (retry+1)); //Sometimes helpful with the localtched log

				try
				{
					var cancelToken = new System.Threading.CancellationTokenSource();
					// Each attempt gets its own 10 second cancellation. A token that has already
					// been cancelled stops only the attempt it was created for.
					new Task(async obj => {
						await Task.Delay(10 * 1000);
						if (cancelToken != null && !cancelToken.IsCancellationRequested)
						{
							cancelToken.Cancel();
						}
					}, TaskCreationOptions.None).Start();

					RestRequest request;

					if (method == "PUT")
					{
						request = new RestRequest(path, Method.PUT);
						request.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);
						request.RequestFormat = DataFormat.Json;
					}
					else if (method == "POST")
					{
						request = new RestRequest(path, Method.POST);
						request.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);
						request.RequestFormat = DataFormat.Json;
					}
					else if (method == "DELETE")
					{
						request = new RestRequest(path, Method.DELETE);
						if (body != null)
						{
							request.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);
							request.RequestFormat = DataFormat.Json;
						}


					}
					else
					{
						//Method.GET
						request = new RestRequest(path, Method.GET);
					}
					IRestResponse response = await client.ExecuteTaskAsync(request, cancelToken.Token);

					sendResult.statusCode = response.StatusCode;
					// Success requires the transfer to complete and the final URI, after any
					// redirects, not to contain "error". The HTTP status code does not decide
					// success; it is only recorded in statusCode.
					if ((response.ResponseStatus == ResponseStatus.Completed) && (!response.ResponseUri.ToString().Contains("error")))
					{
						sendResult.content = response.Content;
						sendResult.success = true;
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " InvokeEnvoyAPIWithSendResult Success, StatusCode: " + sendResult.statusCode.ToString());

						break;
					}
					else
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " InvokeEnvoyAPIWithSendResult failed response");
						sendResult.success = false;
						// no break here
					}
				}
#if MONOANDROID
				catch (Java.Lang.Exception jex)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " JalnevelEnvoy_InvokeEnvoyAPI failure: " + jex.Message);
				}
#endif
				catch (Exception ex)
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, path + " InvokeEnvoyAPIWithSendResult failure: " + ex.Message);
				}

				// The 5 second pause runs only between failed attempts, never after the last one.
				if (!sendResult.success && (retryCount - 1 > retry))
					await Task.Delay(new TimeSpan(0, 0, 5));
			}
			return sendResult;
		}

		/// <summary>
		/// This native library derives the installer password from the serial number. The result is
		/// used for digest authentication on every request.
		/// </summary>
		[DllImport ("libemupw.so", EntryPoint = "emupwGetMobilePasswd")]
		public static extern int emupwGetMobilePasswd (string in_serialNumber, string in_user, string in_domain, StringBuilder out_buf, uint bufLen);

		public string GetPasswordForEnvoy()
		{
			// The buffer holds at most 128 characters. The native call's return value is ignored,
			// so a failure yields whatever the buffer holds, possibly an empty string.
			uint bufLen = 128;
			StringBuilder envoyPasswordBuilder = new StringBuilder (128);

			// Serial_Number must already be set, or the computed password will not match the
			// gateway's. This is why the connection checks require a serial number first.
			emupwGetMobilePasswd (Serial_Number, "installer", null, envoyPasswordBuilder, bufLen);
			return envoyPasswordBuilder.ToString ();
		}


		//provisioning and other stuffs 


		public async Task<bool> provDelete(List<JalnevelInverter> serialsToDelete)
		{
			try
			{
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < serialsToDelete.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = serialsToDelete[i].Serial_Number;
					serialNums.Add(newserialNum);
				}

				SendProvisionReport report = new SendProvisionReport { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = getDefaultInverterPartNumber();
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.PCU_DEV_TYPE_ID;
				devicetype.part_nums = partNums;


				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "dataString::" + dataString);
				var jsonResult = await InvokeEnvoyAPI("DELETE", Configuration.Instance.PROV_SUFFIX, dataString);
				if (jsonResult == "FAILED")
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception While deleting the provisioning data::" + e.Message);
				return false;
			}
		}

		public async Task<bool> provDeleteAcbs(List<JalnevelAcBattery> serialsToDelete)
		{
			try
			{
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < serialsToDelete.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = serialsToDelete[i].Serial_Number;
					serialNums.Add(newserialNum);
				}

				SendProvisionReport report = new SendProvisionReport { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = getDefaultACBatteryPartNumber();
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.AC_BATTERY_DEV_TYPE_ID;
				devicetype.part_nums = partNums;


				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "dataString::" + dataString);
				var jsonResult = await InvokeEnvoyAPI("DELETE", Configuration.Instance.PROV_SUFFIX, dataString);
				if (jsonResult == "FAILED")
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception While deleting the provisioning data::" + e.Message);
				return false;
			}
		}

		public async Task<bool> provDeleteNsrs(List<JalnevelNsr> serialsToDelete)
		{
			try
			{
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < serialsToDelete.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = serialsToDelete[i].SerialNumber;
					serialNums.Add(newserialNum);
				}

				SendProvisionReport report = new SendProvisionReport { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = getDefaultNSRPartNumber();
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.NSR_DEV_TYPE_ID;
				devicetype.part_nums = partNums;


				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "dataString::" + dataString);
				var jsonResult = await InvokeEnvoyAPI("DELETE", Configuration.Instance.PROV_SUFFIX, dataString);
				if (jsonResult == "FAILED")
				{
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception While deleting the provisioning data::" + e.Message);
				return false;
			}
		}

		/// <summary>
		/// A fake envoy always gets an empty JSON object, with no network call.
		/// </summary>
		public async Task<string> getProvisioning()
		{
			if (isFakeEnvoy)
			{
				return "{}";
			}

			var result = "FAILED";
			try
			{
				result = await InvokeEnvoyAPI("GET", Configuration.Instance.PROV_SUFFIX, null);
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy getProvisioning exception = " + e.Message);
			}
			return result;
		}

		public async Task<bool> setProvisioning(List<JalnevelInverter> SerialNumtoAdd)
		{
			bool result = false;
			try
			{
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < SerialNumtoAdd.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = SerialNumtoAdd[i].Serial_Number;
					serialNums.Add(newserialNum);
				}

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provisioning inverter count::" + serialNums.Count.ToString());

				SendProvisionReport report = new SendProvisionReport() { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = getDefaultInverterPartNumber();
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.PCU_DEV_TYPE_ID;
				devicetype.part_nums = partNums;

				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provision dataString to send::" + dataString);

				// Each PUT already retries three times inside InvokeEnvoyAPI, so this loop can
				// send up to nine requests. It also waits 5 seconds even after the last failed
				// attempt.
				var retryCount = 3;
				for (var retry = 0; retry < retryCount; ++retry)
				{

					var jsonResult = await InvokeEnvoyAPI("PUT", Configuration.Instance.PROV_SUFFIX, dataString);
					if (jsonResult != "FAILED")
					{
						result = true;
						break;
					}

					await Task.Delay(new TimeSpan(0, 0, 5));

				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception in setting Provisioning data:: " + e.Message);
			}


			return result;
		}

		public async Task<bool> setAcbProvisioning(List<JalnevelAcBattery> SerialNumtoAdd)
		{
			bool result = false;
			try
			{
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < SerialNumtoAdd.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = SerialNumtoAdd[i].Serial_Number;
					serialNums.Add(newserialNum);
				}

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provisioning acbattery count::" + serialNums.Count.ToString());

				SendProvisionReport report = new SendProvisionReport() { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = getDefaultACBatteryPartNumber();
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.AC_BATTERY_DEV_TYPE_ID;
				devicetype.part_nums = partNums;

				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provision dataString to send::" + dataString);

				var retryCount = 3;
				for (var retry = 0; retry < retryCount; ++retry)
				{

					var jsonResult = await InvokeEnvoyAPI("PUT", Configuration.Instance.PROV_SUFFIX, dataString);
					if (jsonResult != "FAILED")
					{
						result = true;
						break;
					}

					await Task.Delay(new TimeSpan(0, 0, 5));

				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception in setting Provisioning data:: " + e.Message);
			}


			return result;
		}

		public async Task<bool> setNsrProvisioning(List<JalnevelNsr> SerialNumtoAdd)
		{
			bool result = false;
			try
			{
				// The first entry's part number applies to every NSR in the batch. An empty list
				// throws here, which is caught and gives false.
				var nsrPartNumber = SerialNumtoAdd[0].PartNumber;
				if (nsrPartNumber == null)
				{
					nsrPartNumber = getDefaultNSRPartNumber();
				}
				List<serialNum> serialNums = new List<serialNum>();
				for (int i = 0; i < SerialNumtoAdd.Count; i++)
				{
					serialNum newserialNum = new serialNum();
					newserialNum.sn = SerialNumtoAdd[i].SerialNumber;
					serialNums.Add(newserialNum);
				}

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provisioning nsrs count::" + serialNums.Count.ToString());

				SendProvisionReport report = new SendProvisionReport() { envoy_sn = this.Serial_Number };
				partNum partNumMessage = new partNum();
				partNumMessage.part_num = nsrPartNumber;
				partNumMessage.serial_nums = serialNums;

				List<partNum> partNums = new List<partNum>();
				partNums.Add(partNumMessage);

				deviceTypes devicetype = new deviceTypes();
				devicetype.dev_type = Configuration.Instance.NSR_DEV_TYPE_ID;
				devicetype.part_nums = partNums;

				List<deviceTypes> devicetypes = new List<deviceTypes>();
				devicetypes.Add(devicetype);
				report.dev_types = devicetypes;

				string dataString = JsonConvert.SerializeObject(report);

				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "provision dataString to send::" + dataString);

				var retryCount = 3;
				for (var retry = 0; retry < retryCount; ++retry)
				{

					var jsonResult = await InvokeEnvoyAPI("PUT", Configuration.Instance.PROV_SUFFIX, dataString);
					if (jsonResult != "FAILED")
					{
						result = true;
						break;
					}

					await Task.Delay(new TimeSpan(0, 0, 5));

				}
			}
			catch (Exception e)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Exception in setting Provisioning data:: " + e.Message);
			}


			return result;
		}

		public async Task<bool> isAnEnvoy()
		{
			bool isAnEnvoy = false;
			try
			{
				// Any failure inside GetEnvoyInformation comes back as a response code rather than
				// an exception, so non-OK results give false. The "available" check below
				// additionally requires "/ivp/mod" to return content containing "devlist".
				if (await GetEnvoyInformation() == EnvoyResponse.OK)
					isAnEnvoy = true;
			}
			catch (WebException wex)
			{
				isAnEnvoy = false;
			}
			return isAnEnvoy;
		}

		public async Task<bool> available()
		{
			bool envoyAvailable = false;
			try
			{
				if (await GetEnvoyInformation() == EnvoyResponse.OK)
				{
					if ((await InvokeEnvoyAPI("GET", "/ivp/mod", null)).Contains("devlist"))
						envoyAvailable = true;
				}
			}
			catch (WebException wex)
			{
				envoyAvailable = false;
			}
			return envoyAvailable;
		}


		/// <summary>
		/// The template's placeholders are all filled by Replace below. The fake-envoy query string
		/// may contain none of them, and then only the locale, port and address substitutions have
		/// any effect.
		/// </summary>
		public string backboneUrlForEnvoy(string localeLanguageCode, string localeRegionCode, int inverterCount, int batteryCount, int nsrCount, bool showArraysBuilt)
		{
			var url = "http://{ip_address}{port_number}{directory}{query_parameters}";
			var defaultQueryParameters = "?toolkit=1&profiles={profiles}{inverter_count}{acb_count}{nsr_count}{arrays_built}{help}{preview_profiles}{polling_frequency}&locale={locale}{country}{region}&max_timeouts={max_timeouts}&max_errors={max_errors}{fast_data}";
			
			var countryString = "";
			var regionString = "";
			bool useFakeAPI = false;
			string fakeQueryParms = "";
			string fakeEnvoyPort = "";

			bool fastDataSetting = Configuration.Instance.GetFastDataEnabled();
			// The fast_data=false flag is sent only when the gateway supports fast data and the
			// user has turned the setting off.
			var fastDataString = envoySupportsFastData() && !fastDataSetting ? "&fast_data=false" : "";

			// NOTE
			// Register or Refresh via Fake Envoy
			// => _isFakeEnvoy=false
			// Coordinator via Fake Envoy
			// => _isFakeEnvoy=true

			// Use Fake Backbone=>Use fake envoy parameters (including accesspoint ip/port) and backbone run through proxy
			// Fake Backbone/Real Envoy=>Access point ip/port always fake, but backbone not ran through proxy
			//Use real envoy and backbone through proper latest Prod servers or Stage servers
			var _preferences = Configuration.Instance;
			// The fake-envoy query parameters and port are read from configuration every time the
			// URL is built.
			useFakeAPI = _preferences.UseFakeEnvoyQueryParams ();

			fakeQueryParms = _preferences.FakeEnvoyQueryParms();
			fakeEnvoyPort = _preferences.FakeEnvoyPort();

			if (isFakeEnvoy == false)
			{
				url = url.Replace("{directory}", "/installer/setup/home");
			}
			else
			{
				url = url.Replace("{directory}", "");
			}

			// A real envoy always gets the default query parameters. A fake envoy gets the
			// configured query string only when fake query parameters are enabled.
			if (isFakeEnvoy == false || useFakeAPI == false)
			{
				url = url.Replace("{query_parameters}", defaultQueryParameters);
			}
			else if (useFakeAPI == true)
			{//The explicit test options in DevAdmin app are often a small subset of the values requested automatically in normal mode
				if (!string.IsNullOrEmpty(fakeQueryParms))
				{
					fakeQueryParms = "?" + fakeQueryParms;
				}
				else
				{
					fakeQueryParms = "";
				}

				url = url.Replace("{query_parameters}", fakeQueryParms);
			}

			else
			{
				url = url.Replace("{query_parameters}", "");
			}

			// Dutch is sent only when the gateway is 3.12.48 or newer. Otherwise the locale falls
			// back to English.
			if (localeLanguageCode.Equals("nl") && !envoySupportsDutch())
			{
				localeLanguageCode = "en";
			}
				
			// Country and region come from the linked system first. Without a system, they come
			// from the company country if no QR code default is set. With a default set, gateways
			// from 4.1.0 up to but not including 4.3.0 get the QR country and region, and other
			// versions prefer the company country.
			if (SystemId != 0) {
				var system = Configuration.Instance.JalnevelDatabase.GetSystemById (SystemId);
				if (system != null) {
					countryString = system.Country;
					regionString = Utility.RegionFromCountryDashRegion (system.State);
				}

			} else if (string.IsNullOrEmpty(defaultCountryCode)) {
				countryString = Configuration.Instance.getCompanyCountry ();
			} else {
				if (this.BackboneNeedsRegion ()) {
					//in this case we don't need the company for anything
					countryString = defaultCountryCode;
					regionString = defaultStateCode;
				} else { 
					//The company setting takes precedence over the QR code when using SA
					countryString = Configuration.Instance.getCompanyCountry ();
					if (string.IsNullOrEmpty (countryString)) {
						countryString = defaultCountryCode;
					}
				}
			}

			// From 4.5.0 the locale includes the region. For example, "en" and "US" become
			// "en-US".
			if (this.envoySupportsFullLocaleCode() && !string.IsNullOrEmpty(localeRegionCode))
			{
				localeLanguageCode = localeLanguageCode + "-" + localeRegionCode; // Yes, a single hyphen!
			}
				
			url = url.Replace ("{locale}", localeLanguageCode);
			url = url.Replace ("{ip_address}", this.IP_Address);
			url = url.Replace ("{max_timeouts}", this.ENVOY_BACKBONE_MAX_TIMEOUTS.ToString());
			url = url.Replace ("{max_errors}", this.ENVOY_BACKBONE_MAX_ERRORS.ToString());
			url = url.Replace ("{fast_data}", fastDataString);

			if (!string.IsNullOrEmpty(countryString))
				url = url.Replace ("{country}", "&country=" + countryString);
			else
				url = url.Replace ("{country}", "");

			if (!string.IsNullOrEmpty(regionString))
				url = url.Replace ("{region}", "&region=" + regionString);
			else
				url = url.Replace ("{region}", "");

			// this situation means that our ConfigurationPage can allow fake envoy parameters
			// to be overriden by a fake envoy

			//Use custom fake envoy API ip(this is same as real envoy ip) and port

			if (this.isFakeEnvoy)
				url = url.Replace ("{port_number}", ":" + fakeEnvoyPort);
			else if (this.VersionUsesPort8888())
				url = url.Replace ("{port_number}", ":8888"); // FW 4.0 is now back to using port 8888

			else
				url = url.Replace ("{port_number}", "");

			if (this.userCanViewTPMForEnvoy()) {
				url = url.Replace ("{profiles}", "1"); // NMS installers need neither bottom-of-coverage checks
				// nor TPM
			} else {
				url = url.Replace ("{profiles}", "0");
			}

			// From 4.4.25 the gateway picks its own polling rate. Older ones are told to poll
			// every 60 seconds.
			if (this.envoyCanDecideTimingForItself())
			{
				url = url.Replace ("{polling_frequency}", "");
			}
			else
			{
				url = url.Replace ("{polling_frequency}", "&polling_frequency=60");
			}

			var somethingScanned = (inverterCount > 0 ? true : false);
			var batterySomethingScanned = (batteryCount > 0 ? true : false);
			var nsrSomethingScanned = (nsrCount > 0 ? true : false);
			if (SystemId != 0)
			{
				var envoys = Configuration.Instance.JalnevelDatabase.GetEnvoysBySystemId(SystemId);

				// With a single envoy in the system, the counts are raised to the system's
				// expected inverter and battery numbers, and all three count parameters are always
				// sent. The NSR count itself is not raised.
				if (envoys.Count == 1)
				{
					// For systems with one envoy, we are not enforcing accurate numbers of scanned inverters on each
					// envoy. We will send the expected inverter count as the number of scanned inverters. We will
					// similarly send the expected AC Battery count as the number of scanned AC Batteries.

					var system = Configuration.Instance.JalnevelDatabase.GetSystemById(SystemId);
					if (inverterCount < system.Expected_PCU_Count)
					{
						inverterCount = system.Expected_PCU_Count;
					}
					if (batteryCount < system.Expected_ACB_Count)
					{
						batteryCount = system.Expected_ACB_Count;
					}
					somethingScanned = true;
					batterySomethingScanned = true;
					nsrSomethingScanned = true;
				}
			}

			if (somethingScanned == true)
			{
				url = url.Replace ("{inverter_count}", "&inverter_count=" + inverterCount);
			}
			else
			{
				url = url.Replace ("{inverter_count}", "");
			}

			// The battery count is sent only when AC batteries are enabled in the app
			// configuration.
			if ((batterySomethingScanned == true) && (Configuration.Instance.GetAcbSupported()))
			{
				url = url.Replace ("{acb_count}", "&acb_count=" + batteryCount);
			}
			else
			{
				url = url.Replace ("{acb_count}", "");
			}

			if ((nsrSomethingScanned == true))
			{
				url = url.Replace ("{nsr_count}", "&nsr_count=" + nsrCount);
			}
			else
			{
				url = url.Replace ("{nsr_count}", "");
			}

			if (showArraysBuilt)
			{
				url = url.Replace ("{arrays_built}", "&arrays_built=1");
			}
			else
			{
				url = url.Replace ("{arrays_built}", "");
			}

			if (hasContextualHelp())
			{
				url = url.Replace ("{help}", "&help=1");
			}
			else
			{
				url = url.Replace ("{help}", "");
			}

			url = url.Replace ("{preview_profiles}", "&pprofile=1");
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "backbone URL = " + url);
			// The finished URL is also stored as the last backbone URL.
			Configuration.Instance.SetLastBackboneUrl(url);
			return url;
		}

		/// <summary>
		/// Sums the scanned nodes across every array of this envoy within its system.
		/// </summary>
		public int ArrayScannedInverters()
		{
			var arrays = Configuration.Instance.JalnevelDatabase.GetArraysByEnvoyIdBasedOnSystemId(EnvoyId, SystemId);
			var scanOfThisEnvoy = 0;
			for (int i = 0; i < arrays.Count; ++i)
			{
				scanOfThisEnvoy += Configuration.Instance.JalnevelDatabase.GetScannedNodes(arrays[i].ArrayId);
			}

			return scanOfThisEnvoy;
		}

		/// <summary>
		/// This function unassociate all unassigned devices from envoy.
		/// This function is called only from UnassociateEnvoy()
		/// If SystemId==0, that is, if the unassigned device is not associated with any system, 
		/// that entry has been deleted from the list of unassigned devices.
		/// </summary>
		private void UnassociateUnassignedInvertersFromEnvoy()
		{
			var unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(EnvoyId);
			if (unassignedInverters != null)
			{
				foreach (var currentUnassignedDevice in unassignedInverters)
				{
					if (currentUnassignedDevice.SystemId == 0)
					{
						Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(currentUnassignedDevice.DeviceId);
					}
					else
					{
						currentUnassignedDevice.EnvoyId = 0;
						Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(currentUnassignedDevice);
					}
				}
			}
		}

		/// <summary>
		/// This function unassociate all unassigned devices, belonging to this envoy, from the system.
		/// Prescanned devices that exist only in app DB and do not exist in envoy DB or OSA DB at all can
		/// be safely deleted if the user deletes the envoy and system.
		/// </summary>
		private void UnassociateUnassignedInvertersFromSystem()
		{
			var unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(EnvoyId);
			if (unassignedInverters != null)
			{
				foreach (var currentUnassignedDevice in unassignedInverters)
				{
					if (currentUnassignedDevice.SystemId != 0)
					{
						currentUnassignedDevice.SystemId = 0;
						Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(currentUnassignedDevice);
					}
				}
			}
		}

		public void AssociateUnassignedInvertersFromEnvoyToSystem()
		{
			if (SystemId == 0)
			{
				// can't associate with a system we don't know yet
				return;
			}

			var unassignedInverters = Configuration.Instance.JalnevelDatabase.GetUnassignedInvertersForEnvoyId(EnvoyId);
			if (unassignedInverters != null)
			{
				foreach (var currentUnassignedDevice in unassignedInverters)
				{
					currentUnassignedDevice.SystemId = SystemId;
					Configuration.Instance.JalnevelDatabase.UpdateUnassignedDeviceInDb(currentUnassignedDevice);
				}
			}
		}

		/// <summary>
		/// Moves prescanned batteries into the system's single ACB array, creating that array if
		/// needed. Returns the expected battery count, which is raised only when the array was not
		/// already updated locally.
		/// </summary>
		public int CreateOrUpdateBatteryArrayFromPrescanBatteriesFromEnvoyToSystem(JalnevelSystem system)
		{
			var eacb = system.Expected_ACB_Count;
			// With no system linked (SystemId 0), nothing is moved and the expected count comes
			// back unchanged.
			if (SystemId == 0)
			{
				// can't associate with a system we don't know yet
				return eacb;
			}

			bool isAssigned = true;
			var prescannedBattery = Configuration.Instance.JalnevelDatabase.GetUnassignedACBatteriesForEnvoyId(EnvoyId, isAssigned);

			if (prescannedBattery != null && prescannedBattery.Count > 0) 
			{
				// create or update the ACB Array with size 39 to house these devices

				JalnevelAcbArray systemAcbArray;
				var systemAcbArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysBySystemId(SystemId);

				if (systemAcbArrays == null || systemAcbArrays.Count == 0) // the AcbArray may not have been created
				{
					// create the only ACB Array for this system
					systemAcbArray = new JalnevelAcbArray();
					systemAcbArray.SystemId = SystemId;
					systemAcbArray.ArrayId = Configuration.Instance.JalnevelDatabase.AddAcbArrayToDb(systemAcbArray);
				}
				else
				{
					systemAcbArray= systemAcbArrays[0];
				}
					
				var eacbFromDb = Configuration.Instance.JalnevelDatabase.GetBatteriesFromDbByAcbArrayId(systemAcbArray.ArrayId).Count;

				foreach (var battery in prescannedBattery)
				{
					// At most 39 batteries are kept in the array. The prescanned record is deleted
					// in every case, so extra batteries beyond the cap are dropped.
					if (eacbFromDb < MAX_AC_BATTERIES_ALLOWED) // this is always supposed to be the case
					{
						JalnevelAcBattery jalnevelAcBattery = new JalnevelAcBattery ();
						jalnevelAcBattery.Serial_Number = battery.Serial_Number;
						jalnevelAcBattery.ArrayId = systemAcbArray.ArrayId;
						Configuration.Instance.JalnevelDatabase.AddBatteryToDb (jalnevelAcBattery);
						eacbFromDb++;
					}
					Configuration.Instance.JalnevelDatabase.DeleteUnassignedDeviceFromDb(battery.DeviceId);
				}

				// keeep array size and expected acb count synced.

				if (system.Expected_ACB_Count < eacbFromDb && systemAcbArray.Updated_Locally == false)
				{
					systemAcbArray.Updated_Locally = true;
					Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(systemAcbArray);
					eacb = eacbFromDb; 
				}
			}
			return eacb;
		}

		public void UnassociateEnvoy()
		{
			var arrays = Configuration.Instance.JalnevelDatabase.GetArraysByEnvoyId(EnvoyId);

			foreach (var array in arrays)
			{
				array.EnvoyId = 0;
				Configuration.Instance.JalnevelDatabase.UpdateArrayInDb(array);
				var inverters = Configuration.Instance.JalnevelDatabase.GetInvertersFromDbByArrayId(array.ArrayId);

				if (inverters != null)
				{
					foreach (var inverter in inverters)
					{
						inverter.EnvoyId = 0;
						Configuration.Instance.JalnevelDatabase.UpdateInverterInDb(inverter);
					}
				}
			}

			var acArrays = Configuration.Instance.JalnevelDatabase.GetAcbArraysByEnvoyId(EnvoyId);
			foreach (var acbArray in acArrays)
			{
				acbArray.EnvoyId = 0;
				Configuration.Instance.JalnevelDatabase.UpdateAcbArrayInDb(acbArray);
			}

			var nsrs = Configuration.Instance.JalnevelDatabase.GetNsrsByEnvoyId(EnvoyId);
			foreach (var nsr in nsrs)
			{
				nsr.EnvoyId = 0;
				nsr.UpdatedLocally = true;
				nsr.Save();
			}

			// SystemId is cleared before saving, so the stored envoy record no longer points at
			// the system.
			this.SystemId = 0;
			Configuration.Instance.JalnevelDatabase.AddOrUpdateEnvoyInDb(this);
		}

		public async Task<List<JalnevelInverter>> DetermineInvertersOnEnvoyButNotOnDevice()
		{
			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice() start ");

			List<JalnevelInverter> invertersOnlyOnEnvoyDiscoveredOrVerified = new List<JalnevelInverter>();
			try
			{
				string provisioningData = await getProvisioning();
				if (provisioningData != "FAILED")
				{
					HashSet<JalnevelInverter> invertersOnEnvoyDiscoveredOrVerified = new HashSet<JalnevelInverter>();

					ProvisionReport p = JsonConvert.DeserializeObject<ProvisionReport>(provisioningData);
					if (p.dev_types != null)
					{					
						for (int i = 0; i < p.dev_types.Count; i++)
						{
							// Only device type "1" is read. Within it, only admin states 1 and 2
							// are collected, as discovered or verified inverters.
							if (p.dev_types[i].dev_type.Equals("1"))
							{									
								for (int j = 0; j < p.dev_types[i].part_nums.Count; j++)
								{
									for (int k = 0; k < p.dev_types[i].part_nums[j].serial_nums.Count; k++)
									{
										var adminStateInProvData = p.dev_types[i].part_nums[j].serial_nums[k].admin_state;
										if (adminStateInProvData == 1 || adminStateInProvData == 2)
										{
											JalnevelInverter discoveredOrVerified = new JalnevelInverter();
											discoveredOrVerified.Serial_Number = p.dev_types[i].part_nums[j].serial_nums[k].sn;
											discoveredOrVerified.Admin_State = adminStateInProvData;
											discoveredOrVerified.Part_Number = p.dev_types[i].part_nums[j].part_num;
											discoveredOrVerified.DeviceType = (int)JalnevelInverter.InvDeviceType.Inverter;
											discoveredOrVerified.AcmSerial = string.Empty;
											discoveredOrVerified.PvmSerial = string.Empty;
											invertersOnEnvoyDiscoveredOrVerified.Add(discoveredOrVerified);		
										}
									}
								}
							}
						}
					}

					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice(): Inverters (Discovered or Verified) on Envoy (" + invertersOnEnvoyDiscoveredOrVerified.Count + "):");
					foreach (var dev in invertersOnEnvoyDiscoveredOrVerified)			
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Serial_Number: " + dev.Serial_Number + " , Admin_State:" + dev.Admin_State);
					}
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");

					HashSet<JalnevelInverter> invertersOnDevice = new HashSet<JalnevelInverter>(Configuration.Instance.JalnevelDatabase.GetAllInverters());					
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice(): Inverters on device (" + invertersOnDevice.Count + "):");
					foreach (var dev in invertersOnDevice)
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Serial_Number: " + dev.Serial_Number + " , Admin_State:" + dev.Admin_State);
					}
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");

					// The set difference depends on how JalnevelInverter defines equality and
					// hashing. Records built here have only serial, state, part number and type
					// set.
					invertersOnlyOnEnvoyDiscoveredOrVerified = (invertersOnEnvoyDiscoveredOrVerified.Except(invertersOnDevice)).ToList<JalnevelInverter>();

					//Assignee Lock
					HashSet<JalnevelInverter> assignedDevices = new HashSet<JalnevelInverter>();
					foreach (var dev in invertersOnlyOnEnvoyDiscoveredOrVerified)
					{	
						// A serial that the local database already knows as a battery is excluded
						// from the result.
						if (Configuration.Instance.JalnevelDatabase.GetBatteryId(dev.Serial_Number) > 0)
						{
							assignedDevices.Add(dev);
						}
					}
					invertersOnlyOnEnvoyDiscoveredOrVerified = (invertersOnlyOnEnvoyDiscoveredOrVerified.Except(assignedDevices)).ToList<JalnevelInverter>();

					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice(): Inverters (Discovered or Verified) on Envoy but not on device (" + invertersOnlyOnEnvoyDiscoveredOrVerified.Count + "):");
					foreach (var dev in invertersOnlyOnEnvoyDiscoveredOrVerified)
					{
						DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "Serial_Number: " + dev.Serial_Number + " , Admin_State:" + dev.Admin_State);
					}
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, " ");
				}
				else
				{
					DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice(): Could not get provisioning data from Envoy");
					// Any failure, whether fetching or parsing, gives an empty list rather than an
					// exception.
					invertersOnlyOnEnvoyDiscoveredOrVerified.Clear();
				}
			}
			catch (Exception ex)
			{
				DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice(): Exception message = " + ex.Message);
				invertersOnlyOnEnvoyDiscoveredOrVerified.Clear();
			}

			DebugWrite.WriteLine(DBG_LEVEL.VERBOSE, "JalnevelEnvoy.DetermineInvertersOnEnvoyButNotOnDevice() end ");
			return invertersOnlyOnEnvoyDiscoveredOrVerified;
		}
	}

}
