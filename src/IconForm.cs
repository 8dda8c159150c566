/*
 * Renders a small borderless, top-most square that stays off the taskbar and serves as a launcher
 * for the Float panel. A left click toggles the panel. A left drag of more than 3 pixels moves the
 * window instead. When the drag ends, the position is either written to Config and saved, or reset
 * by PlaceIcon if the window landed nearly off every screen. Every context-menu item hands its
 * work to the panel. The size is set in the constructor and again in OnShown, and the region is
 * rebuilt after each, so the rounded shape always matches the final Width and Height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoFloat {
    internal sealed class IconForm : Form {
        /// <summary>
        /// Side length in pixels of the square client area, also used by PlaceIcon for the default
        /// position and the clamping bounds.
        /// </summary>
        const int Side = 46;
        public Config Cfg;
        public Float Panel;
        /// <summary>
        /// dragging is set by a left press and cleared on release or leave; moved turns true only
        /// after the pointer passes the 3-pixel threshold, which is what separates a drag from a
        /// click.
        /// </summary>
        bool hover, dragging, moved;
        /// <summary>
        /// Press point in client coordinates, kept so the window holds the same offset under the
        /// cursor while dragged.
        /// </summary>
        Point grab;

        /// <summary>
        /// These Win32 imports are used only by FocusPanel.
        /// </summary>
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr pid);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        public IconForm(Config cfg, Float panel) {
            Cfg = cfg;
            Panel = panel;
            Text = "速记";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(Side, Side);
            Float.Log("icon   ctor  size=" + ClientSize);
            BackColor = Theme.Background;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            AutoScaleMode = AutoScaleMode.None;
            // With AllPaintingInWmPaint and UserPaint, the background erase is skipped and OnPaint
            // draws every pixel; ResizeRedraw repaints after any size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Float.Log("icon   ctor+ size=" + ClientSize);
            BuildMenu();
            Float.Log("icon   ctor2 size=" + ClientSize);
        }

        void BuildMenu() {
            var m = new ContextMenuStrip();
            m.Items.Add("打开速记", null, delegate { Panel.ShowWindow(); });
            m.Items.Add("打开网页版（看全部）", null, delegate { Panel.OpenWebForMenu(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("设置服务器 / 口令…", null, delegate { Panel.EnterSetupPublic(); Panel.ShowWindow(); });
            m.Items.Add("隐藏这个小图标", null, delegate {
                Visible = false;
                Panel.HidePanelForMenu();
                Float.Log("icon   hidden");
            });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("退出", null, delegate { Panel.QuitPublic(); });
            ContextMenuStrip = m;
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000;   // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            ApplyRegion();
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Re-assert the size once the native handle exists and pin the
            // region again.
            ClientSize = new Size(Side, Side);
            ApplyRegion();
            PlaceIcon();
            Float.Log("icon   shown bounds=" + Bounds + " client=" + ClientSize);
        }

        // Round the window with a REGION, not a rounded paint: the window
        // is genuinely transparent outside the rounded shape.
        void ApplyRegion() {
            // The region is built from the current Width and Height, so it must run after the size
            // is final; radius 13 matches the path OnPaint fills.
            using (GraphicsPath gp = GraphicsHelper.Round(new Rectangle(0, 0, Width, Height), 13)) {
                Region = new Region(gp);
            }
        }

        void PlaceIcon() {
            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            int x = Cfg.IX, y = Cfg.IY;
            // Saved coordinates count as unset when negative or more than 200 px past the working
            // area's right or bottom edge; example: a 1920x1040 working area at the origin gives x
            // = 1920-46-22 = 1852 and y = (1040-46)/2 = 497.
            if (x < 0 || y < 0 || x > r.Right + 200 || y > r.Bottom + 200) {
                x = r.Right - Side - 22;
                y = r.Top + (r.Height - Side) / 2;   // right edge, vertically centred
            }
            // Clamping lets the window overhang each edge by at most 10 px; example: a saved x of
            // 1900 becomes min(1900, 1920-46+10) = 1884.
            x = Math.Max(r.Left - 10, Math.Min(x, r.Right - Side + 10));
            y = Math.Max(r.Top - 10, Math.Min(y, r.Bottom - Side + 10));
            Location = new Point(x, y);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Shrinking by one pixel keeps the 1.6 px hover outline inside the clipped region.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath gp = GraphicsHelper.Round(r, 13)) {
                using (var bg = new SolidBrush(hover ? Color.FromArgb(32, 36, 46) : Theme.TextPrimary))
                    g.FillPath(bg, gp);
                if (hover)
                    using (var pen = new Pen(Theme.Accent, 1.6f)) g.DrawPath(pen, gp);
            }
            using (StringFormat sf = new StringFormat()) {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                using (Font ft = Theme.CreateFont(15, FontStyle.Bold))
                using (var br = new SolidBrush(Color.White))
                    g.DrawString("千", ft, br,
                        new RectangleF(0, 1, Width, Height + 1), sf);
            }
        }

        protected override void OnMouseEnter(EventArgs e) {
            hover = true; Invalidate(); base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            // Clearing dragging here ends any drag once the pointer leaves the window.
            hover = false; dragging = false; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            dragging = true; moved = false; grab = e.Location;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!dragging) return;
            // Until either axis moves more than 3 px nothing happens, so slight jitter during a
            // click still counts as a click.
            if (!moved && (Math.Abs(e.X - grab.X) > 3 || Math.Abs(e.Y - grab.Y) > 3)) moved = true;
            if (!moved) return;
            // Example: with grab at (10,12) and the pointer at screen (500,300), the window moves
            // to (490,288).
            Point s = PointToScreen(e.Location);
            Location = new Point(s.X - grab.X, s.Y - grab.Y);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            dragging = false;
            if (moved) {
                Rectangle vs = SystemInformation.VirtualScreen;
                // Tested against the virtual screen, which spans all monitors; a window with less
                // than 20 px left inside that screen on any side counts as off-screen.
                bool offscreen = Left + Width < vs.Left + 20 || Left > vs.Right - 20
                    || Top + Height < vs.Top + 20 || Top > vs.Bottom - 20;
                if (offscreen) { PlaceIcon(); Float.Log("icon   offscreen → reset"); }
                else { Cfg.IX = Left; Cfg.IY = Top; Cfg.Save(); Float.Log("icon   moved " + Left + "," + Top); }
                return;
            }
            // Reached only by a left release with no drag movement.
            Panel.ToggleFromIcon();
        }

        protected override void WndProc(ref Message m) { base.WndProc(ref m); }

        public void FocusPanel() {
            // Bring the panel forward without focusing from a non-focused
            // window directly — AttachThreadInput is the reliable dance.
            try {
                // Does nothing while the panel is hidden, and every exception is swallowed. If the
                // foreground window belongs to another thread, this thread's input is attached to
                // that thread just long enough for SetForegroundWindow, then detached. If there is
                // no foreground thread (0) or it is this thread, the call is made directly.
                IntPtr fg = GetForegroundWindow();
                if (Panel.Visible) {
                    uint fgThread = GetWindowThreadProcessId(fg, IntPtr.Zero);
                    uint ownThread = GetCurrentThreadId();
                    if (fgThread != 0 && fgThread != ownThread) {
                        AttachThreadInput(ownThread, fgThread, true);
                        SetForegroundWindow(Panel.Handle);
                        AttachThreadInput(ownThread, fgThread, false);
                    } else SetForegroundWindow(Panel.Handle);
                }
            } catch { }
        }
    }
}
