/*
 * Batch-edits Remote Desktop .rdp files: the user collects file paths, picks screen, colour-depth
 * and redirection options, previews the rewritten text, then writes it back. Settings turns the
 * controls into a key-to-value map, and ApplySettings rewrites one file's text with that map.
 * Preview runs this over every path for display only, while Apply runs it again and writes each
 * file after copying it to a .bak backup. With no files, or in screenshot mode, a built-in sample
 * gives the window something to show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ObleRio.RdpParametrDuzeldici
{
    public class MainForm : KyForm
    {
        /// <summary>
        /// Shows file names only; the full paths sit at the same positions in _paths.
        /// </summary>
        private readonly ListBox _files = new ListBox { Dock = DockStyle.Fill, Font = Ky.UiFont, BorderStyle = BorderStyle.None };
        private readonly ComboBox _screen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly ComboBox _color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly CheckBox _multimon = new CheckBox { Text = "Çox monitor (use multimon)", AutoSize = true, ForeColor = Ky.Dark };
        /// <summary>
        /// Checked means redirection is turned off: Settings writes 0 when checked, as for printers
        /// below.
        /// </summary>
        private readonly CheckBox _drives = new CheckBox { Text = "Lokal diskləri yönləndirmə (redirectdrives:0)", AutoSize = true, ForeColor = Ky.Dark };
        private readonly CheckBox _printers = new CheckBox { Text = "Printerləri yönləndirmə (redirectprinters:0)", AutoSize = true, ForeColor = Ky.Dark };
        /// <summary>
        /// Unlike the two above, checked writes 1; it starts checked.
        /// </summary>
        private readonly CheckBox _clip = new CheckBox { Text = "Buferi (clipboard) yönləndir (redirectclipboard:1)", AutoSize = true, ForeColor = Ky.Dark, Checked = true };
        private readonly TextBox _out = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Ky.Mono, BackColor = Color.White, Dock = DockStyle.Fill };
        private const string AboutText = "Windows RDP (.rdp) fayllarını oxuyur və parametrlərini (ekran ölçüsü, çox monitor, lokal disk/printer/buferin yönləndirilməsi, rəng dərinliyi) redaktə edir — bir və ya bir neçə faylı eyni anda.\n\nƏvvəlcə dəyişiklikləri ÖNİZLƏMƏ edir; yalnız \"Fayllara yaz\" düyməsi faylları real dəyişir (yedək .bak yaradaraq). Demo/şəkil rejimində yalnız önizləmə göstərilir.";

        /// <summary>
        /// Full paths of the added files without duplicates; the list Preview and Apply process.
        /// </summary>
        private List<string> _paths = new List<string>();

        public MainForm() : base("RDP Parametr Düzəldici", ".rdp fayllarını toplu redaktə et (ekran, resurs, bufer)", AboutText)
        {
            // Yuxarı düymələr
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
            top.Controls.Add(Ky.Btn("📂  Fayl əlavə et", false, (s, e) => AddFiles()));
            // Clears paths, display list and output together so they stay in step.
            top.Controls.Add(Ky.Btn("✖  Siyahını təmizlə", false, (s, e) => { _paths.Clear(); _files.Items.Clear(); _out.Clear(); }));
            top.Controls.Add(Ky.Btn("👁  Önizləmə", true, (s, e) => Preview()));
            top.Controls.Add(Ky.Btn("💾  Fayllara yaz", false, (s, e) => Apply()));
            top.Controls.Add(Ky.Btn("Nümunə", false, (s, e) => LoadDemo()));

            // Parametrlər paneli
            _screen.Items.AddRange(new object[] { "— dəyişmə —", "Tam ekran", "1920×1080", "1600×900", "1366×768", "1280×720" });
            _color.Items.AddRange(new object[] { "— dəyişmə —", "32 bit", "24 bit", "16 bit", "15 bit" });
            // Index 0 in both lists means the key is left untouched.
            _screen.SelectedIndex = 0; _color.SelectedIndex = 0;
            var opt = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, Padding = new Padding(0, 0, 0, 8) };
            opt.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            opt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Row("Ekran:", _screen);
            Row("Rəng dərinliyi:", _color);
            Row("", _multimon);
            Row("", _drives);
            Row("", _printers);
            Row("", _clip);
            // Each Row call fills one row of the two-column table: the label in the 130-pixel
            // column, the control in the rest.
            void Row(string lbl, Control c)
            {
                opt.Controls.Add(new Label { Text = lbl, ForeColor = Ky.Gray, AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
                c.Margin = new Padding(0, 3, 0, 3);
                opt.Controls.Add(c);
            }

            // Ortada: fayl siyahısı sol, önizləmə sağ
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 320, Orientation = Orientation.Vertical };
            var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
            left.Controls.Add(_files);
            left.Controls.Add(new Label { Text = ".rdp faylları", ForeColor = Color.White, BackColor = Ky.Dark, Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Font = Ky.UiBold });
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
            right.Controls.Add(_out);
            right.Controls.Add(new Label { Text = "Önizləmə / nəticə", ForeColor = Color.White, BackColor = Ky.Dark, Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Font = Ky.UiBold });
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(right);

            // Same reverse docking as the base window: split, added first, fills the space below
            // opt, and top sits above opt.
            Body.Controls.Add(split);
            Body.Controls.Add(opt);
            Body.Controls.Add(top);
            Status = "\".rdp\" faylları əlavə edin, parametrləri seçin, \"Önizləmə\" edin, sonra \"Fayllara yaz\".";
        }

        private void AddFiles()
        {
            using (var dlg = new OpenFileDialog { Filter = "RDP faylları (*.rdp)|*.rdp|Bütün fayllar (*.*)|*.*", Multiselect = true })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    foreach (var f in dlg.FileNames)
                        if (!_paths.Contains(f)) { _paths.Add(f); _files.Items.Add(Path.GetFileName(f)); }
            }
        }

        /// <summary>
        /// Screen and colour keys appear only when a choice past index 0 is made; the monitor and
        /// three redirection keys are written every time. Example: "1366×768" gives screen mode
        /// id:i=1, desktopwidth:i=1366, desktopheight:i=768, while full screen gives only screen
        /// mode id:i=2.
        /// </summary>
        private Dictionary<string, string> Settings()
        {
            var s = new Dictionary<string, string>();
            if (_screen.SelectedIndex > 0)
            {
                if (_screen.Text == "Tam ekran")
                    s["screen mode id:i"] = "2";
                else
                {
                    var p = _screen.Text.Split('×');
                    s["screen mode id:i"] = "1"; s["desktopwidth:i"] = p[0]; s["desktopheight:i"] = p[1];
                }
            }
            // Takes the number before the space, e.g. "16 bit" gives "16".
            if (_color.SelectedIndex > 0) s["session bpp:i"] = _color.Text.Split(' ')[0];
            s["use multimon:i"] = _multimon.Checked ? "1" : "0";
            s["redirectdrives:i"] = _drives.Checked ? "0" : "1";
            s["redirectprinters:i"] = _printers.Checked ? "0" : "1";
            s["redirectclipboard:i"] = _clip.Checked ? "1" : "0";
            return s;
        }

        // RDP faylında "key:type:value" sətirlərini əvəzləyir/əlavə edir
        private static string ApplySettings(string content, Dictionary<string, string> set)
        {
            // Normalises line ends so splitting on \n works for both CRLF and LF files.
            var lines = content.Replace("\r\n", "\n").Split('\n').ToList();
            foreach (var kv in set)
            {
                bool replaced = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var l = lines[i].TrimStart();
                    // Quick prefix test; the check below compares the whole name and type.
                    if (l.StartsWith(kv.Key + ":", StringComparison.OrdinalIgnoreCase) || (l.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase) && l.Contains(":")))
                    {
                        // Everything before the last colon, e.g. "session bpp:i:16" gives "session
                        // bpp:i", which must equal the key case-insensitively before the line is
                        // replaced.
                        var existing = lines[i].Substring(0, lines[i].LastIndexOf(':') + 1).TrimEnd(':');
                        if (existing.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = kv.Key + ":" + kv.Value;
                            replaced = true;
                            // Only the first matching line is rewritten; later duplicates keep
                            // their values.
                            break;
                        }
                    }
                }
                // Keys not found are appended at the end.
                if (!replaced) lines.Add(kv.Key + ":" + kv.Value);
            }
            // Blank lines are dropped and the rest rejoined with CRLF.
            return string.Join("\r\n", lines.Where(l => l.Trim().Length > 0));
        }

        private void Preview()
        {
            // With no paths the sample preview is shown instead, which also changes the option
            // controls.
            if (_paths.Count == 0) { _out.Text = DemoPreview(); return; }
            var set = Settings();
            var sb = new StringBuilder();
            foreach (var f in _paths)
            {
                sb.AppendLine("===== " + Path.GetFileName(f) + " =====");
                // A file that can't be read shows its error in place and the rest still preview.
                try { sb.AppendLine(ApplySettings(File.ReadAllText(f), set)); }
                catch (Exception ex) { sb.AppendLine("XƏTA: " + ex.Message); }
                sb.AppendLine();
            }
            _out.Text = sb.ToString();
            Status = _paths.Count + " fayl üçün önizləmə hazırdır. Yazmaq üçün \"Fayllara yaz\".";
        }

        private void Apply()
        {
            if (_paths.Count == 0) { Ky.Info(this, "Əvvəlcə .rdp faylları əlavə edin."); return; }
            // Screenshot mode never writes files; it only previews.
            if (Ky.ShotMode) { Preview(); return; }
            if (MessageBox.Show(this, _paths.Count + " fayl dəyişdiriləcək (hər biri üçün .bak yedəyi yaradılır). Davam edilsin?",
                "Təsdiq", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var set = Settings();
            int done = 0;
            foreach (var f in _paths)
            {
                // A failing file gets its own message box and the loop moves on; done counts only
                // files fully written.
                try
                {
                    // The new text is computed before anything is touched, so a read failure
                    // changes neither file nor backup; the copy overwrites any older .bak.
                    var c = ApplySettings(File.ReadAllText(f), set);
                    File.Copy(f, f + ".bak", true);
                    // Written as UTF-16 (Encoding.Unicode, with a byte-order mark).
                    File.WriteAllText(f, c, Encoding.Unicode);
                    done++;
                }
                catch (Exception ex) { Ky.Error(this, ex, "Yazılmadı: " + Path.GetFileName(f)); }
            }
            // Re-reads the written files; applying the same settings again yields the same text,
            // so the preview shows what is now on disk.
            Preview();
            Status = done + " / " + _paths.Count + " fayl yeniləndi (.bak yedəkləri saxlanıldı).";
        }

        private string DemoPreview()
        {
            // Overwrites the user's current choices; screen index 3 is "1600×900".
            _screen.SelectedIndex = 3; _color.SelectedIndex = 1; _multimon.Checked = false;
            _drives.Checked = true; _printers.Checked = true; _clip.Checked = true;
            var set = Settings();
            var sample = "full address:s:192.168.1.10\r\nusername:s:ADMIN\\1c-admin\r\nscreen mode id:i:2\r\ndesktopwidth:i:1024\r\ndesktopheight:i:768\r\nsession bpp:i:16\r\nredirectdrives:i:1\r\nredirectprinters:i:1\r\nredirectclipboard:i:1\r\naudiomode:i:0\r\nauthentication level:i:2";
            return "===== kassa-01.rdp (nümunə) =====\r\n" + ApplySettings(sample, set);
        }

        private void LoadDemo()
        {
            // Clears the real paths and lists sample names only, so Preview and Apply still see no
            // files.
            _paths.Clear(); _files.Items.Clear();
            _files.Items.AddRange(new object[] { "kassa-01.rdp", "kassa-02.rdp", "muhasib.rdp", "anbar.rdp" });
            _out.Text = DemoPreview();
            Status = "Nümunə: 4 .rdp faylında ekran 1600×900, 24 bit rəng, disk/printer yönləndirmə söndürülür.";
        }

        /// <summary>
        /// Screenshot mode stages the sample list and preview.
        /// </summary>
        protected override void PrepareShot() { LoadDemo(); }
    }

    internal static class Program
    {
        /// <summary>
        /// WinForms and its common dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}
