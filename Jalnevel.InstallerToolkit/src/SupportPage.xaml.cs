using System;
using System.IO;
using System.Threading.Tasks;
#if MONOANDROID
using Android.Content;
using Java.IO;
using File = Java.IO.File;
#endif
using Jalnevel.InstallerToolkit.Alerts;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Jalnevel.InstallerToolkit.Localization;
using System.Net.Http;
using RestSharp;

namespace Jalnevel.InstallerToolkit
{
	public partial class SupportPage : BaseContentPage
	{
        public SupportPage() : base()
		{
			InitializeComponent ();

            // The page does not use the returned bool; a refusal of storage permission silently
            // ends the send.
            EmailDatabaseButton.Clicked += async (sender, e) => {
                await SendDatabaseViaEmail();
            };

            // Determine what Envoy Software status is and show the button if it has something.
            string buildDate, buildTime;
            // A true result means a full software bundle is present, so the explanation names the
            // highest version found in it; otherwise only a partial bundle can be offered for
            // deletion.
            if ( EnvoySoftwareUpdate.Instance.GetEnvoyBundleFullBuildTime ( out buildDate, out buildTime ) )
            {
                var envoySoftwareVersion = EnvoySoftwareUpdate.Instance.MaxEnvoyAppSoftwareVersionInCurrent();
                if ( string.IsNullOrEmpty ( envoySoftwareVersion ) )
                {
                    // Guarantees Replace below receives a non-null value, so the placeholder
                    // becomes empty instead of throwing.
                    envoySoftwareVersion = "";
                }

                DeleteEnvoySoftwareLayout.IsVisible = true;
                DeleteEnvoySoftwareButton.Text = JalnevelLocalization.GetLocalizedString ( "DeleteEnvoySoftwareButton" );
                DeleteEnvoySoftwareExplanation.Text = JalnevelLocalization.GetLocalizedString ( "DeleteEnvoySoftwareExplanation" ).Replace ( "%{software_version}", envoySoftwareVersion );
            }
            else
            {
                DeleteEnvoySoftwareButton.Text = JalnevelLocalization.GetLocalizedString ( "DeletePartialEnvoySoftwareButton" );
                DeleteEnvoySoftwareExplanation.Text = JalnevelLocalization.GetLocalizedString ( "DeletePartialEnvoySoftwareExplanation" );
                if ( EnvoySoftwareUpdate.Instance.BundlePartialContainsSomething () )
                {
                    DeleteEnvoySoftwareLayout.IsVisible = true;
                }
                else
                {
                    DeleteEnvoySoftwareLayout.IsVisible = false;
                }
            }

            // Checked last so it overrides both branches above: the delete option is never shown
            // while a download is running.
            if ( EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.DownloadingUpdates )
            {
                DeleteEnvoySoftwareLayout.IsVisible = false;
            }

            // Determine what Profile status is and show the button if there are downloaded profiles.
            if ( EnvoyProfileDownload.Instance.GetCurrentProfileFilepath () == null )
            {
                DeleteGridProfilesLayout.IsVisible = false;
            }
            else
            {
                DeleteGridProfilesLayout.IsVisible = true;
            }

            DeleteEnvoySoftwareButton.Clicked += async ( sender, e ) =>
            {
                // Only an answer of 1 is treated as confirmation; any other button leaves
                // everything in place.
                var answer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoySoftwareUpdateDelete" );
                if ( answer == 1 )
                {
                    // Both the full and partial bundles are cleared, so nothing from either state
                    // survives the delete.
                    EnvoySoftwareUpdate.Instance.ClearBundleFull ();
                    EnvoySoftwareUpdate.Instance.ClearBundlePartial ();

                    // After returning from this page the UI may request to REDOWNLOAD the Envoy software rapidly so
                    // use a background task to recheck the Update Server and see if we even still need to redownload it.
                    Task myTask = new Task ( async () =>
                       {
                           // Skipped when a download is already in progress or no user is logged
                           // in; the server check needs a session.
                           if ( EnvoySoftwareUpdate.Instance.SoftwareDownloadState == EnvoySoftwareUpdate.EnvoySoftwareUpdateState.Idle &&
                                    Configuration.Instance.isLoggedIn ()
                                )
                           {
                               await EnvoySoftwareUpdate.Instance.CheckUpgradeServerForEnvoySoftwareUpdateAsync ( userInitiated: false );
                           }
                       } );
                    myTask.Start ();

                    DeleteEnvoySoftwareLayout.IsVisible = false;
                    if ( Configuration.Instance.GetAutoDownloadEnvoySw () )
                    {
                        await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoySoftwareUpdateDeletedAuto" );
                    }
                    else
                    {
                        answer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoySoftwareUpdateDeletedManual" );
                        if ( answer == 1 )
                        {
                            if ( Configuration.Instance.isLoggedIn () == true )
                            {
                                // The download page is pushed before this page is removed, so the
                                // stack is never briefly empty; going back returns past the
                                // support page.
                                await Navigation.PushAsync ( new EnvoyDownloadPage ( false ) );
                                Navigation.RemovePage ( this );
                            }
                            else
                            {
                                var alertAnswer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "LoggedOutEnvoyDownload" );
                            }
                        }
                    }
                }
            };

