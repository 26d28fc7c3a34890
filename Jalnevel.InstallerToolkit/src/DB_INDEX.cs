namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Database values: UNDEFINED is the id of a row not yet stored (EnvoyId, SystemId 0), and
    /// STATUS_PROVISIONED the Admin_State of a verified inverter.
    /// </summary>
    public enum DB_INDEX
    {
        UNDEFINED = 0,
        STATUS_PROVISIONED = 2
    }
}
