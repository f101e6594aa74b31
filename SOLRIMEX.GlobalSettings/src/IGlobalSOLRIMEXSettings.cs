/*
 * Contract for settings that expose a read-write environment name, role list and server URL.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.GlobalSettings {
    public interface IGlobalSOLRIMEXSettings {
        string Environment { get; set; }
        List<string> Roles { get; set; }

        string ServerURL { get; set; }
    }
}
