using System;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit
{

    public partial class DebugView : BaseContentPage
    {
        /// <summary>
        /// Builds the fake gateway block: the fake gateway switch, its IP, port and query text, the
        /// last web address, web view debugging and session clearing. Each row reads its start
        /// value from Configuration when the page is built.
        /// </summary>
        private StackLayout GetFakeEnvoyLayout()
        {
            // This outer stack carries the background colour. The inner rows only add padding, so
            // they show this colour through.
            StackLayout entryLayout = new StackLayout
            {
                Padding = 0,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };
            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelFake = new Label
            {
                Text = "Use Fake Envoy",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            layout.Children.Add(labelFake);
            var fakeEnvoySwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "fakeEnvoySwitch",
                IsToggled = Configuration.Instance.UseFakeEnvoy()
            };
            // Each toggle writes straight to Configuration, so the change takes effect at once
            // with no save step. The stored value is what the switch shows the next time the page
            // is built.
            fakeEnvoySwitch.Toggled += (sender, e) => {
                Configuration.Instance.SetUseFakeEnvoy(fakeEnvoySwitch.IsToggled);
            };
            layout.Children.Add(fakeEnvoySwitch);


            StackLayout fakeEnvoyIpLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelEnvoyFakeIP = new Label
            {
                Text = "  Fake Envoy IP",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            fakeEnvoyIpLayout.Children.Add(labelEnvoyFakeIP);

            CustomEntry fakeEnvoyIPEntry = new CustomEntry
            {
                Text = Configuration.Instance.FakeEnvoyIP(),
                TextKey = "EditSystemEntry",
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "fakeEnvoyIpEntry",
            };
            // If the page's binding context has a FakeEnvoyIp property, the binding puts that
            // value in place of the text read from Configuration above. So whatever the entry
            // shows depends on that property as well as on Configuration.
            fakeEnvoyIPEntry.SetBinding(Entry.TextProperty, "FakeEnvoyIp");
            fakeEnvoyIpLayout.Children.Add(fakeEnvoyIPEntry);

            StackLayout fakeEnvoyPortLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelFakeEnvoyPort = new Label
            {
                Text = "  Fake Envoy Port",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            fakeEnvoyPortLayout.Children.Add(labelFakeEnvoyPort);

            CustomEntry fakeEnvoyPortEntry = new CustomEntry
            {
                Text = Configuration.Instance.FakeEnvoyPort(),
                TextKey = "EditSystemEntry",
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "fakeEnvoyPortEntry"
            };
            // Same rule as the IP entry: the FakeEnvoyPort binding can replace the port text read
            // from Configuration.
            fakeEnvoyPortEntry.SetBinding(Entry.TextProperty, "FakeEnvoyPort");
            fakeEnvoyPortLayout.Children.Add(fakeEnvoyPortEntry);


            StackLayout useFakeEnvoyQueryParmsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            // This label is wider (250) than the 150 used by most rows so the longer text fits
            // beside the switch.
            var labelUseFakeEnvoyQueryParms = new Label
            {
                Text = "  Use Fake Envoy Query Parms",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 250,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            useFakeEnvoyQueryParmsLayout.Children.Add(labelUseFakeEnvoyQueryParms);

            var useFakeEnvoyQueryParmsSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "usefakeEnvoyQueryParmsSwitch",
                IsToggled = Configuration.Instance.UseFakeEnvoyQueryParams()
            };
            useFakeEnvoyQueryParmsSwitch.Toggled += (sender, e) => {
                Configuration.Instance.SetUseFakeEnvoyQueryParms(useFakeEnvoyQueryParmsSwitch.IsToggled);
            };
            useFakeEnvoyQueryParmsLayout.Children.Add(useFakeEnvoyQueryParmsSwitch);



            StackLayout fakeEnvoyQueryParmsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelFakeEnvoyQueryParms = new Label
            {
                Text = "  Fake Query Parms",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            fakeEnvoyQueryParmsLayout.Children.Add(labelFakeEnvoyQueryParms);
            CustomEntry fakeEnvoyQueryParmsEntry = new CustomEntry
            {
                Text = Configuration.Instance.FakeEnvoyQueryParms(),
                TextKey = "EditSystemEntry",
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 200,
                MinimumHeightRequest = 40,
                StyleId = "fakeEnvoyQueryParmsEntry"
            };
            // Same rule as the IP entry: the FakeEnvoyQueryParms binding can replace the text read
            // from Configuration.
            fakeEnvoyQueryParmsEntry.SetBinding(Entry.TextProperty, "FakeEnvoyQueryParms");
            fakeEnvoyQueryParmsLayout.Children.Add(fakeEnvoyQueryParmsEntry);


            StackLayout lastEnvoyUrlLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelLastEnvoyUrl = new Label
            {
                Text = "Last EnvoyUI URL",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            lastEnvoyUrlLayout.Children.Add(labelLastEnvoyUrl);
            // The label text is read once, when the page is built. A URL recorded later shows here
            // only after the page is built again. The tap handler below reads the current value
            // instead.
            var envoyURL = new Label
            {
                Text = Configuration.Instance.GetLastBackboneUrl(),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.Blue,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                LineBreakMode = LineBreakMode.NoWrap
            };
            // The copy uses the URL stored at tap time, not the label text, so it can differ from
            // what the label shows.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
                string url = Configuration.Instance.GetLastBackboneUrl();
                // A null or empty URL makes the tap do nothing: nothing is copied and no alert
                // appears.
                if (!String.IsNullOrEmpty(url))
                {
                    DependencyService.Get<IDeviceInfo>().CopyToClipboard(Configuration.Instance.GetLastBackboneUrl());
                    // The alert repeats the full URL because the label above is cut to one line
                    // and 150 wide, so a long URL may not be seen in full there.
                    DisplayAlert("Done", "URL copied to Clipboard\n\n" + url, "OK");
                }
            };
            envoyURL.GestureRecognizers.Add(tapGestureRecognizer);
            lastEnvoyUrlLayout.Children.Add(envoyURL);

            StackLayout androidWebviewDebugLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelAndroidWebviewDebug = new Label
            {
                Text = "Android Webview Debug",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 200,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            androidWebviewDebugLayout.Children.Add(labelAndroidWebviewDebug);
            var androidWebviewDebugSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "androidWebviewDebugSwitch",
                IsToggled = Configuration.Instance.GetWebviewDebug()
            };
            // Two steps happen on each toggle. The web view debugging call acts on the running
            // process right away. The stored flag only sets the switch's start state when this
            // page is next built.
            androidWebviewDebugSwitch.Toggled += (sender, e) => {

                // This setting applies to all web views in the process, not just one page.
#if MONOANDROID
                global::Android.Webkit.WebView.SetWebContentsDebuggingEnabled(androidWebviewDebugSwitch.IsToggled);
#endif
                Configuration.Instance.SetWebviewDebug(androidWebviewDebugSwitch.IsToggled);
            };
            androidWebviewDebugLayout.Children.Add(androidWebviewDebugSwitch);

            StackLayout deleteSessionsOnConnectLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10
            };
            var labelDeleteSessionsOnConnect = new Label
            {
                Text = "Delete ALL Sessions On Connect",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 250,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            deleteSessionsOnConnectLayout.Children.Add(labelDeleteSessionsOnConnect);
            var deleteSessionsOnConnectSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "deleteSessionsOnConnectSwitch",
                IsToggled = Configuration.Instance.DeleteSessionsOnConnect()
            };
            // Only the flag is stored here. The session clearing itself happens where a connection
            // reads this flag.
            deleteSessionsOnConnectSwitch.Toggled += (sender, e) => {
                Configuration.Instance.SetDeleteSessionsOnConnect(deleteSessionsOnConnectSwitch.IsToggled);
            };
            deleteSessionsOnConnectLayout.Children.Add(deleteSessionsOnConnectSwitch);





            // The order in which rows are added here is the order they appear on screen, top to
            // bottom.
            entryLayout.Children.Add(layout);
            entryLayout.Children.Add(fakeEnvoyIpLayout);
            entryLayout.Children.Add(fakeEnvoyPortLayout);
            entryLayout.Children.Add(useFakeEnvoyQueryParmsLayout);
            entryLayout.Children.Add(fakeEnvoyQueryParmsLayout);
            entryLayout.Children.Add(lastEnvoyUrlLayout);
            entryLayout.Children.Add(androidWebviewDebugLayout);
            entryLayout.Children.Add(deleteSessionsOnConnectLayout);


            return entryLayout;
        }

        /// <summary>
        /// Builds a single row that shows whether the app is allowed to sleep. The row has its own
        /// background because it is not placed inside the fake gateway block.
        /// </summary>
        private StackLayout GetAllowedToSleepLayout()
        {
            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };
            var labelSleep = new Label
            {
                Text = "Allowed To Sleep",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            layout.Children.Add(labelSleep);
            // IsEnabled is false, so the user cannot flip this switch. It only shows the stored
            // value.
            var allowedToSleepSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "allowedToSleepSwitch",
                IsToggled = Configuration.Instance.AllowedToSleep(),
                IsEnabled = false
            };
            // With the switch disabled, this handler runs only if IsToggled is changed in code.
            allowedToSleepSwitch.Toggled += (sender, e) => {
                Configuration.Instance.SetAllowedToSleep(allowedToSleepSwitch.IsToggled);
            };
            layout.Children.Add(allowedToSleepSwitch);

            return layout;
        }

        /// <summary>
        /// Builds the row for pre-connect scanning. It reads and writes the flag through the
        /// "PrescanLocallySupported" accessors.
        /// </summary>
        private StackLayout GetPrescanSupportedLayout()
        {
            StackLayout prescanLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };
            var labelPrescan = new Label
            {
                Text = "Preconnect Scan Enabled",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            prescanLayout.Children.Add(labelPrescan);
            var prescanSupportedSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "prescanSupportedSwitch",
                IsToggled = Configuration.Instance.GetPrescanLocallySupported()
            };
            // The new value is stored at once. Any scan logic that reads this flag sees the change
            // from then on.
            prescanSupportedSwitch.Toggled += (sender, e) => {
                Configuration.Instance.SetPrescanLocallySupported(prescanSupportedSwitch.IsToggled);
            };
            prescanLayout.Children.Add(prescanSupportedSwitch);

            return prescanLayout;
        }

        /// <summary>
        /// Builds the row that turns the new array view on or off. It reads the flag through
        /// UseNewArray and writes it through SetUseNewArrayView.
        /// </summary>
        private StackLayout GetNewArrayViewLayout()
        {
            StackLayout newArrayViewLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                BackgroundColor = Color.FromHex(ColorCodes.BACKGROUND)
            };
            var labelNewArrayView = new Label
            {
                Text = "Use New Array View",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                WidthRequest = 150,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            newArrayViewLayout.Children.Add(labelNewArrayView);
            var newArrayViewSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                StyleId = "newArrayViewSwitch",
                IsToggled = Configuration.Instance.UseNewArray()
            };
            // The new value is stored at once. Views that read it when they are built show the
            // change only after they are built again.
            newArrayViewSwitch.Toggled += (sender, e) =>
            {
                Configuration.Instance.SetUseNewArrayView(newArrayViewSwitch.IsToggled);
            };
            newArrayViewLayout.Children.Add(newArrayViewSwitch);

            return newArrayViewLayout;
        }
    }
}
