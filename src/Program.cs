/*
 * Chooses one of three modes from the arguments. A --selftest= argument wins over --shot= in any
 * order, and without either the normal launcher starts. Normal mode creates the Float panel,
 * builds an IconForm that shares the panel's Config, links the panel back to the icon, and shows
 * only the icon. It then runs a message loop with no main form, so closing windows does not end
 * the process. The headless modes return an exit code and never reach that loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MemoFloat {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            // Verification hooks (headless):
            //   --selftest=<server>|user:password   login+upload+create, prints results
            //   --shot=<png>                        render the panel to a PNG and exit
            foreach (string a in args) {
                if (a.StartsWith("--selftest=")) {
                    // The text before '|' is the server and the text after it holds the
                    // credentials. Example: "srv|bob:p:w" gives user bob and password "p:w",
                    // because only the first colon splits. "srv|pw" or ":pw" keep user admin and
                    // use the whole string as the password. Without a '|', the password is empty.
                    string[] parts = a.Substring("--selftest=".Length).Split('|');
                    string creds = parts.Length > 1 ? parts[1] : "";
                    string user = "admin", password = creds;
                    int c = creds.IndexOf(':');
                    if (c > 0) { user = creds.Substring(0, c); password = creds.Substring(c + 1); }
                    return SelfTest(parts[0], user, password);
                }
            }
            foreach (string a in args) {
                if (a.StartsWith("--shot=")) {
                    // These flags are read from any position; --demo only matters outside settings
                    // mode.
                    bool setting = false, demo = false;
                    foreach (string x in args) {
                        if (x == "--mode=settings") setting = true;
                        if (x == "--demo") demo = true;
                    }
                    return Shot(a.Substring("--shot=".Length), setting, demo);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Float panel = new Float();
            // Reading Handle forces the panel's native window to exist even though the panel is
            // not shown.
            GC.KeepAlive(panel.Handle);      // ensure the native handle exists
            IconForm icon = new IconForm(panel.Cfg, panel);
            panel.PanelIcon = icon;
            icon.Show();
            Application.Run();
            return 0;
        }

        static int SelfTest(string server, string username, string password) {
            var log = new StringBuilder();
            // The exit code is 1 after a login failure or exception, 2 when create fails and 0
            // when it succeeds; upload results are only logged.
            int code = 1;
            try {
                log.AppendLine("server = " + server);
                log.AppendLine("user   = " + username);
                Api api = new Api(server);
                api.Username = username;
                string err;
                bool ok = api.Login(password, out err);
                log.AppendLine("login    = " + (ok ? "OK" : "FAIL " + err));
                if (!ok) { Write(log); return 1; }

                // A 4x4 solid-colour PNG is built in memory as the test payload.
                int w = 4, h = 4;
                byte[] png;
                using (Bitmap bmp = new Bitmap(w, h)) {
                    using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(37, 99, 235));
                    using (MemoryStream ms = new MemoryStream()) {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        png = ms.ToArray();
                    }
                }
                string upErr;
                string imageId = api.Upload(png, "image/png", w, h, password, out upErr);
                log.AppendLine("upload   = " + (imageId != null ? "OK " + imageId : "FAIL " + upErr));

                // Fresh instance: no cached token, same as a brand-new client
                // install.
                Api cold = new Api(server); cold.Username = username;
                string coldErr;
                // The cold upload result is only logged; it feeds neither create nor the exit
                // code.
                string coldImageId = cold.Upload(png, "image/png", w, h, password, out coldErr);
                log.AppendLine("upload-cold = " + (coldImageId != null ? "OK " + coldImageId : "FAIL " + coldErr));

                List<string> imgs = new List<string>();
                // Create runs with an empty image list when the warm upload failed, so it is still
                // tested.
                if (imageId != null) imgs.Add(imageId);
                string cNum, cErr;
                string created = api.Create("客户端自检 " + DateTime.Now.ToString("HH:mm:ss") + " #自检", imgs, password, out cNum, out cErr);
                log.AppendLine("create   = " + (created != null ? "OK № " + cNum : "FAIL " + cErr));
                code = created != null ? 0 : 2;
            } catch (Exception e) {
                log.AppendLine("EXCEPTION " + e.Message);
            }
            Write(log);
            return code;
        }

        static void Write(StringBuilder log) {
            // Failures writing the log file are ignored; the console always receives the log.
            try {
                if (!Directory.Exists(Config.Dir)) Directory.CreateDirectory(Config.Dir);
                File.WriteAllText(Path.Combine(Config.Dir, "selftest.log"), log.ToString(), Encoding.UTF8);
            } catch { }
            Console.WriteLine(log.ToString());
        }

        static int Shot(string path, bool settingsMode, bool demo) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Float panel = new Float();
            if (settingsMode) panel.EnterSetupForShot();
            else { panel.ForceComposeForShot(); if (demo) panel.DemoForShot(); }
            panel.Show();
            // Pumping messages, pausing 260 ms and pumping again lets pending layout and paint
            // work finish before capture.
            Application.DoEvents();
            Thread.Sleep(260);
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(panel.Width, panel.Height)) {
                panel.DrawToBitmap(bmp, new Rectangle(0, 0, panel.Width, panel.Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Returns 0 whenever capture reaches this point; an exception while saving is not
            // caught here.
            panel.QuitForShot();
            return 0;
        }
    }
}
