/*
 * Hands out envoy records from a fixed list when the configuration enables fake discovery.
 * initialize must run first to fill the list; each getFakeEnvoy call then takes the next entry,
 * preferring its database record, until none remain.
 */
using System.Collections.Generic;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit {
    public class FakeBonjour {
        private List<JalnevelEnvoy> fakeEnvoys;

        /// <summary>
        /// When fake discovery is off the list stays null, so getFakeEnvoy returns null.
        /// </summary>
        public void initialize() {
            if (Configuration.Instance.UseFakeBonjour()) {
                fakeEnvoys = new List<JalnevelEnvoy>() {
                    new JalnevelEnvoy() {Serial_Number = "991406019572", IP_Address = "10.50.61.53"},
                    new JalnevelEnvoy() {Serial_Number = "991335037391", IP_Address = "10.50.61.23"},
                    new JalnevelEnvoy() {Serial_Number = "991335037507", IP_Address = "10.50.60.103"},
                    new JalnevelEnvoy() {Serial_Number = "991112607285", IP_Address = "10.50.60.193"},
                    new JalnevelEnvoy() {Serial_Number = "991446059583", IP_Address = "10.50.60.148"}
                };
            }
        }

        public JalnevelEnvoy getFakeEnvoy() {

            if (Configuration.Instance.UseFakeBonjour()) {
                //override with a fake one
                if (fakeEnvoys != null && fakeEnvoys.Count > 0) {
                    var envoy = fakeEnvoys[0];
                    // Removing the entry hands each listed envoy out once; after five calls the
                    // list is empty and null comes back.
                    fakeEnvoys.RemoveAt(0);
                    var model = Configuration.Instance.JalnevelDatabase.GetEnvoyBySerialNumber(envoy.Serial_Number);
                    // With a nonzero EnvoyId the database record is returned, taking the listed IP
                    // only if its own is blank; otherwise the listed entry itself is returned.
                    if (model.EnvoyId != 0) {
                        if (string.IsNullOrEmpty(model.IP_Address)) {
                            model.IP_Address = envoy.IP_Address;
                        }
                        return model;
                    }
                    return envoy;
                }
                return null;
            }

            return null;
        }
    }
}
