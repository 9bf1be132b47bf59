/*
 * Tests the main window of the .rdp settings editor by driving its real controls. Each test finds
 * controls by walking the control tree and matching their texts, clicks buttons, and answers modal
 * dialogs from a timer while the click blocks. Every test gets a freshly shown form and its own
 * temporary directory, and Dispose removes both. The tests cover adding and clearing files,
 * previews of settings applied to file text, writes with .bak backups, the sample list, the about
 * dialog and opening the browser. Tests run one at a time because they share PATH and the
 * application's open forms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ObleRio;
using ObleRio.RdpParametrDuzeldici;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RdpParametrDuzeldici.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test starts with an untouched
        /// form.
        /// </summary>
        private readonly MainForm _form = new MainForm();
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// Showing the form makes its buttons visible, which PerformClick needs before it will
        /// raise Click.
        /// </summary>
        public MainFormTests() { _form.Show(); }

        /// <summary>
        /// The recursive delete also removes any .bak files the write tests leave behind.
        /// </summary>
        public void Dispose() { _form.Dispose(); Directory.Delete(_dir, true); }

        private static IEnumerable<Control> All(Control c)
        {
            // Walks the tree depth-first, each control before its children, and rebuilds the list
            // on every call so it reflects the current controls.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        private static void Press(Control owner, string text)
        {
            // Matching on a substring lets callers ignore icon prefixes; when several buttons
            // match, the first in tree order wins, and if none match First throws.
            All(owner).OfType<Button>().First(b => b.Text.Contains(text)).PerformClick();
        }

        /// <summary>
        /// The preview is the only multiline text box, and Single fails if that changes; CRLF
        /// becomes LF so the expected strings can use \n.
        /// </summary>
        private string Preview { get { return All(_form).OfType<TextBox>().Single(t => t.Multiline).Text.Replace("\r\n", "\n"); } }
        private ListBox Files { get { return All(_form).OfType<ListBox>().Single(); } }
        /// <summary>
        /// Indexes follow tree order: the tests use index 0 for the screen option and index 1 for
        /// colour depth.
        /// </summary>
        private ComboBox[] Combos { get { return All(_form).OfType<ComboBox>().ToArray(); } }
        private CheckBox Check(string text) { return All(_form).OfType<CheckBox>().Single(c => c.Text.Contains(text)); }

        /// <summary>
        /// Writes the file into this test's directory, replacing any earlier file of that name, and
        /// returns the full path.
        /// </summary>
        private string File(string name, string content)
        {
            var path = Path.Combine(_dir, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Clicks the button with the given text on the main window and answers each modal dialog
        /// it opens, in turn, from a timer that finds the open form. Returns the dialogs' captions.
        /// </summary>
        private List<string> Click(string text, params Action<Form>[] answers)
        {
            // While PerformClick blocks inside a modal loop, this timer still ticks. Each tick
            // takes the first modal form not yet answered, records its caption and passes it to
            // the next answer. With two answers, the first dialog gets the first one; once it
            // closes, the next dialog to appear gets the second.
            var seen = new List<string>();
            var done = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !done.Contains(f));
                // Once every answer is used, later dialogs are ignored, and a click that opens no
                // dialog returns right away.
                if (dlg == null || seen.Count == answers.Length) return;
                done.Add(dlg);
                seen.Add(dlg.Text);
                answers[seen.Count - 1](dlg);
            };
            timer.Start();
            try { Press(_form, text); }
            finally { timer.Dispose(); }
            // Fails when fewer dialogs appeared than answers were given.
            Assert.Equal(answers.Length, seen.Count);
            return seen;
        }

        private void AddFiles(params string[] paths)
        {
            Click("Fayl əlavə et", dlg =>
            {
                // The file dialog's editable name box takes several quoted paths separated by
                // spaces, so all of them are selected at once.
                All(dlg).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text =
                    string.Join(" ", paths.Select(p => "\"" + p + "\""));
                Press(dlg, "Open");
            });
        }

        [Fact]
        public void Start_ShowsHeaderButtonsOptionsAndStatus()
        {
            Assert.Equal("RDP Parametr Düzəldici – ObleRio", _form.Text);
            var texts = All(_form).Select(c => c.Text).ToList();
            foreach (var t in new[] { "ObleRio haqqında", "📂  Fayl əlavə et", "✖  Siyahını təmizlə", "👁  Önizləmə", "💾  Fayllara yaz", "Nümunə",
                "Ekran:", "Rəng dərinliyi:", ".rdp faylları", "Önizləmə / nəticə" })
                Assert.Contains(t, texts);
            Assert.Contains(texts, t => t.EndsWith("oblerio.example"));
            Assert.Equal(4, All(_form).OfType<CheckBox>().Count());
            Assert.StartsWith("\".rdp\" faylları əlavə edin", _form.Status);
        }

        [Fact]
        public void AddFiles_SkipsKnownPaths_ClearEmptiesListAndPreview()
        {
            // Adding the first file a second time must not create a duplicate entry.
            string a = File("a.rdp", "x:i:1"), b = File("b.rdp", "x:i:1");
            AddFiles(a);
            AddFiles(a, b);
            Assert.Equal(new[] { "a.rdp", "b.rdp" }, Files.Items.Cast<string>());
            Click("Önizləmə");
            Click("Siyahını təmizlə");
            Assert.Empty(Files.Items);
            Assert.Equal("", Preview);
            Click("Önizləmə");
            // With the list empty, the preview falls back to the sample files.
            Assert.Contains("kassa-01.rdp (nümunə)", Preview);
        }

        [Fact]
        public void Preview_AppliesOptionsToEachFile_AndReportsUnreadable()
        {
            // The second file must exist for the dialog to accept it, and it is then deleted so
            // reading it fails during the preview.
            string a = File("a.rdp", "full address:s:srv\r\n\r\nscreen mode id:i:2\r\n"), missing = File("b.rdp", "");
            AddFiles(a, missing);
            System.IO.File.Delete(missing);
            Combos[0].SelectedItem = "Tam ekran";
            Combos[1].SelectedItem = "16 bit";
            Check("multimon").Checked = true;
            Click("Önizləmə");
            // Only the text up to the error prefix is compared, because the error message that
            // follows is not fixed.
            Assert.Equal("===== a.rdp =====\nfull address:s:srv\nscreen mode id:i:2\nsession bpp:i:16\nuse multimon:i:1\n" +
                "redirectdrives:i:1\nredirectprinters:i:1\nredirectclipboard:i:1\n\n===== b.rdp =====\nXƏTA: ", Preview.Substring(0, Preview.IndexOf("XƏTA: ") + 6));
            Assert.Equal("2 fayl üçün önizləmə hazırdır. Yazmaq üçün \"Fayllara yaz\".", _form.Status);
        }

        [Fact]
        public void Preview_RulesOfApplySettings()
        {
            // Only the first matching line is replaced, a key that only starts like another is
            // left alone, blank lines go, and missing keys are appended; "no change" writes no
            // screen or colour keys.
            AddFiles(File("a.rdp", "redirectdrivesonly:i:5\n\nREDIRECTDRIVES:i:0\r\nredirectdrives:i:0\n  \nsession bpp:i:24\n"));
            Check("Lokal disk").Checked = false;
            Click("Önizləmə");
            Assert.Equal("===== a.rdp =====\nredirectdrivesonly:i:5\nredirectdrives:i:1\nredirectdrives:i:0\nsession bpp:i:24\n" +
                "use multimon:i:0\nredirectprinters:i:1\nredirectclipboard:i:1\n\n", Preview);
        }

        [Fact]
        public void Write_BacksUpAndWritesUtf16()
        {
            const string original = "screen mode id:i:2\r\nredirectclipboard:i:0";
            var a = File("a.rdp", original);
            AddFiles(a);
            Combos[0].SelectedItem = "1366×768";
            // The only dialog is the confirmation, and it is answered Yes.
            Assert.Equal(new[] { "Təsdiq" }, Click("Fayllara yaz", d => Press(d, "Yes")));
            // The backup keeps the original bytes.
            Assert.Equal(original, System.IO.File.ReadAllText(a + ".bak"));
            var bytes = System.IO.File.ReadAllBytes(a);
            // FF FE is the UTF-16 little-endian byte order mark, and the remaining bytes are
            // decoded as such. Choosing 1366×768 changes screen mode id from 2 to 1 and appends
            // the width and height, and the lines are joined by CRLF with no trailing newline.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            Assert.Equal("screen mode id:i:1\r\nredirectclipboard:i:1\r\ndesktopwidth:i:1366\r\ndesktopheight:i:768\r\n" +
                "use multimon:i:0\r\nredirectdrives:i:1\r\nredirectprinters:i:1", Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
            Assert.Contains("desktopwidth:i:1366", Preview);
            Assert.Equal("1 / 1 fayl yeniləndi (.bak yedəkləri saxlanıldı).", _form.Status);
        }

        [Fact]
        public void Write_NoFiles_No_AndUnreadableFile()
        {
            // With an empty list, only an information dialog appears.
            Assert.Equal(new[] { "Məlumat" }, Click("Fayllara yaz", d => Press(d, "OK")));
            string a = File("a.rdp", "x:i:1"), missing = File("b.rdp", "");
            AddFiles(a, missing);
            System.IO.File.Delete(missing);
            // Answering No must leave the file's text unchanged and create no backup.
            Click("Fayllara yaz", d => Press(d, "No"));
            Assert.Equal("x:i:1", System.IO.File.ReadAllText(a));
            Assert.False(System.IO.File.Exists(a + ".bak"));
            // After Yes, the missing file causes one error dialog, and the other file is still
            // written, so the status reports one of two.
            Assert.Equal(new[] { "Təsdiq", "Xəta" }, Click("Fayllara yaz", d => Press(d, "Yes"), d => Press(d, "OK")));
            Assert.True(System.IO.File.Exists(a + ".bak"));
            Assert.False(System.IO.File.Exists(missing + ".bak"));
            Assert.Equal("1 / 2 fayl yeniləndi (.bak yedəkləri saxlanıldı).", _form.Status);
        }

        [Fact]
        public void Sample_FillsListAndPreviews1600x900()
        {
            // The sample fills four names, and the preview shows the first one set to 1600×900.
            Click("Nümunə");
            Assert.Equal(new[] { "kassa-01.rdp", "kassa-02.rdp", "muhasib.rdp", "anbar.rdp" }, Files.Items.Cast<string>());
            Assert.Equal("===== kassa-01.rdp (nümunə) =====\nfull address:s:192.168.1.10\nusername:s:ADMIN\\1c-admin\nscreen mode id:i:1\n" +
                "desktopwidth:i:1600\ndesktopheight:i:900\nsession bpp:i:32\nredirectdrives:i:0\nredirectprinters:i:0\nredirectclipboard:i:1\n" +
                "audiomode:i:0\nauthentication level:i:2\nuse multimon:i:0", Preview);
        }

        [Fact]
        public void About_ShowsVersionCentreAndButtons()
        {
            List<string> texts = null;
            Assert.Equal(new[] { "ObleRio haqqında" }, Click("ObleRio haqqında", d =>
            {
                texts = All(d).Select(c => c.Text).ToList();
                Press(d, "Bağla");
            }));
            Assert.Contains("Versiya " + Ky.Version + " · pulsuz tətbiq", texts);
            Assert.Contains("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", texts);
            Assert.Contains("oblerio.example saytına keç", texts);
            Assert.Contains(texts, t => t.StartsWith("Windows RDP (.rdp) fayllarını oxuyur"));
        }

        [Fact]
        public void Site_FooterLinkAndAboutButtonOpenBrowser()
        {
            // A fake xdg-open, the system's browser opener here, logs the address it is given.
            var log = Path.Combine(_dir, "urls");
            // The script appends its first argument to the log, one line per call.
            var opener = File("xdg-open", "#!/bin/sh\necho \"$1\" >> " + log + "\n");
            // The script must be executable for the system to run it as the opener.
            Process.Start("chmod", "+x " + opener).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The temp directory is put first on PATH so the fake opener is found before the real
            // one; the finally block restores the old PATH.
            Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
            try
            {
                var link = All(_form).OfType<LinkLabel>().Single();
                // LinkLabel offers no public way to click a link, so its protected OnLinkClicked
                // is called by reflection.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                Click("ObleRio haqqında", d => { Press(d, "saytına keç"); Press(d, "Bağla"); });
                // The opener runs as a separate process, so this polls every 100 ms, for up to ten
                // seconds, until two lines are logged.
                for (int i = 0; i < 100 && (!System.IO.File.Exists(log) || System.IO.File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);
                // The footer link and the about dialog's button must both pass the same address.
                Assert.Equal(new[] { "https://oblerio.example", "https://oblerio.example" }, System.IO.File.ReadAllLines(log));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }

    /// <summary>
    /// Runs the built executable in its screenshot mode as a separate process and checks the PNG it
    /// saves.
    /// </summary>
    public class ShotModeTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShotMode_WritesPngAndExits(bool about)
        {
            var png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            // The extra flag makes the captured image show the about dialog instead of the main
            // window.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RdpParametrDuzeldici.exe") + "\" --kyshot=" + png + (about ? " --kyabout" : ""))
                { UseShellExecute = false });
            // A run still going after 60 seconds is killed and counts as a failure.
            bool exited = p.WaitForExit(60000);
            if (!exited) p.Kill();
            Assert.True(exited);
            Assert.Equal(0, p.ExitCode);
            // The main window is captured at 1200×780, and the about dialog must be smaller in
            // both width and height.
            using (var img = Image.FromFile(png))
                if (about) Assert.True(img.Width < 1200 && img.Height < 780);
                else Assert.Equal(new Size(1200, 780), img.Size);
        }
    }
}
