namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The answer an alert reports: 0 for its cancel button, 1, 2 and 3 for its buttons 1-3
    /// (the platform AlertService). CustomAlertButton and QuestionDisplayResponse name the same
    /// answers.
    /// </summary>
    public enum TOOLKIT_ALERT_RESULT
    {
        RESPONSE_INDEX_CANCEL = 0,
        RESPONSE_INDEX_OK = 1,
        // The third button shown, after cancel and OK: button 2, the last one every platform
        // reports.
        RESPONSE_INDEX_OK_THIRD_BUTTON = 2
    }
}
