using System;

namespace Jalnevel.InstallerToolkit
{
    public static class Constants
    {
        /// <summary>
        /// DateTime ticks (100 ns) per millisecond.
        /// </summary>
        public const long FACTOR_100NS_TO_MS = TimeSpan.TicksPerMillisecond;
    }
}
