using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    [XmlRoot(ElementName = "storageMarketRegions")]
    public class StorageMarketRegions
    {
        [XmlElement(ElementName = "region")]
        public List<string> Region { get; set; }
    }
}
