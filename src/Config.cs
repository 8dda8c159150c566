/*
 * Per-user settings, kept as key=value lines in config.ini under Dir. Load gives the defaults when
 * the file is missing or a line cannot be read: empty strings, unset (negative) positions and both
 * flags off. Save writes every field back and creates Dir first if needed.
 */
using System;
using System.IO;
using System.Text;

namespace MemoFloat {
    internal sealed class Config {
        /// <summary>
        /// The per-user settings folder, which also holds run.log and selftest.log.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MemoFloat");

        public string Server = "", Username = "", Password = "";
        /// <summary>
        /// Panel position (X, Y) and desktop icon position (IX, IY); negative means unset.
        /// </summary>
        public int X = -1, Y = -1, IX = -1, IY = -1;
        public bool HideAfterSave, AutoStart;

        static string FilePath { get { return Path.Combine(Dir, "config.ini"); } }

        public static Config Load() {
            var c = new Config();
            if (!File.Exists(FilePath)) return c;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                // Only the first '=' splits, so a password may contain '='.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                int n; bool b;
                switch (k) {
                    case "Server": c.Server = v; break;
                    case "Username": c.Username = v; break;
                    case "Password": c.Password = v; break;
                    case "X": if (int.TryParse(v, out n)) c.X = n; break;
                    case "Y": if (int.TryParse(v, out n)) c.Y = n; break;
                    case "IX": if (int.TryParse(v, out n)) c.IX = n; break;
                    case "IY": if (int.TryParse(v, out n)) c.IY = n; break;
                    case "HideAfterSave": if (bool.TryParse(v, out b)) c.HideAfterSave = b; break;
                    case "AutoStart": if (bool.TryParse(v, out b)) c.AutoStart = b; break;
                }
            }
            return c;
        }

        public void Save() {
            if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath,
                "Server=" + Server + "\nUsername=" + Username + "\nPassword=" + Password +
                "\nX=" + X + "\nY=" + Y + "\nIX=" + IX + "\nIY=" + IY +
                "\nHideAfterSave=" + HideAfterSave + "\nAutoStart=" + AutoStart + "\n", Encoding.UTF8);
        }
    }
}
