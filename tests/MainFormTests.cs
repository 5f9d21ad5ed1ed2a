/*
 * Opens the main window as Program.Main would and drives it as a person does: clicking its
 * buttons, raising the protected handlers of its list and drop zone, and typing into its boxes.
 * Each dialog the window raises goes to an answer callback, which fills it in and then confirms or
 * dismisses it. WithMain returns the list that Ui.Run gathers, and the tests compare that list
 * with dialog titles. The constructor first resets the shared static Settings and Theme, so no
 * test leans on what an earlier one left. Most tests then check the result on disk through
 * SevenZip.List or Ui.Names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QZips.Tests
{
    // the main window, shown as Program.Main shows it, driven through its own buttons and list
    public class MainFormTests
    {
        /// <summary>
        /// Settings and Theme are static and shared by every test, so each test starts from a known
        /// state: no folder window afterwards, 7z as the format, overwrite mode 0 and the light
        /// theme.
        /// </summary>
        public MainFormTests()
        {
            Settings.ShowFolderAfter = false;
            Settings.Format = "7z";
            Settings.Overwrite = 0;
            Settings.Dark = false;
            Theme.Apply(false);
        }

        /// <summary>
        /// Shows the window before running work, closes it once Ui.Run returns, and hands back what
        /// Ui.Run gathered; pending is set as PendingOpen before the window is shown, so that
        /// archive is what it opens with.
        /// </summary>
        static List<string> WithMain(string pending, Action<MainForm> work, Action<Form> answer)
        {
            using (MainForm m = new MainForm { PendingOpen = pending })
            {
                List<string> seen = Ui.Run(delegate
                {
                    m.Show();
                    // Lets queued window messages run, so the form is shown and laid out before
                    // work reads or clicks its controls.
                    Application.DoEvents();
                    work(m);
                }, answer);
                m.Close();
                return seen;
            }
        }

        /// <summary>
        /// The window is expected to hold one FileListView, and indexing [0] throws if there is
        /// none.
        /// </summary>
        static ListView List(MainForm m) { return Ui.Find<FileListView>(m)[0]; }
        /// <summary>
        /// Gives the row texts in display order, which is what the browsing tests compare against.
        /// </summary>
        static string[] Rows(MainForm m) { return List(m).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(); }

        /// <summary>
        /// Clears first so only the named row is selected; First throws when no row has that text,
        /// which fails the test at once.
        /// </summary>
        static void Select(MainForm m, string name)
        {
            List(m).SelectedItems.Clear();
            List(m).Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
        }

        static void DoubleClick(MainForm m, string name)
        {
            Select(m, name);
            // The list has no public way to fire a double-click, so its protected OnDoubleClick is
            // raised by name.
            Ui.Raise(List(m), "OnDoubleClick", EventArgs.Empty);
        }

        /// <summary>
        /// keys is the drag key state: 0 is a plain drop and 8 is the Ctrl bit, which the window
        /// treats as compress-at-once.
        /// </summary>
        static void Drop(MainForm m, string[] items, int keys)
        {
            Ui.Raise(Ui.Find<DropZone>(m)[0], "OnDragDrop", new DragEventArgs(
                new DataObject(DataFormats.FileDrop, items), keys, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        // the value beside a key in the info dialog
        static string Row(Form f, string key)
        {
            // Relies on each value label coming directly after its key label in the dialog's
            // control order.
            List<Lbl> l = Ui.Find<Lbl>(f);
            return l[l.FindIndex(x => x.Text == key) + 1].Text;
        }

        // ----- home page -----

        [Fact]
        public void ThemeButtonSwitchesEveryColourAndStaysAfterARestart()
        {
            // The theme button is found by its moon glyph, which it shows while the light theme is
            // on.
            WithMain(null, m =>
            {
                IconButton theme = Ui.Find<IconButton>(m).First(b => b.Glyph == Glyph.Moon);
                Color light = List(m).BackColor;
                theme.PerformClick();
                Assert.True(Theme.Dark);
                Assert.Equal(Glyph.Sun, theme.Glyph);
                Assert.NotEqual(light, List(m).BackColor);
                Assert.Equal(Theme.Bg, m.BackColor);
            }, Ui.Ok);
            // After the window closes, the in-memory flag is cleared and Load is called, so Dark
            // can only come back true if the click saved it to disk; the save afterwards puts
            // light back for later tests.
            Settings.Dark = false;
            Settings.Load();
            Assert.True(Settings.Dark);
            Settings.Dark = false;
            Settings.Save();
        }

        [Fact]
        public void DroppedFilesGoToTheCreateDialogAndACtrlDropCompressesAtOnce()
        {
            // Ui.Sample gives a folder holding a.txt and d/e/c.txt, as the name checks below show.
            string d = Ui.Sample();
            string[] items = { Path.Combine(d, "a.txt"), Path.Combine(d, "d") };
            List<string> given = new List<string>();
            // The plain drop opens the Create dialog, which the answer dismisses; the Ctrl drop
            // compresses with no dialog, so only one title is seen.
            List<string> seen = WithMain(null, m =>
            {
                Drop(m, items, 0);
                Drop(m, items, 8);
            }, f =>
            {
                given.AddRange(Ui.Find<Lbl>(f).Select(l => l.Text));
                Ui.No(f);
            });
            Assert.Equal(new[] { "Create archive" }, seen);
            Assert.Contains(given, t => t.StartsWith("2 items"));
            // The archive takes its name from the items' shared parent folder, and its extension
            // from the 7z format set in the constructor.
            Assert.Equal(new[] { "a.txt", "d/e/c.txt" }, Ui.Names(Path.Combine(d, Path.GetFileName(d) + ".7z")));
        }

        [Fact]
        public void NewArchiveAsksForFilesThenOpensTheCreateDialog()
        {
            string a = Path.Combine(Ui.Sample(), "a.txt");
            // The file chooser comes first and the Create dialog second; the answer tells them
            // apart by type.
            List<string> seen = WithMain(null, m => Ui.Button(m, "New archive").PerformClick(), f =>
            {
                if (f is CreateDialog) Ui.Ok(f);
                else Ui.Pick(f, a);
            });
            Assert.Equal(new[] { "Choose what to compress", "Create archive" }, seen);
            // The archive lands beside the chosen file under the same base name: a.txt gives a.7z.
            Assert.Equal(new[] { "a.txt" }, Ui.Names(Path.ChangeExtension(a, ".7z")));
        }

        // ----- opening and browsing -----

        [Fact]
        public void OpensFromTheArgumentTheRecentListAndADrop()
        {
            string arc = Ui.Sample7z();
            // Folders list before files, and a.txt holds "hello", five bytes, which shows as "5
            // B".
            WithMain(arc, m =>
            {
                Assert.Equal(new[] { "d", "a.txt" }, Rows(m));
                Assert.Equal("5 B", List(m).Items[1].SubItems[1].Text);
                Ui.Button(m, "Close").PerformClick();
                RecentList recent = Ui.Find<RecentList>(m)[0];
                Assert.Equal(arc, recent.Items[0]);
                // Close returns to the home page; a click at (10,10) is expected to land on the
                // newest recent entry, which is the archive just opened.
                Ui.Raise(recent, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Assert.Equal(new[] { "d", "a.txt" }, Rows(m));
                Ui.Button(m, "Close").PerformClick();
                Drop(m, new[] { arc }, 0);
                Assert.Equal(new[] { "d", "a.txt" }, Rows(m));
            }, Ui.Ok);
        }

        [Fact]
        public void AnAbsolutePathGivenToTheProgramOpensInTheWindow()
        {
            string arc = Ui.Sample7z();   // off Windows it starts with "/", as the commands do
            string[] rows = null;
            int code = -1, ticks = 0;
            // This Timer is the Windows Forms one, so it ticks on the UI thread inside the message
            // loop that Main starts.
            using (Timer t = new Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    MainForm m = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    // Polls every 50 ms until the window exists and has rows, giving up waiting
                    // after 100 ticks (about 5 s) and then reading whatever rows are there.
                    if (m == null || (Rows(m).Length == 0 && ++ticks < 100)) return;
                    t.Stop();
                    rows = Rows(m);
                    // Closing the window ends Main's message loop, so Invoke below returns and the
                    // exit code can be read.
                    m.Close();
                };
                t.Start();
                // Main is not public, so it is reached by reflection, with its string[] argument
                // wrapped in the object[] that Invoke takes.
                code = (int)typeof(App).Assembly.GetType("QZips.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { arc } });
            }
            Assert.Equal(0, code);
            Assert.Equal(new[] { "d", "a.txt" }, rows);
        }

        [Fact]
        public void ARecentEntryThatNoLongerOpensLeavesTheList()
        {
            // The file has an archive's extension but not its contents, so opening it fails.
            string bad = Path.Combine(Ui.Temp(), "bad.7z");
            File.WriteAllText(bad, "not an archive");
            Settings.Recent = new List<string> { bad };
            // Clicking the broken entry drops it from both the on-screen list and Settings.Recent,
            // and no dialog is shown.
            List<string> seen = WithMain(null, m =>
            {
                Ui.Raise(Ui.Find<RecentList>(m)[0], "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Assert.Empty(Ui.Find<RecentList>(m)[0].Items);
            }, Ui.Ok);
            Assert.Empty(seen);
            Assert.Empty(Settings.Recent);
        }

        [Fact]
        public void AFileThatIsNotAnArchiveSaysSo()
        {
            string txt = Path.Combine(Ui.Sample(), "a.txt");
            // Any non-Msg form here is the Open chooser, which is given a plain text file.
            List<string> seen = WithMain(null, m => Ui.Button(m, "Open archive").PerformClick(), f =>
            {
                if (f is Msg) Ui.Ok(f);
                else Ui.Pick(f, txt);
            });
            Assert.Equal(new[] { "Open archive", "Can't open this file" }, seen);
        }

        [Fact]
        public void EncryptedNamesAskUntilThePasswordIsRight()
        {
            // With -mhe=on the names themselves are encrypted, so even listing needs the password:
            // the first try is wrong and the retry prompt is worded differently.
            string arc = Ui.Sample7z("-psecret -mhe=on");
            Queue<string> tries = new Queue<string>(new[] { "wrong", "secret" });
            List<string> headings = new List<string>();
            WithMain(arc, m => Assert.Equal(new[] { "d", "a.txt" }, Rows(m)), f =>
            {
                headings.Add(Ui.Find<Lbl>(f)[0].Text);
                Ui.Find<InputBox>(f)[0].Text = tries.Dequeue();
                Ui.Ok(f);
            });
            Assert.Equal(new[] { "This archive is protected", "That password didn't work" }, headings);
        }

        [Fact]
        public void BrowsesFoldersFiltersByNameAndOpensAFile()
        {
            string arc = Ui.Sample7z();
            // a recording xdg-open, first on PATH, keeps a copy of the file it is handed
            string bin = Ui.Temp(), path = Environment.GetEnvironmentVariable("PATH");
            // The script copies its first argument to a file named "opened" beside itself, so the
            // test can read what the window handed to the opener.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\ncp \"$1\" \"$(dirname \"$0\")/opened\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            // The colon separator and the chmod call make this setup work only on Unix-like
            // systems.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            List<string> seen = WithMain(arc, m =>
            {
                DoubleClick(m, "d");
                DoubleClick(m, "e");
                // Inside a folder the first row is "..", which leads back up.
                Assert.Equal(new[] { "..", "c.txt" }, Rows(m));
                InputBox search = Ui.Find<InputBox>(m)[0];
                // The filter ignores case, so "C" keeps c.txt, and it also hides "..".
                search.Text = "C";
                Assert.Equal(new[] { "c.txt" }, Rows(m));
                search.Text = "zzz";
                Assert.Empty(Rows(m));
                search.Text = "";
                // Opening c.txt extracts it and passes it to xdg-open; the check waits until the
                // end.
                DoubleClick(m, "c.txt");
                DoubleClick(m, "..");
                Assert.Equal(new[] { "..", "e" }, Rows(m));
                // The Up button goes one level higher, from d to the root.
                Ui.Find<FlatButton>(m).First(b => b.Glyph == Glyph.Up).PerformClick();
                Assert.Equal(new[] { "d", "a.txt" }, Rows(m));
            }, Ui.Ok);
            // PATH is restored before any assert, so a failure cannot leave the stub in place for
            // later tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.Empty(seen);
            string opened = Path.Combine(bin, "opened");
            // The opener runs as a separate process, so this waits up to 100 × 50 ms for its copy
            // to appear; "world" is c.txt's content.
            for (int i = 0; i < 100 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(50);
            Assert.Equal("world", File.ReadAllText(opened));
        }

        // ----- actions -----

        [Fact]
        public void ExtractsOnlyTheSelectedFolder()
        {
            string arc = Ui.Sample7z();
            string dest = Path.Combine(Ui.Temp(), "out");
            List<string> seen = WithMain(arc, m =>
            {
                Select(m, "d");
                Ui.Button(m, "Extract").PerformClick();
            }, f =>
            {
                // With one row selected, the Extract dialog ticks its "only selected" option by
                // default.
                Assert.True(Ui.Find<Check>(f).First(c => c.Text == "Only the 1 selected item").Checked);
                Ui.Find<InputBox>(f)[0].Text = dest;
                Ui.Ok(f);
            });
            Assert.Equal(new[] { "Extract files" }, seen);
            // The only file written is d/e/c.txt, with its folders kept; a.txt is left out.
            Assert.Equal(new[] { Path.Combine(dest, "d", "e", "c.txt") }, Directory.GetFiles(dest, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void TestPassesAndReportsADamagedCopy()
        {
            string d = Ui.Sample();
            // 100000 bytes of the pattern i*7 mod 256, so the data cannot be mistaken for empty
            // space.
            File.WriteAllBytes(Path.Combine(d, "big.bin"), Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray());
            string arc = Path.Combine(Ui.Temp(), "big.7z");
            // -mx0 stores without compression, so the middle of the archive file is big.bin's raw
            // data.
            Assert.True(SevenZip.Run("a -mx0 " + Util.Q(arc) + " big.bin", null, null, d).Ok);
            string bad = Path.Combine(Path.GetDirectoryName(arc), "bad.7z");
            byte[] bytes = File.ReadAllBytes(arc);
            // XORs 16 bytes at the midpoint with 0x5A, damaging the stored data while the headers
            // stay readable.
            for (int i = 0; i < 16; i++) bytes[bytes.Length / 2 + i] ^= 0x5A;
            File.WriteAllBytes(bad, bytes);
            List<string> messages = new List<string>();
            Action<Form> answer = f =>
            {
                // Records each dialog's title followed by its label texts, so the asserts can
                // match the outcome and the damaged entry's name.
                messages.Add(f.Text + ": " + string.Join(" ", Ui.Find<Lbl>(f).Select(l => l.Text)));
                Ui.Ok(f);
            };
            WithMain(arc, m => Ui.Button(m, "Test").PerformClick(), answer);
            WithMain(bad, m => Ui.Button(m, "Test").PerformClick(), answer);
            Assert.Equal(2, messages.Count);
            Assert.StartsWith("No errors found", messages[0]);
            Assert.StartsWith("The archive has errors", messages[1]);
            Assert.Contains("big.bin", messages[1]);
        }

        [Fact]
        public void AddsAFileAtTheTopWithoutAPasswordAndStaysInTheFolder()
        {
            string arc = Ui.Sample7z();
            string n = Path.Combine(Ui.Temp(), "n.txt");
            File.WriteAllText(n, "new");
            WithMain(arc, m =>
            {
                // Adding while inside d leaves the view in d, yet n.txt is stored at the archive
                // root.
                DoubleClick(m, "d");
                Ui.Button(m, "Add").PerformClick();
                Assert.Equal(new[] { "..", "e" }, Rows(m));
            }, f => Ui.Pick(f, n));
            RunResult rr;
            Assert.False(SevenZip.List(arc, null, out rr).All.Single(e => e.Path == "n.txt").Encrypted);
        }

        [Fact]
        public void AddKeepsThePasswordOfAnEncryptedArchive()
        {
            string arc = Ui.Sample7z("-psecret -mhe=on");
            string n = Path.Combine(Ui.Temp(), "n.txt");
            File.WriteAllText(n, "new");
            WithMain(arc, m =>
            {
                Ui.Button(m, "Add").PerformClick();
                Assert.Contains("n.txt", Rows(m));
            }, f =>
            {
                // The archive asks for its password on opening; the file chooser gets n.txt.
                if (f is PasswordDialog) { Ui.Find<InputBox>(f)[0].Text = "secret"; Ui.Ok(f); }
                else Ui.Pick(f, n);
            });
            RunResult rr;
            // A null listing without the password shows the names are still encrypted after Add;
            // with "secret", the new entry is encrypted too.
            Assert.Null(SevenZip.List(arc, null, out rr));
            Assert.True(SevenZip.List(arc, "secret", out rr).All.Single(e => e.Path == "n.txt").Encrypted);
        }

        [Fact]
        public void ADismissedRetryKeepsNoPasswordForTheNextAction()
        {
            string d = Ui.Sample();
            string arc = Path.Combine(Ui.Temp(), "s.zip");
            // Zip encrypts only file data, not names, so the archive lists without a password.
            Assert.True(SevenZip.Run("a -psecret " + Util.Q(arc) + " a.txt", null, null, d).Ok);
            string n = Path.Combine(Ui.Temp(), "n.txt");
            File.WriteAllText(n, "new");
            List<string> headings = new List<string>();
            WithMain(arc, m =>
            {
                Ui.Button(m, "Extract").PerformClick();
                Ui.Button(m, "Add").PerformClick();
                Ui.Button(m, "Test").PerformClick();
            }, f =>
            {
                // The Extract dialog is sent to a fresh temp folder, and Add's file chooser gets
                // n.txt.
                if (f is ExtractDialog) { Ui.Find<InputBox>(f)[0].Text = Ui.Temp(); Ui.Ok(f); }
                else if (!(f is PasswordDialog)) Ui.Pick(f, n);
                else
                {
                    // only Extract's first prompt is answered, wrongly; opening and the rest are dismissed
                    headings.Add(Ui.Find<Lbl>(f)[0].Text);
                    Ui.Find<InputBox>(f)[0].Text = "wrong";
                    if (headings.Count == 2) Ui.Ok(f); else Ui.No(f);
                }
            });
            string ask = "This archive is protected";
            // The last two prompts use the first-time wording, not the retry wording, so Add and
            // Test each start with no remembered password.
            Assert.Equal(new[] { ask, ask, "That password didn't work", ask, ask }, headings);
            RunResult rr;
            // n.txt is stored unencrypted, so the wrong password typed for Extract was not reused
            // by Add.
            Assert.False(SevenZip.List(arc, null, out rr).All.Single(e => e.Path == "n.txt").Encrypted);
        }

        [Fact]
        public void DeleteAsksFirstAndRemovesOnlyWhenConfirmed()
        {
            string arc = Ui.Sample7z();
            // The first confirmation is declined and the second is accepted, in that order.
            Queue<Action<Form>> answers = new Queue<Action<Form>>(new Action<Form>[] { Ui.No, Ui.Ok });
            List<string> seen = WithMain(arc, m =>
            {
                Select(m, "a.txt");
                Ui.Button(m, "Delete").PerformClick();
                Assert.Contains("a.txt", Rows(m));
                // The selection is set again before the second Delete.
                Select(m, "a.txt");
                Ui.Button(m, "Delete").PerformClick();
                Assert.Equal(new[] { "d" }, Rows(m));
            }, f => answers.Dequeue()(f));
            Assert.Equal(new[] { "Delete from the archive?", "Delete from the archive?" }, seen);
            Assert.Equal(new[] { "d/e/c.txt" }, Ui.Names(arc));
        }

        [Fact]
        public void AddAndDeleteAreOffWhereTheFormatCannotChange()
        {
            string d = Ui.Sample();
            // Builds a tar inside a gzip, so the window opens a gzip archive that holds one x.tar
            // entry.
            Assert.True(SevenZip.Run("a -ttar x.tar a.txt", null, null, d).Ok);
            Assert.True(SevenZip.Run("a -tgzip x.tar.gz x.tar", null, null, d).Ok);
            WithMain(Path.Combine(d, "x.tar.gz"), m =>
            {
                Select(m, "x.tar");
                // Even with a row selected, both buttons stay off for a gzip archive.
                Assert.False(Ui.Button(m, "Add").Enabled);
                Assert.False(Ui.Button(m, "Delete").Enabled);
            }, Ui.Ok);
        }

        [Fact]
        public void ConvertsToZipAndWithANewPassword()
        {
            string arc = Ui.Sample7z();
            string dir = Path.GetDirectoryName(arc);
            bool withPassword = false;
            List<string> seen = WithMain(arc, m =>
            {
                Ui.Button(m, "Convert").PerformClick();
                Ui.Button(m, "Convert").PerformClick();
            }, f =>
            {
                // Index 1 of the first segmented control picks zip; only the second run types "pw"
                // into the second box, because withPassword turns true after the first dialog.
                if (f is ConvertDialog)
                {
                    Ui.Find<Segmented>(f)[0].SelectedIndex = 1;
                    if (withPassword) Ui.Find<InputBox>(f)[1].Text = "pw";
                    withPassword = true;
                }
                Ui.Ok(f);
            });
            Assert.Equal(new[] { "Convert archive", "Converted", "Convert archive", "Converted" }, seen);
            // The first output is s.zip; the second gets the unique name s (2).zip because s.zip
            // already exists.
            Assert.Equal(new[] { "a.txt", "d/e/c.txt" }, Ui.Names(Path.Combine(dir, "s.zip")));
            RunResult rr;
            ArchiveModel locked = SevenZip.List(Path.Combine(dir, "s (2).zip"), null, out rr);
            Assert.Equal("zip", locked.Type.ToLowerInvariant());
            // Every file entry of the second zip is encrypted; folders are skipped, as they carry
            // no data.
            Assert.True(locked.All.Where(e => !e.IsDir).All(e => e.Encrypted));
        }

        [Fact]
        public void InfoTellsWhetherNamesAreEncrypted()
        {
            List<string> rows = new List<string>();
            Action<Form> answer = f =>
            {
                // The password dialog is only filled here; the shared Ui.Ok below confirms it.
                if (f is PasswordDialog) Ui.Find<InputBox>(f)[0].Text = "secret";
                else rows.Add(Row(f, "Format") + " " + Row(f, "Files") + " " + Row(f, "Folders") + " " + Row(f, "Encrypted"));
                Ui.Ok(f);
            };
            WithMain(Ui.Sample7z(), m => Ui.Button(m, "Info").PerformClick(), answer);
            WithMain(Ui.Sample7z("-psecret -mhe=on"), m => Ui.Button(m, "Info").PerformClick(), answer);
            // Two files (a.txt, c.txt) and two folders (d, e), whether or not the names are
            // encrypted.
            Assert.Equal(new[] { "7Z 2 2 No", "7Z 2 2 Yes, including file names" }, rows);
        }
    }
}
