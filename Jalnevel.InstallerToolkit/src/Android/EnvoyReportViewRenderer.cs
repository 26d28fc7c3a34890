/*
 * Shows a report page: the page's htmlData is loaded into a WebView, and the Done button calls the
 * page's Done. The save button checks storage permission and records analytics. It then writes the
 * page's PDF document to a file under emailPath and opens an Android share chooser with that file
 * attached. The page's htmlDataBody, converted to styled text, becomes the message body. The file
 * is shared through a FileProvider content URI on Android N and later, and as a plain file URI on
 * older versions.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Runtime;
using Android.Views;
using Android.Graphics;

using Xfinium.Pdf;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Jalnevel.InstallerToolkit.Models;
using Jalnevel.InstallerToolkit.Alerts;
using Jalnevel.InstallerToolkit;

namespace Jalnevel.InstallerToolkit.Android
{
    internal class EnvoyReportViewRenderer : PageRenderer
    {

        global::Android.Views.View view;
        public global::Android.Webkit.WebView nativeWebView;
        EnvoyReportView envoyReportViewPage;
        /// <summary>
        /// Fixed directory for the attachment; it is created before each save if missing.
        /// </summary>
        private const string emailPath = "/mnt/sdcard/Jalnevel/Email";

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
			envoyReportViewPage = (Element as EnvoyReportView);
			var activity = this.Context as global::Android.App.Activity;
			view = activity.LayoutInflater.Inflate(Resource.Layout.EnvoyReportView, this, false);
			nativeWebView = view.FindViewById<global::Android.Webkit.WebView>
                (Resource.Id.report_web_view);
			global::Android.Widget.Button btn_done = view.FindViewById<global::Android.Widget.Button>(Resource.Id.done_button);
			ImageView btn_email = view.FindViewById<global::Android.Widget.ImageView>(Resource.Id.btn_save_report);
			// Matches the UTF-8 encoding passed to LoadDataWithBaseURL below.
			nativeWebView.Settings.DefaultTextEncodingName = "UTF-8";
			btn_done.Text = Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("DoneButtonText");
			btn_done.Click += (sender, args) => {
				envoyReportViewPage.Done();
			};
			string htmldata = envoyReportViewPage.htmlData;
			string htmlbody = envoyReportViewPage.htmlDataBody;

            // Removes one exact anchor element from the displayed markup only; any difference in
            // the markup leaves it in place. The email body uses htmlDataBody, which is not
            // changed.
            string tempStr = htmldata.Replace("<a href='http://www.jalnevelenergy.example'>Jalnevel Energy Inc.</a>", "");
			nativeWebView.LoadDataWithBaseURL(null, tempStr, "text/html", "UTF-8", null);
			btn_email.Click += async (senderarg, earg) =>
			{


				IDeviceInfo deviceInfo = DependencyService.Get<IDeviceInfo>(DependencyFetchTarget.GlobalInstance);
				// If storage permission is missing, it is requested, and a refusal ends the click
				// without sending anything.
				if (!deviceInfo.HaveStorageAuthorization())
				{
					bool storagePermission = await deviceInfo.GetStorageAuthorization();

					if (!storagePermission)
					{
						return;
					}
				}

                // Analytics are recorded before the chooser opens, so they are logged even if the
                // user then cancels.
                DependencyService.Get<IAnalyticsService>(DependencyFetchTarget.GlobalInstance).setEnvoySN(envoyReportViewPage.envoySerialNumber);
                DependencyService.Get<IAnalyticsService>(DependencyFetchTarget.GlobalInstance).setEvent("Envoy_Report", "Mailed");

				Intent email = new Intent(Intent.ActionSend);
				email.PutExtra(Intent.ExtraEmail, new String[] {""});
				email.PutExtra(Intent.ExtraSubject, Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("EnvoyReportEnvoy") + " " + envoyReportViewPage.envoySerialNumber + " " + Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("Report"));
				email.PutExtra(Intent.ExtraText, getSpannedFromHtml(htmlbody));
				// The PDF MIME type matches the attached report file.
				email.SetType("application/pdf");



                string filePath = System.IO.Path.Combine(emailPath, envoyReportViewPage.envoy_report_file_name);


				DependencyService.Get<IFileService>(DependencyFetchTarget.GlobalInstance).DirectoryCreateAndSkipBackup(emailPath);

                // Any old file is deleted before saving so the attachment always holds the current
                // document. The directory was created just above.
                System.IO.File.Delete(filePath);
                envoyReportViewPage.doc.Save(filePath);

				if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.N)
				{
					global::Android.Net.Uri uri = global::Android.Support.V4.Content.FileProvider.GetUriForFile(Context, Context.PackageName + ".provider", new Java.IO.File(filePath));
					email.AddFlags(ActivityFlags.GrantReadUriPermission);
					email.PutExtra(Intent.ExtraStream, uri);
                    
				}
				else
				{					
                    global::Android.Net.Uri uri = global::Android.Net.Uri.FromFile(new Java.IO.File(filePath));
					email.PutExtra(Intent.ExtraStream, uri);
				}


                //check to see if the user is connected via AP Mode
                if (Configuration.Instance.IsConnectedViaAPMode())
                {
                    // In AP mode an alert is shown first. The chooser still opens once the alert
                    // has been dismissed.
                    await ToolkitAlerts.DisplayAlertWithIdAsync("CannotEmailConnectedViaAPMode");
                }

                Xamarin.Forms.Forms.Context.StartActivity(Intent.CreateChooser(email, Jalnevel.InstallerToolkit.Localization.JalnevelLocalization.GetLocalizedString("emailDatabaseToJalnevelAndroidChooser")));

			};
			AddView(view);

        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // This is necessary, dunno why
            base.OnLayout(changed, l, t, r, b);

            int msw = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly);
            int msh = global::Android.Views.View.MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);

        }


        /// <summary>
        /// Both branches use legacy HTML conversion. The single-argument overload is used only
        /// before Android N, where the options overload does not exist.
        /// </summary>
        private global::Android.Text.ISpanned getSpannedFromHtml(string html)
        {
            global::Android.Text.ISpanned spanned;
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.N)
            {
                spanned = global::Android.Text.Html.FromHtml(html, global::Android.Text.FromHtmlOptions.ModeLegacy);
            }
            else
            {
                spanned = global::Android.Text.Html.FromHtml(html);
            }
            return spanned;
        }
    }
}
