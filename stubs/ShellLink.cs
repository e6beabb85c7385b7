// Stand-in for the Windows shell's shortcut object (IShellLink), which Mono lacks: Save writes
// the values that were set as plain Key=Value lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ShellUtil
{
    public class ShellLink : IDisposable
    {
        public enum LinkDisplayMode { edmNormal = 1 }

        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string Target { set { values["Target"] = value; } }
        public string WorkingDirectory { set { values["WorkingDirectory"] = value; } }
        public string Description { set { values["Description"] = value; } }
        public string IconPath { set { values["IconPath"] = value; } }
        public string Arguments { set { values["Arguments"] = value; } }
        public LinkDisplayMode DisplayMode { set { values["DisplayMode"] = value.ToString(); } }

        public void Save(string linkFile)
        {
            File.WriteAllLines(linkFile, values.Select(v => v.Key + "=" + v.Value));
        }

        public void Dispose()
        {
        }
    }
}
