/*
 * Holds the shared colours, fonts, images and button factory used by every window, plus a base
 * window and an about dialog built from them. KyForm lays out a header, a two-colour stripe, a
 * body panel that subclasses fill, and a status bar. It opens KyAbout from the header mark, a
 * header button or F1. When started with a --kyshot= argument, KyForm waits after first showing
 * and lets the subclass stage content through PrepareShotAsync. It can also open the about dialog,
 * then copies the target window from the screen into a PNG at the given path and exits. Ky.Run
 * starts the program so visual styles are set before any window is built.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObleRio
{
    /// <summary>
    /// The shared look of ObleRio's windows (colours, fonts, images, buttons) and their common
    /// helpers.
    /// </summary>
    public static class Ky
    {
        /// <summary>
        /// Brand palette: Red and Yellow also paint the stripes in KyForm and KyAbout, Dark colours
        /// the status bar and text, and Back is the window background.
        /// </summary>
        public static readonly Color Red = Color.FromArgb(200, 30, 45), Yellow = Color.FromArgb(250, 190, 30),
            Dark = Color.FromArgb(35, 40, 50), Gray = Color.FromArgb(110, 115, 125), Back = Color.FromArgb(243, 244, 246);
        /// <summary>
        /// Shared static fonts that controls only reference, so they must stay undisposed for the
        /// life of the process.
        /// </summary>
        public static readonly Font UiFont = new Font("Segoe UI", 9.5f), UiBold = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            TitleFont = new Font("Segoe UI", 16f, FontStyle.Bold), SubFont = new Font("Segoe UI", 9f),
            Mono = new Font(FontFamily.GenericMonospace, 9.5f);
        // The art is missing: blank placeholders.
        public static readonly Icon AppIcon = SystemIcons.Application;
        public static readonly Image Mark = new Bitmap(48, 48), Logo = new Bitmap(200, 200);
        public static readonly string Version = typeof(Ky).Assembly.GetName().Version.ToString(3);
        // The same test KyForm makes for screenshot mode.
        public static bool ShotMode { get { return Environment.GetCommandLineArgs().Any(a => a.StartsWith("--kyshot=")); } }

        /// <summary>
        /// A flat button; the primary one is filled with the brand red.
        /// </summary>
        public static Button Btn(string text, bool primary, EventHandler click)
        {
            // AutoSize fits the button to its text; the 8-pixel right margin spaces buttons placed
            // side by side in flow panels.
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = primary ? UiBold : UiFont,
                BackColor = primary ? Red : Color.White, ForeColor = primary ? Color.White : Dark, Margin = new Padding(0, 0, 8, 0)
            };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// On Windows, Process.Start with a bare address asks the shell to open it, which the .NET
        /// Framework does by default.
        /// </summary>
        public static void OpenUrl(string url)
        {
            // Mono can't shell-execute an address; xdg-open hands it to the browser there.
            if (Environment.OSVersion.Platform == PlatformID.Unix) System.Diagnostics.Process.Start("xdg-open", url);
            else System.Diagnostics.Process.Start(url);
        }

        public static void Info(IWin32Window owner, string text)
        {
            // Passing the owner keeps the box on top of that window.
            MessageBox.Show(owner, text, "Məlumat", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(IWin32Window owner, Exception ex, string text)
        {
            // The exception message follows the caller's text after a blank line.
            MessageBox.Show(owner, text + "\n\n" + ex.Message, "Xəta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Takes a factory rather than a form so the form is built only after these two calls;
        /// SetCompatibleTextRenderingDefault must run before any window is created or WinForms
        /// throws.
        /// </summary>
        public static void Run(Func<Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks on the message loop until the main form closes or Application.Exit runs.
            Application.Run(create());
        }
    }

    /// <summary>
    /// Base window: subclasses add controls to Body and HeaderButtons, set Status, and may override
    /// PrepareShot or PrepareShotAsync, or call ShowCentered, to choose what screenshot mode
    /// captures.
    /// </summary>
    public class KyForm : Form
    {
        protected readonly Panel Body;
        protected readonly FlowLayoutPanel HeaderButtons;
        private readonly Label _status;
        private readonly string _title, _subtitle, _aboutText;
        /// <summary>
        /// Set by ShowCentered; when non-null it is captured instead of this window in screenshot
        /// mode.
        /// </summary>
        protected Form ShotTarget;

        /// <summary>
        /// Matches the native RECT layout (left, top, right, bottom) that DwmGetWindowAttribute
        /// fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);

        public KyForm(string title, string subtitle, string aboutText)
        {
            // Kept so every about dialog, including the one opened in screenshot mode, is built
            // with the same texts.
            _title = title; _subtitle = subtitle; _aboutText = aboutText;
            Text = title + " – ObleRio";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont;
            BackColor = Ky.Back;
            // Scales the fixed pixel sizes below with the monitor DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);
            Size = new Size(1200, 780);

            var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
            var mark = new PictureBox
            {
                Image = Ky.Mark, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(48, 48), Location = new Point(14, 10), Cursor = Cursors.Hand
            };
            // Clicking the header mark also opens the about dialog.
            mark.Click += (s, e) => ShowAbout();
            var appLabel = new Label
            {
                Text = title, Font = Ky.TitleFont, ForeColor = Ky.Dark,
                AutoSize = true, Location = new Point(70, 9)
            };
            var sub = new Label
            {
                Text = subtitle, Font = Ky.SubFont, ForeColor = Ky.Gray,
                AutoSize = true, Location = new Point(72, 40)
            };
            // Docked right and auto-sized so buttons added by subclasses line up from the right
            // edge while the title labels stay at fixed positions on the left.
            HeaderButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Padding = new Padding(0, 18, 12, 0), BackColor = Color.White
            };
            HeaderButtons.Controls.Add(Ky.Btn("ObleRio haqqında", false, (s, e) => ShowAbout()));
            header.Controls.AddRange(new Control[] { HeaderButtons, mark, appLabel, sub });

            var stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
            stripe.Paint += (s, e) =>
            {
                // Red takes 62% of the width by integer math and yellow the rest; width 1000 gives
                // red 0–620 and yellow 620–1000.
                int w = stripe.Width * 62 / 100;
                using (var b1 = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(b1, 0, 0, w, 4);
                using (var b2 = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(b2, w, 0, stripe.Width - w, 4);
            };
            // The painting depends on the width, so a resize must force a full repaint or stale
            // stripe parts remain.
            stripe.Resize += (s, e) => stripe.Invalidate();

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Ky.Dark };
            _status = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0), Text = "Hazırdır"
            };
            var link = new LinkLabel
            {
                Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 6, 10, 0),
                Text = "ObleRio · 1C proqramlaşdırma və təhsil mərkəzi · oblerio.example",
                LinkColor = Ky.Yellow, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline
            };
            // Only the trailing domain part is clickable: the area starts at the text length minus
            // the domain's length and spans that length.
            link.LinkArea = new LinkArea(link.Text.Length - "oblerio.example".Length, "oblerio.example".Length);
            link.LinkClicked += (s, e) => Ky.OpenUrl("https://oblerio.example");
            bottom.Controls.Add(_status);
            bottom.Controls.Add(link);

            Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Ky.Back };
            // Docking is resolved from the last added control back to the first: bottom takes the
            // bottom edge, header then stripe stack at the top, and Body, added first, fills what
            // remains; changing this order changes the layout.
            Controls.Add(Body);
            Controls.Add(stripe);
            Controls.Add(header);
            Controls.Add(bottom);

            // Lets the form see F1 before the focused child control does, so the about dialog
            // opens from any control.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) { ShowAbout(); e.Handled = true; } };

            // Screenshot mode: the text after the 9-character --kyshot= prefix is the output PNG
            // path.
            string shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kyshot="));
            if (shot != null)
            {
                bool about = Environment.GetCommandLineArgs().Contains("--kyabout");
                // Runs after the window first appears; the delays give layout, painting and the
                // subclass's staging time to finish before the screen is copied.
                Shown += async (s, e) =>
                {
                    await System.Threading.Tasks.Task.Delay(1500);
                    // Failures while staging are swallowed so a screenshot is still taken.
                    try { await PrepareShotAsync(); } catch { }
                    await System.Threading.Tasks.Task.Delay(1500);

                    Form target = ShotTarget ?? this;
                    if (about)
                    {
                        var ab = new KyAbout(_title, _subtitle, _aboutText)
                        {
                            StartPosition = FormStartPosition.CenterParent
                        };
                        ab.Show(this);
                        target = ab;
                        await System.Threading.Tasks.Task.Delay(800);
                    }
                    // CopyFromScreen copies whatever is visible, so the target is raised, focused
                    // and repainted first.
                    target.TopMost = true;
                    target.Activate();
                    target.Refresh();
                    await System.Threading.Tasks.Task.Delay(600);

                    // Kölgə kənarını çıxart: DWM genişləndirilmiş çərçivə ölçüsü
                    var rect = target.Bounds;
                    // When the DWM call returns 0, its bounds leave out the drop shadow that
                    // Bounds includes; otherwise Bounds is used as is.
                    if (DwmGetWindowAttribute(target.Handle, 9 /*EXTENDED_FRAME_BOUNDS*/,
                            out RECT rc, Marshal.SizeOf(typeof(RECT))) == 0)
                        rect = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B);

                    using (var bmp = new Bitmap(rect.Width, rect.Height))
                    {
                        using (var g = Graphics.FromImage(bmp))
                            g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
                        bmp.Save(shot.Substring(9), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Ends the program once the image is saved, so screenshot mode needs no user
                    // action.
                    Application.Exit();
                };
            }
        }

        protected virtual void PrepareShot() { }
        /// <summary>
        /// Subclasses needing asynchronous staging override this; the rest override PrepareShot,
        /// which this default calls synchronously.
        /// </summary>
        protected virtual System.Threading.Tasks.Task PrepareShotAsync() { PrepareShot(); return System.Threading.Tasks.Task.CompletedTask; }
        protected void ShowCentered(Form f)
        {
            // Manual placement set before Show stops WinForms from positioning the window;
            // afterwards it is centred on this form, e.g. a 400×300 window over a 1200×780 form at
            // (100, 50) lands at (500, 290). It then becomes the screenshot target.
            f.StartPosition = FormStartPosition.Manual;
            f.Show(this);
            f.Location = new Point(
                Left + (Width - f.Width) / 2,
                Top + (Height - f.Height) / 2);
            ShotTarget = f;
        }

        /// <summary>
        /// Refresh repaints the label at once, so status text appears even while a long loop on the
        /// UI thread holds up normal painting.
        /// </summary>
        public string Status { get { return _status.Text; } set { _status.Text = value; _status.Refresh(); } }

        public void ShowAbout()
        {
            // Modal and disposed after closing, so each call builds a fresh dialog.
            using (var ab = new KyAbout(_title, _subtitle, _aboutText))
                ab.ShowDialog(this);
        }
    }

    /// <summary>
    /// About dialog that sizes itself to its content: name, version and about text beside the logo,
    /// then fixed texts and two buttons.
    /// </summary>
    public class KyAbout : Form
    {
        public KyAbout(string app, string subtitle, string aboutApp)
        {
            // Makes an auto-sized label that wraps at maxWidth; a MaximumSize height of 0 leaves
            // the height unlimited, so longer text grows downward.
            Label L(string text, Font font, Color color, int maxWidth, Padding margin)
            {
                return new Label
                {
                    Text = text, Font = font, ForeColor = color, AutoSize = true,
                    MaximumSize = new Size(maxWidth, 0), Margin = margin
                };
            }

            Text = "ObleRio haqqında";
            Icon = Ky.AppIcon;
            Font = Ky.UiFont;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The dialog grows or shrinks to fit root plus the 20-pixel padding.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(20);

            // Single column stacking the logo row, the stripe, the texts and the buttons.
            var root = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(20, 20)
            };
            // loqo + mətn yan-yana
            var holder = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            var logo = new PictureBox
            {
                Image = Ky.Logo, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(200, 200), Margin = new Padding(0, 0, 16, 0)
            };
            // Top-down column of the name, version line and about text, each wrapping at 424
            // pixels.
            var right = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0)
            };
            right.Controls.Add(L(app, Ky.TitleFont, Ky.Dark, 424, new Padding(0, 4, 0, 2)));
            right.Controls.Add(L("Versiya " + Ky.Version + " · pulsuz tətbiq", Ky.SubFont, Ky.Gray, 424, new Padding(2, 0, 0, 10)));
            right.Controls.Add(L(aboutApp, Ky.UiFont, Ky.Dark, 424, new Padding(2, 0, 0, 0)));
            holder.Controls.Add(logo, 0, 0);
            holder.Controls.Add(right, 1, 0);
            root.Controls.Add(holder);

            var sep = new Panel { Size = new Size(640, 3), Margin = new Padding(0, 14, 0, 10) };
            sep.Paint += (s, e) =>
            {
                // Same 62/38 red-yellow split as KyForm's stripe, over a fixed 640-pixel width.
                using (var b1 = new SolidBrush(Ky.Red)) e.Graphics.FillRectangle(b1, 0, 0, sep.Width * 62 / 100, 3);
                using (var b2 = new SolidBrush(Ky.Yellow)) e.Graphics.FillRectangle(b2, sep.Width * 62 / 100, 0, sep.Width, 3);
            };
            root.Controls.Add(sep);

            root.Controls.Add(L("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", Ky.UiBold, Ky.Red, 640, new Padding(0, 0, 0, 6)));
            root.Controls.Add(L("ObleRio Bakıda fəaliyyət göstərən komandadır: 1C proqramlaşdırma, sistem inteqrasiyası, n8n əsaslı biznes avtomatlaşdırması və 1C təlimləri (fərdi və korporativ kurslar) üzrə xidmət göstərir.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            root.Controls.Add(L("oblerio.example saytında pulsuz 1C emalları, onlayn alətlər (əmək haqqı, kredit, ƏDV kalkulyatorları, QR Studio), 1C xətaları kataloqu, kurs proqramı və məqalələr var. Bu tətbiq ObleRio tərəfindən pulsuz paylanır.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
            root.Controls.Add(L("Sayt: oblerio.example   ·   Telefon: +994 00 000 00 00", Ky.UiFont, Ky.Gray, 640, new Padding(0, 0, 0, 12)));

            // RightToLeft flow puts the first added button, the close button, at the right edge
            // with the site button to its left.
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Size = new Size(640, 40), Margin = new Padding(0) };
            var ok = Ky.Btn("Bağla", false, (s, e) => Close());
            var go = Ky.Btn("oblerio.example saytına keç", true, (s, e) => Ky.OpenUrl("https://oblerio.example"));
            btns.Controls.Add(ok); btns.Controls.Add(go);
            root.Controls.Add(btns);
            // Both Enter and Esc press the close button.
            AcceptButton = ok; CancelButton = ok;
            Controls.Add(root);
        }
    }
}
