#pragma warning disable 1591

namespace Jalnevel.InstallerToolkit {
    using System.Runtime.CompilerServices;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlFilePathAttribute("Pages\\Settings\\EnvoyDownloadPage.xaml")]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
    public partial class EnvoyDownloadPage : BaseContentPage {
        
        private StackLayout SoftwareTopSectionLayout;
        
        private StackLayout SoftwareStatusLayout;
        
        private StackLayout SoftwareStatusLayoutBackground;
        
        private ActivityIndicator SoftwareStatusActivity;
        
        private Label SoftwareStatusShortLabel;
        
        private ProgressBar SoftwareDownloadProgress;
        
        private Button SoftwareDownloadButton;
        
        private StackLayout UseBetaLayout;
        
        private Switch UseBetaSwitch;
        
        private StackLayout ProfilesTopSectionLayout;
        
        private StackLayout ProfileStatusLayout;
        
        private StackLayout ProfileStatusLayoutBackground;
        
        private ActivityIndicator ProfileStatusActivity;
        
        private Label ProfileStatusShortLabel;
        
        private Button ProfileDownloadButton;
        
        private StackLayout HelpStatusLayout;
        
        private StackLayout HelpStatusLayoutBackground;
        
        private ActivityIndicator HelpStatusActivity;
        
        private Label HelpStatusShortLabel;
        
        private Button HelpDownloadButton;
        
        private StackLayout SettingsLayout;
        
        private Switch SoftwareAutoDownloadSwitch;
        
        private Switch ProfilesAutoDownloadSwitch;
        
        private Switch HelpAutoDownloadSwitch;
        
        private StackLayout CellularDownloadLayout;
        
        private Switch CellularDownloadSwitch;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "0.0.0.0")]
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(EnvoyDownloadPage));
            SoftwareTopSectionLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "SoftwareTopSectionLayout");
            SoftwareStatusLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "SoftwareStatusLayout");
            SoftwareStatusLayoutBackground = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "SoftwareStatusLayoutBackground");
            SoftwareStatusActivity = global::Xamarin.Forms.NameScopeExtensions.FindByName<ActivityIndicator>(this, "SoftwareStatusActivity");
            SoftwareStatusShortLabel = global::Xamarin.Forms.NameScopeExtensions.FindByName<Label>(this, "SoftwareStatusShortLabel");
            SoftwareDownloadProgress = global::Xamarin.Forms.NameScopeExtensions.FindByName<ProgressBar>(this, "SoftwareDownloadProgress");
            SoftwareDownloadButton = global::Xamarin.Forms.NameScopeExtensions.FindByName<Button>(this, "SoftwareDownloadButton");
            UseBetaLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "UseBetaLayout");
            UseBetaSwitch = global::Xamarin.Forms.NameScopeExtensions.FindByName<Switch>(this, "UseBetaSwitch");
            ProfilesTopSectionLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "ProfilesTopSectionLayout");
            ProfileStatusLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "ProfileStatusLayout");
            ProfileStatusLayoutBackground = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "ProfileStatusLayoutBackground");
            ProfileStatusActivity = global::Xamarin.Forms.NameScopeExtensions.FindByName<ActivityIndicator>(this, "ProfileStatusActivity");
            ProfileStatusShortLabel = global::Xamarin.Forms.NameScopeExtensions.FindByName<Label>(this, "ProfileStatusShortLabel");
            ProfileDownloadButton = global::Xamarin.Forms.NameScopeExtensions.FindByName<Button>(this, "ProfileDownloadButton");
            HelpStatusLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "HelpStatusLayout");
            HelpStatusLayoutBackground = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "HelpStatusLayoutBackground");
            HelpStatusActivity = global::Xamarin.Forms.NameScopeExtensions.FindByName<ActivityIndicator>(this, "HelpStatusActivity");
            HelpStatusShortLabel = global::Xamarin.Forms.NameScopeExtensions.FindByName<Label>(this, "HelpStatusShortLabel");
            HelpDownloadButton = global::Xamarin.Forms.NameScopeExtensions.FindByName<Button>(this, "HelpDownloadButton");
            SettingsLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "SettingsLayout");
            SoftwareAutoDownloadSwitch = global::Xamarin.Forms.NameScopeExtensions.FindByName<Switch>(this, "SoftwareAutoDownloadSwitch");
            ProfilesAutoDownloadSwitch = global::Xamarin.Forms.NameScopeExtensions.FindByName<Switch>(this, "ProfilesAutoDownloadSwitch");
            HelpAutoDownloadSwitch = global::Xamarin.Forms.NameScopeExtensions.FindByName<Switch>(this, "HelpAutoDownloadSwitch");
            CellularDownloadLayout = global::Xamarin.Forms.NameScopeExtensions.FindByName<StackLayout>(this, "CellularDownloadLayout");
            CellularDownloadSwitch = global::Xamarin.Forms.NameScopeExtensions.FindByName<Switch>(this, "CellularDownloadSwitch");
        }
    }
}

#pragma warning restore 1591
