using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QZips
{
    // Shared archive operations on top of SevenZip.
    internal static class Ops
    {
        public static string AskPassword(IWin32Window owner, string name, bool retry)
        {
            using (PasswordDialog dlg = new PasswordDialog(name, retry))
            {
                if (owner == null)
                {
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.ShowInTaskbar = true;
                    dlg.TopMost = true;
                }
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Password : null;
            }
        }

        // Runs an operation under the progress window; asks for a password and
        // retries on a wrong-password error. Returns the result of the last run.
        public static RunResult WithPassword(IWin32Window owner, string archive, ref string pwd,
            string title, string phase, Func<string, string> args, string workDir = null)
        {
            // The caller's password is the first try; a null first try runs without one and only
            // asks after a password error.
            string next = pwd;
            for (;;)
            {
                // A fresh local per pass, so the lambda captures the password of this attempt
                // rather than a later one.
                string cur = next;
                RunResult rr = ProgressForm.Run(owner, title, phase, pf =>
                    SevenZip.Run(args(cur), pf.Report, () => pf.Cancelled, workDir));
                if (rr.PasswordError && !rr.Cancelled)
                {
                    // The retry flag is set only when a password was actually tried, so the dialog
                    // can word a first request differently from a rejection.
                    string p = AskPassword(owner, Path.GetFileName(archive), cur != null);
                    // Dismissing the dialog reports the last result as cancelled and leaves pwd
                    // as it came in.
                    if (p == null) { rr.Cancelled = true; return rr; }
                    next = p;
                    continue;
                }
                // pwd is written back only after a run that ended without a password error to
                // retry, so callers can store it on the model.
                pwd = cur;
                return rr;
            }
        }

        // Reads an archive, asking for a password when it needs one.
        // quietErrors suppresses the damaged-file message (used for drops / MRU dead entries).
        // A known password (reading it again after a change) is tried first.
        public static ArchiveModel Open(IWin32Window owner, string path, bool quietErrors = false, string password = null)
        {
            string pwd = password;
            bool asked = false;
            for (;;)
            {
                ArchiveModel model = null;
                RunResult rr = null;
                string cur = pwd;
                // List reports its result through rr; the wrapper returns a cancelled result when
                // rr stays null so the progress window always gets one.
                RunResult run = ProgressForm.Run(owner, "Opening", "Reading " + Path.GetFileName(path),
                    pf =>
                    {
                        model = SevenZip.List(path, cur, out rr, () => pf.Cancelled);
                        return rr ?? new RunResult { Cancelled = true };
                    });
                if (run.Cancelled) return null;

                // A password error with nothing listed means the names themselves are encrypted,
                // so the archive can't be opened without a password.
                if (rr != null && rr.PasswordError && (model == null || model.All.Count == 0))
                {
                    // header-encrypted: no password was supplied, or it was wrong
                    pwd = AskPassword(owner, Path.GetFileName(path), asked);
                    // After the first prompt every later one is shown as a retry.
                    asked = true;
                    if (pwd == null) return null;
                    continue;
                }
                if (model == null)
                {
                    if (!quietErrors)
                        Msg.Error(owner, "Can't open this file",
                            Path.GetFileName(path) + " isn't an archive Q-ZIPS can read, or it is damaged.\n\n" +
                            (rr != null ? rr.Message : ""));
                    return null;
                }

                // listable but some content still needs a password: let us know wrong ones early
                if (model.AnyEncrypted && model.Password == null)
                {
                    // The smallest encrypted file is tested so that checking the password costs as
                    // little unpacking as possible.
                    Entry probe = model.All.Where(e => !e.IsDir && e.Encrypted).OrderBy(e => e.Packed).FirstOrDefault();
                    bool wrong = false;
                    for (;;)
                    {
                        string p = AskPassword(owner, Path.GetFileName(path), wrong);
                        if (p == null) break;                  // no password: open it anyway (the list already works)
                        if (probe == null) { model.Password = p; break; } // nothing to verify against
                        // The probe path goes through a list file in native form, which keeps odd
                        // characters in names out of the command line.
                        string list = Util.WriteList(new[] { ArchiveModel.Native(probe.Path) });
                        RunResult t = ProgressForm.Run(owner, "Checking", "Checking password",
                            pf => SevenZip.Run("t " + SevenZip.Pwd(p) + " -bso0 -sccUTF-8 -scsUTF-8 " + Util.Q(path) + " " + Util.Q("@" + list),
                                null, () => pf.Cancelled));
                        if (t.Cancelled)
                        {
                            // canceled the test: open it without trying (the list already works)
                            break;
                        }
                        // A password is accepted when the test passes, or when it failed for a
                        // reason other than a password or data error, since those do not point at
                        // the password.
                        if (t.Ok || (!t.PasswordError && t.Message.IndexOf("Data Error", StringComparison.OrdinalIgnoreCase) < 0))
                        { model.Password = p; break; }
                        wrong = true;
                        // wrong password -> retry with the message
                    }
                }
                // Only names that could not be listed without the password show that they are encrypted.
                if (asked) model.Props["Encrypted"] = "+";
                return model;
            }
        }

        /// <summary>
        /// 1 overwrites everything, 2 skips existing files, and any other value, 0 included,
        /// renames the new copy.
        /// </summary>
        private static string OverwriteSwitch(int mode)
        {
            switch (mode)
            {
                case 1: return "-aoa";
                case 2: return "-aos";
                default: return "-aou";
            }
        }

        // Extracts to dest. Returns false when canceled or failed.
        public static bool Extract(IWin32Window owner, ArchiveModel m, string dest, int overwrite,
            IList<string> only, bool showFolder, bool quietSuccess = true)
        {
            // The destination is created first so a folder error is reported before any 7-Zip run.
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex) { Msg.Error(owner, "Can't create the folder", ex.Message); return false; }

            // An empty or null selection means the whole archive; otherwise only the listed
            // entries are extracted.
            string list = (only != null && only.Count > 0) ? Util.WriteList(only.Select(ArchiveModel.Native)) : null;
            string pwd = m.Password;
            RunResult rr = WithPassword(owner, m.FilePath, ref pwd, "Extracting",
                "Extracting " + Path.GetFileName(m.FilePath),
                p => "x " + Util.Q("-o" + dest) + " " + OverwriteSwitch(overwrite) + " " + SevenZip.Pwd(p) +
                     " -bsp1 -bso0 -sccUTF-8 -scsUTF-8 " + Util.Q(m.FilePath) +
                     (list != null ? " " + Util.Q("@" + list) : ""));
            // The password that worked is kept on the model so later actions on it don't ask
            // again.
            m.Password = pwd;

            if (rr.Cancelled) return false;
            if (!rr.Ok) { Msg.Error(owner, "Extraction failed", rr.Message); return false; }
            if (rr.Warning) Msg.Info(owner, "Extracted with warnings", rr.Message);
            if (showFolder) Util.ShowInFolder(dest);
            return true;
        }

        // ----- shell actions (Extract Here / Extract to folder) -----

        //   /xask  -> ask for the destination and options, then extract
        //   /xhere -> extract into the archive's folder
        //   other  -> extract into a folder named after the archive
        public static void ExtractFromShell(string archive, string verb)
        {
            ArchiveModel m = Open(null, archive);
            if (m == null) return;
            string archiveDir = Path.GetDirectoryName(archive);
            if (verb == "/xask")
            {
                // No owner window exists for shell actions, so the dialog centers on screen and
                // shows in the taskbar.
                using (ExtractDialog dlg = new ExtractDialog(archive, 0) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true })
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    Extract(null, m, dlg.Destination, dlg.Overwrite, null, dlg.ShowFolder);
                }
                return;
            }
            // Anything other than /xask or /xhere, null included, extracts into a folder named
            // after the archive.
            string dest = verb == "/xhere"
                ? archiveDir
                : Path.Combine(archiveDir, Util.BaseName(archive));
            Extract(null, m, dest, Settings.Overwrite, null, false);
        }

        // ----- create -----

        // Build `7z a` arguments for an archive from a list file (@listfile).
        public static string BuildCreateArgs(CreateOptions o, string listFile)
        {
            List<string> a = new List<string> { "a", "-t" + o.Format };
            // Tar takes no compression level, so the level switch is left out for it.
            if (o.Format != "tar") a.Add("-mx" + o.Level);
            if (!string.IsNullOrEmpty(o.Password))
            {
                a.Add(Util.Q("-p" + o.Password));
                // Name encryption applies only to 7z, and the AES-256 switch only to zip; other
                // formats just get the password.
                if (o.Format == "7z" && o.EncryptNames) a.Add("-mhe=on");
                if (o.Format == "zip") a.Add("-mem=AES256");
            }
            if (!string.IsNullOrEmpty(o.Split)) a.Add("-v" + o.Split);
            // A self-extractor is made only for 7z output.
            if (o.Sfx && o.Format == "7z") a.Add(Util.Q("-sfx" + SevenZip.SfxModule));
            if (o.DeleteAfter) a.Add("-sdel");
            a.Add("-ssw"); // include files that are open for writing
            a.Add("-bsp1"); a.Add("-bso0");
            a.Add("-sccUTF-8"); a.Add("-scsUTF-8");
            a.Add(Util.Q(o.Output));
            a.Add(Util.Q("@" + listFile));
            return string.Join(" ", a);
        }

        // Creates the archive, running 7-Zip in the first item's folder.
        public static bool DoCreate(IWin32Window owner, CreateOptions o, bool quiet = false)
        {
            try
            {
                // Any old file is removed first, so 7-Zip writes a new archive instead of adding
                // to the existing one.
                if (File.Exists(o.Output)) File.Delete(o.Output);
                Directory.CreateDirectory(Path.GetDirectoryName(o.Output));
            }
            catch (Exception ex) { Msg.Error(owner, "Can't write the archive", ex.Message); return false; }

            string list = Util.WriteList(o.Items.Select(i => i.TrimEnd('\\', '/')));
            // Running from the first item's folder keeps stored paths relative to it; if that
            // folder is gone, the current folder is used.
            string work = Path.GetDirectoryName(o.Items[0].TrimEnd('\\', '/'));
            RunResult rr = ProgressForm.Run(owner, "Compressing",
                "Creating " + Path.GetFileName(o.Output),
                pf => SevenZip.Run(BuildCreateArgs(o, list), pf.Report, () => pf.Cancelled,
                                   Directory.Exists(work) ? work : null));
            if (rr.Cancelled)
            {
                // A cancelled run may leave a partial archive, so it is deleted, ignoring any
                // error.
                try { if (File.Exists(o.Output)) File.Delete(o.Output); } catch { }
                return false;
            }
            if (!rr.Ok) { Msg.Error(owner, "Couldn't create the archive", rr.Message); return false; }
            if (rr.Warning && !quiet) Msg.Info(owner, "Created with warnings", rr.Message);

            string first = o.Output;
            // Split output is written as name.001, name.002 and so on, so the folder view points
            // at the first part.
            if (!File.Exists(first) && File.Exists(first + ".001")) first += ".001";
            if (o.ShowFolder) Util.ShowInFolder(first);
            return true;
        }

        // Suggested name: a single item keeps its own base name, multiple items use
        // the common folder name.
        public static string SuggestName(string[] items, string ext)
        {
            // Trailing slashes are stripped so a folder path gives its own name instead of an
            // empty one.
            string first = items[0].TrimEnd('\\', '/');
            string parent = Path.GetDirectoryName(first) ?? "";
            string baseName;
            if (items.Length == 1)
                baseName = Directory.Exists(first) ? Path.GetFileName(first) : Path.GetFileNameWithoutExtension(first);
            else
                baseName = Path.GetFileName(parent.TrimEnd('\\', '/'));
            // A drive root gives no name, so "Archive" is used, e.g. items in C:\ become
            // C:\Archive.7z.
            if (string.IsNullOrEmpty(baseName)) baseName = "Archive";
            return Path.Combine(parent, baseName + ext);
        }

        public static void CreateWithDialog(IWin32Window owner, string[] items, string outDir = null)
        {
            string output = SuggestName(items, "." + Settings.Format);
            if (outDir != null) output = Path.Combine(outDir, Path.GetFileName(output));
            // The suggested name is made unique so an existing file is never proposed as the
            // target.
            output = Util.UniquePath(output, false);

            using (CreateDialog dlg = new CreateDialog(items, output))
            {
                if (owner == null) { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.ShowInTaskbar = true; }
                if (dlg.ShowDialog(owner) != DialogResult.OK) return; // canceled = nothing happens
                DoCreate(owner, dlg.Options);
            }
        }

        // control-drag: compress without asking, next to the items
        public static void QuickCompress(string[] items, string fmt)
        {
            CreateOptions o = new CreateOptions
            {
                Items = items, Format = fmt, Level = 5, ShowFolder = false
            };
            // Passing quiet hides the warnings box; errors still show.
            o.Output = Util.UniquePath(SuggestName(items, "." + fmt), false);
            DoCreate(null, o, true);
        }

        // ----- convert -----

        // Extract into a private temp location, then create a new archive of the
        // chosen kind/level.
        public static bool Convert(IWin32Window owner, ArchiveModel m, string output,
            string fmt, int level, string newPwd)
        {
            string tmp = Util.NewTempDir();
            string pwd = m.Password;
            CreateOptions o = new CreateOptions { Format = fmt, Level = level, Password = newPwd, Output = output, EncryptNames = true };
            // An existing output is removed first so packing starts from an empty archive.
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            RunResult rr;
            for (;;)
            {
                string cur = pwd;
                string list = Path.Combine(Util.NewTempDir(), "all.txt");
                // Packing runs in tmp, so the single "*" pattern takes everything extracted there.
                File.WriteAllText(list, "*"); // pack everything extracted into tmp
                rr = ProgressForm.Run(owner, "Converting", "Step 1 of 2  ·  Unpacking", pf =>
                {
                    RunResult r1 = SevenZip.Run("x " + Util.Q("-o" + tmp) + " -aoa " + SevenZip.Pwd(cur) +
                                                " -bsp1 -bso0 -sccUTF-8 " + Util.Q(m.FilePath), pf.Report, () => pf.Cancelled);
                    // Packing is skipped when unpacking failed, and that failure is returned
                    // instead.
                    if (!r1.Ok) return r1;
                    pf.Phase("Step 2 of 2  ·  Packing " + Path.GetFileName(output));
                    return SevenZip.Run(BuildCreateArgs(o, list), pf.Report, () => pf.Cancelled, tmp);
                });
                try { Directory.Delete(Path.GetDirectoryName(list), true); } catch { }
                if (rr.PasswordError && !rr.Cancelled)
                {
                    // A password error in either step asks again and reruns both steps; dismissing
                    // ends the conversion and removes the temp copy.
                    pwd = AskPassword(owner, Path.GetFileName(m.FilePath), cur != null);
                    if (pwd == null) { try { Directory.Delete(tmp, true); } catch { } return false; }
                    continue;
                }
                break;
            }
            m.Password = pwd;
            // The temp copy is removed whatever the outcome.
            try { Directory.Delete(tmp, true); } catch { }
            if (rr.Cancelled) { try { File.Delete(output); } catch { } return false; }
            if (!rr.Ok) { Msg.Error(owner, "Conversion failed", rr.Message); return false; }
            return true;
        }
    }
}
