namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// One file of a ListBucketResult: its path in the bucket, size in bytes and ETag.
    /// </summary>
    public class Contents
    {
        public string Key { get; set; }
        public int Size { get; set; }
        public string ETag { get; set; }
    }
}
