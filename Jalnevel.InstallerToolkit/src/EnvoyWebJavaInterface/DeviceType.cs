namespace EnvoyWebJavaInterface
{
    /// <summary>
    /// Unknown is first, so an unset or default DeviceType reads as Unknown.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,
        /// <summary>
        /// S Series Inverter
        /// </summary>
        SSeriesInverter,
        MSeriesInverter,
        ACBattery,
        NSR,
    }
}
