namespace Jalnevel.InstallerToolkit.Localization
{
    /// <summary>
    /// Which resource table a lookup reads: General reads Strings, every other value reads AllAlerts.
    /// </summary>
    public enum LocalizationType
    {
        General,
        ToolkitInstaller
    }

    /// <summary>
    /// Implemented per platform; gives the device's culture name, such as "en-US".
    /// </summary>
    public interface ICultureService
    {
        string GetCurrentCulture();
    }
}
