/*
 * One test for each thing a user does with MemoFloat, run through the program as a user starts it,
 * then tests of the rules those rest on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MemoFloat.Tests {
    public class MemoFloatTests {
        static readonly Point Inside = new Point(20, 20);

        [Fact]
        public void StartShowsOnlyTheIconAndOpensSetupWithoutPassword() {
            App.Reset(null);
            using (var app = new App()) {
                app.Do(() => {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    Assert.True(app.Icon.Visible);
                    Assert.Equal(new Point(wa.Right - 46 - 22, wa.Top + (wa.Height - 46) / 2), app.Icon.Location);
                    Assert.False(app.Panel.Visible);
                    Assert.True((bool)App.Get(app.Panel, "settingsMode"));
                    Assert.True(((NotifyIcon)App.Get(app.Panel, "tray")).Visible);
                });
                Assert.Contains("start  hotkey=ok", App.RunLog);
            }
        }

        [Fact]
        public void IconClickHotkeyEscCloseAndAltF4ToggleThePanel() {
            App.Reset(new Config { Server = "http://127.0.0.1:9", Password = "pw" });
            using (var app = new App()) {
                Func<bool> shown = () => app.Do(() => app.Panel.Visible);
                app.Do(() => App.Click(app.Icon, Inside.X, Inside.Y));
                app.Do(() => {
                    Assert.True(app.Panel.Visible);
                    Assert.Equal(app.Icon.Right, app.Panel.Right);
                    Assert.Equal(app.Icon.Top - 10, app.Panel.Bottom);
                });
                Assert.Contains("show   focus=ok", App.RunLog);

                app.Do(() => App.Click(app.Icon, Inside.X, Inside.Y));
                Assert.False(shown());
                Config saved = Config.Load();
                Assert.Equal(app.Do(() => app.Panel.Location), new Point(saved.X, saved.Y));

                Action hotkey = () => app.Do(() => App.Call(app.Panel, "WndProc",
                    Message.Create(app.Panel.Handle, 0x0312, (IntPtr)0xB307, IntPtr.Zero)));
                hotkey();
                Assert.True(shown());
                Assert.True(app.Key(Keys.Escape));
                Assert.False(shown());

                hotkey();
                app.Do(() => App.Click(app.Panel, app.Panel.Width - 27, 25));   // the painted cross
                Assert.False(shown());

                hotkey();
                app.Do(() => app.Panel.Close());   // Alt+F4 closes as the user
                Assert.False(shown());
                Assert.False(app.Do(() => app.Panel.IsDisposed));

                hotkey();
                app.Do(() => app.Panel.EnterSetupPublic());
                Assert.True(app.Key(Keys.Escape));
                Assert.False(app.Do(() => (bool)App.Get(app.Panel, "settingsMode")));
                Assert.True(shown());
            }
        }

        [Fact]
        public void PanelFlipsBelowAnIconAtTheTopAndStaysOnScreen() {
            App.Reset(new Config { Server = "http://127.0.0.1:9", Password = "pw", IX = 0, IY = 0 });
            using (var app = new App()) {
                app.Do(() => App.Click(app.Icon, Inside.X, Inside.Y));
                app.Do(() => {
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    Assert.Equal(new Point(0, 0), app.Icon.Location);
                    Assert.Equal(new Point(wa.Left + 8, app.Icon.Bottom + 10), app.Panel.Location);
                });
            }
        }

        static TextBox Box(App app, string field) { return ((Field)App.Get(app.Panel, field)).Box; }
        static TextBox Txt(App app) { return (TextBox)App.Get(app.Panel, "txt"); }
        static Config Connected(NoteServer server) { return new Config { Server = server.Url, Username = "admin", Password = "pw" }; }

        [Fact]
        public void ConnectAddsHttpSavesTheSettingsAndSwitchesToCompose() {
            using (var server = new NoteServer()) {
                App.Reset(null);
                using (var app = new App()) {
                    app.Do(() => { Box(app, "fldServer").Text = server.Url.Substring(7) + " "; Box(app, "fldPw").Text = "pw"; });
                    Assert.True(app.Key(Keys.Control | Keys.Return));
                    app.Wait(() => app.Status.StartsWith("已连接"));
                    Assert.Equal("已连接 · " + server.Url, app.Status);
                    Assert.False(app.Do(() => (bool)App.Get(app.Panel, "settingsMode")));
                    Config c = Config.Load();
                    Assert.Equal(new[] { server.Url, "admin", "pw" }, new[] { c.Server, c.Username, c.Password });
                }
            }
        }

        [Fact]
        public void ConnectRefusesEmptyFieldsAndKeepsTheOldSettingsWhenTheServerSaysNo() {
            using (var server = new NoteServer()) {
                App.Reset(new Config { Server = "http://old", Username = "admin", Password = "old" });
                using (var app = new App()) {
                    var err = (Label)App.Get(app.Panel, "setupErr");
                    Func<string, string, string, string> connect = (srv, user, pw) => {
                        app.Do(() => { Box(app, "fldServer").Text = srv; Box(app, "fldUser").Text = user; Box(app, "fldPw").Text = pw; });
                        app.Key(Keys.Control | Keys.Return);
                        app.Wait(() => err.Text != "连接中…");
                        return app.Do(() => err.Text);
                    };
                    app.Do(() => app.Panel.EnterSetupPublic());
                    Assert.Equal("先填服务器地址", connect(" ", "admin", "pw"));
                    Assert.Equal("先填用户名", connect(server.Url, " ", "pw"));
                    Assert.Equal("先填口令", connect(server.Url, "admin", ""));
                    Assert.Equal("用户名或口令不对", connect(server.Url, "admin", "wrong"));
                    Assert.True(app.Do(() => (bool)App.Get(app.Panel, "settingsMode")));
                    Config c = Config.Load();
                    Assert.Equal(new[] { "http://old", "old" }, new[] { c.Server, c.Password });
                }
            }
        }

        [Fact]
        public void EnterSavesTheTrimmedNoteAndShowsTheServersNumber() {
            using (var server = new NoteServer()) {
                App.Reset(Connected(server));
                using (var app = new App()) {
                    app.Do(() => Txt(app).Text = "  第一条 note \r\n");
                    Assert.True(app.Key(Keys.Return));
                    app.Wait(() => app.Status.StartsWith("已记录"));
                    Assert.Matches(@"^已记录 № 00001 · \d\d:\d\d$", app.Status);
                    Assert.Equal("", app.Do(() => Txt(app).Text));
                    Assert.Contains("<p>第一条 note</p>", server.Page());
                }
            }
        }

        [Fact]
        public void SaveRefusesAnEmptyNoteKeepsTheTextOnAnErrorAndHidesWhenAsked() {
            using (var server = new NoteServer()) {
                Config cfg = Connected(server);
                cfg.Password = "wrong";
                cfg.HideAfterSave = true;
                App.Reset(cfg);
                using (var app = new App()) {
                    app.Do(() => Txt(app).Text = " \r\n ");
                    app.Key(Keys.Return);
                    Assert.Equal("写点什么，或贴一张图", app.Status);
                    app.Do(() => Txt(app).Text = "keep me");
                    Assert.False(app.Key(Keys.Shift | Keys.Return));   // left to the box as a newline
                    Assert.Equal("写点什么，或贴一张图", app.Status);
                    app.Key(Keys.Control | Keys.Return);
                    app.Wait(() => app.Status.StartsWith("没保存上"));
                    Assert.Equal("没保存上：用户名或口令不对", app.Status);
                    Assert.Equal("keep me", app.Do(() => Txt(app).Text));

                    app.Do(() => { app.Panel.Cfg.Password = "pw"; app.Panel.ShowWindow(); });
                    app.Do(() => ((FlatButton)App.Get(app.Panel, "btnSave")).PerformClick());
                    app.Wait(() => !app.Panel.Visible);
                    Assert.StartsWith("已记录 № 00001", app.Status);
                }
            }
        }

        [Fact]
        public void AnUploadedImagesChipGoesOutWithTheNextSaveAndTextPasteStillWorks() {
            using (var server = new NoteServer()) {
                App.Reset(Connected(server));
                using (var app = new App()) {
                    // Mono's clipboard hands over no image, so Ctrl+V is left to the box's text paste.
                    app.Do(() => Clipboard.SetText("pasted"));
                    Assert.False(app.Key(Keys.Control | Keys.V));

                    // The chips that a pasted image would add, with ids from the panel's own upload.
                    var api = (Api)App.Get(app.Panel, "api");
                    string err, keep = api.Upload(new byte[] { 1, 2, 3 }, "image/png", 4, 4, "pw", out err);
                    string drop = api.Upload(new byte[] { 4, 5, 6 }, "image/png", 4, 4, "pw", out err);
                    var chips = (List<ChipBox>)App.Get(app.Panel, "chips");
                    app.Do(() => {
                        App.Call(app.Panel, "AddChip", keep, new Bitmap(64, 44));
                        App.Call(app.Panel, "AddChip", drop, new Bitmap(64, 44));
                        App.Call(chips[1], "OnClick", EventArgs.Empty);
                    });
                    Assert.Equal(new[] { keep }, app.Do(() => chips.ConvertAll(c => c.Id).ToArray()));
                    // What is typed or attached while the save is on its way stays for the next one.
                    string later = api.Upload(new byte[] { 7 }, "image/png", 4, 4, "pw", out err);
                    app.Do(() => {
                        app.Key(Keys.Return);
                        Txt(app).Text = "typed later";
                        App.Call(app.Panel, "AddChip", later, new Bitmap(64, 44));
                    });
                    app.Wait(() => app.Status.StartsWith("已记录"));
                    Assert.Equal(new[] { later }, app.Do(() => chips.ConvertAll(c => c.Id).ToArray()));
                    Assert.Equal("typed later", app.Do(() => Txt(app).Text));
                    string page = server.Page();
                    Assert.Contains("/images/" + keep, page);
                    Assert.DoesNotContain("/images/" + drop, page);
                    Assert.DoesNotContain("/images/" + later, page);
                }
            }
        }

        [Fact]
        public void EveryWebEntryOpensTheServersPageListingTheNotes() {
            using (var server = new NoteServer()) {
                string no, err;
                new Api(server.Url) { Username = "admin" }.Create("网页上能看到", new List<string>(), "pw", out no, out err);
                // Mono opens a URL with xdg-open: one on PATH records what it is asked to open.
                string dir = Path.Combine(Path.GetTempPath(), "memofloat-xdg"), opened = Path.Combine(dir, "opened");
                Directory.CreateDirectory(dir);
                File.Delete(opened);
                File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
                App.Reset(Connected(server));
                using (var app = new App()) {
                    app.Do(() => {
                        app.Panel.ShowWindow();
                        App.Click(app.Panel, app.Panel.Width - 16 - 60, 20);   // 网页版 in the title strip
                        App.MenuClick((ContextMenuStrip)App.Get(app.Panel, "menu"), "打开网页版");
                        App.MenuClick(app.Icon.ContextMenuStrip, "打开网页版（看全部）");
                    });
                    app.Wait(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3, false);
                }
                foreach (string url in File.ReadAllLines(opened)) Assert.Equal(server.Url + "/", url);
                string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(File.ReadAllLines(opened)[0]);
                Assert.Contains("№ 00001", page);
                Assert.Contains("网页上能看到", page);
            }
        }

        [Fact]
        public void MenuSettingsApplyAndPersistAndQuitEndsTheProgram() {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Registry.CurrentUser.CreateSubKey(run).Dispose();   // Mono has no Run key until one is made
            App.Reset(new Config { Server = "http://127.0.0.1:9", Password = "pw" });
            using (var app = new App()) {
                var menu = (ContextMenuStrip)App.Get(app.Panel, "menu");
                Func<object> autoStart = () => Registry.CurrentUser.OpenSubKey(run).GetValue("MemoFloat");
                app.Do(() => App.MenuClick(menu, "窗口置顶"));
                Assert.False(app.Do(() => app.Panel.TopMost));
                app.Do(() => App.MenuClick(menu, "记录后自动收起"));
                Assert.True(Config.Load().HideAfterSave);
                app.Do(() => App.MenuClick(menu, "开机自动启动"));
                Assert.True(Config.Load().AutoStart);
                Assert.NotNull(autoStart());
                app.Do(() => App.MenuClick(menu, "开机自动启动"));
                Assert.Null(autoStart());

                app.Do(() => App.MenuClick(menu, "显示 / 隐藏桌面小图标"));
                Assert.False(app.Do(() => app.Icon.Visible));
                app.Do(() => App.MenuClick(menu, "显示 / 隐藏桌面小图标"));
                Assert.True(app.Do(() => app.Icon.Visible));
                app.Do(() => App.MenuClick(app.Icon.ContextMenuStrip, "隐藏这个小图标"));
                Assert.False(app.Do(() => app.Icon.Visible));

                app.Do(() => App.MenuClick(menu, "设置服务器 / 口令…"));
                Assert.True(app.Do(() => app.Panel.Visible && (bool)App.Get(app.Panel, "settingsMode")));

                Point at = app.Do(() => app.Panel.Location);
                app.Do(() => App.MenuClick(app.Icon.ContextMenuStrip, "退出"));
                Assert.True(app.Ended.Wait(10000));
                Assert.Equal(0, app.ExitCode);
                Assert.False(((NotifyIcon)App.Get(app.Panel, "tray")).Visible);
                Config c = Config.Load();
                Assert.Equal(at, new Point(c.X, c.Y));
            }
        }

        [Fact]
        public void DraggedIconAndPanelPositionsAreSavedAndRestored() {
            App.Reset(new Config { Server = "http://127.0.0.1:9", Password = "pw" });
            Point icon, panel;
            using (var app = new App()) {
                Point start = app.Do(() => app.Icon.Location);
                app.Do(() => App.Drag(app.Icon, 10, 10, -100, -50));
                icon = app.Do(() => app.Icon.Location);
                Assert.Equal(new Point(start.X - 100, start.Y - 50), icon);
                Assert.Equal(icon, new Point(Config.Load().IX, Config.Load().IY));

                app.Do(() => App.Drag(app.Icon, 10, 10, 5000, 0));   // dropped off every screen
                Assert.Equal(icon, app.Do(() => app.Icon.Location));

                app.Do(() => { App.Click(app.Icon, 10, 10); App.Drag(app.Panel, 100, 20, -30, 40); });
                panel = app.Do(() => app.Panel.Location);
                Assert.Equal(panel, new Point(Config.Load().X, Config.Load().Y));
            }
            using (var app = new App()) {
                Assert.Equal(icon, app.Do(() => app.Icon.Location));
                app.Do(() => { App.MenuClick(app.Icon.ContextMenuStrip, "隐藏这个小图标"); app.Panel.ShowWindow(); });
                Assert.Equal(panel, app.Do(() => app.Panel.Location));
            }
        }

        [Fact]
        public void SelfTestLogsInUploadsTwiceAndCreatesNumberedNotes() {
            using (var server = new NoteServer()) {
                string output;
                Assert.Equal(0, Exe.Run("\"--selftest=" + server.Url + "|admin:pw\"", out output));
                Assert.Contains("login    = OK", output);
                Assert.Matches(@"upload   = OK \w+", output);
                Assert.Matches(@"upload-cold = OK \w+", output);
                Assert.Contains("create   = OK № 00001", output);
                Assert.Equal(0, Exe.Run("\"--selftest=" + server.Url + "|admin:pw\"", out output));
                Assert.Contains("create   = OK № 00002", File.ReadAllText(Path.Combine(Config.Dir, "selftest.log")));
            }
        }

        [Fact]
        public void SelfTestSplitsTheCredentialsAtTheFirstColonAndExitsByWhatFailed() {
            string output;
            using (var server = new NoteServer("bob", "p:w")) {
                Assert.Equal(0, Exe.Run("\"--selftest=" + server.Url + "|bob:p:w\"", out output));
                Assert.Equal(1, Exe.Run("\"--selftest=" + server.Url + "|bob:wrong\"", out output));
                Assert.Contains("login    = FAIL 用户名或口令不对", output);
            }
            // A server that takes the login and the upload but not the note.
            string url = "http://127.0.0.1:" + NoteServer.FreePort() + "/";
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext ctx = http.GetContext();
                    bool note = ctx.Request.Url.AbsolutePath == "/api/notes";
                    byte[] body = Encoding.UTF8.GetBytes(note ? "{\"error\":\"磁盘满了\"}" : "{\"token\":\"t\",\"id\":\"i\"}");
                    ctx.Response.StatusCode = note ? 500 : 200;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Assert.Equal(2, Exe.Run("\"--selftest=" + url + "|admin:pw\"", out output));
            Assert.Contains("create   = FAIL 磁盘满了", output);
            http.Stop();
        }

        [Fact]
        public void ShotRendersEachViewToAPng() {
            string png = Path.Combine(Path.GetTempPath(), "memofloat-shot.png");
            foreach (var view in new[] { Tuple.Create("", 244), Tuple.Create(" --mode=settings", 332), Tuple.Create(" --demo", 300) }) {
                File.Delete(png);
                string output;
                Assert.Equal(0, Exe.Run("\"--shot=" + png + "\"" + view.Item1, out output));
                using (var b = new Bitmap(png)) Assert.Equal(new Size(468, view.Item2), b.Size);
            }
        }

        [Fact]
        public void ConfigGivesDefaultsWithoutAFileAndKeepsEveryFieldAcrossSave() {
            App.Reset(null);
            Config d = Config.Load();
            Assert.Equal(new[] { "", "", "" }, new[] { d.Server, d.Username, d.Password });
            Assert.True(d.X < 0 && d.Y < 0 && d.IX < 0 && d.IY < 0 && !d.HideAfterSave && !d.AutoStart);
            new Config { Server = "http://h:1", Username = "u", Password = "a=b", X = 1, Y = 2, IX = 3, IY = 4, HideAfterSave = true, AutoStart = true }.Save();
            Config r = Config.Load();
            Assert.Equal(new object[] { "http://h:1", "u", "a=b", 1, 2, 3, 4, true, true },
                new object[] { r.Server, r.Username, r.Password, r.X, r.Y, r.IX, r.IY, r.HideAfterSave, r.AutoStart });
        }

        [Fact]
        public void ApiLogsInWhenColdAndSaysWhyACallFailed() {
            using (var server = new NoteServer()) {
                string err, no;
                var cold = new Api(server.Url) { Username = "admin" };
                Assert.Null(cold.Upload(new byte[] { 1 }, "image/png", 1, 1, "wrong", out err));
                Assert.Equal("用户名或口令不对", err);
                string id = cold.Upload(new byte[] { 1 }, "image/png", 1, 1, "pw", out err);
                Assert.NotNull(id);
                Assert.Null(cold.Create("x", new List<string> { "nope" }, "pw", out no, out err));
                Assert.Equal("图片不存在：nope", err);
                Assert.Equal("00001", new Api(server.Url) { Username = "admin" }.Create("x", new List<string> { id }, "pw", out no, out err));
                Assert.Null(err);
            }
            string down;
            Assert.False(new Api("http://127.0.0.1:" + NoteServer.FreePort()) { Username = "admin" }.Login("pw", out down));
            Assert.StartsWith("连不上服务器", down);
        }
    }
}
