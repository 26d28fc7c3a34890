using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The S3 bucket listing of the video folder; one Contents per file.
    /// </summary>
    [XmlRoot(ElementName = "ListBucketResult", Namespace = "http://s3.amazonaws.com/doc/2006-03-01/")]
    public class ListBucketResult
    {
        [XmlElement(ElementName = "Contents")]
        public List<Contents> Contents { get; set; }
    }
}
