namespace Jalnevel.InstallerToolkit.Localization {
    using System.Reflection;
    
    
    /// <summary>
    ///   Classe di risorse fortemente tipizzata per la ricerca di stringhe localizzate e così via.
    /// </summary>
    // Questa classe è stata generata automaticamente dalla classe StronglyTypedResourceBuilder.
    // tramite uno strumento quale ResGen o Visual Studio.
    // Per aggiungere o rimuovere un membro, modificare il file con estensione ResX ed eseguire nuovamente ResGen
    // con l'opzione /str oppure ricompilare il progetto in Visual Studio.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AllAlerts_it {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal AllAlerts_it() {
        }
        
        /// <summary>
        ///   Restituisce l'istanza di ResourceManager nella cache utilizzata da questa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Jalnevel.InstallerToolkit.Localization.AllAlerts.it", typeof(AllAlerts_it).GetTypeInfo().Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Esegue l&apos;override della proprietà CurrentUICulture nel thread corrente per tutte le
        ///   ricerche di risorse eseguite utilizzando questa classe di risorse fortemente tipizzata.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Update.
        /// </summary>
        internal static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OK.
        /// </summary>
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Error.
        /// </summary>
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Alert.
        /// </summary>
        internal static string Alert {
            get {
                return ResourceManager.GetString("Alert", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Delete.
        /// </summary>
        internal static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Remove.
        /// </summary>
        internal static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Cancel.
        /// </summary>
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Disconnect.
        /// </summary>
        internal static string Disconnect {
            get {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ViewReport.
        /// </summary>
        internal static string ViewReport {
            get {
                return ResourceManager.GetString("ViewReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SelectOrientation.
        /// </summary>
        internal static string SelectOrientation {
            get {
                return ResourceManager.GetString("SelectOrientation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PortraitButtonText.
        /// </summary>
        internal static string PortraitButtonText {
            get {
                return ResourceManager.GetString("PortraitButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LandscapeButtonText.
        /// </summary>
        internal static string LandscapeButtonText {
            get {
                return ResourceManager.GetString("LandscapeButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ContinueButton.
        /// </summary>
        internal static string ContinueButton {
            get {
                return ResourceManager.GetString("ContinueButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UnAuthorized.
        /// </summary>
        internal static string UnAuthorized {
            get {
                return ResourceManager.GetString("UnAuthorized", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Login Failed.
        /// </summary>
        internal static string Login_Failed {
            get {
                return ResourceManager.GetString("Login Failed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenLoginFailure.
        /// </summary>
        internal static string EnlightenLoginFailure {
            get {
                return ResourceManager.GetString("EnlightenLoginFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UserNameAndPasswordRequired.
        /// </summary>
        internal static string UserNameAndPasswordRequired {
            get {
                return ResourceManager.GetString("UserNameAndPasswordRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidEmail.
        /// </summary>
        internal static string InvalidEmail {
            get {
                return ResourceManager.GetString("InvalidEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidUserNameOrPassword.
        /// </summary>
        internal static string InvalidUserNameOrPassword {
            get {
                return ResourceManager.GetString("InvalidUserNameOrPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotConnectedToInternet.
        /// </summary>
        internal static string NotConnectedToInternet {
            get {
                return ResourceManager.GetString("NotConnectedToInternet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotConnectedToInternetNoSettings.
        /// </summary>
        internal static string NotConnectedToInternetNoSettings {
            get {
                return ResourceManager.GetString("NotConnectedToInternetNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoWifiPreventsSearch.
        /// </summary>
        internal static string NoWifiPreventsSearch {
            get {
                return ResourceManager.GetString("NoWifiPreventsSearch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoWifiPreventsSearchNoSettings.
        /// </summary>
        internal static string NoWifiPreventsSearchNoSettings {
            get {
                return ResourceManager.GetString("NoWifiPreventsSearchNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoInternetPreventsAccess.
        /// </summary>
        internal static string NoInternetPreventsAccess {
            get {
                return ResourceManager.GetString("NoInternetPreventsAccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoInternetPreventsAccessNoSettings.
        /// </summary>
        internal static string NoInternetPreventsAccessNoSettings {
            get {
                return ResourceManager.GetString("NoInternetPreventsAccessNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectionToAPPreventsAccess.
        /// </summary>
        internal static string ConnectionToAPPreventsAccess {
            get {
                return ResourceManager.GetString("ConnectionToAPPreventsAccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectionToAPPreventsAccessNoSettings.
        /// </summary>
        internal static string ConnectionToAPPreventsAccessNoSettings {
            get {
                return ResourceManager.GetString("ConnectionToAPPreventsAccessNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoInternetPreventsEnvoySwap.
        /// </summary>
        internal static string NoInternetPreventsEnvoySwap {
            get {
                return ResourceManager.GetString("NoInternetPreventsEnvoySwap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoInternetPreventsEnvoySwapNoSettings.
        /// </summary>
        internal static string NoInternetPreventsEnvoySwapNoSettings {
            get {
                return ResourceManager.GetString("NoInternetPreventsEnvoySwapNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectionToAPPreventsEnvoySwap.
        /// </summary>
        internal static string ConnectionToAPPreventsEnvoySwap {
            get {
                return ResourceManager.GetString("ConnectionToAPPreventsEnvoySwap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectionToAPPreventsEnvoySwapNoSettings.
        /// </summary>
        internal static string ConnectionToAPPreventsEnvoySwapNoSettings {
            get {
                return ResourceManager.GetString("ConnectionToAPPreventsEnvoySwapNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileNotReadyForReportRequest.
        /// </summary>
        internal static string EnvoyMobileNotReadyForReportRequest {
            get {
                return ResourceManager.GetString("EnvoyMobileNotReadyForReportRequest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvEnvoyIpAddressMissing.
        /// </summary>
        internal static string ProvEnvoyIpAddressMissing {
            get {
                return ResourceManager.GetString("ProvEnvoyIpAddressMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyConnectionErrorPageAppeared.
        /// </summary>
        internal static string EnvoyConnectionErrorPageAppeared {
            get {
                return ResourceManager.GetString("EnvoyConnectionErrorPageAppeared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenConnectionErrorPageAppeared.
        /// </summary>
        internal static string EnlightenConnectionErrorPageAppeared {
            get {
                return ResourceManager.GetString("EnlightenConnectionErrorPageAppeared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyConnectionTooManySessionsError.
        /// </summary>
        internal static string EnvoyConnectionTooManySessionsError {
            get {
                return ResourceManager.GetString("EnvoyConnectionTooManySessionsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NetworkError.
        /// </summary>
        internal static string NetworkError {
            get {
                return ResourceManager.GetString("NetworkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoInternetConnection.
        /// </summary>
        internal static string NoInternetConnection {
            get {
                return ResourceManager.GetString("NoInternetConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvEnvoyIpAddressBad.
        /// </summary>
        internal static string ProvEnvoyIpAddressBad {
            get {
                return ResourceManager.GetString("ProvEnvoyIpAddressBad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotConnectToEnvoy.
        /// </summary>
        internal static string CannotConnectToEnvoy {
            get {
                return ResourceManager.GetString("CannotConnectToEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CECannotAddCEToThisSystem.
        /// </summary>
        internal static string CECannotAddCEToThisSystem {
            get {
                return ResourceManager.GetString("CECannotAddCEToThisSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CECannotAddNonCEToThisSystem.
        /// </summary>
        internal static string CECannotAddNonCEToThisSystem {
            get {
                return ResourceManager.GetString("CECannotAddNonCEToThisSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EmailNotConfigured.
        /// </summary>
        internal static string EmailNotConfigured {
            get {
                return ResourceManager.GetString("EmailNotConfigured", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Warning.
        /// </summary>
        internal static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileWebviewLostConnection.
        /// </summary>
        internal static string EnvoyMobileWebviewLostConnection {
            get {
                return ResourceManager.GetString("EnvoyMobileWebviewLostConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileWebviewTimeout.
        /// </summary>
        internal static string EnvoyMobileWebviewTimeout {
            get {
                return ResourceManager.GetString("EnvoyMobileWebviewTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenWebviewTimeout.
        /// </summary>
        internal static string EnlightenWebviewTimeout {
            get {
                return ResourceManager.GetString("EnlightenWebviewTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileReportAvailable.
        /// </summary>
        internal static string EnvoyMobileReportAvailable {
            get {
                return ResourceManager.GetString("EnvoyMobileReportAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyReportAvailable.
        /// </summary>
        internal static string EnvoyReportAvailable {
            get {
                return ResourceManager.GetString("EnvoyReportAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileReportUnavailableTitle.
        /// </summary>
        internal static string EnvoyMobileReportUnavailableTitle {
            get {
                return ResourceManager.GetString("EnvoyMobileReportUnavailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileReportUnavailable.
        /// </summary>
        internal static string EnvoyMobileReportUnavailable {
            get {
                return ResourceManager.GetString("EnvoyMobileReportUnavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerDoesNotExist.
        /// </summary>
        internal static string OwnerDoesNotExist {
            get {
                return ResourceManager.GetString("OwnerDoesNotExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerDoesNotExistWithOptions.
        /// </summary>
        internal static string OwnerDoesNotExistWithOptions {
            get {
                return ResourceManager.GetString("OwnerDoesNotExistWithOptions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SyncWithoutOwner.
        /// </summary>
        internal static string SyncWithoutOwner {
            get {
                return ResourceManager.GetString("SyncWithoutOwner", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EditSystem.
        /// </summary>
        internal static string EditSystem {
            get {
                return ResourceManager.GetString("EditSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerInfoUpdated.
        /// </summary>
        internal static string OwnerInfoUpdated {
            get {
                return ResourceManager.GetString("OwnerInfoUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostInfoUpdated.
        /// </summary>
        internal static string HostInfoUpdated {
            get {
                return ResourceManager.GetString("HostInfoUpdated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerInfoInvalid.
        /// </summary>
        internal static string OwnerInfoInvalid {
            get {
                return ResourceManager.GetString("OwnerInfoInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostInfoInvalid.
        /// </summary>
        internal static string HostInfoInvalid {
            get {
                return ResourceManager.GetString("HostInfoInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerEmailInvalid.
        /// </summary>
        internal static string OwnerEmailInvalid {
            get {
                return ResourceManager.GetString("OwnerEmailInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostEmailInvalid.
        /// </summary>
        internal static string HostEmailInvalid {
            get {
                return ResourceManager.GetString("HostEmailInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Systems.
        /// </summary>
        internal static string Systems {
            get {
                return ResourceManager.GetString("Systems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayIsBlank.
        /// </summary>
        internal static string ArrayIsBlank {
            get {
                return ResourceManager.GetString("ArrayIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SyncTooManyAcbArrays.
        /// </summary>
        internal static string SyncTooManyAcbArrays {
            get {
                return ResourceManager.GetString("SyncTooManyAcbArrays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SyncTooManyEnvoys.
        /// </summary>
        internal static string SyncTooManyEnvoys {
            get {
                return ResourceManager.GetString("SyncTooManyEnvoys", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateTitle.
        /// </summary>
        internal static string UpdateTitle {
            get {
                return ResourceManager.GetString("UpdateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateAvailableMsgIOS.
        /// </summary>
        internal static string UpdateAvailableMsgIOS {
            get {
                return ResourceManager.GetString("UpdateAvailableMsgIOS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateAvailableMsgAndroid.
        /// </summary>
        internal static string UpdateAvailableMsgAndroid {
            get {
                return ResourceManager.GetString("UpdateAvailableMsgAndroid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateSoon.
        /// </summary>
        internal static string UpdateSoon {
            get {
                return ResourceManager.GetString("UpdateSoon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateRequired.
        /// </summary>
        internal static string UpdateRequired {
            get {
                return ResourceManager.GetString("UpdateRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateRequiredDevOnly.
        /// </summary>
        internal static string UpdateRequiredDevOnly {
            get {
                return ResourceManager.GetString("UpdateRequiredDevOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateRequiredToConnectToThisEnvoy.
        /// </summary>
        internal static string UpdateRequiredToConnectToThisEnvoy {
            get {
                return ResourceManager.GetString("UpdateRequiredToConnectToThisEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AtLeastOneSerNum.
        /// </summary>
        internal static string AtLeastOneSerNum {
            get {
                return ResourceManager.GetString("AtLeastOneSerNum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateArrayName.
        /// </summary>
        internal static string DuplicateArrayName {
            get {
                return ResourceManager.GetString("DuplicateArrayName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayTooLong.
        /// </summary>
        internal static string ArrayTooLong {
            get {
                return ResourceManager.GetString("ArrayTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EmptySerialNumber.
        /// </summary>
        internal static string EmptySerialNumber {
            get {
                return ResourceManager.GetString("EmptySerialNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidSerialNumber.
        /// </summary>
        internal static string InvalidSerialNumber {
            get {
                return ResourceManager.GetString("InvalidSerialNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySerialMismatch.
        /// </summary>
        internal static string EnvoySerialMismatch {
            get {
                return ResourceManager.GetString("EnvoySerialMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayWouldExceedMaxNumberOfModulesPerEnvoy.
        /// </summary>
        internal static string ArrayWouldExceedMaxNumberOfModulesPerEnvoy {
            get {
                return ResourceManager.GetString("ArrayWouldExceedMaxNumberOfModulesPerEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayRotateNotAllowed.
        /// </summary>
        internal static string ArrayRotateNotAllowed {
            get {
                return ResourceManager.GetString("ArrayRotateNotAllowed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayDeleteEmpty.
        /// </summary>
        internal static string ArrayDeleteEmpty {
            get {
                return ResourceManager.GetString("ArrayDeleteEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayDeleteNotEmptySingular.
        /// </summary>
        internal static string ArrayDeleteNotEmptySingular {
            get {
                return ResourceManager.GetString("ArrayDeleteNotEmptySingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayDeleteNotEmptyPlural.
        /// </summary>
        internal static string ArrayDeleteNotEmptyPlural {
            get {
                return ResourceManager.GetString("ArrayDeleteNotEmptyPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteEnvoy?.
        /// </summary>
        internal static string DeleteEnvoy_ {
            get {
                return ResourceManager.GetString("DeleteEnvoy?", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StorageDeleteEmpty.
        /// </summary>
        internal static string StorageDeleteEmpty {
            get {
                return ResourceManager.GetString("StorageDeleteEmpty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StorageDeleteNotEmptySingular.
        /// </summary>
        internal static string StorageDeleteNotEmptySingular {
            get {
                return ResourceManager.GetString("StorageDeleteNotEmptySingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StorageDeleteNotEmptyPlural.
        /// </summary>
        internal static string StorageDeleteNotEmptyPlural {
            get {
                return ResourceManager.GetString("StorageDeleteNotEmptyPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedPlural.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedPlural {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedSingular.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedSingular {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedAcbsPlural.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedAcbsPlural {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedAcbsPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedAcbsSingular.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedAcbsSingular {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedAcbsSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedNsrsPlural.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedNsrsPlural {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedNsrsPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectWantToDeleteVerifiedNsrsSingular.
        /// </summary>
        internal static string ProvDirectWantToDeleteVerifiedNsrsSingular {
            get {
                return ResourceManager.GetString("ProvDirectWantToDeleteVerifiedNsrsSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProvDirectNSREnvoyVersion.
        /// </summary>
        internal static string ProvDirectNSREnvoyVersion {
            get {
                return ResourceManager.GetString("ProvDirectNSREnvoyVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OKDelete.
        /// </summary>
        internal static string OKDelete {
            get {
                return ResourceManager.GetString("OKDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoKeep.
        /// </summary>
        internal static string NoKeep {
            get {
                return ResourceManager.GetString("NoKeep", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Notice.
        /// </summary>
        internal static string Notice {
            get {
                return ResourceManager.GetString("Notice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a GeneralEnvoyNetworkError.
        /// </summary>
        internal static string GeneralEnvoyNetworkError {
            get {
                return ResourceManager.GetString("GeneralEnvoyNetworkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PreviewProfileError.
        /// </summary>
        internal static string PreviewProfileError {
            get {
                return ResourceManager.GetString("PreviewProfileError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedToAddArray.
        /// </summary>
        internal static string NeedToAddArray {
            get {
                return ResourceManager.GetString("NeedToAddArray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedToAddEnvoy.
        /// </summary>
        internal static string NeedToAddEnvoy {
            get {
                return ResourceManager.GetString("NeedToAddEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedToAddStorage.
        /// </summary>
        internal static string NeedToAddStorage {
            get {
                return ResourceManager.GetString("NeedToAddStorage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Select.
        /// </summary>
        internal static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Add.
        /// </summary>
        internal static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateSerialNumber.
        /// </summary>
        internal static string DuplicateSerialNumber {
            get {
                return ResourceManager.GetString("DuplicateSerialNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InverterWouldExceedMaxNumberOfModulesPerEnvoy.
        /// </summary>
        internal static string InverterWouldExceedMaxNumberOfModulesPerEnvoy {
            get {
                return ResourceManager.GetString("InverterWouldExceedMaxNumberOfModulesPerEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SerialNumberNotFound.
        /// </summary>
        internal static string SerialNumberNotFound {
            get {
                return ResourceManager.GetString("SerialNumberNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InverterSerialNumberNotFound.
        /// </summary>
        internal static string InverterSerialNumberNotFound {
            get {
                return ResourceManager.GetString("InverterSerialNumberNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InverterSerialNumberFoundInOtherSystem.
        /// </summary>
        internal static string InverterSerialNumberFoundInOtherSystem {
            get {
                return ResourceManager.GetString("InverterSerialNumberFoundInOtherSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotReestablishToEnvoy.
        /// </summary>
        internal static string CannotReestablishToEnvoy {
            get {
                return ResourceManager.GetString("CannotReestablishToEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CENoScannedMicroinverters.
        /// </summary>
        internal static string CENoScannedMicroinverters {
            get {
                return ResourceManager.GetString("CENoScannedMicroinverters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScanningRequiredTitle.
        /// </summary>
        internal static string ScanningRequiredTitle {
            get {
                return ResourceManager.GetString("ScanningRequiredTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CECannotAddAnotherEnvoy.
        /// </summary>
        internal static string CECannotAddAnotherEnvoy {
            get {
                return ResourceManager.GetString("CECannotAddAnotherEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedCameraAuthorizationTitle.
        /// </summary>
        internal static string NeedCameraAuthorizationTitle {
            get {
                return ResourceManager.GetString("NeedCameraAuthorizationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedCameraAuthorization.
        /// </summary>
        internal static string NeedCameraAuthorization {
            get {
                return ResourceManager.GetString("NeedCameraAuthorization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedCameraAuthorizationNoBluetooth.
        /// </summary>
        internal static string NeedCameraAuthorizationNoBluetooth {
            get {
                return ResourceManager.GetString("NeedCameraAuthorizationNoBluetooth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedLocationAuthorizationTitle.
        /// </summary>
        internal static string NeedLocationAuthorizationTitle {
            get {
                return ResourceManager.GetString("NeedLocationAuthorizationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedLocationAuthorization.
        /// </summary>
        internal static string NeedLocationAuthorization {
            get {
                return ResourceManager.GetString("NeedLocationAuthorization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedGPSAuthorizationTitle.
        /// </summary>
        internal static string NeedGPSAuthorizationTitle {
            get {
                return ResourceManager.GetString("NeedGPSAuthorizationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedGPSAuthorization.
        /// </summary>
        internal static string NeedGPSAuthorization {
            get {
                return ResourceManager.GetString("NeedGPSAuthorization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedStorageAuthorizationTitle.
        /// </summary>
        internal static string NeedStorageAuthorizationTitle {
            get {
                return ResourceManager.GetString("NeedStorageAuthorizationTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedStorageAuthorization.
        /// </summary>
        internal static string NeedStorageAuthorization {
            get {
                return ResourceManager.GetString("NeedStorageAuthorization", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SelectScanningDeviceTitle.
        /// </summary>
        internal static string SelectScanningDeviceTitle {
            get {
                return ResourceManager.GetString("SelectScanningDeviceTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SelectScanningDevice.
        /// </summary>
        internal static string SelectScanningDevice {
            get {
                return ResourceManager.GetString("SelectScanningDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CameraButtonText.
        /// </summary>
        internal static string CameraButtonText {
            get {
                return ResourceManager.GetString("CameraButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScannerButtonText.
        /// </summary>
        internal static string ScannerButtonText {
            get {
                return ResourceManager.GetString("ScannerButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseBluetoothScannerInsteadButtonText.
        /// </summary>
        internal static string UseBluetoothScannerInsteadButtonText {
            get {
                return ResourceManager.GetString("UseBluetoothScannerInsteadButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MigrateData.
        /// </summary>
        internal static string MigrateData {
            get {
                return ResourceManager.GetString("MigrateData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MigrateTitle.
        /// </summary>
        internal static string MigrateTitle {
            get {
                return ResourceManager.GetString("MigrateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Migrate.
        /// </summary>
        internal static string Migrate {
            get {
                return ResourceManager.GetString("Migrate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StartOver.
        /// </summary>
        internal static string StartOver {
            get {
                return ResourceManager.GetString("StartOver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEWhatIsGoingToHappen.
        /// </summary>
        internal static string CEWhatIsGoingToHappen {
            get {
                return ResourceManager.GetString("CEWhatIsGoingToHappen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmConnectionTitle.
        /// </summary>
        internal static string ConfirmConnectionTitle {
            get {
                return ResourceManager.GetString("ConfirmConnectionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEBlockedMustSyncFirst.
        /// </summary>
        internal static string CEBlockedMustSyncFirst {
            get {
                return ResourceManager.GetString("CEBlockedMustSyncFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEWarningCEMovedFromElsewhere.
        /// </summary>
        internal static string CEWarningCEMovedFromElsewhere {
            get {
                return ResourceManager.GetString("CEWarningCEMovedFromElsewhere", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEIncompatibleWithSystem.
        /// </summary>
        internal static string CEIncompatibleWithSystem {
            get {
                return ResourceManager.GetString("CEIncompatibleWithSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemDelete?.
        /// </summary>
        internal static string SystemDelete_ {
            get {
                return ResourceManager.GetString("SystemDelete?", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemDeleteNeverSynced.
        /// </summary>
        internal static string SystemDeleteNeverSynced {
            get {
                return ResourceManager.GetString("SystemDeleteNeverSynced", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemDeleteChangedSinceSync.
        /// </summary>
        internal static string SystemDeleteChangedSinceSync {
            get {
                return ResourceManager.GetString("SystemDeleteChangedSinceSync", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemDeleteBlockedByRma.
        /// </summary>
        internal static string SystemDeleteBlockedByRma {
            get {
                return ResourceManager.GetString("SystemDeleteBlockedByRma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemIsBlank.
        /// </summary>
        internal static string SystemIsBlank {
            get {
                return ResourceManager.GetString("SystemIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemTooLong.
        /// </summary>
        internal static string SystemTooLong {
            get {
                return ResourceManager.GetString("SystemTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a RefIdTooLong.
        /// </summary>
        internal static string RefIdTooLong {
            get {
                return ResourceManager.GetString("RefIdTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotAddExtraEnvoyToSystemWithStorage.
        /// </summary>
        internal static string CannotAddExtraEnvoyToSystemWithStorage {
            get {
                return ResourceManager.GetString("CannotAddExtraEnvoyToSystemWithStorage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetACBatteriesIncompatibleWithMultipleEnvoys.
        /// </summary>
        internal static string TargetACBatteriesIncompatibleWithMultipleEnvoys {
            get {
                return ResourceManager.GetString("TargetACBatteriesIncompatibleWithMultipleEnvoys", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetACBatteriesGreaterThanMax.
        /// </summary>
        internal static string TargetACBatteriesGreaterThanMax {
            get {
                return ResourceManager.GetString("TargetACBatteriesGreaterThanMax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetACBatteriesMustBeGEScannedACBsPlural.
        /// </summary>
        internal static string TargetACBatteriesMustBeGEScannedACBsPlural {
            get {
                return ResourceManager.GetString("TargetACBatteriesMustBeGEScannedACBsPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetACBatteriesMustBeGEScannedACBsSingular.
        /// </summary>
        internal static string TargetACBatteriesMustBeGEScannedACBsSingular {
            get {
                return ResourceManager.GetString("TargetACBatteriesMustBeGEScannedACBsSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetModulesMustBeGEScannedModulesSingular.
        /// </summary>
        internal static string TargetModulesMustBeGEScannedModulesSingular {
            get {
                return ResourceManager.GetString("TargetModulesMustBeGEScannedModulesSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TargetModulesMustBeGEScannedModulesPlural.
        /// </summary>
        internal static string TargetModulesMustBeGEScannedModulesPlural {
            get {
                return ResourceManager.GetString("TargetModulesMustBeGEScannedModulesPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ExpectedCountNotScannedCountSingular.
        /// </summary>
        internal static string ExpectedCountNotScannedCountSingular {
            get {
                return ResourceManager.GetString("ExpectedCountNotScannedCountSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ExpectedCountNotScannedCountPlural.
        /// </summary>
        internal static string ExpectedCountNotScannedCountPlural {
            get {
                return ResourceManager.GetString("ExpectedCountNotScannedCountPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScanRejectedAtMaxPCUsZero.
        /// </summary>
        internal static string ScanRejectedAtMaxPCUsZero {
            get {
                return ResourceManager.GetString("ScanRejectedAtMaxPCUsZero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScanRejectedAtMaxPCUsSingular.
        /// </summary>
        internal static string ScanRejectedAtMaxPCUsSingular {
            get {
                return ResourceManager.GetString("ScanRejectedAtMaxPCUsSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScanRejectedAtMaxPCUsPlural.
        /// </summary>
        internal static string ScanRejectedAtMaxPCUsPlural {
            get {
                return ResourceManager.GetString("ScanRejectedAtMaxPCUsPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StreetIsBlank.
        /// </summary>
        internal static string StreetIsBlank {
            get {
                return ResourceManager.GetString("StreetIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StreetTooLong.
        /// </summary>
        internal static string StreetTooLong {
            get {
                return ResourceManager.GetString("StreetTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CityTownIsBlank.
        /// </summary>
        internal static string CityTownIsBlank {
            get {
                return ResourceManager.GetString("CityTownIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CityTownTooLong.
        /// </summary>
        internal static string CityTownTooLong {
            get {
                return ResourceManager.GetString("CityTownTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CityTownHasNonLetters.
        /// </summary>
        internal static string CityTownHasNonLetters {
            get {
                return ResourceManager.GetString("CityTownHasNonLetters", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a StateProvinceIsBlank.
        /// </summary>
        internal static string StateProvinceIsBlank {
            get {
                return ResourceManager.GetString("StateProvinceIsBlank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidZipCode.
        /// </summary>
        internal static string InvalidZipCode {
            get {
                return ResourceManager.GetString("InvalidZipCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidPostalCode.
        /// </summary>
        internal static string InvalidPostalCode {
            get {
                return ResourceManager.GetString("InvalidPostalCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ZipCodeIsReqd.
        /// </summary>
        internal static string ZipCodeIsReqd {
            get {
                return ResourceManager.GetString("ZipCodeIsReqd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PostalCodeIsReqd.
        /// </summary>
        internal static string PostalCodeIsReqd {
            get {
                return ResourceManager.GetString("PostalCodeIsReqd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a IPv4AddressBad.
        /// </summary>
        internal static string IPv4AddressBad {
            get {
                return ResourceManager.GetString("IPv4AddressBad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEDoneArrayDelete?.
        /// </summary>
        internal static string CEDoneArrayDelete_ {
            get {
                return ResourceManager.GetString("CEDoneArrayDelete?", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArrayDeleteBlockedByRma.
        /// </summary>
        internal static string ArrayDeleteBlockedByRma {
            get {
                return ResourceManager.GetString("ArrayDeleteBlockedByRma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CEChangesAfterDone.
        /// </summary>
        internal static string CEChangesAfterDone {
            get {
                return ResourceManager.GetString("CEChangesAfterDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateSystemName.
        /// </summary>
        internal static string DuplicateSystemName {
            get {
                return ResourceManager.GetString("DuplicateSystemName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Connect.
        /// </summary>
        internal static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NetworkDisconnected.
        /// </summary>
        internal static string NetworkDisconnected {
            get {
                return ResourceManager.GetString("NetworkDisconnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenConnectionIsTurnedOff.
        /// </summary>
        internal static string EnlightenConnectionIsTurnedOff {
            get {
                return ResourceManager.GetString("EnlightenConnectionIsTurnedOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemNeverSyncedWithEnlighten.
        /// </summary>
        internal static string SystemNeverSyncedWithEnlighten {
            get {
                return ResourceManager.GetString("SystemNeverSyncedWithEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a FileDownloadConnectedViaAPMode.
        /// </summary>
        internal static string FileDownloadConnectedViaAPMode {
            get {
                return ResourceManager.GetString("FileDownloadConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a FileDownloadConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string FileDownloadConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("FileDownloadConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a VideoStreamingConnectedViaAPMode.
        /// </summary>
        internal static string VideoStreamingConnectedViaAPMode {
            get {
                return ResourceManager.GetString("VideoStreamingConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a VideoStreamingConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string VideoStreamingConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("VideoStreamingConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectedViaAPMode.
        /// </summary>
        internal static string ConnectedViaAPMode {
            get {
                return ResourceManager.GetString("ConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string ConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("ConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotEmailConnectedViaAPMode.
        /// </summary>
        internal static string CannotEmailConnectedViaAPMode {
            get {
                return ResourceManager.GetString("CannotEmailConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedNetworkButNotConnected.
        /// </summary>
        internal static string NeedNetworkButNotConnected {
            get {
                return ResourceManager.GetString("NeedNetworkButNotConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedNetworkButNotConnectedNoSettings.
        /// </summary>
        internal static string NeedNetworkButNotConnectedNoSettings {
            get {
                return ResourceManager.GetString("NeedNetworkButNotConnectedNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedNetworkButConnectedViaAPMode.
        /// </summary>
        internal static string NeedNetworkButConnectedViaAPMode {
            get {
                return ResourceManager.GetString("NeedNetworkButConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NeedNetworkButConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string NeedNetworkButConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("NeedNetworkButConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DisconnectButStillConnectedViaAPMode.
        /// </summary>
        internal static string DisconnectButStillConnectedViaAPMode {
            get {
                return ResourceManager.GetString("DisconnectButStillConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DisconnectButStillConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string DisconnectButStillConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("DisconnectButStillConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DisconnectButStillConnectedViaAPModeTitle.
        /// </summary>
        internal static string DisconnectButStillConnectedViaAPModeTitle {
            get {
                return ResourceManager.GetString("DisconnectButStillConnectedViaAPModeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a WiFiConnectionRequiredTitle.
        /// </summary>
        internal static string WiFiConnectionRequiredTitle {
            get {
                return ResourceManager.GetString("WiFiConnectionRequiredTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a WiFiConnectionRequired.
        /// </summary>
        internal static string WiFiConnectionRequired {
            get {
                return ResourceManager.GetString("WiFiConnectionRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a WiFiConnectionRequiredNoSettings.
        /// </summary>
        internal static string WiFiConnectionRequiredNoSettings {
            get {
                return ResourceManager.GetString("WiFiConnectionRequiredNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseEnvoyAPModeTitle.
        /// </summary>
        internal static string UseEnvoyAPModeTitle {
            get {
                return ResourceManager.GetString("UseEnvoyAPModeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseEnvoyAPMode.
        /// </summary>
        internal static string UseEnvoyAPMode {
            get {
                return ResourceManager.GetString("UseEnvoyAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseEnvoyAPModeNoSettings.
        /// </summary>
        internal static string UseEnvoyAPModeNoSettings {
            get {
                return ResourceManager.GetString("UseEnvoyAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseSpecificEnvoyAPMode.
        /// </summary>
        internal static string UseSpecificEnvoyAPMode {
            get {
                return ResourceManager.GetString("UseSpecificEnvoyAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UseSpecificEnvoyAPModeNoSettings.
        /// </summary>
        internal static string UseSpecificEnvoyAPModeNoSettings {
            get {
                return ResourceManager.GetString("UseSpecificEnvoyAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a WifiRequiredUseSpecificEnvoyAPMode.
        /// </summary>
        internal static string WifiRequiredUseSpecificEnvoyAPMode {
            get {
                return ResourceManager.GetString("WifiRequiredUseSpecificEnvoyAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a WifiRequiredUseSpecificEnvoyAPModeNoSettings.
        /// </summary>
        internal static string WifiRequiredUseSpecificEnvoyAPModeNoSettings {
            get {
                return ResourceManager.GetString("WifiRequiredUseSpecificEnvoyAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CETermsAndConditionsTitle.
        /// </summary>
        internal static string CETermsAndConditionsTitle {
            get {
                return ResourceManager.GetString("CETermsAndConditionsTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CETermsAndConditions.
        /// </summary>
        internal static string CETermsAndConditions {
            get {
                return ResourceManager.GetString("CETermsAndConditions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DifferentEnvoyTitle.
        /// </summary>
        internal static string DifferentEnvoyTitle {
            get {
                return ResourceManager.GetString("DifferentEnvoyTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DifferentEnvoy.
        /// </summary>
        internal static string DifferentEnvoy {
            get {
                return ResourceManager.GetString("DifferentEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyNotFound.
        /// </summary>
        internal static string EnvoyNotFound {
            get {
                return ResourceManager.GetString("EnvoyNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyNotFoundTitle.
        /// </summary>
        internal static string EnvoyNotFoundTitle {
            get {
                return ResourceManager.GetString("EnvoyNotFoundTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SettingsButtonText.
        /// </summary>
        internal static string SettingsButtonText {
            get {
                return ResourceManager.GetString("SettingsButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenConnectionIsTurnedOffTitle.
        /// </summary>
        internal static string EnlightenConnectionIsTurnedOffTitle {
            get {
                return ResourceManager.GetString("EnlightenConnectionIsTurnedOffTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LoginRequired.
        /// </summary>
        internal static string LoginRequired {
            get {
                return ResourceManager.GetString("LoginRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LoginRequiredTitle.
        /// </summary>
        internal static string LoginRequiredTitle {
            get {
                return ResourceManager.GetString("LoginRequiredTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Login.
        /// </summary>
        internal static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncFailedTitle.
        /// </summary>
        internal static string AutoSyncFailedTitle {
            get {
                return ResourceManager.GetString("AutoSyncFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncViewIncompleteButton.
        /// </summary>
        internal static string AutoSyncViewIncompleteButton {
            get {
                return ResourceManager.GetString("AutoSyncViewIncompleteButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TryAgainButton.
        /// </summary>
        internal static string TryAgainButton {
            get {
                return ResourceManager.GetString("TryAgainButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncLoginRequired.
        /// </summary>
        internal static string AutoSyncLoginRequired {
            get {
                return ResourceManager.GetString("AutoSyncLoginRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string AutoSyncConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("AutoSyncConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncConnectedViaAPMode.
        /// </summary>
        internal static string AutoSyncConnectedViaAPMode {
            get {
                return ResourceManager.GetString("AutoSyncConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncNotConnectedToInternetNoSettings.
        /// </summary>
        internal static string AutoSyncNotConnectedToInternetNoSettings {
            get {
                return ResourceManager.GetString("AutoSyncNotConnectedToInternetNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncNotConnectedToInternet.
        /// </summary>
        internal static string AutoSyncNotConnectedToInternet {
            get {
                return ResourceManager.GetString("AutoSyncNotConnectedToInternet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncEnlightenConnectionIsTurnedOff.
        /// </summary>
        internal static string AutoSyncEnlightenConnectionIsTurnedOff {
            get {
                return ResourceManager.GetString("AutoSyncEnlightenConnectionIsTurnedOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AutoSyncCannotConnectToEnlighten.
        /// </summary>
        internal static string AutoSyncCannotConnectToEnlighten {
            get {
                return ResourceManager.GetString("AutoSyncCannotConnectToEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a FileDownloadNotConnectedToInternetNoSettings.
        /// </summary>
        internal static string FileDownloadNotConnectedToInternetNoSettings {
            get {
                return ResourceManager.GetString("FileDownloadNotConnectedToInternetNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a FileDownloadNotConnectedToInternet.
        /// </summary>
        internal static string FileDownloadNotConnectedToInternet {
            get {
                return ResourceManager.GetString("FileDownloadNotConnectedToInternet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a VideoStreamingNotConnectedToInternetNoSettings.
        /// </summary>
        internal static string VideoStreamingNotConnectedToInternetNoSettings {
            get {
                return ResourceManager.GetString("VideoStreamingNotConnectedToInternetNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a VideoStreamingNotConnectedToInternet.
        /// </summary>
        internal static string VideoStreamingNotConnectedToInternet {
            get {
                return ResourceManager.GetString("VideoStreamingNotConnectedToInternet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MustHaveAtLeastOneEnvoy.
        /// </summary>
        internal static string MustHaveAtLeastOneEnvoy {
            get {
                return ResourceManager.GetString("MustHaveAtLeastOneEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CESyncWithOldReportData.
        /// </summary>
        internal static string CESyncWithOldReportData {
            get {
                return ResourceManager.GetString("CESyncWithOldReportData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CESyncNeedsReportData.
        /// </summary>
        internal static string CESyncNeedsReportData {
            get {
                return ResourceManager.GetString("CESyncNeedsReportData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CECannotConnect.
        /// </summary>
        internal static string CECannotConnect {
            get {
                return ResourceManager.GetString("CECannotConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotConnectToEnlighten.
        /// </summary>
        internal static string CannotConnectToEnlighten {
            get {
                return ResourceManager.GetString("CannotConnectToEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotConnectToEnlightenWithRetry.
        /// </summary>
        internal static string CannotConnectToEnlightenWithRetry {
            get {
                return ResourceManager.GetString("CannotConnectToEnlightenWithRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UndeletableSNformatSingular.
        /// </summary>
        internal static string UndeletableSNformatSingular {
            get {
                return ResourceManager.GetString("UndeletableSNformatSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UndeletableSNformatPlural.
        /// </summary>
        internal static string UndeletableSNformatPlural {
            get {
                return ResourceManager.GetString("UndeletableSNformatPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ChangedOnDeviceAndEnl.
        /// </summary>
        internal static string ChangedOnDeviceAndEnl {
            get {
                return ResourceManager.GetString("ChangedOnDeviceAndEnl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UnchangedOnDeviceAndDeletedEnl.
        /// </summary>
        internal static string UnchangedOnDeviceAndDeletedEnl {
            get {
                return ResourceManager.GetString("UnchangedOnDeviceAndDeletedEnl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a KeepOurAcbOrEnlighten.
        /// </summary>
        internal static string KeepOurAcbOrEnlighten {
            get {
                return ResourceManager.GetString("KeepOurAcbOrEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AcbChangedOnDeviceAndEnl.
        /// </summary>
        internal static string AcbChangedOnDeviceAndEnl {
            get {
                return ResourceManager.GetString("AcbChangedOnDeviceAndEnl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Duallies.
        /// </summary>
        internal static string Duallies {
            get {
                return ResourceManager.GetString("Duallies", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LogOut.
        /// </summary>
        internal static string LogOut {
            get {
                return ResourceManager.GetString("LogOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LogOut?.
        /// </summary>
        internal static string LogOut_ {
            get {
                return ResourceManager.GetString("LogOut?", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SyncAnyway.
        /// </summary>
        internal static string SyncAnyway {
            get {
                return ResourceManager.GetString("SyncAnyway", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ChangeAnyway.
        /// </summary>
        internal static string ChangeAnyway {
            get {
                return ResourceManager.GetString("ChangeAnyway", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ChangeSystemSize.
        /// </summary>
        internal static string ChangeSystemSize {
            get {
                return ResourceManager.GetString("ChangeSystemSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ArraysOverlapAfterSync.
        /// </summary>
        internal static string ArraysOverlapAfterSync {
            get {
                return ResourceManager.GetString("ArraysOverlapAfterSync", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotFoundErrorSingular.
        /// </summary>
        internal static string NotFoundErrorSingular {
            get {
                return ResourceManager.GetString("NotFoundErrorSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotFoundSingular.
        /// </summary>
        internal static string NotFoundSingular {
            get {
                return ResourceManager.GetString("NotFoundSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotFoundErrorPlural.
        /// </summary>
        internal static string NotFoundErrorPlural {
            get {
                return ResourceManager.GetString("NotFoundErrorPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotFoundPlural.
        /// </summary>
        internal static string NotFoundPlural {
            get {
                return ResourceManager.GetString("NotFoundPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a AuthorizationError.
        /// </summary>
        internal static string AuthorizationError {
            get {
                return ResourceManager.GetString("AuthorizationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UnAuthorizedSingular.
        /// </summary>
        internal static string UnAuthorizedSingular {
            get {
                return ResourceManager.GetString("UnAuthorizedSingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UnAuthorizedPlural.
        /// </summary>
        internal static string UnAuthorizedPlural {
            get {
                return ResourceManager.GetString("UnAuthorizedPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateIncomingArraySerialNumbers.
        /// </summary>
        internal static string DuplicateIncomingArraySerialNumbers {
            get {
                return ResourceManager.GetString("DuplicateIncomingArraySerialNumbers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CancelSync.
        /// </summary>
        internal static string CancelSync {
            get {
                return ResourceManager.GetString("CancelSync", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceOnEnlighten.
        /// </summary>
        internal static string ReplaceOnEnlighten {
            get {
                return ResourceManager.GetString("ReplaceOnEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceOnDevice.
        /// </summary>
        internal static string ReplaceOnDevice {
            get {
                return ResourceManager.GetString("ReplaceOnDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Restore.
        /// </summary>
        internal static string Restore {
            get {
                return ResourceManager.GetString("Restore", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OrangeDotDuplicateEnvoySNFormat.
        /// </summary>
        internal static string OrangeDotDuplicateEnvoySNFormat {
            get {
                return ResourceManager.GetString("OrangeDotDuplicateEnvoySNFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OnSyncMissingEnvoyInArraySingular.
        /// </summary>
        internal static string OnSyncMissingEnvoyInArraySingular {
            get {
                return ResourceManager.GetString("OnSyncMissingEnvoyInArraySingular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OnSyncMissingEnvoyInArrayPlural.
        /// </summary>
        internal static string OnSyncMissingEnvoyInArrayPlural {
            get {
                return ResourceManager.GetString("OnSyncMissingEnvoyInArrayPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Close.
        /// </summary>
        internal static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Edit.
        /// </summary>
        internal static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NewerDataInEnlightenSyncNeeded.
        /// </summary>
        internal static string NewerDataInEnlightenSyncNeeded {
            get {
                return ResourceManager.GetString("NewerDataInEnlightenSyncNeeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ShortSyncName.
        /// </summary>
        internal static string ShortSyncName {
            get {
                return ResourceManager.GetString("ShortSyncName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateSNformat.
        /// </summary>
        internal static string DuplicateSNformat {
            get {
                return ResourceManager.GetString("DuplicateSNformat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateSNformats.
        /// </summary>
        internal static string DuplicateSNformats {
            get {
                return ResourceManager.GetString("DuplicateSNformats", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DuplicateEnvoySNFormat.
        /// </summary>
        internal static string DuplicateEnvoySNFormat {
            get {
                return ResourceManager.GetString("DuplicateEnvoySNFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdateDelete.
        /// </summary>
        internal static string EnvoySoftwareUpdateDelete {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdateDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdateDeletedTitle.
        /// </summary>
        internal static string EnvoySoftwareUpdateDeletedTitle {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdateDeletedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdateDeletedAuto.
        /// </summary>
        internal static string EnvoySoftwareUpdateDeletedAuto {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdateDeletedAuto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdateDeletedManual.
        /// </summary>
        internal static string EnvoySoftwareUpdateDeletedManual {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdateDeletedManual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ResourcesButton.
        /// </summary>
        internal static string ResourcesButton {
            get {
                return ResourceManager.GetString("ResourcesButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyGridProfilesDelete.
        /// </summary>
        internal static string EnvoyGridProfilesDelete {
            get {
                return ResourceManager.GetString("EnvoyGridProfilesDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyGridProfilesDeletedTitle.
        /// </summary>
        internal static string EnvoyGridProfilesDeletedTitle {
            get {
                return ResourceManager.GetString("EnvoyGridProfilesDeletedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UnmodifiedSystemsDelete.
        /// </summary>
        internal static string UnmodifiedSystemsDelete {
            get {
                return ResourceManager.GetString("UnmodifiedSystemsDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyGridProfilesDeletedAuto.
        /// </summary>
        internal static string EnvoyGridProfilesDeletedAuto {
            get {
                return ResourceManager.GetString("EnvoyGridProfilesDeletedAuto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyGridProfilesDeletedManual.
        /// </summary>
        internal static string EnvoyGridProfilesDeletedManual {
            get {
                return ResourceManager.GetString("EnvoyGridProfilesDeletedManual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyResourcesAvailableTitle.
        /// </summary>
        internal static string EnvoyResourcesAvailableTitle {
            get {
                return ResourceManager.GetString("EnvoyResourcesAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyResourcesAvailable.
        /// </summary>
        internal static string EnvoyResourcesAvailable {
            get {
                return ResourceManager.GetString("EnvoyResourcesAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a GetResourcesButton.
        /// </summary>
        internal static string GetResourcesButton {
            get {
                return ResourceManager.GetString("GetResourcesButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotNowButton.
        /// </summary>
        internal static string NotNowButton {
            get {
                return ResourceManager.GetString("NotNowButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdate.
        /// </summary>
        internal static string EnvoySoftwareUpdate {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyCannotBeUsedForBackbone.
        /// </summary>
        internal static string EnvoyCannotBeUsedForBackbone {
            get {
                return ResourceManager.GetString("EnvoyCannotBeUsedForBackbone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyIsNewerThanToolkit.
        /// </summary>
        internal static string EnvoyIsNewerThanToolkit {
            get {
                return ResourceManager.GetString("EnvoyIsNewerThanToolkit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileBackboneError.
        /// </summary>
        internal static string EnvoyMobileBackboneError {
            get {
                return ResourceManager.GetString("EnvoyMobileBackboneError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyMobileBackboneTimeout.
        /// </summary>
        internal static string EnvoyMobileBackboneTimeout {
            get {
                return ResourceManager.GetString("EnvoyMobileBackboneTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidSNformat.
        /// </summary>
        internal static string InvalidSNformat {
            get {
                return ResourceManager.GetString("InvalidSNformat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidSNformats.
        /// </summary>
        internal static string InvalidSNformats {
            get {
                return ResourceManager.GetString("InvalidSNformats", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidEnvoySN.
        /// </summary>
        internal static string InvalidEnvoySN {
            get {
                return ResourceManager.GetString("InvalidEnvoySN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidOldEnvoySwapSN.
        /// </summary>
        internal static string InvalidOldEnvoySwapSN {
            get {
                return ResourceManager.GetString("InvalidOldEnvoySwapSN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidNewEnvoySwapSN.
        /// </summary>
        internal static string InvalidNewEnvoySwapSN {
            get {
                return ResourceManager.GetString("InvalidNewEnvoySwapSN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a InvalidEnvoySwapSNs.
        /// </summary>
        internal static string InvalidEnvoySwapSNs {
            get {
                return ResourceManager.GetString("InvalidEnvoySwapSNs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MatchingEnvoySwapSNs.
        /// </summary>
        internal static string MatchingEnvoySwapSNs {
            get {
                return ResourceManager.GetString("MatchingEnvoySwapSNs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceEnvoyFinalWarningTitle.
        /// </summary>
        internal static string ReplaceEnvoyFinalWarningTitle {
            get {
                return ResourceManager.GetString("ReplaceEnvoyFinalWarningTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceEnvoyFinalWarning.
        /// </summary>
        internal static string ReplaceEnvoyFinalWarning {
            get {
                return ResourceManager.GetString("ReplaceEnvoyFinalWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmButton.
        /// </summary>
        internal static string ConfirmButton {
            get {
                return ResourceManager.GetString("ConfirmButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SyncFailed.
        /// </summary>
        internal static string SyncFailed {
            get {
                return ResourceManager.GetString("SyncFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Unprocessable.
        /// </summary>
        internal static string Unprocessable {
            get {
                return ResourceManager.GetString("Unprocessable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScannerNotConnected.
        /// </summary>
        internal static string ScannerNotConnected {
            get {
                return ResourceManager.GetString("ScannerNotConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScannerRequired.
        /// </summary>
        internal static string ScannerRequired {
            get {
                return ResourceManager.GetString("ScannerRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ScannerIsRequred.
        /// </summary>
        internal static string ScannerIsRequred {
            get {
                return ResourceManager.GetString("ScannerIsRequred", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBeforeScanning.
        /// </summary>
        internal static string DeleteBeforeScanning {
            get {
                return ResourceManager.GetString("DeleteBeforeScanning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MustUseScanner.
        /// </summary>
        internal static string MustUseScanner {
            get {
                return ResourceManager.GetString("MustUseScanner", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadTitle.
        /// </summary>
        internal static string CannotDownloadTitle {
            get {
                return ResourceManager.GetString("CannotDownloadTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ProblemGettingDataFromEnlighten.
        /// </summary>
        internal static string ProblemGettingDataFromEnlighten {
            get {
                return ResourceManager.GetString("ProblemGettingDataFromEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadSoftware.
        /// </summary>
        internal static string CannotDownloadSoftware {
            get {
                return ResourceManager.GetString("CannotDownloadSoftware", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadSoftwareNoSettings.
        /// </summary>
        internal static string CannotDownloadSoftwareNoSettings {
            get {
                return ResourceManager.GetString("CannotDownloadSoftwareNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadHelp.
        /// </summary>
        internal static string CannotDownloadHelp {
            get {
                return ResourceManager.GetString("CannotDownloadHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadHelpNoSettings.
        /// </summary>
        internal static string CannotDownloadHelpNoSettings {
            get {
                return ResourceManager.GetString("CannotDownloadHelpNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadProfiles.
        /// </summary>
        internal static string CannotDownloadProfiles {
            get {
                return ResourceManager.GetString("CannotDownloadProfiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CannotDownloadProfilesNoSettings.
        /// </summary>
        internal static string CannotDownloadProfilesNoSettings {
            get {
                return ResourceManager.GetString("CannotDownloadProfilesNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoProfilesAvailableTitle.
        /// </summary>
        internal static string NoProfilesAvailableTitle {
            get {
                return ResourceManager.GetString("NoProfilesAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoProfilesAvailable.
        /// </summary>
        internal static string NoProfilesAvailable {
            get {
                return ResourceManager.GetString("NoProfilesAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ErrorDuringProfileDownload.
        /// </summary>
        internal static string ErrorDuringProfileDownload {
            get {
                return ResourceManager.GetString("ErrorDuringProfileDownload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySoftwareUpdateSomethingWentWrong.
        /// </summary>
        internal static string EnvoySoftwareUpdateSomethingWentWrong {
            get {
                return ResourceManager.GetString("EnvoySoftwareUpdateSomethingWentWrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SomethingWentWrong.
        /// </summary>
        internal static string SomethingWentWrong {
            get {
                return ResourceManager.GetString("SomethingWentWrong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateAvailable.
        /// </summary>
        internal static string EnvoyUpdateAvailable {
            get {
                return ResourceManager.GetString("EnvoyUpdateAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateRequired.
        /// </summary>
        internal static string EnvoyUpdateRequired {
            get {
                return ResourceManager.GetString("EnvoyUpdateRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateDownloadAvailable.
        /// </summary>
        internal static string EnvoyUpdateDownloadAvailable {
            get {
                return ResourceManager.GetString("EnvoyUpdateDownloadAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateDownloadInstructions.
        /// </summary>
        internal static string EnvoyUpdateDownloadInstructions {
            get {
                return ResourceManager.GetString("EnvoyUpdateDownloadInstructions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateDownloadRequired.
        /// </summary>
        internal static string EnvoyUpdateDownloadRequired {
            get {
                return ResourceManager.GetString("EnvoyUpdateDownloadRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateAvailableTitle.
        /// </summary>
        internal static string EnvoyUpdateAvailableTitle {
            get {
                return ResourceManager.GetString("EnvoyUpdateAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NotNow.
        /// </summary>
        internal static string NotNow {
            get {
                return ResourceManager.GetString("NotNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a GetUpdate.
        /// </summary>
        internal static string GetUpdate {
            get {
                return ResourceManager.GetString("GetUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateCellularCheck.
        /// </summary>
        internal static string EnvoyUpdateCellularCheck {
            get {
                return ResourceManager.GetString("EnvoyUpdateCellularCheck", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DownloadOverCellularButton.
        /// </summary>
        internal static string DownloadOverCellularButton {
            get {
                return ResourceManager.GetString("DownloadOverCellularButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoySwDownloadOverCellular.
        /// </summary>
        internal static string EnvoySwDownloadOverCellular {
            get {
                return ResourceManager.GetString("EnvoySwDownloadOverCellular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenConnection.
        /// </summary>
        internal static string EnlightenConnection {
            get {
                return ResourceManager.GetString("EnlightenConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Cellular.
        /// </summary>
        internal static string Cellular {
            get {
                return ResourceManager.GetString("Cellular", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a Broadband.
        /// </summary>
        internal static string Broadband {
            get {
                return ResourceManager.GetString("Broadband", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectFailed.
        /// </summary>
        internal static string ConnectFailed {
            get {
                return ResourceManager.GetString("ConnectFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectFailedTitle.
        /// </summary>
        internal static string ConnectFailedTitle {
            get {
                return ResourceManager.GetString("ConnectFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateSuccessful.
        /// </summary>
        internal static string UpdateSuccessful {
            get {
                return ResourceManager.GetString("UpdateSuccessful", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateSuccessfulTitle.
        /// </summary>
        internal static string UpdateSuccessfulTitle {
            get {
                return ResourceManager.GetString("UpdateSuccessfulTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateFailed.
        /// </summary>
        internal static string UpdateFailed {
            get {
                return ResourceManager.GetString("UpdateFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateFailedTitle.
        /// </summary>
        internal static string UpdateFailedTitle {
            get {
                return ResourceManager.GetString("UpdateFailedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a UpdateErrorTitle.
        /// </summary>
        internal static string UpdateErrorTitle {
            get {
                return ResourceManager.GetString("UpdateErrorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CancelUpdate.
        /// </summary>
        internal static string CancelUpdate {
            get {
                return ResourceManager.GetString("CancelUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CancelUpdateTitle.
        /// </summary>
        internal static string CancelUpdateTitle {
            get {
                return ResourceManager.GetString("CancelUpdateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CancelUpdateButton.
        /// </summary>
        internal static string CancelUpdateButton {
            get {
                return ResourceManager.GetString("CancelUpdateButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DoNotCanceButton.
        /// </summary>
        internal static string DoNotCanceButton {
            get {
                return ResourceManager.GetString("DoNotCanceButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateTimeout.
        /// </summary>
        internal static string EnvoyUpdateTimeout {
            get {
                return ResourceManager.GetString("EnvoyUpdateTimeout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateDownloadingTitle.
        /// </summary>
        internal static string EnvoyUpdateDownloadingTitle {
            get {
                return ResourceManager.GetString("EnvoyUpdateDownloadingTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateDownloading.
        /// </summary>
        internal static string EnvoyUpdateDownloading {
            get {
                return ResourceManager.GetString("EnvoyUpdateDownloading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateRequiredButDownloading.
        /// </summary>
        internal static string EnvoyUpdateRequiredButDownloading {
            get {
                return ResourceManager.GetString("EnvoyUpdateRequiredButDownloading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a GoBack.
        /// </summary>
        internal static string GoBack {
            get {
                return ResourceManager.GetString("GoBack", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectNow.
        /// </summary>
        internal static string ConnectNow {
            get {
                return ResourceManager.GetString("ConnectNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpdateUpgrading.
        /// </summary>
        internal static string EnvoyUpdateUpgrading {
            get {
                return ResourceManager.GetString("EnvoyUpdateUpgrading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TestAlertCancel.
        /// </summary>
        internal static string TestAlertCancel {
            get {
                return ResourceManager.GetString("TestAlertCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TestAlertNoCancel.
        /// </summary>
        internal static string TestAlertNoCancel {
            get {
                return ResourceManager.GetString("TestAlertNoCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TestAlert1.
        /// </summary>
        internal static string TestAlert1 {
            get {
                return ResourceManager.GetString("TestAlert1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TestAlert2.
        /// </summary>
        internal static string TestAlert2 {
            get {
                return ResourceManager.GetString("TestAlert2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TestAlert3.
        /// </summary>
        internal static string TestAlert3 {
            get {
                return ResourceManager.GetString("TestAlert3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpgradeSsidChanged.
        /// </summary>
        internal static string EnvoyUpgradeSsidChanged {
            get {
                return ResourceManager.GetString("EnvoyUpgradeSsidChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpgradeSsidChangedButConnectedOther.
        /// </summary>
        internal static string EnvoyUpgradeSsidChangedButConnectedOther {
            get {
                return ResourceManager.GetString("EnvoyUpgradeSsidChangedButConnectedOther", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyUpgradeEnvoyDisconnect.
        /// </summary>
        internal static string EnvoyUpgradeEnvoyDisconnect {
            get {
                return ResourceManager.GetString("EnvoyUpgradeEnvoyDisconnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteMicroinverter.
        /// </summary>
        internal static string DeleteMicroinverter {
            get {
                return ResourceManager.GetString("DeleteMicroinverter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteMicroinverterQuestion.
        /// </summary>
        internal static string DeleteMicroinverterQuestion {
            get {
                return ResourceManager.GetString("DeleteMicroinverterQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBatteryTitle.
        /// </summary>
        internal static string DeleteBatteryTitle {
            get {
                return ResourceManager.GetString("DeleteBatteryTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBatteryQuestion.
        /// </summary>
        internal static string DeleteBatteryQuestion {
            get {
                return ResourceManager.GetString("DeleteBatteryQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteModule.
        /// </summary>
        internal static string DeleteModule {
            get {
                return ResourceManager.GetString("DeleteModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteModuleQuestion.
        /// </summary>
        internal static string DeleteModuleQuestion {
            get {
                return ResourceManager.GetString("DeleteModuleQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmDelete.
        /// </summary>
        internal static string ConfirmDelete {
            get {
                return ResourceManager.GetString("ConfirmDelete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmDeleteQuestionBattery.
        /// </summary>
        internal static string ConfirmDeleteQuestionBattery {
            get {
                return ResourceManager.GetString("ConfirmDeleteQuestionBattery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBatterySerialOnly.
        /// </summary>
        internal static string DeleteBatterySerialOnly {
            get {
                return ResourceManager.GetString("DeleteBatterySerialOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBatteryAndSerial.
        /// </summary>
        internal static string DeleteBatteryAndSerial {
            get {
                return ResourceManager.GetString("DeleteBatteryAndSerial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmDeleteQuestion.
        /// </summary>
        internal static string ConfirmDeleteQuestion {
            get {
                return ResourceManager.GetString("ConfirmDeleteQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteMicroinverterOnly.
        /// </summary>
        internal static string DeleteMicroinverterOnly {
            get {
                return ResourceManager.GetString("DeleteMicroinverterOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteModuleAndMicroinverter.
        /// </summary>
        internal static string DeleteModuleAndMicroinverter {
            get {
                return ResourceManager.GetString("DeleteModuleAndMicroinverter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteNotAllowedTitle.
        /// </summary>
        internal static string DeleteNotAllowedTitle {
            get {
                return ResourceManager.GetString("DeleteNotAllowedTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MicroinverterDeleteBlockedByRma.
        /// </summary>
        internal static string MicroinverterDeleteBlockedByRma {
            get {
                return ResourceManager.GetString("MicroinverterDeleteBlockedByRma", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmReplace.
        /// </summary>
        internal static string ConfirmReplace {
            get {
                return ResourceManager.GetString("ConfirmReplace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConfirmReplaceQuestion.
        /// </summary>
        internal static string ConfirmReplaceQuestion {
            get {
                return ResourceManager.GetString("ConfirmReplaceQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceMicroinverter.
        /// </summary>
        internal static string ReplaceMicroinverter {
            get {
                return ResourceManager.GetString("ReplaceMicroinverter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplacePVModule.
        /// </summary>
        internal static string ReplacePVModule {
            get {
                return ResourceManager.GetString("ReplacePVModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplaceMicroinverterAndPVModule.
        /// </summary>
        internal static string ReplaceMicroinverterAndPVModule {
            get {
                return ResourceManager.GetString("ReplaceMicroinverterAndPVModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ReplacementAlreadyScanned.
        /// </summary>
        internal static string ReplacementAlreadyScanned {
            get {
                return ResourceManager.GetString("ReplacementAlreadyScanned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ChangeButton.
        /// </summary>
        internal static string ChangeButton {
            get {
                return ResourceManager.GetString("ChangeButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerFieldsMissing.
        /// </summary>
        internal static string OwnerFieldsMissing {
            get {
                return ResourceManager.GetString("OwnerFieldsMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerEmailAddressInvalid.
        /// </summary>
        internal static string OwnerEmailAddressInvalid {
            get {
                return ResourceManager.GetString("OwnerEmailAddressInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerFirstNameTooLong.
        /// </summary>
        internal static string OwnerFirstNameTooLong {
            get {
                return ResourceManager.GetString("OwnerFirstNameTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerLastNameTooLong.
        /// </summary>
        internal static string OwnerLastNameTooLong {
            get {
                return ResourceManager.GetString("OwnerLastNameTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerEmailAddressTooLong.
        /// </summary>
        internal static string OwnerEmailAddressTooLong {
            get {
                return ResourceManager.GetString("OwnerEmailAddressTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a OwnerPhoneTooLong.
        /// </summary>
        internal static string OwnerPhoneTooLong {
            get {
                return ResourceManager.GetString("OwnerPhoneTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostFieldsMissing.
        /// </summary>
        internal static string HostFieldsMissing {
            get {
                return ResourceManager.GetString("HostFieldsMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostEmailAddressInvalid.
        /// </summary>
        internal static string HostEmailAddressInvalid {
            get {
                return ResourceManager.GetString("HostEmailAddressInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostFirstNameTooLong.
        /// </summary>
        internal static string HostFirstNameTooLong {
            get {
                return ResourceManager.GetString("HostFirstNameTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostLastNameTooLong.
        /// </summary>
        internal static string HostLastNameTooLong {
            get {
                return ResourceManager.GetString("HostLastNameTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostEmailAddressTooLong.
        /// </summary>
        internal static string HostEmailAddressTooLong {
            get {
                return ResourceManager.GetString("HostEmailAddressTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HostPhoneTooLong.
        /// </summary>
        internal static string HostPhoneTooLong {
            get {
                return ResourceManager.GetString("HostPhoneTooLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchResultToLong.
        /// </summary>
        internal static string SearchResultToLong {
            get {
                return ResourceManager.GetString("SearchResultToLong", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchResultsToLongTitle.
        /// </summary>
        internal static string SearchResultsToLongTitle {
            get {
                return ResourceManager.GetString("SearchResultsToLongTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenError.
        /// </summary>
        internal static string SearchEnlightenError {
            get {
                return ResourceManager.GetString("SearchEnlightenError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenEnlightenConnectionIsTurnedOff.
        /// </summary>
        internal static string SearchEnlightenEnlightenConnectionIsTurnedOff {
            get {
                return ResourceManager.GetString("SearchEnlightenEnlightenConnectionIsTurnedOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenConnectedViaAPMode.
        /// </summary>
        internal static string SearchEnlightenConnectedViaAPMode {
            get {
                return ResourceManager.GetString("SearchEnlightenConnectedViaAPMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenConnectedViaAPModeNoSettings.
        /// </summary>
        internal static string SearchEnlightenConnectedViaAPModeNoSettings {
            get {
                return ResourceManager.GetString("SearchEnlightenConnectedViaAPModeNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenLoginRequired.
        /// </summary>
        internal static string SearchEnlightenLoginRequired {
            get {
                return ResourceManager.GetString("SearchEnlightenLoginRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenNotConnectedToInternetNoSettings.
        /// </summary>
        internal static string SearchEnlightenNotConnectedToInternetNoSettings {
            get {
                return ResourceManager.GetString("SearchEnlightenNotConnectedToInternetNoSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenNotConnectedToInternet.
        /// </summary>
        internal static string SearchEnlightenNotConnectedToInternet {
            get {
                return ResourceManager.GetString("SearchEnlightenNotConnectedToInternet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlightenCannotConnectToEnlightenWithRetry.
        /// </summary>
        internal static string SearchEnlightenCannotConnectToEnlightenWithRetry {
            get {
                return ResourceManager.GetString("SearchEnlightenCannotConnectToEnlightenWithRetry", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyConnectBackboneServerInstead.
        /// </summary>
        internal static string EnvoyConnectBackboneServerInstead {
            get {
                return ResourceManager.GetString("EnvoyConnectBackboneServerInstead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectRealEnvoy.
        /// </summary>
        internal static string ConnectRealEnvoy {
            get {
                return ResourceManager.GetString("ConnectRealEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ConnectFakeEnvoy.
        /// </summary>
        internal static string ConnectFakeEnvoy {
            get {
                return ResourceManager.GetString("ConnectFakeEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyHelpUnavailableTitle.
        /// </summary>
        internal static string EnvoyHelpUnavailableTitle {
            get {
                return ResourceManager.GetString("EnvoyHelpUnavailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyHelpUnavailable.
        /// </summary>
        internal static string EnvoyHelpUnavailable {
            get {
                return ResourceManager.GetString("EnvoyHelpUnavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyHelpDownloadTitle.
        /// </summary>
        internal static string EnvoyHelpDownloadTitle {
            get {
                return ResourceManager.GetString("EnvoyHelpDownloadTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyHelpDownload.
        /// </summary>
        internal static string EnvoyHelpDownload {
            get {
                return ResourceManager.GetString("EnvoyHelpDownload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LoggedOutEnlightenConnection.
        /// </summary>
        internal static string LoggedOutEnlightenConnection {
            get {
                return ResourceManager.GetString("LoggedOutEnlightenConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LoggedOutTitle.
        /// </summary>
        internal static string LoggedOutTitle {
            get {
                return ResourceManager.GetString("LoggedOutTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a LoggedOutEnvoyDownload.
        /// </summary>
        internal static string LoggedOutEnvoyDownload {
            get {
                return ResourceManager.GetString("LoggedOutEnvoyDownload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a ChooseSystems.
        /// </summary>
        internal static string ChooseSystems {
            get {
                return ResourceManager.GetString("ChooseSystems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a GetInProgress.
        /// </summary>
        internal static string GetInProgress {
            get {
                return ResourceManager.GetString("GetInProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SearchEnlighten.
        /// </summary>
        internal static string SearchEnlighten {
            get {
                return ResourceManager.GetString("SearchEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoSystems.
        /// </summary>
        internal static string NoSystems {
            get {
                return ResourceManager.GetString("NoSystems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a CreateNewSystem.
        /// </summary>
        internal static string CreateNewSystem {
            get {
                return ResourceManager.GetString("CreateNewSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SelectSystemOwner.
        /// </summary>
        internal static string SelectSystemOwner {
            get {
                return ResourceManager.GetString("SelectSystemOwner", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemOwnerCustomerLabel.
        /// </summary>
        internal static string SystemOwnerCustomerLabel {
            get {
                return ResourceManager.GetString("SystemOwnerCustomerLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SystemOwnerThirdPartyLabel.
        /// </summary>
        internal static string SystemOwnerThirdPartyLabel {
            get {
                return ResourceManager.GetString("SystemOwnerThirdPartyLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a SelectScanner.
        /// </summary>
        internal static string SelectScanner {
            get {
                return ResourceManager.GetString("SelectScanner", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MaxExpectedPcus.
        /// </summary>
        internal static string MaxExpectedPcus {
            get {
                return ResourceManager.GetString("MaxExpectedPcus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MaxExpectedPcusPlural.
        /// </summary>
        internal static string MaxExpectedPcusPlural {
            get {
                return ResourceManager.GetString("MaxExpectedPcusPlural", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MaxExpectedPcusTitle.
        /// </summary>
        internal static string MaxExpectedPcusTitle {
            get {
                return ResourceManager.GetString("MaxExpectedPcusTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteBattery.
        /// </summary>
        internal static string DeleteBattery {
            get {
                return ResourceManager.GetString("DeleteBattery", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PreconnectScanTitleMicrosOnly.
        /// </summary>
        internal static string PreconnectScanTitleMicrosOnly {
            get {
                return ResourceManager.GetString("PreconnectScanTitleMicrosOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PreconnectScanTitleMicrosAndBatteries.
        /// </summary>
        internal static string PreconnectScanTitleMicrosAndBatteries {
            get {
                return ResourceManager.GetString("PreconnectScanTitleMicrosAndBatteries", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PreconnectScanMicrosOnly.
        /// </summary>
        internal static string PreconnectScanMicrosOnly {
            get {
                return ResourceManager.GetString("PreconnectScanMicrosOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a PreconnectScanMicrosAndBatteries.
        /// </summary>
        internal static string PreconnectScanMicrosAndBatteries {
            get {
                return ResourceManager.GetString("PreconnectScanMicrosAndBatteries", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a YesScanSerialNumbersFirst.
        /// </summary>
        internal static string YesScanSerialNumbersFirst {
            get {
                return ResourceManager.GetString("YesScanSerialNumbersFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NoConnectNow.
        /// </summary>
        internal static string NoConnectNow {
            get {
                return ResourceManager.GetString("NoConnectNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteInverter.
        /// </summary>
        internal static string DeleteInverter {
            get {
                return ResourceManager.GetString("DeleteInverter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DeleteInverterTitle.
        /// </summary>
        internal static string DeleteInverterTitle {
            get {
                return ResourceManager.GetString("DeleteInverterTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MaxInvertersScannedPerEnvoy.
        /// </summary>
        internal static string MaxInvertersScannedPerEnvoy {
            get {
                return ResourceManager.GetString("MaxInvertersScannedPerEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a MaxBatteriesScannedPerEnvoy.
        /// </summary>
        internal static string MaxBatteriesScannedPerEnvoy {
            get {
                return ResourceManager.GetString("MaxBatteriesScannedPerEnvoy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DatabaseRegressionTitle.
        /// </summary>
        internal static string DatabaseRegressionTitle {
            get {
                return ResourceManager.GetString("DatabaseRegressionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DatabaseRegression.
        /// </summary>
        internal static string DatabaseRegression {
            get {
                return ResourceManager.GetString("DatabaseRegression", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HelpUnavailableTitle.
        /// </summary>
        internal static string HelpUnavailableTitle {
            get {
                return ResourceManager.GetString("HelpUnavailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a HelpUnavailable.
        /// </summary>
        internal static string HelpUnavailable {
            get {
                return ResourceManager.GetString("HelpUnavailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a RequiresInternetConnection.
        /// </summary>
        internal static string RequiresInternetConnection {
            get {
                return ResourceManager.GetString("RequiresInternetConnection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a TroubleConnectingToHelp.
        /// </summary>
        internal static string TroubleConnectingToHelp {
            get {
                return ResourceManager.GetString("TroubleConnectingToHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenPageNotAvailableTitle.
        /// </summary>
        internal static string EnlightenPageNotAvailableTitle {
            get {
                return ResourceManager.GetString("EnlightenPageNotAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnlightenPageNotAvailable.
        /// </summary>
        internal static string EnlightenPageNotAvailable {
            get {
                return ResourceManager.GetString("EnlightenPageNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyNotAssociatedWithSystem.
        /// </summary>
        internal static string EnvoyNotAssociatedWithSystem {
            get {
                return ResourceManager.GetString("EnvoyNotAssociatedWithSystem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyNotAvailableTitle.
        /// </summary>
        internal static string EnvoyNotAvailableTitle {
            get {
                return ResourceManager.GetString("EnvoyNotAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a EnvoyNotAvailableInEnlighten.
        /// </summary>
        internal static string EnvoyNotAvailableInEnlighten {
            get {
                return ResourceManager.GetString("EnvoyNotAvailableInEnlighten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DownloadITK3AppBanner.
        /// </summary>
        internal static string DownloadITK3AppBanner {
            get {
                return ResourceManager.GetString("DownloadITK3AppBanner", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a NewVersionAvailableTitle.
        /// </summary>
        internal static string NewVersionAvailableTitle {
            get {
                return ResourceManager.GetString("NewVersionAvailableTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DownloadNow.
        /// </summary>
        internal static string DownloadNow {
            get {
                return ResourceManager.GetString("DownloadNow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cerca una stringa localizzata simile a DownloadLater.
        /// </summary>
        internal static string DownloadLater {
            get {
                return ResourceManager.GetString("DownloadLater", resourceCulture);
            }
        }
    }
}
