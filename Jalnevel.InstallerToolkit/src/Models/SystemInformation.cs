/*
 * Bundles one system with its envoys and arrays so they travel together.
 */
using System.Collections.Generic;

namespace Jalnevel.InstallerToolkit.Models
{
    public class SystemInformation
    {
        public JalnevelSystem System { get; set; }
        public List<JalnevelEnvoy> Envoys { get; set; }
        public List<JalnevelArray> Arrays { get; set; }
    }
}
