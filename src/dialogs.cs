/*
 * Five modal dialogs built on ThemedForm: creating an archive, extracting one, converting one to
 * another format, showing archive details, and an about box. Every constructor stacks controls top
 * to bottom by setting the shared Y cursor and calling the Label and Add helpers, then adds the
 * bottom buttons and calls Finish. CreateDialog, ExtractDialog and ConvertDialog check their input
 * when the main button is clicked and set DialogResult.OK only when it passes. CreateDialog and
 * ExtractDialog also write the chosen values back to Settings and save them. After the dialog
 * closes, callers read the result from CreateDialog.Options or from the public properties of
 * ExtractDialog and ConvertDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QZips
{
    /// <summary>Create a new archive: name, format, level, password, split, options.</summary>
    internal class CreateDialog : ThemedForm
    {
        /// <summary>
        /// Order matches the format segments: index 0 is 7z, 1 is zip, 2 is tar. Other methods test
        /// SelectedIndex 0 and 2 directly, so reordering this array would break those checks.
        /// </summary>
        private static readonly string[] Formats = { "7z", "zip", "tar" };
        /// <summary>
        /// Runs parallel to the six level segments, so Levels[level.SelectedIndex] gives the
        /// numeric level; for example "Maximum" is index 4, which gives 7.
        /// </summary>
        private static readonly int[] Levels = { 0, 1, 3, 5, 7, 9 };

        private readonly InputBox output, pwd, pwd2;
        private readonly Segmented fmt, level;
        private readonly ComboBox split;
        private readonly Check encNames, sfx, delAfter, showFolder;
        /// <summary>
        /// Kept only so Accept can copy the source paths into Options.
        /// </summary>
        private readonly string[] items;

        /// <summary>
        /// Replaced by Accept once the checks pass. Until then it is an empty CreateOptions.
        /// </summary>
        public CreateOptions Options = new CreateOptions();

        public CreateDialog(string[] items, string suggestedPath)
            : base("Create archive", 540)
        {
            this.items = items;
            // Y is the layout cursor: Label and Add place a control at Y and move it down by the
            // control's height plus the gap given.
            Y = App.S(20);

            // Total size of every source path, shown in the subtitle.
            long total = 0;
            foreach (string it in items) total += Util.PathSize(it);
            // For a single item, trailing separators are trimmed first, so a folder path like
            // C:\Data\ shows as Data. Several items show as a count, such as "3 items".
            string title = items.Length == 1
                ? Path.GetFileName(items[0].TrimEnd('\\', '/'))
                : items.Length + " items";

            Label("New archive", false, 2, 13f, true);
            Label(title + "  ·  " + Util.Size(total), true, 16, 9.5f, true);

            Label("Save as", false, 6, 9.5f, true);
            var pathRow = Add(new Panel(), App.S(38), 14);
            output = new InputBox { Text = suggestedPath, LeadingGlyph = Glyph.Package };
            // The box leaves 48 scaled pixels on the right: a 10 pixel gap and the 38 pixel browse
            // button pinned to the row's right edge.
            output.SetBounds(0, 0, pathRow.Width - App.S(48), App.S(38));
            var browse = new IconButton(Glyph.Browse, "Choose where to save")
            { Size = new Size(App.S(38), App.S(38)) };
            browse.Location = new Point(pathRow.Width - App.S(38), 0);
            browse.Click += delegate { Browse(); };
            pathRow.Controls.Add(output);
            pathRow.Controls.Add(browse);

            Label("Format", false, 6, 9.5f, true);
            fmt = Add(new Segmented(new[] { "7Z  ·  smallest", "ZIP  ·  universal", "TAR  ·  uncompressed" }), App.S(38), 14);
            // IndexOf returns -1 for an unrecognised saved format, and Math.Max turns that into 0,
            // so 7z is selected.
            fmt.SelectedIndex = Math.Max(0, Array.IndexOf(Formats, Settings.Format));
            fmt.Changed += delegate { FormatChanged(); };

            Label("Compression level", false, 6, 9.5f, true);
            level = Add(new Segmented(new[] { "Store", "Fastest", "Fast", "Normal", "Maximum", "Ultra" }), App.S(36), 14);
            // An unknown saved level falls back to index 3, "Normal", the default level 5.
            int li = Array.IndexOf(Levels, Settings.Level);
            level.SelectedIndex = li < 0 ? 3 : li;

            Label("Password  (optional, AES-256)", false, 6, 9.5f, true);
            // Width of each of two side-by-side columns: the content width minus both margins and
            // a 10 pixel gap, halved.
            int half = (W - M * 2 - App.S(10)) / 2;
            pwd = Add(new InputBox(true) { Placeholder = "Password", LeadingGlyph = Glyph.Lock }, App.S(38), 0, M + 0, half);
            Y -= App.S(38); // place second box beside the first
            pwd2 = Add(new InputBox(true) { Placeholder = "Confirm password" }, App.S(38), 8, M + half + App.S(10), half);
            // The check is added with height 26 and gap 2, so the following Y -= App.S(28) puts
            // the next check on the same row, in the right column.
            var showPwd = Add(new Check("Show password", false), App.S(26), 2, M + 0, half);
            Y -= App.S(28);
            encNames = Add(new Check("Hide file names", true), App.S(26), 14, M + half + App.S(10), half);

            // Unchecked means masked. Both password boxes follow the same state.
            showPwd.CheckedChanged += delegate { pwd.Password = !showPwd.Checked; pwd2.Password = !showPwd.Checked; };
            // Only the first password box drives UpdateState; the confirmation box does not.
            pwd.TextChanged += delegate { UpdateState(); };

            Label("Split into parts", false, 6, 9.5f, true);
            // DropDown style lets the user type a custom size such as "300 MB". Accept parses the
            // text itself with ParseSplit, not the selected index.
            split = Add(new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat,
                Font = App.UiFont(10f, FontStyle.Regular),
            }, -1, 14, M, half);
            // These labels are parsed as text: "Don't split" gives null because it starts with
            // "don", and "25 MB (email)" is read as 25 MB.
            split.Items.AddRange(new object[] { "Don't split", "10 MB", "25 MB (email)", "100 MB", "700 MB (CD)", "1 GB", "4 GB (FAT32)", "4.7 GB (DVD)" });
            split.SelectedIndex = 0;

            Label("Options", false, 6, 9.5f, true);
            sfx = Add(new Check("Self-extracting .exe (opens without any app)", false), App.S(26), 2);
            delAfter = Add(new Check("Delete original files after compressing", false), App.S(26), 2);
            showFolder = Add(new Check("Show the archive in its folder when done", Settings.ShowFolderAfter), App.S(26), 8);
            sfx.CheckedChanged += delegate { FixExtension(); };

            var create = new FlatButton("Create", true) { Glyph = Glyph.Package };
            var cancel = new FlatButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            create.Click += delegate { Accept(); };
            Buttons(cancel, create);
            AcceptButton = create;
            CancelButton = cancel;

            // FormatChanged runs last because it reads and changes level, pwd, sfx, encNames and
            // output, which must all exist by then. It sets their enabled states and the extension
            // for the initial format.
            ApplyTheme();
            Finish();
            FormatChanged();
        }

        protected override void ApplyTheme()
        {
            base.ApplyTheme();
            // split is null until the constructor assigns it, so any call before that skips the
            // combo box.
            if (split != null) { split.BackColor = Theme.Surface2; split.ForeColor = Theme.Text; }
        }

        /// <summary>
        /// ".exe" only when the self-extracting box is checked and the format is 7z. Otherwise it
        /// is the selected format's extension, such as ".zip".
        /// </summary>
        private string Ext
        {
            get
            {
                return (sfx != null && sfx.Checked && fmt.SelectedIndex == 0)
                    ? ".exe" : "." + Formats[fmt.SelectedIndex];
            }
        }

        /// <summary>
        /// Strips at most one known archive extension, then appends the current Ext. For example,
        /// C:\a\b.zip with 7z selected becomes C:\a\b.7z, while C:\a\b.txt becomes C:\a\b.txt.7z.
        /// An empty box is left alone.
        /// </summary>
        private void FixExtension()
        {
            string p = output.Text.Trim();
            if (p.Length == 0) return;
            string ext = Path.GetExtension(p).ToLowerInvariant();
            if (ext == ".7z" || ext == ".zip" || ext == ".tar" || ext == ".exe")
                p = p.Substring(0, p.Length - ext.Length);
            output.Text = p + Ext;
        }

        /// <summary>
        /// Called from the constructor and on every format change, so control states always follow
        /// the selected format.
        /// </summary>
        private void FormatChanged()
        {
            bool tar = fmt.SelectedIndex == 2;
            bool sevenz = fmt.SelectedIndex == 0;
            // TAR is uncompressed and unencrypted here, so the level and both password boxes are
            // disabled for it.
            level.Enabled = !tar;
            pwd.Enabled = pwd2.Enabled = !tar;
            sfx.Enabled = sevenz;
            // Unchecking sfx when leaving 7z fires FixExtension through its handler, and
            // FixExtension is then called again below. Either way the extension matches the new
            // format.
            if (!sevenz) sfx.Checked = false;
            FixExtension();
            UpdateState();
        }

        private void UpdateState()
        {
            // Hiding file names is offered only for 7z with a non-empty password.
            encNames.Enabled = fmt.SelectedIndex == 0 && pwd.Text.Length > 0;
        }

        private void Browse()
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Save archive as";
                // The filter follows the current format and the self-extracting choice, so the
                // save dialog suggests the matching extension.
                sfd.Filter = fmt.SelectedIndex == 0
                    ? (sfx.Checked ? "Self-extracting archive (*.exe)|*.exe" : "7Z archive (*.7z)|*.7z")
                    : fmt.SelectedIndex == 1 ? "ZIP archive (*.zip)|*.zip" : "TAR archive (*.tar)|*.tar";
                // Typed text with invalid path characters can make the Path calls throw. The
                // exception is dropped and the dialog opens with its defaults.
                try { sfd.InitialDirectory = Path.GetDirectoryName(output.Text); sfd.FileName = Path.GetFileName(output.Text); } catch { }
                if (sfd.ShowDialog(this) == DialogResult.OK) output.Text = sfd.FileName;
            }
        }

        /// <summary>
        /// Returns null for no split, string.Empty for text that cannot be read, or a byte count
        /// with a "b" suffix. Example: "25 MB (email)" matches number 25 and unit mb, giving 25 ×
        /// 1048576 = 26214400, returned as "26214400b".
        /// </summary>
        private static string ParseSplit(string s)
        {
            s = (s ?? string.Empty).Trim().ToLowerInvariant();
            if (s.Length == 0 || s.StartsWith("don")) return null;
            // Only the start of the text has to match, so trailing notes like "(DVD)" are ignored.
            // A comma is read as a decimal point below, so "1,5 gb" means 1.5 GB.
            var m = Regex.Match(s, @"^([\d.,]+)\s*(b|k|kb|m|mb|g|gb)?");
            if (!m.Success) return string.Empty;
            // Zero or negative sizes, such as "0 MB", count as invalid.
            double n; if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0) return string.Empty;
            string unit = m.Groups[2].Value;
            // No unit, or any m unit, means megabytes. Units starting with g or k use binary
            // multiples, and a bare "b" means bytes.
            double mul = unit.StartsWith("g") ? 1073741824d : unit.StartsWith("k") ? 1024d : unit == "b" ? 1d : 1048576d;
            // The cast truncates: "4.7 GB (DVD)" gives 4.7 × 1073741824 = 5046586572.8, which
            // becomes 5046586572.
            long bytes = (long)(n * mul);
            return bytes.ToString() + "b";
        }

        /// <summary>
        /// Checks run in this order: a rooted path, matching passwords, a readable split size, then
        /// the replace prompt. Any failure returns without closing the dialog.
        /// </summary>
        private void Accept()
        {
            string p = output.Text.Trim();
            if (p.Length == 0 || !Path.IsPathRooted(p))
            {
                Msg.Error(this, "Choose a location", "Pick a full path for the new archive."); return;
            }
            // Compared even when the format is TAR and the boxes are disabled, so leftover text
            // must still match.
            if (pwd.Text != pwd2.Text)
            {
                Msg.Error(this, "Passwords don't match", "Type the same password in both boxes."); return;
            }
            string split = ParseSplit(this.split.Text);
            if (split == string.Empty)
            {
                Msg.Error(this, "Check the split size", "Use a size like 100 MB or 2 GB."); return;
            }
            // The extension is added only when the path has none, so "backup" becomes "backup.7z"
            // while "backup.v2" is kept as typed.
            if (!Path.HasExtension(p)) p = p + Ext;
            // The replace prompt checks the final path, after any extension has been added.
            if (File.Exists(p) && !Msg.Confirm(this, "Replace existing file?", Path.GetFileName(p) + " already exists. Replace it with the new archive?", "Replace", "Cancel", true))
                return;

            // Options is assigned before the delete confirmation. If the user cancels there,
            // Options stays filled but DialogResult is not set to OK.
            Options = new CreateOptions
            {
                Items = items,
                Output = p,
                Format = Formats[fmt.SelectedIndex],
                Level = Levels[level.SelectedIndex],
                Password = (fmt.SelectedIndex == 2 || pwd.Text.Length == 0) ? null : pwd.Text,
                EncryptNames = encNames.Checked,
                Split = split,
                Sfx = sfx.Checked && fmt.SelectedIndex == 0,
                DeleteAfter = delAfter.Checked,
                ShowFolder = showFolder.Checked,
            };

            if (Options.DeleteAfter && !Msg.Confirm(this, "Delete originals?", "After the archive is created successfully, the original files will be deleted.", "Continue", "Cancel", true))
                return;

            // Settings are saved only after every prompt is accepted, just before closing with OK.
            Settings.Format = Options.Format;
            Settings.Level = Options.Level;
            Settings.ShowFolderAfter = Options.ShowFolder;
            Settings.Save();
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>Extract: where to, and what to do if a file already exists.</summary>
    internal class ExtractDialog : ThemedForm
    {
        private readonly InputBox dest;
        private readonly Segmented mode;
        /// <summary>
        /// only stays null when no items were selected, and OnlySelected handles that case.
        /// </summary>
        private readonly Check only, showFolder;

        public ExtractDialog(string archive, int selectedCount)
            : base("Extract files", 520)
        {
            Y = App.S(20);
            Label("Extract files", false, 2, 13f, true);
            Label(Path.GetFileName(archive), true, 16, 9.5f, true);

            Label("Destination folder", false, 6, 9.5f, true);
            var row = Add(new Panel(), App.S(38), 14);
            // The default destination is a folder next to the archive, named by
            // Util.BaseName(archive).
            dest = new InputBox { Text = Path.Combine(Path.GetDirectoryName(archive), Util.BaseName(archive)), LeadingGlyph = Glyph.Folder };
            dest.SetBounds(0, 0, row.Width - App.S(48), App.S(38));
            var pick = new IconButton(Glyph.Browse, "Choose folder") { Size = new Size(App.S(38), App.S(38)) };
            pick.Location = new Point(row.Width - App.S(38), 0);
            pick.Click += delegate
            {
                using (var fbd = new FolderBrowserDialog { Description = "Extract to", ShowNewFolderButton = true })
                {
                    // Invalid text in the box would make GetDirectoryName throw. The exception is
                    // dropped and the browser opens at its default.
                    try { fbd.SelectedPath = Path.GetDirectoryName(dest.Text); } catch { }
                    if (fbd.ShowDialog(this) == DialogResult.OK)
                        dest.Text = Path.Combine(fbd.SelectedPath, Util.BaseName(archive));
                }
            };
            row.Controls.Add(dest);
            row.Controls.Add(pick);

            var quick = Add(new Panel(), App.S(30), 14);
            var here = new FlatButton("Same folder", false) { Height = App.S(30), Font = App.UiFont(9f) };
            here.Width = here.PreferredWidth();
            // Extracts straight into the archive's own folder, with no subfolder.
            here.Click += delegate { dest.Text = Path.GetDirectoryName(archive); };
            var subfolder = new FlatButton("New folder \"" + Util.BaseName(archive) + "\"", false) { Height = App.S(30), Font = App.UiFont(9f) };
            // Long archive names are capped at 300 scaled pixels so the button fits the row.
            subfolder.Width = Math.Min(subfolder.PreferredWidth(), App.S(300));
            subfolder.Left = here.Right + App.S(8);
            subfolder.Click += delegate { dest.Text = Path.Combine(Path.GetDirectoryName(archive), Util.BaseName(archive)); };
            quick.Controls.Add(here);
            quick.Controls.Add(subfolder);

            Label("When a file already exists", false, 6, 9.5f, true);
            mode = Add(new Segmented(new[] { "Keep both", "Replace", "Skip" }), App.S(36), 16);
            // The saved value is clamped to 0..2, so 5 selects "Skip" and -1 selects "Keep both".
            mode.SelectedIndex = Math.Max(0, Math.Min(2, Settings.Overwrite));

            if (selectedCount > 0)
                only = Add(new Check("Only the " + selectedCount + " selected item" + (selectedCount == 1 ? "" : "s"), true), App.S(26), 2);
            showFolder = Add(new Check("Open the folder when done", Settings.ShowFolderAfter), App.S(26), 8);

            var go = new FlatButton("Extract", true) { Glyph = Glyph.Extract };
            var cancel = new FlatButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            go.Click += delegate
            {
                // Destination is trimmed; an empty or relative path keeps the dialog open.
                if (Destination.Length == 0 || !Path.IsPathRooted(Destination))
                {
                    Msg.Error(this, "Choose a folder", "Pick a full folder path to extract into."); return;
                }
                // The overwrite mode and folder choice are saved as defaults before closing with
                // OK.
                Settings.Overwrite = Overwrite;
                Settings.ShowFolderAfter = ShowFolder;
                Settings.Save();
                DialogResult = DialogResult.OK;
            };
            Buttons(cancel, go);
            AcceptButton = go;
            CancelButton = cancel;
            Finish();
        }

        public string Destination { get { return dest.Text.Trim(); } }
        /// <summary>
        /// Segment index returned to the caller: 0 keep both, 1 replace, 2 skip.
        /// </summary>
        public int Overwrite { get { return mode.SelectedIndex; } }
        /// <summary>
        /// False when no selection was passed in, because the check box was never created.
        /// </summary>
        public bool OnlySelected { get { return only != null && only.Checked; } }
        public bool ShowFolder { get { return showFolder.Checked; } }
    }

    /// <summary>Repack an archive into another format/level/password.</summary>
    internal class ConvertDialog : ThemedForm
    {
        private readonly InputBox output, pwd;
        private readonly Segmented fmt, level;

        public ConvertDialog(string archive)
            : base("Convert archive", 500)
        {
            Y = App.S(20);
            Label("Convert archive", false, 2, 13f, true);
            Label("Repack " + Path.GetFileName(archive) + " into a different format. The original stays untouched.", true, 16, 9.5f, true);

            Label("New format", false, 6, 9.5f, true);
            fmt = Add(new Segmented(new[] { "7Z", "ZIP" }), App.S(36), 14);

            Label("Compression", false, 6, 9.5f, true);
            level = Add(new Segmented(new[] { "Fast", "Normal", "Maximum" }), App.S(36), 14);
            // Starts on Normal, which the Level property maps to 5.
            level.SelectedIndex = 1;

            Label("Save as", false, 6, 9.5f, true);
            output = Add(new InputBox(false) { LeadingGlyph = Glyph.Package }, App.S(38), 14);

            Label("New password  (optional)", false, 6, 9.5f, true);
            pwd = Add(new InputBox(true) { Placeholder = "Leave empty for no password", LeadingGlyph = Glyph.Lock }, App.S(38), 10);

            // The archive's folder joined with its base name; the output name is built from this.
            string baseOut = Path.Combine(Path.GetDirectoryName(archive), Util.BaseName(archive));
            // Converting a.zip to zip would give the source path back. That case is caught
            // ignoring case and turned into "a (converted).zip", and Util.UniquePath then picks
            // the final name.
            Action fix = delegate
            {
                string p = baseOut + "." + Format;
                if (string.Equals(p, archive, StringComparison.OrdinalIgnoreCase))
                    p = baseOut + " (converted)." + Format;
                output.Text = Util.UniquePath(p, false);
            };
            // Choosing another format rebuilds the output path, replacing any text the user typed.
            fmt.Changed += delegate { fix(); };
            // Run once so the box is filled before the dialog is shown.
            fix();

            var go = new FlatButton("Convert", true) { Glyph = Glyph.Convert };
            var cancel = new FlatButton("Cancel", false) { DialogResult = DialogResult.Cancel };
            go.Click += delegate
            {
                // Output is trimmed, and an empty path is not rooted, so it is rejected here too.
                if (!Path.IsPathRooted(Output)) { Msg.Error(this, "Choose a location", "Pick a full path for the converted archive."); return; }
                if (File.Exists(Output) && !Msg.Confirm(this, "Replace existing file?", Path.GetFileName(Output) + " already exists.", "Replace", "Cancel", true)) return;
                DialogResult = DialogResult.OK;
            };
            Buttons(cancel, go);
            AcceptButton = go;
            CancelButton = cancel;
            Finish();
        }

        public string Output { get { return output.Text.Trim(); } }
        public string Format { get { return fmt.SelectedIndex == 0 ? "7z" : "zip"; } }
        /// <summary>
        /// Maps Fast, Normal and Maximum to levels 1, 5 and 9.
        /// </summary>
        public int Level { get { return new[] { 1, 5, 9 }[level.SelectedIndex]; } }
        /// <summary>
        /// An empty box gives null, which means no password.
        /// </summary>
        public string NewPassword { get { return pwd.Text.Length > 0 ? pwd.Text : null; } }
    }

    /// <summary>Archive information and a size breakdown bar.</summary>
    internal class InfoDialog : ThemedForm
    {
        public InfoDialog(ArchiveModel m)
            : base("Archive info", 480)
        {
            Y = App.S(20);
            Label(Path.GetFileName(m.FilePath), false, 2, 13f, true);
            Label(Path.GetDirectoryName(m.FilePath), true, 16, 9.5f, true);

            long packed = m.PhysicalSize;
            // Fraction of space saved. For example, packed 30 MB from 100 MB gives 0.7, shown as
            // "70.0%". A packed size larger than the original is clamped to 0, and an original
            // size of 0 also gives 0.
            double saved = m.TotalSize > 0 ? Math.Max(0, 1d - (double)packed / m.TotalSize) : 0;

            // For Encrypted, a "+" value for the Encrypted property means file names are hidden
            // too; otherwise any encrypted entry just shows "Yes".
            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Format", m.Type.ToUpperInvariant()),
                new KeyValuePair<string, string>("Archive size", Util.Size(packed)),
                new KeyValuePair<string, string>("Original size", Util.Size(m.TotalSize)),
                new KeyValuePair<string, string>("Space saved", (saved * 100).ToString("0.0") + "%"),
                new KeyValuePair<string, string>("Files", m.FileCount.ToString("N0")),
                new KeyValuePair<string, string>("Folders", m.DirCount.ToString("N0")),
                new KeyValuePair<string, string>("Encrypted", m.AnyEncrypted ? (m.Prop("Encrypted") == "+" ? "Yes, including file names" : "Yes") : "No"),
            };
            // Method, Solid and Volumes rows are added only when the archive reports a non-empty
            // value for them.
            if (m.Prop("Method").Length > 0) rows.Add(new KeyValuePair<string, string>("Method", m.Prop("Method")));
            if (m.Prop("Solid").Length > 0) rows.Add(new KeyValuePair<string, string>("Solid", m.Prop("Solid") == "+" ? "Yes" : "No"));
            if (m.Prop("Volumes").Length > 0) rows.Add(new KeyValuePair<string, string>("Volumes", m.Prop("Volumes")));
            // If the file time cannot be read, the Modified row is left out.
            try { rows.Add(new KeyValuePair<string, string>("Modified", File.GetLastWriteTime(m.FilePath).ToString("g"))); } catch { }

            foreach (var kv in rows)
            {
                // Each row has a key column 140 pixels wide and a value column starting 150 pixels
                // in; long values end with an ellipsis.
                var k = new Lbl(kv.Key, true, 9.5f, false) { Location = new Point(M, Y), Size = new Size(App.S(140), App.S(24)) };
                var v = new Lbl(kv.Value, false, 9.5f, true) { Location = new Point(M + App.S(150), Y), Size = new Size(W - M * 2 - App.S(150), App.S(24)), AutoEllipsis = true };
                Body.Controls.Add(k); Body.Controls.Add(v);
                Y += App.S(28);
            }

            var bar = new Panel { Location = new Point(M, Y + App.S(6)), Size = new Size(W - M * 2, App.S(10)) };
            bar.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.Clear(Theme.Surface);
                Draw.Fill(e.Graphics, new RectangleF(0, 0, bar.Width - 1, bar.Height - 1), bar.Height / 2f, Theme.Surface2);
                // The accent part is the archive's share of the original size, 1 − saved, but
                // never narrower than the bar's height, so its rounded end still shows. For
                // example, a 401 pixel bar with saved 0.7 gets 400 × 0.3 = 120 pixels.
                float w = (float)Math.Max(bar.Height, (bar.Width - 1) * (1 - saved));
                Draw.Fill(e.Graphics, new RectangleF(0, 0, w, bar.Height - 1), bar.Height / 2f, Theme.Accent);
            };
            Body.Controls.Add(bar);
            // Moves past the bar: its 6 pixel offset, 10 pixel height and 6 pixels of space.
            Y += App.S(22);
            Label("Bar shows archive size compared to the original data.", true, 8, 8.5f, true);

            var close = new FlatButton("Close", true) { DialogResult = DialogResult.OK };
            Buttons(close);
            AcceptButton = close;
            CancelButton = close;
            Finish();
        }
    }

    /// <summary>About Q-ZIPS and the bundled engine.</summary>
    internal class AboutDialog : ThemedForm
    {
        public AboutDialog()
            : base("About Q-ZIPS", 460)
        {
            Y = App.S(26);
            var logo = new PictureBox
            {
                Size = new Size(App.S(72), App.S(72)),
                Location = new Point(M, Y),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = App.Logo(256),
                BackColor = Color.Transparent,
            };
            Body.Controls.Add(logo);
            // The text column starts 90 pixels right of the margin, beside the 72 pixel logo.
            int tx = M + App.S(90);
            var name = new Lbl("Q-ZIPS", false, 18f, true) { Location = new Point(tx, Y), Size = new Size(W - tx - M, App.S(38)) };
            var ver = new Lbl("Version " + App.Version + "  ·  A MELVORIO product", true, 9.5f, false) { Location = new Point(tx, Y + App.S(40)), Size = new Size(W - tx - M, App.S(24)) };
            Body.Controls.Add(name); Body.Controls.Add(ver);
            // Moves Y below the logo and title block before the paragraphs.
            Y += App.S(96);

            Label("Fast, simple and free archive manager. Open RAR, ZIP, 7Z, TAR, GZ, ISO and 30+ formats. Create 7Z, ZIP and TAR archives with AES-256 encryption, split parts and self-extracting files.", true, 14, 9.5f, true);
            Label("Compression engine: 7-Zip by Igor Pavlov, used under the GNU LGPL. RAR archives are opened with the unRAR code included in 7-Zip; RAR files cannot be created.", true, 10, 8.75f, true);

            var license = Add(new FlatButton("View engine license", false) { Height = App.S(32), Font = App.UiFont(9f) }, App.S(32), 8, M, App.S(170));
            license.Click += delegate
            {
                // Looks for the license file in the engine folder under the app directory and
                // opens it with the shell. If the file is absent, a message is shown instead.
                string p = Path.Combine(App.Dir, "engine", "License.txt");
                if (File.Exists(p)) Util.ShellOpen(p);
                else Msg.Info(this, "License", "7-Zip is licensed under the GNU LGPL. See www.7-zip.org/license.txt");
            };

            var close = new FlatButton("Close", true) { DialogResult = DialogResult.OK };
            Buttons(close);
            AcceptButton = close;
            CancelButton = close;
            Finish();
        }
    }
}
