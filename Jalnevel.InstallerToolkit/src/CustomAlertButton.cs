namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Alert answers by button role; the values are those of TOOLKIT_ALERT_RESULT.
    /// </summary>
    public enum CustomAlertButton
    {
        POSITIVE_BUTTON = (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK
    }
}
