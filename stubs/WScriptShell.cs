// STAND-IN for Windows' WScript.Shell COM object, which this machine does not have. Compiled into
// FensaNia.exe only by the README's start build (-p:StandIns=true), where Microsoft.VisualBasic's
// CreateObject("WScript.Shell") finds it through its ProgId. A "shortcut" is a plain text file
// naming its target, arguments, working folder and icon, one "Name=value" a line.
using System.IO;
using System.Runtime.InteropServices;

namespace BrileVel.Stubs {
    [ComVisible(true), ProgId("WScript.Shell")]
    public sealed class WshShellStandIn {
        public WshShortcutStandIn CreateShortcut(string path) { return new WshShortcutStandIn(path); }
    }

    public sealed class WshShortcutStandIn {
        private readonly string _path;
        public WshShortcutStandIn(string path) { _path = path; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save() {
            File.WriteAllText(_path, "TargetPath=" + TargetPath + "\nArguments=" + Arguments
                + "\nWorkingDirectory=" + WorkingDirectory + "\nIconLocation=" + IconLocation + "\n");
        }
    }
}