            DeleteGridProfilesButton.Clicked += async ( sender, e ) =>
            {
                var answer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoyGridProfilesDelete" );
                if ( answer == 1 )
                {
                    EnvoyProfileDownload.Instance.RemoveAllProfileInfo ();

                    // After returning from this page the UI may request to REDOWNLOAD the Profile rapidly so
                    // use a background task to recheck the Update Server and see if we even still need to redownload it.
                    Task myTask = new Task ( async () =>
                    {

                        if ( EnvoyProfileDownload.Instance.ProfileDownloadState == EnvoyProfileDownload.EnvoyProfileDownloadState.Idle )
                        {
                            bool justSeeIfContentsMatch = false;
                            // Unlike the software check, the profile check runs even when logged
                            // out.
                            bool ignoreNotLoggedIn = true;
                            await EnvoyProfileDownload.Instance.CheckOrDownloadEnvoyProfiles ( justSeeIfContentsMatch, ignoreNotLoggedIn );
                        }
                    } );
                    myTask.Start ();

                    DeleteGridProfilesLayout.IsVisible = false;
                    if ( Configuration.Instance.GetAutoDownloadEnvoyProfiles () )
                    {
                        await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoyGridProfilesDeletedAuto" );
                    }
                    else
                    {
                        answer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "EnvoyGridProfilesDeletedManual" );
                        if ( answer == 1 )
                        {
                            if ( Configuration.Instance.isLoggedIn () == true )
                            {
                                await Navigation.PushAsync ( new EnvoyDownloadPage ( false ) );
                                Navigation.RemovePage ( this );
                            }
                            else
                            {
                                var alertAnswer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "LoggedOutEnvoyDownload" );
                            }
                        }
                    }
                }
            };

            DeleteUnmodifiedSystemsButton.Clicked += async ( sender, e ) =>
            {
                var answer = await ToolkitAlerts.DisplayAlertWithIdAsync ( "UnmodifiedSystemsDelete" );
                if ( answer == 1 )
                {
                    DebugWrite.WriteLine ( DBG_LEVEL.DEBUGGING, "Delete Systems" );
                    // Deletion runs on a worker task; the indicator changes are marshalled to the
                    // main thread because UI elements may only be touched there.
                    Task myTask = new Task ( () =>
                    {
                        Device.BeginInvokeOnMainThread ( () =>
                        {
                            DeleteActivityIndicationLayout.IsVisible = true;
                        } );

                        ( Configuration.Instance.JalnevelDatabase.GetAllSystemsFromDb () ).ForEach ( system =>
                        { 
                            // Only sites with no unsent RMAs and nothing waiting to sync are
                            // removed, so no unsent work is lost.
                            if ( !system.SystemContainsUnsentRmas () && !system.systemNeedsSyncing() )
                            {
                                system.DeleteSystem ();
                            }
                        } );

                        Device.BeginInvokeOnMainThread ( () =>
                        {
                            DeleteActivityIndicationLayout.IsVisible = false;
                        } );

                    } );
                    myTask.Start ();
                }
            };

        }




        /// <summary>
        /// Returns false only when storage permission is refused; true means the chooser was
        /// started, not that any email was sent.
        /// </summary>
        public async Task<bool> SendDatabaseViaEmail()
        {
            string ccEmailAddress = Configuration.Instance.GetCurrentUser ().Email;
            string subjectText = JalnevelLocalization.GetLocalizedString ( "emailDatabaseToJalnevelSubject" );
            // The send intent has no Cc field, so the user's address goes into the body as line 0
            // instead.
            string recipientEmailAddress = "toolkit_support@company.example";

            var devInfo = DependencyService.Get<IDeviceInfo> ();
            if ( !devInfo.HaveStorageAuthorization () )
            {
                if ( !await devInfo.GetStorageAuthorization () )
                {
                    return false;
                }
            }

            string messageBody = string.Empty;
            // With server control shown, the mail goes to the development address and the body is
            // marked as a test.
            if ( Configuration.Instance.GetShowServerControl () )
            {
                recipientEmailAddress = "toolsdev@company.example";
                messageBody += "This is the test verison of the installer toolkit database email. It was sent to toolsdev@company.example.\n\n";
            }

            //-------------------------------------------------------------------
            // Construct the body of the email with some additional device-specific information.
            //-------------------------------------------------------------------
            string envoyBuildDateString;
            string envoyBuildTimeString;
            // The boolean result is ignored; when no full bundle exists, the date and time strings
            // hold whatever the call leaves, which then fill lines 10 and 11.
            EnvoySoftwareUpdate.Instance.GetEnvoyBundleFullBuildTime ( out envoyBuildDateString, out envoyBuildTimeString );

            // Numbered lines keep a fixed order so the receiving side can read each value by
            // position.
            messageBody = messageBody +
                JalnevelLocalization.GetLocalizedString ( "emailDatabaseToJalnevelBody" ) + "\n\n" +
                "0:  " + ccEmailAddress + "\n" +
                "1:  " + Configuration.Instance.GetCurrentEnvironment ().ToString () + "\n" +
                "2:  " + devInfo.softwareVersion () + "\n" +
                "3:  " + devInfo.model () + "\n" +
                "4:  " + Device.Idiom.ToString () + "\n" +
                "5:  " + Configuration.Instance.screenHeight.ToString () + "\n" +
                "6:  " + Configuration.Instance.screenWidth.ToString () + "\n" +
                "7:  " + devInfo.runningOS () + "\n" +
                "8:  " + devInfo.internalStorageFreeBytes ().ToString () + "\n" +
                "9:  " + devInfo.internalStorageTotalBytes ().ToString () + "\n" +
                "10: " + envoyBuildDateString + "\n" +
                "11: " + envoyBuildTimeString + "\n";

            if ( Configuration.Instance.GetShowServerControl () )
            {
                string debugData = DebugStorage.GetItemsInStringForm ();
                if ( !string.IsNullOrEmpty ( debugData ) )
                {
                    messageBody += "\nBackbone Debug Data:\n\n" + debugData;
                }
            }

            // The alert is informational only; the send continues regardless of the answer.
            if ( Configuration.Instance.IsConnectedViaAPMode () )
            {
                await ToolkitAlerts.DisplayAlertWithIdAsync ( "CannotEmailConnectedViaAPMode" );
                // We still send it in case they just ignore the alert, but don't let it crash either.  Worst case is they don't get what they wanted because of the wifi issue.
            }

#if MONOANDROID
            //-------------------------------------------------
            // Using the email plugin causes exceptions when the default email method isn't setup.
            // So we are doing it this way instead.  The Cc field is not supported so we add it to the body.
            //
            var email = new Intent ( Intent.ActionSend );
            email.PutExtra ( Intent.ExtraEmail, new[] { recipientEmailAddress} );
            email.PutExtra ( Intent.ExtraSubject, subjectText );
            email.PutExtra ( Intent.ExtraText, messageBody );

            // Get the file to attach to the email.
            string filepath = Configuration.Instance.GetDatabasePath ();
            DebugWrite.WriteLine ( DBG_LEVEL.VERBOSE, "filepath=" + filepath );

            // Subsequent logging said we were FileNotFoundException and we wanted to add some "Email" folders so
            // we are now trying to copy the file to there and use the new location instead.
            //
            File file;
            // The database is copied to the app's own cache folder before attaching, so the mail
            // app reads the copy rather than the app's own database path, and no other app can.
            if ( Device.RuntimePlatform == Device.Android )
            {
                string path = Forms.Context.CacheDir.AbsolutePath;
                path += "/Jalnevel/Email";
                string filename = "JalnevelDB.db3";
                string filepathExternal = System.IO.Path.Combine ( path, filename );
                System.IO.Directory.CreateDirectory ( path );
                // Any earlier copy is deleted first because File.Copy without overwrite throws
                // when the target exists.
                System.IO.File.Delete ( filepathExternal );
                System.IO.File.Copy ( filepath, filepathExternal );
                file = new File ( filepathExternal );
            }
            else
            {
                file = new File ( filepath );
            }
            // The copy goes through the FileProvider with a read grant for the mail app alone.
            var uri = Android.Support.V4.Content.FileProvider.GetUriForFile ( Forms.Context, Forms.Context.PackageName + ".provider", file );
            email.AddFlags ( ActivityFlags.GrantReadUriPermission );
            email.PutExtra ( Intent.ExtraStream, uri );

            // Set the type to 'email'
            //
            email.SetType ( "message/rfc822" );
            Forms.Context.StartActivity (
                Intent.CreateChooser ( email,
                JalnevelLocalization.GetLocalizedString ( "emailDatabaseToJalnevelAndroidChooser" )
                )
            );
#else
            // Elsewhere the mail goes to the platform as a mailto address naming a copy of the
            // database, made in the app's documents, as its attachment.
            string emailFolder = System.IO.Path.Combine ( Environment.GetFolderPath ( Environment.SpecialFolder.MyDocuments ), "Jalnevel", "Email" );
            string filepathCopy = System.IO.Path.Combine ( emailFolder, "JalnevelDB.db3" );
            System.IO.Directory.CreateDirectory ( emailFolder );
            System.IO.File.Copy ( Configuration.Instance.GetDatabasePath (), filepathCopy, true );
            Device.OpenUri ( new Uri ( "mailto:" + recipientEmailAddress + "?subject=" + Uri.EscapeDataString ( subjectText ) +
                "&body=" + Uri.EscapeDataString ( messageBody ) + "&attachment=" + filepathCopy ) );
#endif

            return true;
        }
    }
}
