namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Answers of a yes/no alert as ints, to compare with DisplayAlertWithIdAsync's result; the
    /// values are those of TOOLKIT_ALERT_RESULT.
    /// </summary>
    public static class QuestionDisplayResponse
    {
        public const int Yes = (int)TOOLKIT_ALERT_RESULT.RESPONSE_INDEX_OK;
    }
}
