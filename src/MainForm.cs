using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QZips
{
    /// <summary>
    /// The main window: the header, then either the home page (drop zone, open and new buttons,
    /// recent archives) or the archive page (toolbar, search, list and status of one open archive).
    /// </summary>
    internal class MainForm : Form
    {
        // the archive to open once the window shows
        public string PendingOpen;

        private readonly HeaderBar header = new HeaderBar { Dock = DockStyle.Top };
        private readonly IconButton themeBtn = new IconButton(Glyph.Moon, "Switch between light and dark");
        private readonly IconButton aboutBtn = new IconButton(Glyph.Info, "About Q-ZIPS");

        private readonly Panel home = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly DropZone drop = new DropZone { AllowDrop = true };
        private readonly FlatButton openBtn = new FlatButton("Open archive", true) { Glyph = Glyph.Open };
        private readonly FlatButton newBtn = new FlatButton("New archive", false) { Glyph = Glyph.New };
        private readonly Lbl recentTitle = new Lbl("Recent archives", false, 10.5f, true);
        private readonly RecentList recent = new RecentList();

        private readonly Panel page = new Panel { Dock = DockStyle.Fill, Visible = false };
        private readonly Panel toolbar = new Panel { Dock = DockStyle.Top };
        private readonly FlatButton upBtn = new FlatButton(string.Empty, false) { Glyph = Glyph.Up };
        private readonly FlatButton addBtn = new FlatButton("Add", false) { Glyph = Glyph.Add };
        private readonly FlatButton extractBtn = new FlatButton("Extract", true) { Glyph = Glyph.Extract };
        private readonly FlatButton testBtn = new FlatButton("Test", false) { Glyph = Glyph.Test };
        private readonly FlatButton deleteBtn = new FlatButton("Delete", false) { Glyph = Glyph.Delete, Danger = true };
        private readonly FlatButton convertBtn = new FlatButton("Convert", false) { Glyph = Glyph.Convert };
        private readonly FlatButton infoBtn = new FlatButton("Info", false) { Glyph = Glyph.Info };
        private readonly FlatButton closeBtn = new FlatButton("Close", false) { Glyph = Glyph.Close };
        private readonly InputBox search = new InputBox { Placeholder = "Search this folder", LeadingGlyph = Glyph.Search };
        private readonly Lbl pathLbl = new Lbl(string.Empty, false, 9.75f, true) { Dock = DockStyle.Top, AutoEllipsis = true };
        private readonly FileListView list = new FileListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None
        };
        private readonly Lbl status = new Lbl(string.Empty, true, 9f, false) { Dock = DockStyle.Bottom, AutoEllipsis = true };

        private ArchiveModel model;
        private string folder = string.Empty;

        public MainForm()
        {
            Text = App.Name;
            if (App.AppIcon != null) Icon = App.AppIcon;
            AutoScaleMode = AutoScaleMode.None;
            Font = App.UiFont(9.5f);
            MinimumSize = new Size(App.S(720), App.S(520));
            Size = new Size(Settings.WinW > 0 ? Settings.WinW : App.S(1000), Settings.WinH > 0 ? Settings.WinH : App.S(720));
            StartPosition = FormStartPosition.CenterScreen;

            themeBtn.Size = aboutBtn.Size = new Size(App.S(36), App.S(36));
            header.Controls.Add(themeBtn);
            header.Controls.Add(aboutBtn);
            header.Resize += delegate
            {
                themeBtn.Location = new Point(header.Width - App.S(18) - themeBtn.Width, (header.Height - themeBtn.Height) / 2);
                aboutBtn.Location = new Point(themeBtn.Left - App.S(8) - aboutBtn.Width, themeBtn.Top);
            };
            themeBtn.Click += delegate
            {
                Settings.Dark = !Settings.Dark;
                Settings.Save();
                Theme.Apply(Settings.Dark);
            };
            aboutBtn.Click += delegate { using (AboutDialog d = new AboutDialog()) d.ShowDialog(this); };

            // home page
            home.Controls.AddRange(new Control[] { drop, openBtn, newBtn, recentTitle, recent });
            home.Resize += delegate { LayoutHome(); };
            drop.DragEnter += delegate(object s, DragEventArgs e)
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                e.Effect = DragDropEffects.Copy;
                drop.DragActive = true;
                drop.Invalidate();
            };
            drop.DragLeave += delegate { drop.DragActive = false; drop.Invalidate(); };
            drop.DragDrop += delegate(object s, DragEventArgs e)
            {
                drop.DragActive = false;
                drop.Invalidate();
                string[] items = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (items == null || items.Length == 0) return;
                // A single archive opens; anything else is compressed, at once when Ctrl is held.
                if (items.Length == 1 && Util.LooksLikeArchive(items[0])) OpenArchive(items[0], true);
                else if ((e.KeyState & 8) != 0) Ops.QuickCompress(items, Settings.Format);
                else Ops.CreateWithDialog(this, items);
            };
            openBtn.Click += delegate
            {
                using (OpenFileDialog d = new OpenFileDialog { Title = "Open archive" })
                {
                    d.Filter = "Archives|" + string.Join(";", Util.ArchiveExts.Select(ext => "*" + ext).ToArray()) + "|All files|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK) OpenArchive(d.FileName, false);
                }
            };
            newBtn.Click += delegate
            {
                string[] files = PickFiles("Choose what to compress");
                if (files != null) Ops.CreateWithDialog(this, files);
            };
            recent.Picked += delegate(string p)
            {
                if (OpenArchive(p, true)) return;
                // An entry that no longer opens leaves the list.
                Settings.Recent.RemoveAll(r => string.Equals(r, p, StringComparison.OrdinalIgnoreCase));
                Settings.Save();
                ShowHome();
            };

            // archive page
            int x = App.S(16);
            foreach (FlatButton b in new[] { upBtn, addBtn, extractBtn, testBtn, deleteBtn, convertBtn, infoBtn, closeBtn })
            {
                b.SetBounds(x, App.S(10), b == upBtn ? App.S(38) : b.PreferredWidth(), App.S(36));
                x = b.Right + App.S(6);
                toolbar.Controls.Add(b);
            }
            toolbar.Height = App.S(56);
            search.Width = App.S(220);
            toolbar.Controls.Add(search);
            toolbar.Resize += delegate { search.SetBounds(Math.Max(x + App.S(10), toolbar.Width - search.Width - App.S(16)), App.S(9), search.Width, App.S(38)); };
            search.TextChanged += delegate { Fill(); };
            pathLbl.Height = App.S(32);
            pathLbl.Padding = new Padding(App.S(16), 0, App.S(16), 0);
            pathLbl.TextAlign = ContentAlignment.MiddleLeft;
            status.Height = App.S(30);
            status.Padding = pathLbl.Padding;
            status.TextAlign = ContentAlignment.MiddleLeft;
            list.Columns.Add("Name", App.S(320));
            list.Columns.Add("Size", App.S(90), HorizontalAlignment.Right);
            list.Columns.Add("Packed", App.S(90), HorizontalAlignment.Right);
            list.Columns.Add("Type", App.S(140));
            list.Columns.Add("Modified", App.S(150));
            list.SmallImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(App.S(16), App.S(16)) };
            list.DoubleClick += delegate { OpenEntry(); };
            list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) OpenEntry();
                else if (e.KeyCode == Keys.Back) GoUp();
                else return;
                e.Handled = true;
            };
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            page.Controls.AddRange(new Control[] { list, pathLbl, toolbar, status });

            upBtn.Click += delegate { GoUp(); };
            closeBtn.Click += delegate { ShowHome(); };
            extractBtn.Click += delegate { ExtractSelected(); };
            testBtn.Click += delegate { TestArchive(); };
            addBtn.Click += delegate { AddFiles(); };
            deleteBtn.Click += delegate { DeleteSelected(); };
            convertBtn.Click += delegate { ConvertArchive(); };
            infoBtn.Click += delegate { using (InfoDialog d = new InfoDialog(model)) d.ShowDialog(this); };

            Controls.AddRange(new Control[] { home, page, header });
            ShowHome();
            ApplyTheme();
            Theme.Changed += OnThemeChanged;
        }

        private void OnThemeChanged(object s, EventArgs e) { ApplyTheme(); }

        private void ApplyTheme()
        {
            BackColor = home.BackColor = page.BackColor = Theme.Bg;
            header.BackColor = toolbar.BackColor = Theme.Surface;
            list.BackColor = Theme.Surface;
            list.ForeColor = Theme.Text;
            themeBtn.Glyph = Theme.Dark ? Glyph.Sun : Glyph.Moon;
            if (IsHandleCreated) Native.DarkTitleBar(this, Theme.Dark);
            if (list.IsHandleCreated) Native.ScrollbarTheme(list, Theme.Dark);
            Invalidate(true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.DarkTitleBar(this, Theme.Dark);
            Native.ScrollbarTheme(list, Theme.Dark);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (PendingOpen != null) OpenArchive(PendingOpen, false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (WindowState == FormWindowState.Normal) { Settings.WinW = Width; Settings.WinH = Height; }
            Settings.Save();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Theme.Changed -= OnThemeChanged;
            base.Dispose(disposing);
        }

        private string[] PickFiles(string title)
        {
            using (OpenFileDialog d = new OpenFileDialog { Title = title, Multiselect = true })
                return d.ShowDialog(this) == DialogResult.OK ? d.FileNames : null;
        }

        // ----- home page -----

        private void ShowHome()
        {
            model = null;
            page.Visible = false;
            home.Visible = true;
            recent.SetItems(Settings.Recent);
            LayoutHome();
        }

        // a centred column, at most 760 wide
        private void LayoutHome()
        {
            int w = Math.Min(home.ClientSize.Width - App.S(48), App.S(760));
            int x = (home.ClientSize.Width - w) / 2;
            int y = App.S(28) + home.AutoScrollPosition.Y;
            drop.SetBounds(x, y, w, drop.Height);
            y = drop.Bottom + App.S(16);
            openBtn.SetBounds(x, y, openBtn.PreferredWidth(), App.S(40));
            newBtn.SetBounds(openBtn.Right + App.S(10), y, newBtn.PreferredWidth(), App.S(40));
            y = openBtn.Bottom + App.S(28);
            recentTitle.SetBounds(x, y, w, App.S(26));
            recent.SetBounds(x, recentTitle.Bottom + App.S(6), w, recent.Height);
        }

        // ----- archive page -----

        // Drops and recent picks open quietly; an archive that opens heads the recent list.
        private bool OpenArchive(string path, bool quiet)
        {
            ArchiveModel m = Ops.Open(this, path, quiet);
            if (m == null) return false;
            Settings.AddRecent(path);
            model = m;
            home.Visible = false;
            page.Visible = true;
            ShowFolder(string.Empty);
            return true;
        }

        private void ShowFolder(string path)
        {
            folder = path;
            if (search.Text.Length > 0) search.Text = string.Empty;
            Fill();
        }

        // the shown folder, filtered by the search text: ".." first below the root, then folders, then files
        private void Fill()
        {
            if (model == null) return;
            string q = search.Text.Trim();
            List<Entry> rows = new List<Entry>();
            if (folder.Length > 0) rows.Add(new Entry { Name = "..", IsDir = true, IsUp = true });
            rows.AddRange(model.ChildrenOf(folder).OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase));
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Entry e in rows.Where(r => r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                ListViewItem it = new ListViewItem(e.Name) { Tag = e };
                string type = Native.TypeName(e.Name, e.IsDir);
                if (!e.IsUp)
                {
                    it.SubItems.Add(Util.Size(e.Size));
                    it.SubItems.Add(Util.Size(e.Packed));
                    it.SubItems.Add(type);
                    it.SubItems.Add(e.Modified == DateTime.MinValue ? string.Empty : e.Modified.ToString("g"));
                }
                Bitmap ico = Native.FileIcon(e.Name, e.IsDir);
                if (ico != null)
                {
                    if (!list.SmallImageList.Images.ContainsKey(type)) list.SmallImageList.Images.Add(type, ico);
                    it.ImageKey = type;
                }
                list.Items.Add(it);
            }
            list.EndUpdate();
            pathLbl.Text = Path.GetFileName(model.FilePath) + (folder.Length > 0 ? "  /  " + folder.Replace("/", "  /  ") : string.Empty);
            status.Text = model.FileCount + " files, " + model.DirCount + " folders, " + Util.Size(model.TotalSize) +
                          (model.AnyEncrypted ? "  ·  encrypted" : string.Empty);
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            if (model == null) return;
            upBtn.Enabled = folder.Length > 0;
            addBtn.Enabled = model.CanModify;
            deleteBtn.Enabled = model.CanModify && Selected().Count > 0;
        }

        private List<Entry> Selected()
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(i => (Entry)i.Tag).Where(e => !e.IsUp).ToList();
        }

        private void GoUp()
        {
            if (folder.Length > 0) ShowFolder(model.Dirs[folder].Parent);
        }

        // A folder or ".." is entered; a file is extracted to a temp folder and opened from there.
        private void OpenEntry()
        {
            if (list.SelectedItems.Count != 1) return;
            Entry e = (Entry)list.SelectedItems[0].Tag;
            if (e.IsUp) GoUp();
            else if (e.IsDir) ShowFolder(e.Path);
            else
            {
                string tmp = Util.NewTempDir();
                if (Ops.Extract(this, model, tmp, 1, new[] { e.Path }, false))
                    Util.ShellOpen(Path.Combine(tmp, ArchiveModel.Native(e.Path)));
            }
        }

        // ----- archive actions -----

        private string ArchiveName { get { return Path.GetFileName(model.FilePath); } }

        private void ExtractSelected()
        {
            List<string> sel = Selected().Select(e => e.Path).ToList();
            using (ExtractDialog d = new ExtractDialog(model.FilePath, sel.Count))
                if (d.ShowDialog(this) == DialogResult.OK)
                    Ops.Extract(this, model, d.Destination, d.Overwrite, d.OnlySelected ? sel : null, d.ShowFolder);
        }

        private void TestArchive()
        {
            string pwd = model.Password;
            RunResult rr = Ops.WithPassword(this, model.FilePath, ref pwd, "Testing", "Testing " + ArchiveName,
                p => "t " + SevenZip.Pwd(p) + " -bsp1 -bso0 -sccUTF-8 -scsUTF-8 " + Util.Q(model.FilePath));
            model.Password = pwd;
            if (rr.Cancelled) return;
            if (rr.Ok) Msg.Success(this, "No errors found", ArchiveName + " passed the test.");
            else Msg.Error(this, "The archive has errors", rr.Message);
        }

        // Only an archive that has a password gets one: "a" would encrypt the new files with it.
        private static string PwdIfAny(string p) { return p != null ? SevenZip.Pwd(p) + " " : string.Empty; }

        private void AddFiles()
        {
            string[] files = PickFiles("Add to " + ArchiveName);
            if (files == null) return;
            string listFile = Util.WriteList(files);
            string pwd = model.Password;
            RunResult rr = Ops.WithPassword(this, model.FilePath, ref pwd, "Adding", "Adding to " + ArchiveName,
                p => "a " + PwdIfAny(p) + "-bsp1 -bso0 -sccUTF-8 -scsUTF-8 " + Util.Q(model.FilePath) + " " + Util.Q("@" + listFile),
                Path.GetDirectoryName(files[0]));
            AfterChange(rr, pwd, "Couldn't add the files");
        }

        private void DeleteSelected()
        {
            List<string> sel = Selected().Select(e => e.Path).ToList();
            if (sel.Count == 0) return;
            string what = sel.Count == 1 ? Path.GetFileName(sel[0]) : sel.Count + " items";
            if (!Msg.Confirm(this, "Delete from the archive?", what + " will be removed from " + ArchiveName + ". This can't be undone.",
                "Delete", "Cancel", true)) return;
            string listFile = Util.WriteList(sel.Select(ArchiveModel.Native));
            string pwd = model.Password;
            RunResult rr = Ops.WithPassword(this, model.FilePath, ref pwd, "Deleting", "Deleting from " + ArchiveName,
                p => "d " + PwdIfAny(p) + "-bsp1 -bso0 -sccUTF-8 -scsUTF-8 " + Util.Q(model.FilePath) + " " + Util.Q("@" + listFile));
            AfterChange(rr, pwd, "Couldn't delete");
        }

        // The archive is read again; the page stays in its folder where that still exists.
        private void AfterChange(RunResult rr, string pwd, string failTitle)
        {
            if (!rr.Ok && !rr.Cancelled) Msg.Error(this, failTitle, rr.Message);
            ArchiveModel m = Ops.Open(this, model.FilePath, false, pwd);
            if (m == null) { ShowHome(); return; }
            // Only the first opening can tell that the names are encrypted.
            if (model.Prop("Encrypted") == "+") m.Props["Encrypted"] = "+";
            model = m;
            ShowFolder(folder.Length == 0 || m.Dirs.ContainsKey(folder) ? folder : string.Empty);
        }

        private void ConvertArchive()
        {
            using (ConvertDialog d = new ConvertDialog(model.FilePath))
                if (d.ShowDialog(this) == DialogResult.OK && Ops.Convert(this, model, d.Output, d.Format, d.Level, d.NewPassword))
                    Msg.Success(this, "Converted", Path.GetFileName(d.Output) + " was created in " + Path.GetDirectoryName(d.Output) + ".");
        }
    }
}
