/*
 * A borderless, always-on-top note window that switches between a compose view and a server-setup
 * view and talks to the server through Api. The constructor loads Config, builds the controls, the
 * menu and the tray icon, and then ApplyMode lays everything out in code and sizes the window for
 * whichever view is active. Image upload, saving and login run on thread-pool workers and return
 * to the UI thread through BeginInvoke. The chips list holds uploaded image ids until Save sends
 * them with the text. The window position is written back to Cfg whenever the window hides, is
 * dragged or quits, and both the Ctrl+Alt+M hotkey and the tray icon toggle visibility.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoFloat {

    /// <summary>
    /// 桌面上的常驻速记窗。
    /// </summary>
    internal sealed class Float : Form {

        /// <summary>
        /// Identifier passed to RegisterHotKey and matched against the message WParam in WndProc,
        /// so registering, unregistering and recognising the hotkey must all use this same value.
        /// </summary>
        const int HOTKEY_ID = 0xB307;              // Ctrl+Alt+M：唤起
        /// <summary>
        /// Modifier flags for RegisterHotKey; MOD_NOREPEAT keeps a held key combination from firing
        /// repeated hotkey messages.
        /// </summary>
        const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// Win32 imports for hotkey registration, plus the foreground-window and thread-input calls
        /// that StealFocus uses.
        /// </summary>
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr pid);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        /// <summary>
        /// Persistent settings, read in the constructor and saved after position changes, toggle
        /// changes or a successful login.
        /// </summary>
        public Config Cfg;
        /// <summary>
        /// Client for the configured server; Connect replaces it with its probe instance once a
        /// login succeeds.
        /// </summary>
        private Api api;

        private TextBox txt;
        private Label hint;
        private FlatButton btnSave;
        private Label statusLabel;
        private Panel chipRow;
        /// <summary>
        /// Uploaded images waiting to go out with the next Save. Each ChipBox carries its image's
        /// server id, and the order here is both the layout order and the order the ids are sent
        /// in.
        /// </summary>
        private readonly System.Collections.Generic.List<ChipBox> chips =
            new System.Collections.Generic.List<ChipBox>();

        private Panel setup;
        private Field fldServer, fldUser, fldPw;
        private FlatButton btnConnect;
        private Label setupErr;

        /// <summary>
        /// Desktop icon window, assigned from outside and possibly null; when it is null,
        /// ToggleIcon does nothing and PlaceNearIcon falls back to PlaceWindow.
        /// </summary>
        public IconForm PanelIcon;
        private NotifyIcon tray;
        private ContextMenuStrip menu;
        private ToolStripMenuItem miTop, miAuto, miHideAfter;

        /// <summary>
        /// True while the setup panel replaces the compose view; ApplyMode, OnPaint, RefreshHint
        /// and ProcessCmdKey all branch on it.
        /// </summary>
        private bool settingsMode;
        /// <summary>
        /// Set while a Save is in flight, so a second Enter or click cannot queue a duplicate
        /// create.
        /// </summary>
        private bool busy;
        private int uploading;
        /// <summary>
        /// Last status text and colour, kept in fields so ApplyMode can restore or replace them
        /// when the view switches.
        /// </summary>
        private string status = "";
        private Color statusColor = Theme.TextMuted;
        private int statusY;

        /// <summary>
        /// Drag state for moving the borderless window by its title strip; grab is the cursor
        /// offset inside the window at mouse-down.
        /// </summary>
        private bool dragging;
        private Point grab;
        /// <summary>
        /// Only when this is true does OnFormClosing let a user close go through; otherwise closing
        /// just hides the window.
        /// </summary>
        private bool allowClose;

        public Float() {
            Cfg = Config.Load();
            api = new Api(Cfg.Server);
            // Falls back to the user name admin when none is stored, the same default the setup
            // field uses.
            api.Username = string.IsNullOrEmpty(Cfg.Username) ? "admin" : Cfg.Username;
            Text = "速记";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Starts at the saved spot, so a hide or quit before the first show writes it back
            // unchanged.
            Location = new Point(Cfg.X, Cfg.Y);
            BackColor = Theme.Background;
            DoubleBuffered = true;
            KeyPreview = true;
            // Declares 96 DPI as the design baseline for the fixed pixel values used in the layout
            // code.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(468, 244);

            // Order matters: BuildTray reuses the menu made by BuildMenu, and every control must
            // exist before ApplyMode positions them.
            BuildCompose();
            BuildSetup();
            BuildMenu();
            BuildTray();

            // A stored empty password means the app has never connected, so the window starts in
            // setup mode.
            settingsMode = string.IsNullOrEmpty(Cfg.Password);
            ApplyMode();
        }

        void BuildCompose() {
            txt = new TextBox {
                Multiline = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Background, ForeColor = Theme.TextPrimary, Font = Theme.FInput,
                ScrollBars = ScrollBars.None, AcceptsReturn = true
            };
            // Every edit triggers a repaint because OnPaint draws the character count beside the
            // save button.
            txt.TextChanged += (s, e) => { RefreshHint(); Invalidate(); };
            txt.GotFocus += (s, e) => RefreshHint();
            txt.LostFocus += (s, e) => RefreshHint();

            // A label laid over the empty textbox serves as its placeholder text; clicking it
            // hands focus to the box.
            hint = new Label {
                AutoSize = false, BackColor = Theme.Background, ForeColor = Theme.TextMuted, Font = Theme.FInput,
                Text = "随手记一条…  Enter 保存，Shift+Enter 换行，可 Ctrl+V 贴截图",
                Cursor = Cursors.IBeam
            };
            hint.Click += (s, e) => txt.Focus();

            btnSave = new FlatButton { Text = "记录" };
            btnSave.Click += (s, e) => Save();
            chipRow = new Panel { BackColor = Theme.Background, Visible = false };
            statusLabel = new Label { AutoSize = false, BackColor = Theme.Background, ForeColor = Theme.TextMuted, Font = Theme.FSmall };

            Controls.Add(txt);
            Controls.Add(hint);
            // Keeps the placeholder above the textbox in z-order so it stays visible where the two
            // overlap.
            hint.BringToFront();
            Controls.Add(chipRow);
            Controls.Add(btnSave);
            Controls.Add(statusLabel);
        }

        /// <summary>
        /// The placeholder shows only in compose mode with an empty box; the focus events just
        /// re-evaluate this same rule.
        /// </summary>
        void RefreshHint() {
            hint.Visible = !settingsMode && txt.Text.Length == 0;
        }

        /// <summary>
        /// The setup fields are pre-filled from Cfg, except the password field, which is left
        /// empty.
        /// </summary>
        void BuildSetup() {
            setup = new Panel { BackColor = Theme.Background };

            var l1 = new Label { Text = "服务器地址", Font = Theme.FSmall, ForeColor = Theme.TextSecondary, AutoSize = true };
            fldServer = new Field(false);
            fldServer.Box.Text = Cfg.Server;
            var l2 = new Label { Text = "用户名", Font = Theme.FSmall, ForeColor = Theme.TextSecondary, AutoSize = true };
            fldUser = new Field(false);
            fldUser.Box.Text = string.IsNullOrEmpty(Cfg.Username) ? "admin" : Cfg.Username;
            var l3 = new Label { Text = "访问口令", Font = Theme.FSmall, ForeColor = Theme.TextSecondary, AutoSize = true };
            fldPw = new Field(true);
            btnConnect = new FlatButton { Text = "连接并保存" };
            btnConnect.Click += (s, e) => Connect();
            setupErr = new Label { AutoSize = false, Font = Theme.FSmall, ForeColor = Theme.Danger };
            setup.Controls.Add(l1); setup.Controls.Add(fldServer);
            setup.Controls.Add(l2); setup.Controls.Add(fldUser);
            setup.Controls.Add(l3); setup.Controls.Add(fldPw);
            setup.Controls.Add(btnConnect); setup.Controls.Add(setupErr);
            Controls.Add(setup);

            // Each row is a label, then a 34-pixel field, then a gap. The error label sits to the
            // right of the button at 130 + 8 = 138, with width 298, so it ends at 436, the field
            // width.
            l1.Location = new Point(0, 0);
            fldServer.SetBounds(0, 18, 436, 34);
            l2.Location = new Point(0, 60);
            fldUser.SetBounds(0, 78, 436, 34);
            l3.Location = new Point(0, 120);
            fldPw.SetBounds(0, 138, 436, 34);
            btnConnect.SetBounds(0, 186, 130, 36);
            setupErr.SetBounds(130 + 8, 186, 298, 36);
        }

        /// <summary>
        /// The same menu serves as both the form's right-click menu and the tray icon's menu.
        /// </summary>
        void BuildMenu() {
            menu = new ContextMenuStrip();
            menu.Items.Add("打开速记（也可以点桌面小图标）", null, (s, e) => ToggleShow());
            menu.Items.Add("显示 / 隐藏桌面小图标", null, (s, e) => ToggleIcon());
            menu.Items.Add("打开网页版", null, (s, e) => api.OpenWeb());
            menu.Items.Add(new ToolStripSeparator());
            miTop = new ToolStripMenuItem("窗口置顶") { Checked = true, CheckOnClick = true };
            // TopMost follows the check at once, and ShowWindow reapplies the checked state every
            // time the window opens.
            miTop.CheckedChanged += (s, e) => TopMost = miTop.Checked;
            menu.Items.Add(miTop);
            miHideAfter = new ToolStripMenuItem("记录后自动收起") { Checked = Cfg.HideAfterSave, CheckOnClick = true };
            miHideAfter.CheckedChanged += (s, e) => { Cfg.HideAfterSave = miHideAfter.Checked; Cfg.Save(); };
            menu.Items.Add(miHideAfter);
            miAuto = new ToolStripMenuItem("开机自动启动") { Checked = Cfg.AutoStart, CheckOnClick = true };
            // Updates the per-user Run registry entry right away, then persists the flag.
            miAuto.CheckedChanged += (s, e) => { Cfg.AutoStart = miAuto.Checked; SetAutoStart(miAuto.Checked); Cfg.Save(); };
            menu.Items.Add(miAuto);
            menu.Items.Add(new ToolStripSeparator());
            // Switches to setup mode and makes sure the window is visible to show it.
            menu.Items.Add("设置服务器 / 口令…", null, (s, e) => { EnterSetup(); ShowWindow(); });
            menu.Items.Add("退出", null, (s, e) => Quit());
            ContextMenuStrip = menu;
        }

        void BuildTray() {
            tray = new NotifyIcon();
            tray.Icon = MakeIcon();
            tray.Text = "速记台（Ctrl+Alt+M 唤起）";
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            // Only left clicks toggle the window; right clicks are left to the context menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ToggleShow(); };
        }

        /// <summary>
        /// Draws the tray icon at runtime as a 30-pixel rounded dark square with a white glyph
        /// centred on it, then turns the bitmap into an Icon through an HICON.
        /// </summary>
        static Icon MakeIcon() {
            var bmp = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                var r = new Rectangle(1, 1, 30, 30);
                using (var p = GraphicsHelper.Round(r, 8))
                    using (var b = new SolidBrush(Theme.TextPrimary)) g.FillPath(b, p);
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var f = Theme.CreateFont(13f, FontStyle.Bold))
                using (var b = new SolidBrush(Color.White))
                    g.DrawString("千", f, b, new RectangleF(0, 0, 32, 33), sf);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        // ---------------------------------------------------------------- 程序化布局

        int ChipCount { get { return chipRow.Visible ? chips.Count : 0; } }

        /// <summary>
        /// The one place that lays out the window. It shows the controls for the current mode,
        /// stacks them downward from y = 54 below the title strip, fits Height to the content and
        /// rebuilds the rounded Region. Compose mode with no chips: the text area ends at 54 + 4 +
        /// 110 = 168, the button sits at 168, the status at 210, and Height = 210 + 34 = 244. Setup
        /// mode gives Height = 298 + 34 = 332.
        /// </summary>
        void ApplyMode() {
            setup.Visible = settingsMode;
            txt.Visible = !settingsMode;
            hint.Visible = !settingsMode && txt.Text.Length == 0;
            btnSave.Visible = !settingsMode;
            chipRow.Visible = !settingsMode && chips.Count > 0;
            statusLabel.Visible = true;

            int panelWidth = 468;
            int y = 54;

            if (settingsMode) {
                setup.SetBounds(16, y + 4, panelWidth - 32, 232);
                y += 4 + 240;
                // In setup mode an empty or success status is replaced by a server hint, so an old
                // saved message does not linger; an error status is kept.
                if (status.Length == 0 || statusColor == Theme.SuccessColor) {
                    status = string.IsNullOrEmpty(Cfg.Server)
                        ? "填好服务器地址和口令就能开始记"
                        : "服务器：" + Cfg.Server;
                    statusColor = Theme.TextMuted;
                }
                statusY = y;
                Height = y + 18 + 16;
            } else {
                txt.SetBounds(16, y + 4, panelWidth - 32, 104);
                hint.SetBounds(18, y, panelWidth - 32 - 6, 30);
                y += 4 + 110;
                // The thumbnails, each 64 by 44 pixels and placed 70 pixels apart, fill rows of six
                // that lie 50 pixels apart, so all twelve fit the row's 436-pixel width.
                if (chips.Count > 0) {
                    int rowHeight = (chips.Count + 5) / 6 * 50 - 4;
                    chipRow.SetBounds(16, y, panelWidth - 32, rowHeight);
                    int x = 0;
                    foreach (var c in chips) { c.SetBounds(x % 420, x / 420 * 50, 64, 44); x += 64 + 6; }
                    y += 4 + rowHeight + 6;
                }
                btnSave.SetBounds(panelWidth - 16 - 88, y, 88, 34);
                // Compose mode fills in the default status only when there is none, so a save or
                // paste result survives the re-layout.
                if (status.Length == 0) { status = "点桌面小图标打开 · Esc 收起"; statusColor = Theme.TextMuted; }
                y += 42;
                statusY = y;
                Height = y + 18 + 16;
            }

            statusLabel.SetBounds(16, statusY, panelWidth - 32, 18);
            statusLabel.Text = status;
            statusLabel.ForeColor = statusColor;
            ApplyRegion();
            Invalidate();
        }

        /// <summary>
        /// Clips the window to a rounded rectangle with radius 14; it must rerun whenever Height
        /// changes, which is why ApplyMode calls it.
        /// </summary>
        void ApplyRegion() {
            using (var p = GraphicsHelper.Round(new Rectangle(0, 0, Width, Height), 14))
                Region = new Region(p);
        }

        /// <summary>
        /// Adds an extra window-class style bit before the handle is created.
        /// </summary>
        protected override CreateParams CreateParams {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        /// <summary>
        /// Paints the chrome that the borderless form lacks: the outline, the logo tile, a title
        /// naming the current mode, the web link text and close cross in the title strip, a
        /// hairline at y = 46 and, in compose mode, the character count.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var p = GraphicsHelper.Round(new Rectangle(0, 0, Width - 1, Height - 1), 14))
            using (var pen = new Pen(Theme.Line2)) g.DrawPath(pen, p);

            var tile = new Rectangle(16, 12, 26, 26);
            using (var p = GraphicsHelper.Round(tile, 7))
                using (var b = new SolidBrush(Theme.TextPrimary)) g.FillPath(b, p);
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var f = Theme.CreateFont(10f, FontStyle.Bold))
            using (var b = new SolidBrush(Color.White))
                g.DrawString("千", f, b, new RectangleF(tile.X, tile.Y, tile.Width, tile.Height + 1), sf);

            using (var b = new SolidBrush(Theme.TextPrimary))
                g.DrawString(settingsMode ? "连接速记台" : "速记", Theme.FTitle, b, 50, 15);

            using (var b = new SolidBrush(Theme.TextMuted))
                g.DrawString("网页版", Theme.FSmall, b, Width - 16 - 92, 18);
            GraphicsHelper.Cross(g, new Rectangle(Width - 16 - 22, 14, 22, 22), Theme.TextMuted, 1.5f);

            GraphicsHelper.Hairline(g, 16, 46, Width - 32, Theme.Line);

            if (!settingsMode) {
                // Counts the raw Text length, including spaces and newlines, unlike Save, which
                // trims.
                string count = txt.Text.Length > 0 ? (txt.Text.Length + " 字") : "";
                if (count.Length > 0)
                    using (var b = new SolidBrush(Theme.TextMuted))
                        g.DrawString(count, Theme.FSmall, b, 16, btnSave.Top + 9);
            }
        }

        // ---------------------------------------------------------------- 标题栏点击

        Rectangle CloseRect { get { return new Rectangle(Width - 16 - 24, 12, 26, 26); } }
        /// <summary>
        /// Hit areas for the painted close cross and web text. The mouse handlers test these
        /// rectangles, so they must stay aligned with what OnPaint draws at the same offsets.
        /// </summary>
        Rectangle WebRect { get { return new Rectangle(Width - 16 - 96, 12, 70, 26); } }

        /// <summary>
        /// A drag starts only on a left press inside the 46-pixel title strip and outside the two
        /// clickable areas.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && e.Y < 46
                && !CloseRect.Contains(e.Location) && !WebRect.Contains(e.Location)) {
                dragging = true;
                grab = e.Location;
            }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Ending a drag saves the new position and skips click handling, so a drag released
            // over the close cross does not also hide the window.
            if (dragging) { dragging = false; Cfg.X = Left; Cfg.Y = Top; Cfg.Save(); return; }
            if (CloseRect.Contains(e.Location)) HideWindow();
            else if (WebRect.Contains(e.Location)) api.OpenWeb();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (dragging) {
                Point p = PointToScreen(e.Location);
                // Subtracting the grab offset keeps the same point of the window under the cursor.
                Location = new Point(p.X - grab.X, p.Y - grab.Y);
                return;
            }
            Cursor = (CloseRect.Contains(e.Location) || WebRect.Contains(e.Location))
                ? Cursors.Hand : Cursors.Default;
        }

        // ---------------------------------------------------------------- 全局快捷键

        protected override void OnHandleCreated(EventArgs e) {
            // Registers Ctrl+Alt+M for this window's handle. A failure, such as another program
            // already holding the combination, is only logged.
            base.OnHandleCreated(e);
            bool ok = false;
            try { ok = RegisterHotKey(Handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, (uint)Keys.M); }
            catch { }
            Log("start  hotkey=" + (ok ? "ok" : "FAIL") + "  server=" + Cfg.Server + "  configured=" + (Cfg.Password.Length > 0));
        }

        // 收不到快捷键时，去配置目录下的 run.log 看最近几行。
        public static void Log(string line) {
            // Appends a timestamped UTF-8 line, creating Config.Dir first if needed; any I/O
            // exception is swallowed so logging never interrupts the UI.
            try {
                if (!System.IO.Directory.Exists(Config.Dir)) System.IO.Directory.CreateDirectory(Config.Dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(Config.Dir, "run.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            } catch { }
        }

        /// <summary>
        /// Unregisters with the handle that is about to go away, which is why this runs before the
        /// base call.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) {
            try { UnregisterHotKey(Handle, HOTKEY_ID); } catch { }
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m) {
            // WM_HOTKEY carrying this window's hotkey id toggles the window and is not passed on;
            // every other message takes the normal path.
            if (m.Msg == 0x0312 && m.WParam.ToInt32() == HOTKEY_ID) { ToggleShow(); return; }
            base.WndProc(ref m);
        }

        void ToggleShow() { if (Visible) HideWindow(); else ShowWindow(); }

        /// <summary>
        /// Public wrappers that let the desktop icon's code reach these private actions.
        /// </summary>
        public void OpenWebForMenu() { if (api != null) api.OpenWeb(); }
        public void EnterSetupPublic() { EnterSetup(); }
        public void HidePanelForMenu() { HideWindow(); }
        public void QuitPublic() { Quit(); }

        // 桌面小图标开/关。两样东西互相依附，关掉图标时悬浮窗一起收起，不能留一个无处唤起的窗口。
        public void ToggleIcon() {
            // Without an icon window there is nothing to toggle.
            if (PanelIcon == null) return;
            PanelIcon.Visible = !PanelIcon.Visible;
            if (!PanelIcon.Visible) HideWindow();
            Log("icon   " + (PanelIcon.Visible ? "shown" : "hidden"));
        }

        public void ToggleFromIcon() { if (Visible) HideWindow(); else ShowWindow(); }

        /// <summary>
        /// Positions the window before showing it so it appears at its final spot, then reapplies
        /// TopMost from the menu check.
        /// </summary>
        public void ShowWindow() {
            PlaceNearIcon();
            Show();
            TopMost = miTop.Checked;
            StealFocus();
            if (!settingsMode) { txt.Focus(); txt.SelectionStart = txt.Text.Length; }
            else fldUser.Box.Focus();  // 设置模式下初始聚焦到用户名框
            // Logs whether the window really became foreground, since StealFocus cannot guarantee
            // it.
            Log("show   focus=" + (GetForegroundWindow() == Handle ? "ok" : "NOT-foreground"));
        }

        // 点桌面图标不一定能把本窗口拉到前台（Windows 禁止非子进程随便抢焦点），
        // 所以临时把输入线程挂到前台窗口上再切过来。
        void StealFocus() {
            // Tries Activate first and stops if that already made this window foreground.
            // Otherwise it attaches this thread's input to the foreground window's thread just
            // long enough to call SetForegroundWindow, then detaches. Any exception is ignored.
            try {
                Activate();
                IntPtr fg = GetForegroundWindow();
                if (fg == Handle) return;
                uint fgThread = GetWindowThreadProcessId(fg, IntPtr.Zero);
                uint ourThread = GetCurrentThreadId();
                // Attaching is skipped when the foreground thread is unknown (0) or is already
                // this thread.
                if (fgThread != 0 && fgThread != ourThread) {
                    AttachThreadInput(ourThread, fgThread, true);
                    SetForegroundWindow(Handle);
                    AttachThreadInput(ourThread, fgThread, false);
                } else {
                    SetForegroundWindow(Handle);
                }
            } catch { }
        }

        /// <summary>
        /// Every hide records the position, so the next PlaceWindow can restore it.
        /// </summary>
        void HideWindow() { Cfg.X = Left; Cfg.Y = Top; Cfg.Save(); Hide(); }

        /// <summary>
        /// Anchors the window to the desktop icon while that icon is visible; otherwise it uses the
        /// saved position.
        /// </summary>
        void PlaceNearIcon() {
            if (PanelIcon == null || !PanelIcon.Visible) { PlaceWindow(); return; }
            Rectangle work = Screen.FromControl(PanelIcon).WorkingArea;
            Rectangle ic = PanelIcon.Bounds;
            // 默认贴在图标上方、右对齐；上方放不下就翻到下方，左右都不许出屏。
            int x = ic.Right - Width;
            // Example: an icon with Top 100 and a window Height of 244 gives y = -154, above the
            // work area, so the window flips to ic.Bottom + 10. Both axes are then clamped to an
            // 8-pixel margin inside the working area.
            int y = ic.Top - Height - 10;
            if (y < work.Top + 8) y = ic.Bottom + 10;
            x = Math.Max(work.Left + 8, Math.Min(x, work.Right - Width - 8));
            y = Math.Max(work.Top + 8, Math.Min(y, work.Bottom - Height - 8));
            Location = new Point(x, y);
        }

        /// <summary>
        /// Uses the saved Cfg.X and Cfg.Y unless they fall outside the virtual screen, with 100
        /// pixels kept clear at the right and 60 at the bottom. In that case the window goes 40
        /// pixels in from the primary screen's right edge and 120 down from its top.
        /// </summary>
        void PlaceWindow() {
            Rectangle vs = SystemInformation.VirtualScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int x = Cfg.X, y = Cfg.Y;
            if (x < vs.Left || x > vs.Right - 100 || y < vs.Top || y > vs.Bottom - 60) {
                x = wa.Right - Width - 40;
                y = wa.Top + 120;
            }
            Location = new Point(x, y);
        }

        /// <summary>
        /// Saves the position, hides the tray icon, and sets allowClose so OnFormClosing lets the
        /// close through, then ends the message loop.
        /// </summary>
        void Quit() {
            Cfg.X = Left; Cfg.Y = Top; Cfg.Save();
            allowClose = true;
            if (tray != null) tray.Visible = false;
            Close();
            Application.Exit();
        }

        // ---------------------------------------------------------------- 记录 / 设置

        // 便于脚本截图：把窗口摆到某个模式、填上示例文字。
        public void EnterSetupForShot() {
            // Puts the window into setup mode with the same status text ApplyMode would choose,
            // for scripted screenshots.
            settingsMode = true; status = string.IsNullOrEmpty(Cfg.Server) ? "填好服务器地址和口令就能开始记" : "服务器：" + Cfg.Server; statusColor = Theme.TextMuted;
            fldServer.Box.SelectionStart = fldServer.Box.TextLength;
            fldPw.Box.SelectionStart = 0;
            ApplyMode();
        }
        public void ForceComposeForShot() { settingsMode = false; status = "点桌面小图标打开 · Esc 收起"; statusColor = Theme.TextMuted; ApplyMode(); }
        /// <summary>
        /// Fills the compose view with sample text, a drawn image chip with id demo and a success
        /// status, without contacting the server.
        /// </summary>
        public void DemoForShot() {
            txt.Text = "把速记台挂到 8080，跟属性映射的 80 分开 #运维";
            txt.SelectionStart = txt.TextLength; txt.SelectionLength = 0;
            hint.Visible = false;
            var bmp = new Bitmap(120, 80);
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Theme.AccentSoft);
                using (var b = new SolidBrush(Theme.Accent)) {
                    g.FillRectangle(b, 10, 10, 100, 10);
                    g.FillRectangle(b, 10, 28, 66, 6);
                    g.FillRectangle(b, 10, 42, 84, 6);
                    g.FillRectangle(b, 10, 56, 48, 6);
                }
            }
            AddChip("demo", MakeThumb(bmp, 64, 44));
            SetStatus("已记录 № 00012 · 14:32", Theme.SuccessColor);
        }
        /// <summary>
        /// Closes like Quit, but without saving the position or calling Application.Exit.
        /// </summary>
        public void QuitForShot() { allowClose = true; if (tray != null) tray.Visible = false; Close(); }

        // 贴图：剪贴板里有图就转 PNG 走上传接口，发回的图片 id 进暂存区。
        // 纯文本（Ctrl+Shift+V 那类）仍走系统默认，别吃掉。
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Splits keyData into the key code and the modifier flags.
            Keys k = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) == Keys.Control;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;

            // Esc backs out of setup mode into compose mode, or hides the window from compose
            // mode; the key is always consumed.
            if (k == Keys.Escape) {
                if (settingsMode) { settingsMode = false; ApplyMode(); } else HideWindow();
                return true;
            }
            // In compose mode, Ctrl+V tries an image paste first and falls back to the normal text
            // paste when the clipboard has no image.
            if (ctrl && k == Keys.V && !settingsMode) {
                if (TryPasteImage()) return true;
                return base.ProcessCmdKey(ref msg, keyData);
            }
            // In compose mode, Enter and Ctrl+Enter both save, while Shift+Enter passes through as
            // a newline. In setup mode plain Enter falls through, and only Ctrl+Enter connects.
            if (k == Keys.Return || (ctrl && k == Keys.Return)) {
                if (!settingsMode) { if (shift) return base.ProcessCmdKey(ref msg, keyData); Save(); return true; }
            }
            if (ctrl && k == Keys.Return && settingsMode) { Connect(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns true whenever this method handled the paste, including errors and size or count
        /// rejections, so the textbox does not also paste; it returns false only when the clipboard
        /// holds no usable image.
        /// </summary>
        bool TryPasteImage() {
            try {
                if (!Clipboard.ContainsImage()) return false;
                var img = Clipboard.GetImage();
                if (img == null) return false;

                // Copies the clipboard image into a new Bitmap and encodes it as PNG in memory.
                using (var bmp = new Bitmap(img)) {
                    byte[] png;
                    using (var ms = new System.IO.MemoryStream()) {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        png = ms.ToArray();
                    }
                    // The 12 MB limit applies to the encoded PNG size.
                    if (png.Length > 12 * 1024 * 1024) {
                        SetStatus("图片太大（单张最大 12MB）", Theme.Danger); return true;
                    }
                    // A chip is added only after the server answers, so the uploads still on their
                    // way count too.
                    if (chips.Count + uploading >= 12) { SetStatus("一条最多 12 张图", Theme.Danger); return true; }

                    SetStatus("图片上传中…", Theme.TextMuted);
                    // The thumbnail and dimensions are taken here on the UI thread because bmp is
                    // disposed when the using block ends, which can happen before the worker runs.
                    var thumb = MakeThumb(bmp, 64, 44);
                    int w = bmp.Width, h = bmp.Height;
                    uploading++;
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                        string err;
                        string id = api.Upload(png, "image/png", w, h, Cfg.Password, out err);
                        // Back on the UI thread, a null id means failure and err gives the reason;
                        // otherwise the chip is added with the server's id.
                        BeginInvoke((MethodInvoker)delegate {
                            uploading--;
                            if (id == null) { Log("paste  image FAIL " + (err ?? "未知错误")); SetStatus("图片上传失败：" + (err ?? "未知错误"), Theme.Danger); return; }
                            Log("paste  image ok " + id);
                            AddChip(id, thumb);
                            SetStatus("已附上 1 张图", Theme.SuccessColor);
                        });
                    });
                }
                return true;
            } catch (Exception ex) {
                SetStatus("读取剪贴板失败：" + ex.Message, Theme.Danger);
                return true;
            }
        }

        /// <summary>
        /// Scales the image to cover the w by h box while keeping its aspect ratio, centres it and
        /// crops the overflow. Example: 1920 by 1080 into 64 by 44 gives ratio max(0.0333, 0.0407)
        /// = 0.0407, so it is drawn 78 by 44 at x = -7.
        /// </summary>
        static Bitmap MakeThumb(Image src, int w, int h) {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Theme.Tint);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float ratio = Math.Max((float)w / src.Width, (float)h / src.Height);
                int dw = (int)(src.Width * ratio), dh = (int)(src.Height * ratio);
                g.DrawImage(src, (w - dw) / 2, (h - dh) / 2, dw, dh);
            }
            return bmp;
        }

        /// <summary>
        /// Clicking a chip removes it from both the list and the row; ApplyMode then re-lays out
        /// the window and hides the row once it is empty.
        /// </summary>
        void AddChip(string id, Bitmap thumb) {
            var chip = new ChipBox(id, thumb);
            chip.Click += (s, e) => { chips.Remove(chip); chipRow.Controls.Remove(chip); chip.Dispose(); ApplyMode(); };
            chips.Add(chip);
            chipRow.Controls.Add(chip);
            ApplyMode();
        }

        /// <summary>
        /// Sends the trimmed text and all chip ids in one Create call on a worker; the password is
        /// read from Cfg before the work is queued.
        /// </summary>
        void Save() {
            if (busy) return;
            string text = txt.Text.Trim();
            // An entry may be text only, images only or both; whitespace-only text with no images
            // is refused.
            if (text.Length == 0 && chips.Count == 0) { SetStatus("写点什么，或贴一张图", Theme.TextMuted); return; }
            busy = true; btnSave.Enabled = false; SetStatus("保存中…", Theme.TextMuted);

            var ids = new System.Collections.Generic.List<string>();
            foreach (var c in chips) ids.Add(c.Id);
            string pw = Cfg.Password;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string no, err;
                api.Create(text, ids, pw, out no, out err);
                // On error the text and images are kept so the user can retry. On success the
                // status shows the returned entry number and time, and what was sent is cleared;
                // text typed or images attached meanwhile stay for the next entry.
                BeginInvoke((MethodInvoker)delegate {
                    busy = false; btnSave.Enabled = true;
                    if (err != null) { SetStatus("没保存上：" + err, Theme.Danger); return; }
                    string when = DateTime.Now.ToString("HH:mm");
                    SetStatus("已记录 № " + no + " · " + when, Theme.SuccessColor);
                    if (txt.Text.Trim() == text) txt.Clear();
                    // The sent chips are removed from the row as well as the list, so no
                    // thumbnails stay on screen.
                    foreach (var c in chips.FindAll(k => ids.Contains(k.Id))) { chipRow.Controls.Remove(c); chips.Remove(c); c.Dispose(); }
                    ApplyMode();
                    txt.Focus();
                    if (Cfg.HideAfterSave) HideWindow();
                });
            });
        }

        /// <summary>
        /// Writes both the fields and the label, so the next ApplyMode shows the same message.
        /// </summary>
        void SetStatus(string s, Color c) { status = s; statusColor = c; statusLabel.Text = s; statusLabel.ForeColor = c; }

        // ---------------------------------------------------------------- 设置模式

        void EnterSetup() {
            // Refills the fields from Cfg each time and clears the password field, so the password
            // must be typed again to reconnect.
            settingsMode = true;
            fldServer.Box.Text = Cfg.Server;
            fldUser.Box.Text = string.IsNullOrEmpty(Cfg.Username) ? "admin" : Cfg.Username;
            fldPw.Box.Text = "";
            fldServer.Box.SelectionStart = fldServer.Box.TextLength;
            fldPw.Box.SelectionStart = 0;
            ApplyMode();
        }

        /// <summary>
        /// 用 probe 登录，通过后才写配置。
        /// </summary>
        void Connect() {
            // The password is not trimmed, unlike the server and user name.
            string server = fldServer.Box.Text.Trim();
            string user = fldUser.Box.Text.Trim();
            string pw = fldPw.Box.Text;
            if (server.Length == 0) { setupErr.Text = "先填服务器地址"; return; }
            if (user.Length == 0) { setupErr.Text = "先填用户名"; return; }
            if (pw.Length == 0) { setupErr.Text = "先填口令"; return; }
            if (!server.StartsWith("http")) server = "http://" + server;
            setupErr.Text = "连接中…";
            btnConnect.Enabled = false;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string err;
                // Logs in with a fresh Api instance. Cfg and the current api change only after the
                // login succeeds, so a failed attempt leaves the old connection in place.
                var probe = new Api(server);
                probe.Username = user;
                bool ok = probe.Login(pw, out err);
                BeginInvoke((MethodInvoker)delegate {
                    btnConnect.Enabled = true;
                    if (!ok) {
                        setupErr.Text = err ?? "连接失败";
                        return;
                    }
                    Cfg.Server = server;
                    Cfg.Username = user;
                    Cfg.Password = pw;
                    Cfg.Save();
                    api = probe;
                    settingsMode = false;
                    setupErr.Text = "";
                    ApplyMode();
                    SetStatus("已连接 · " + server, Theme.SuccessColor);
                    txt.Focus();
                });
            });
        }

        /// <summary>
        /// Writes or deletes a per-user Run value named MemoFloat that holds the quoted executable
        /// path. If the key cannot be opened or the registry call throws, nothing changes.
        /// </summary>
        static void SetAutoStart(bool on) {
            try {
                const string key = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true)) {
                    if (k == null) return;
                    if (on) k.SetValue("MemoFloat", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("MemoFloat", false);
                }
            } catch { }
        }

        /// <summary>
        /// A user close, such as Alt+F4, only hides the window unless Quit has set allowClose;
        /// closes for other reasons go through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!allowClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideWindow(); return; }
            base.OnFormClosing(e);
        }
    }
}
