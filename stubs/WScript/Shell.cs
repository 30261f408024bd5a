// Stand-in for the Windows Script Host's WScript.Shell COM object, which Setup uses for shortcuts
// and which is missing where there is no COM (Mono). A shortcut is saved as plain text lines
// Name=value instead of a .lnk binary, and read back when an existing file is opened.
using System.Collections.Generic;
using System.IO;

namespace WScript
{
    public sealed class Shell
    {
        public Shortcut CreateShortcut(string filename)
        {
            return new Shortcut(filename);
        }
    }

    public sealed class Shortcut
    {
        readonly string filename;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal Shortcut(string filename)
        {
            this.filename = filename;
            if (!File.Exists(filename)) return;
            foreach (string line in File.ReadAllLines(filename))
            {
                int split = line.IndexOf('=');
                if (split > 0) values[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        public string TargetPath { get { return Get("TargetPath"); } set { values["TargetPath"] = value; } }
        public string WorkingDirectory { set { values["WorkingDirectory"] = value; } }
        public string IconLocation { get { return Get("IconLocation"); } set { values["IconLocation"] = value; } }
        public string Description { set { values["Description"] = value; } }

        public void Save()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> value in values) lines.Add(value.Key + "=" + value.Value);
            File.WriteAllLines(filename, lines);
        }

        string Get(string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : "";
        }
    }
}
