/*
 * Plain settings object implementing IGlobalSOLRIMEXSettings, holding the environment name, roles
 * and server URL.
 */
using System.Collections.Generic;

namespace SOLRIMEX.GlobalSettings {
    public class GlobalSOLRIMEXSettings : IGlobalSOLRIMEXSettings {
        public string Environment { get; set; }
        public List<string> Roles { get; set; }

        public string ServerURL { get; set; }

        public GlobalSOLRIMEXSettings() {
            // Roles starts as an empty list rather than null, though its public setter can still
            // replace it.
            Roles = new List<string>();
        }
    }
}
