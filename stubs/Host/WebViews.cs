// Stands in for the Android head's web page renderers (src/Android/EnvoyWebViewRenderer.cs,
// EnlightenWebViewRenderer.cs, EnvoyReportViewRenderer.cs): no browser here, so each loads its
// page over HTTP (through the same proxy as the app), shows the page's text and links on the
// text screen, and hands on to the page what the renderer's JavaScript bridge would: the Envoy
// page's ready and report states (the Envoy stand-in serves them as JSON), the session cookie,
// the report; the report's Email saves the PDF into the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Host
{
    /// <summary>The text of an HTML page and its links, as a reader sees them.</summary>
    static class Html
    {
        public static string Text(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            string text = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", " | ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|h[1-6]|li|table|title)>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]+>", "");
            text = WebUtility.HtmlDecode(text);
            var lines = text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
            return string.Join("\n", lines);
        }

        public static List<KeyValuePair<string, string>> Links(string html, Uri page)
        {
            var links = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(html))
                return links;
            foreach (Match m in Regex.Matches(html, "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']+)[\"'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                string href = WebUtility.HtmlDecode(m.Groups[1].Value);
                if (page != null && Uri.TryCreate(page, href, out var absolute))
                    href = absolute.ToString();
                links.Add(new KeyValuePair<string, string>(Text(m.Groups[2].Value), href));
            }
            return links;
        }
    }

    /// <summary>
    /// EnvoyWebView: loads the Envoy's installer page (backboneUrl) a second after it shows, with
    /// the Envoy's installer login; when loaded takes the session cookie, asks whether the page is
    /// ready (pageFinishedLoading) and has all its answers (reportCanBeGenerated), polling every 5 s
    /// for up to a minute; answers the page's "getReport", "previewProfile", "reloadPage" and
    /// "stopPage" messages; a link taken goes through the renderer's URL rules.
    /// </summary>
    class EnvoyWebRenderer
    {
        const int PollMs = 5000;
        const int WaitTotalMs = 60000;
        readonly EnvoyWebView page;
        readonly Screen screen;
        readonly CookieContainer cookies = new CookieContainer();
        readonly List<Uri> history = new List<Uri>();
        string html;
        Uri current;
        string status;
        bool pageStopped;
        bool waitingExtraTime;
        int totalExtraWaitTime;
        int totalReportWaitTime;
        bool wantProfileInfo;

        public EnvoyWebRenderer(EnvoyWebView page, Screen screen)
        {
            this.page = page;
            this.screen = screen;
            DependencyService.Get<ISleepService>().disableSleep();
            status = Localization.JalnevelLocalization.GetLocalizedString("LoadingEnvoyInfo");
            page.backHandler += (sender, e) =>
            {
                if (history.Count > 1)
                {
                    history.RemoveAt(history.Count - 1);
                    Load(history[history.Count - 1], false);
                    return;
                }
                if (page.reportCanBeGenerated)
                    page.Done();
            };
            MessagingCenter.Subscribe<EnvoyWebView>(this, "stopPage", sender => pageStopped = true, page);
            MessagingCenter.Subscribe<EnvoyWebView>(this, "reloadPage", sender => Reload(), page);
            MessagingCenter.Subscribe<EnvoyWebView>(this, "getReport", sender => GetReport(), page);
            MessagingCenter.Subscribe<EnvoyWebView>(this, "previewProfile", sender => GetPreviewProfile(), page);
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                Load(new Uri(page.backboneUrl), true);
                return false;
            });
        }

        HttpClient Client()
        {
            var handler = new HttpClientHandler { CookieContainer = cookies };
            // The page asks for the Envoy's installer login; it is given only to the Envoy itself.
            var envoy = new Uri(page.backboneUrl);
            var credentials = new CredentialCache();
            foreach (var scheme in new[] { "Digest", "Basic" })
                credentials.Add(new Uri(envoy.GetLeftPart(UriPartial.Authority)), scheme, new NetworkCredential("installer", page.SelectedEnvoy.GetPasswordForEnvoy()));
            handler.Credentials = credentials;
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        }

        async void Load(Uri url, bool addToHistory)
        {
            if (pageStopped)
                return;
            string loaded;
            try
            {
                using (var client = Client())
                using (var response = await client.GetAsync(url))
                    loaded = await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException se &&
                                                 (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound || se.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain))
            {
                // As on the phone: a host that cannot be looked up shows the app's error page.
                page.HandleErrorPageAppeared();
                html = null;
                return;
            }
            catch (Exception e)
            {
                status = "(page could not load: " + e.Message + ")";
                return;
            }
            html = loaded;
            current = url;
            if (addToHistory)
                history.Add(url);
            PageFinished();
        }

        void PageFinished()
        {
            if (waitingExtraTime || page.pageFinishedLoading)
                return;
            page.mySessionId = cookies.GetCookies(current)["sessionId"]?.Value ?? "";
            waitingExtraTime = true;
            page.stopLoadTimeout();
            totalExtraWaitTime = 0;
            GetEnvoyUIReady();
        }

        /// <summary>The page's own state, as its JavaScript would tell it.</summary>
        async Task<JObject> State(string what)
        {
            using (var client = Client())
                return JObject.Parse(await client.GetStringAsync(new Uri(current, "/installer/toolkit/" + what)));
        }

        async void GetEnvoyUIReady()
        {
            if (pageStopped)
                return;
            bool ready;
            try
            {
                ready = (bool?)(await State("state.json"))["ready"] ?? true;
            }
            catch
            {
                // No interface on the page: shown at once.
                ready = true;
            }
            if (ready)
            {
                EndExtraWait();
                return;
            }
            await Task.Delay(PollMs);
            totalExtraWaitTime += PollMs;
            if (totalExtraWaitTime >= WaitTotalMs)
                EndExtraWait();
            else
                GetEnvoyUIReady();
        }

        void EndExtraWait()
        {
            waitingExtraTime = false;
            status = null;
            page.pageFinishedLoading = true;
            DependencyService.Get<ISleepService>().enableSleep();
            totalReportWaitTime = 0;
            GetEnvoyUIGotAllResponses();
        }

        async void GetEnvoyUIGotAllResponses()
        {
            if (pageStopped)
                return;
            bool gotAll;
            try
            {
                gotAll = (bool?)(await State("state.json"))["gotAllResponses"] ?? true;
            }
            catch
            {
                gotAll = true;
            }
            if (!gotAll)
            {
                await Task.Delay(PollMs);
                totalReportWaitTime += PollMs;
                if (totalReportWaitTime < WaitTotalMs)
                {
                    GetEnvoyUIGotAllResponses();
                    return;
                }
            }
            page.reportCanBeGenerated = true;
        }

        async void GetReport()
        {
            if (pageStopped)
            {
                page.setEnvoyReport("{}");
                return;
            }
            string content;
            try
            {
                using (var client = Client())
                    content = await client.GetStringAsync(new Uri(current, "/installer/toolkit/report.json"));
            }
            catch
            {
                content = "";
            }
            page.setEnvoyReport(content);
        }

        async void GetPreviewProfile()
        {
            if (pageStopped)
                return;
            wantProfileInfo = true;
            string content;
            try
            {
                using (var client = Client())
                    content = await client.GetStringAsync(new Uri(current, "/installer/toolkit/report.json"));
            }
            catch
            {
                return;
            }
            if (!wantProfileInfo)
                return;
            wantProfileInfo = false;
            page.previewEnvoyProfile(content);
        }

        void Reload()
        {
            page.pageFinishedLoading = false;
            page.reportCanBeGenerated = false;
            waitingExtraTime = false;
            status = Localization.JalnevelLocalization.GetLocalizedString("LoadingEnvoyInfo");
            DependencyService.Get<ISleepService>().disableSleep();
            Load(current ?? new Uri(page.backboneUrl), false);
        }

        /// <summary>A link followed on the page: the renderer's URL rules, else the page loads.</summary>
        void Follow(string url)
        {
            if (url.Contains("onw=1"))
            {
                Device.OpenUri(new Uri(url));
                return;
            }
            if (url.Contains("/error") && Regex.IsMatch(url, @".*\/error$"))
            {
                page.HandleErrorPageAppeared();
                return;
            }
            if (url.Contains("err_toomanysess"))
            {
                page.HandleTooManySessionsError();
                return;
            }
            if (url.Contains("toolkitarrayview/show"))
            {
                page.ProcessViewInverterInArrayUrl(url);
                return;
            }
            if (url.Contains("/help/"))
            {
                page.ProcessHelpRequestUrl(url);
                return;
            }
            if (url.Contains("showprofile"))
            {
                page.ProcessPreviewProfileUrl(url);
                return;
            }
            Load(new Uri(url), true);
        }

        public void Draw(StringBuilder sb)
        {
            screen.AddLine(sb, 0, "(Envoy web page) " + (current?.ToString() ?? page.backboneUrl));
            if (status != null)
                screen.AddLine(sb, 0, status);
            else
                foreach (var line in Html.Text(html).Split('\n'))
                    screen.AddLine(sb, 1, line);
            foreach (var link in Html.Links(html, current))
            {
                string url = link.Value;
                screen.AddItem(sb, 1, "(link) " + link.Key + " -> " + url, () => Follow(url));
            }
        }
    }

    /// <summary>
    /// EnlightenWebView: checks the stored login with the page's own VerifyEnlUsernameAndPassword;
    /// a failure closes the page, else the cloud's page (enlUrl) is shown (its address; the cloud
    /// login it goes through is the stored one).
    /// </summary>
    class EnlightenWebRenderer
    {
        readonly EnlightenWebView page;
        readonly Screen screen;
        string shown;

        public EnlightenWebRenderer(EnlightenWebView page, Screen screen)
        {
            this.page = page;
            this.screen = screen;
            Task.Run(async () =>
            {
                page.stopLoadTimeout();
                if (await page.VerifyEnlUsernameAndPassword() == false)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        page.stopLoadTimeout();
                        var _ = page.Done();
                    });
                }
                else
                {
                    page.startLoadTimeout();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        shown = page.enlUrl;
                        page.stopLoadTimeout();
                    });
                }
            });
        }

        public void Draw(StringBuilder sb)
        {
            screen.AddLine(sb, 0, "(web page) " + (shown ?? page.statusMsg));
        }
    }

    /// <summary>
    /// EnvoyReportView: shows htmlData; Done calls the page's Done; Email saves the report's PDF
    /// where the mail would take it from (Email/ in the data folder) and prints the mail.
    /// </summary>
    class EnvoyReportRenderer
    {
        readonly EnvoyReportView page;
        readonly Screen screen;
        readonly string emailFolder;

        public EnvoyReportRenderer(EnvoyReportView page, Screen screen)
        {
            this.page = page;
            this.screen = screen;
            emailFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", "Email");
        }

        async void Email()
        {
            IDeviceInfo deviceInfo = DependencyService.Get<IDeviceInfo>();
            if (!deviceInfo.HaveStorageAuthorization() && !await deviceInfo.GetStorageAuthorization())
                return;
            DependencyService.Get<IAnalyticsService>().setEnvoySN(page.envoySerialNumber);
            DependencyService.Get<IAnalyticsService>().setEvent("Envoy_Report", "Mailed");
            string filePath = Path.Combine(emailFolder, page.envoy_report_file_name);
            DependencyService.Get<Alerts.IFileService>().DirectoryCreateAndSkipBackup(emailFolder);
            File.Delete(filePath);
            page.doc.Save(filePath);
            if (Configuration.Instance.IsConnectedViaAPMode())
                await Alerts.ToolkitAlerts.DisplayAlertWithIdAsync("CannotEmailConnectedViaAPMode");
            string subject = Localization.JalnevelLocalization.GetLocalizedString("EnvoyReportEnvoy") + " " + page.envoySerialNumber + " " +
                             Localization.JalnevelLocalization.GetLocalizedString("Report");
            lock (screen.Output)
                screen.Output.WriteLine("mail: " + subject + " (attachment " + filePath + ")");
        }

        public void Draw(StringBuilder sb)
        {
            foreach (var line in Html.Text(page.htmlData).Split('\n'))
                screen.AddLine(sb, 0, line);
            screen.AddItem(sb, 0, "(button) " + Localization.JalnevelLocalization.GetLocalizedString("DoneButtonText"), () => page.Done());
            screen.AddItem(sb, 0, "(button) email", Email);
        }
    }
}
