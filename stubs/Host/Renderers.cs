// Stands in for the Android head's custom renderers (src/Android/ScanPageRenderer.cs,
// ScanViewRenderer.cs, CheckBoxViewRenderer.cs, VideoViewRenderer.cs, Forms' WebViewRenderer; the
// web pages' in WebViews.cs): each does the renderer's part for the shared view (registers itself,
// hands on what the camera or the finger gives) and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Host
{
    public class Renderers
    {
        readonly Screen screen;
        readonly ConditionalWeakTable<Page, object> pageRenderers = new ConditionalWeakTable<Page, object>();
        readonly ConditionalWeakTable<WebView, string> loadedWebViews = new ConditionalWeakTable<WebView, string>();
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();

        public Renderers(Screen screen) { this.screen = screen; }

        /// <summary>Gives each custom view in the page its renderer, as the phone does on show.</summary>
        public void Attach(Element element)
        {
            if (element == null)
                return;
            switch (element)
            {
                case ScanPage scanPage when scanPage.renderer == null:
                    scanPage.renderer = new ScannerRenderer(() => scanPage.scanning = true, () => scanPage.scanning = false,
                        scanPage.AcceptScan, () => scanPage.scanResult, () => scanPage.lastScanned, () => scanPage.acceptRunning);
                    break;
                case ScanView scanView when scanView.renderer == null:
                    scanView.renderer = new ScannerRenderer(() => scanView.scanning = true, () => scanView.scanning = false,
                        scanView.AcceptScan, () => scanView.scanResult, () => scanView.lastScanned, () => scanView.acceptRunning);
                    break;
                case CheckBoxView checkBox when checkBox.renderer == null:
                    new CheckBoxRenderer(checkBox);
                    break;
                case EnvoyWebView envoyWebView when !pageRenderers.TryGetValue(envoyWebView, out _):
                    pageRenderers.Add(envoyWebView, new EnvoyWebRenderer(envoyWebView, screen));
                    break;
                case EnlightenWebView enlightenWebView when !pageRenderers.TryGetValue(enlightenWebView, out _):
                    pageRenderers.Add(enlightenWebView, new EnlightenWebRenderer(enlightenWebView, screen));
                    break;
                case EnvoyReportView envoyReportView when !pageRenderers.TryGetValue(envoyReportView, out _):
                    pageRenderers.Add(envoyReportView, new EnvoyReportRenderer(envoyReportView, screen));
                    break;
                case WebView webView when webView.Source is UrlWebViewSource page && !loadedWebViews.TryGetValue(webView, out _):
                    loadedWebViews.Add(webView, page.Url);
                    Load(webView, page.Url);
                    break;
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                Attach(child);
        }

        /// <summary>
        /// What a page's renderer draws over it; true when that is all there is to see (the scanner),
        /// false when the page's own views follow.
        /// </summary>
        public bool WalkPage(Page page, StringBuilder sb, Screen screen)
        {
            if (pageRenderers.TryGetValue(page, out var pageRenderer))
            {
                switch (pageRenderer)
                {
                    case EnvoyWebRenderer envoyWeb: envoyWeb.Draw(sb); break;
                    case EnlightenWebRenderer enlightenWeb: enlightenWeb.Draw(sb); break;
                    case EnvoyReportRenderer report: report.Draw(sb); break;
                }
                return false;
            }
            if (ArrayRenderers.WalkPage(page, sb, screen))
                return true;
            if (!(page is ScanPage scanPage))
                return false;
            var renderer = (ScannerRenderer)scanPage.renderer;
            screen.AddLine(sb, 0, "(camera: `scan <code>` holds " + scanPage.scanText + " while the code is in view)");
            if (scanPage.scanning)
                screen.AddLine(sb, 0, scanPage.scanningText);
            foreach (var last in renderer.LastScanned)
                screen.AddLine(sb, 1, last);
            screen.AddItem(sb, 0, "(done)", () => { var _ = scanPage.Done(); });
            return true;
        }

        /// <summary>A custom view drawn as its renderer would; false for the others.</summary>
        public bool Walk(Element element, StringBuilder sb, int depth, Screen screen)
        {
            if (ArrayRenderers.Walk(element, sb, depth, screen))
                return true;
            switch (element)
            {
                case ScanView scanView:
                    Attach(scanView);
                    var renderer = (ScannerRenderer)scanView.renderer;
                    screen.AddLine(sb, depth, "(camera: `scan <code>`" + (scanView.autoAccept ? "" : " holds " + scanView.scanText) + ")");
                    foreach (var last in renderer.LastScanned)
                        screen.AddLine(sb, depth + 1, last);
                    return true;
                case VideoView video:
                    screen.AddLine(sb, depth, "(video) " + video.videoUrl);
                    return true;
                case CheckBoxView checkBox:
                    Attach(checkBox);
                    var box = (CheckBoxRenderer)checkBox.renderer;
                    string text = "(checkbox " + (box.isChecked() ? "on" : "off") + ")";
                    if (box.Clickable)
                        screen.AddToggle(sb, depth, text, box.Click);
                    else
                        screen.AddLine(sb, depth, text);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Forms' WebViewRenderer for a plain web view: it loads the address, then tells the page how
        /// that went (Navigated, a failure when nothing answers).
        /// </summary>
        static async void Load(WebView webView, string url)
        {
            bool loaded;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    loaded = System.IO.File.Exists(uri.LocalPath);
                else
                    using (await http.GetAsync(uri))
                        loaded = true;
            }
            catch (Exception)
            {
                loaded = false;
            }
            Device.BeginInvokeOnMainThread(() => webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, url,
                loaded ? WebNavigationResult.Success : WebNavigationResult.Failure)));
        }

        /// <summary>What the camera hands on when a code is in view.</summary>
        public string Scan(string code)
        {
            var modals = Application.Current.MainPage.Navigation.ModalStack;
            Page top = modals.Count > 0 ? modals[modals.Count - 1] : Application.Current.MainPage;
            var scanPage = Find<ScanPage>(top);
            if (scanPage != null)
            {
                Attach(scanPage);
                ((ScannerRenderer)scanPage.renderer).Scan(code, true, c => scanPage.DidScanBarcode(c, "CODE128"));
                return null;
            }
            var scanView = Find<ScanView>(top);
            if (scanView == null)
                return "no camera on this page";
            Attach(scanView);
            ((ScannerRenderer)scanView.renderer).Scan(code, !scanView.autoAccept, c => scanView.DidScanBarcode(c, "CODE128"));
            return null;
        }

        static T Find<T>(Element element) where T : Element
        {
            if (element is T found)
                return found;
            if (element is VisualElement ve && !ve.IsVisible)
                return null;
            IEnumerable<Element> children = ((IElementController)element).LogicalChildren;
            if (element is MasterDetailPage md)
                children = new Element[] { md.Detail };
            else if (element is IPageContainer<Page> container)
                children = new Element[] { container.CurrentPage };
            else if (element is ListView listView)
                children = listView.TemplatedItems.Cast<Element>();
            foreach (var child in children)
            {
                var inChild = child == null ? null : Find<T>(child);
                if (inChild != null)
                    return inChild;
            }
            return null;
        }

        /// <summary>
        /// The scanner renderers' part: the Scan button held sets scanning (and accepts a code seen
        /// while it was up), a code in view goes to DidScanBarcode, the last scans are listed.
        /// </summary>
        class ScannerRenderer : IScannerRenderer
        {
            readonly Action startScanning;
            readonly Action stopScanning;
            readonly Func<ScanResult, Task> acceptScan;
            readonly Func<ScanResult> scanResult;
            readonly Func<ScanResult> lastScanned;
            readonly Func<bool> acceptRunning;
            bool done;
            public readonly List<string> LastScanned = new List<string>();

            public ScannerRenderer(Action startScanning, Action stopScanning, Func<ScanResult, Task> acceptScan,
                Func<ScanResult> scanResult, Func<ScanResult> lastScanned, Func<bool> acceptRunning)
            {
                this.startScanning = startScanning;
                this.stopScanning = stopScanning;
                this.acceptScan = acceptScan;
                this.scanResult = scanResult;
                this.lastScanned = lastScanned;
                this.acceptRunning = acceptRunning;
            }

            public async void Scan(string code, bool hold, Func<string, Task> didScan)
            {
                if (done)
                    return;
                if (hold)
                {
                    startScanning();
                    var pending = scanResult();
                    if (!acceptRunning() && !string.IsNullOrEmpty(pending.rawCode) && pending.rawCode != lastScanned().rawCode)
                        await acceptScan(pending);
                }
                await didScan(code);
                if (hold)
                    stopScanning();
            }

            public void Close() => done = true;

            public void StopScanning() => stopScanning();

            public async Task SetLastScanned(string text, bool good)
            {
                if (!done)
                    LastScanned.Insert(0, (good ? "ok: " : "bad: ") + text);
                // Shown for a moment, shorter than the screen's settling (500 ms), so that a page
                // that closes after its scan has closed before the screen is printed.
                await Task.Delay(250);
            }

            public void Resume() { }

            public void clearLastScanned() => LastScanned.Clear();
        }

        /// <summary>
        /// The native check box: it starts from the view's state (a change of the native state is
        /// reported to the view through raiseEvent, as CheckedChange does), taps toggle it while
        /// touch is enabled.
        /// </summary>
        class CheckBoxRenderer : ICheckBoxViewRenderer
        {
            readonly CheckBoxView view;
            bool nativeChecked;
            public bool Clickable;

            public CheckBoxRenderer(CheckBoxView view)
            {
                this.view = view;
                view.renderer = this;
                setIsChecked(view.IsChecked);
                Clickable = view.touchEnabled;
            }

            public bool isChecked() => nativeChecked;

            public void toggle() => setIsChecked(!nativeChecked);

            public void Click()
            {
                if (Clickable)
                    toggle();
            }

            public void setIsChecked(bool isChecked)
            {
                if (nativeChecked == isChecked)
                    return;
                nativeChecked = isChecked;
                view.raiseEvent(this, EventArgs.Empty);
            }

            public void enableTouch(bool enableTouch) => Clickable = enableTouch;
        }
    }
}
