using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// The bundleFile element of a help manifest language entry.
    /// </summary>
    public class BundleFile
    {
        [XmlElement("filename")]
        public string filename { get; set; }

        [XmlElement("version")]
        public string version { get; set; }
    }
}
