namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Bounds of an array's module positions as the cloud service sends them.
    /// </summary>
    public class EnlightenArrayExtents
    {
        public int x_min { get; set; }
        public int x_max { get; set; }
        public int y_min { get; set; }
        public int y_max { get; set; }
    }
}
