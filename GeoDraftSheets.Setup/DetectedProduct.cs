/*
 * A mutable data holder for one detected product entry. It carries the name, year, host version
 * and runtime, the install path, the installed plugin version, whether a machine-wide plugin is
 * present, a supported flag and a problem text.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GeoDraftSheets.Setup
{
    public sealed class DetectedProduct
    {
        public bool Selected { get; set; }
        public string Name { get; set; } = "";
        public int Year { get; set; }
        public string HostVersion { get; set; } = "";
        public string Runtime { get; set; } = "";
        public string InstallPath { get; set; } = "";
        public string InstalledPluginVersion { get; set; } = "";
        public bool MachinePluginPresent { get; set; }
        public bool Supported { get; set; }
        public string Problem { get; set; } = "";
    }
}
