using System.Collections.Generic;
using System.Xml.Serialization;

namespace Jalnevel.InstallerToolkit
{
    [XmlRoot(ElementName = "videoIds")]
    public class VideoIds
    {
        [XmlElement(ElementName = "id")]
        public List<string> Id { get; set; }
    }
}
