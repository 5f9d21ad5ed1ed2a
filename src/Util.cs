/*
 * Shared helpers plus the layer that runs the archive engine. Util handles path normalizing,
 * archive-extension checks, readable sizes, command-line quoting, unique names, a per-process temp
 * folder and shell actions. SevenZip.Run starts the engine with redirected streams and reads
 * output on background threads. It reports progress, polls for cancellation and packs the exit
 * code and text into a RunResult, which judges success, warnings and password failures and builds
 * a message. SevenZip.List runs the technical listing and passes it to ArchiveModel.Parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace QZips
{
    static class Util
    {
        /// <summary>
        /// Lower-case, matched against the lower-cased last extension, so "x.7z.001" matches
        /// through ".001".
        /// </summary>
        public static readonly string[] ArchiveExts = { ".7z", ".zip", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2",
            ".xz", ".txz", ".zst", ".lz", ".lzma", ".cab", ".iso", ".wim", ".arj", ".lzh", ".z", ".zipx", ".cpio",
            ".rpm", ".deb", ".dmg", ".vhd", ".vhdx", ".001", ".jar", ".apk", ".msi" };

        /// <summary>
        /// Trims whitespace and surrounding double quotes before making the path absolute; a path
        /// that cannot be resolved is returned as given.
        /// </summary>
        public static string Full(string p) { try { return Path.GetFullPath(p.Trim().Trim('"')); } catch { return p; } }

        public static bool LooksLikeArchive(string path)
        {
            // False for folders and missing files; only the last extension counts, so "x.tar.gz"
            // matches through ".gz".
            if (!File.Exists(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ArchiveExts.Contains(ext);
        }

        public static string Size(long b)
        {
            if (b < 0) return string.Empty;
            if (b < 1024) return b + " B";
            string[] u = { "KB", "MB", "GB", "TB" };
            double v = b; int i = -1;
            // Divides until below 1024 or at TB: 1536 gives 1.5 KB, and 150000 gives 146 KB
            // because values of 100 or more show no decimal; sizes past 1024 TB stay in TB.
            do { v /= 1024.0; i++; } while (v >= 1024 && i < u.Length - 1);
            return (v >= 100 ? v.ToString("0") : v.ToString("0.0")) + " " + u[i];
        }

        public static string Q(string arg)
        {
            // A non-empty argument with no space, tab or quote (double or single, which Mono's
            // argument parser also reads as a quote) passes through as is; an empty one becomes "".
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"', '\'' }) < 0) return arg;
            // Otherwise the argument is quoted so Windows-style parsing restores it exactly. A run
            // of backslashes before a quote becomes twice as many plus one escape, and trailing
            // ones are doubled: C:\a b\ becomes "C:\a b\\" and say "hi" becomes "say \"hi\"".
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') slashes++;
                else if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); slashes = 0; }
                else { sb.Append('\\', slashes); slashes = 0; sb.Append(c); }
            }
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static string BaseName(string archivePath)
        {
            string name = Path.GetFileName(archivePath);
            // Split parts, numbered volumes and compound tar extensions are stripped whole:
            // "x.part1.rar", "x.7z.001" and "x.tar.gz" all give "x".
            name = Regex.Replace(name, @"\.part\d+\.rar$", string.Empty, RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"\.(7z|zip|rar|tar)\.\d{3}$", string.Empty, RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"\.tar\.(gz|bz2|xz|zst|lz)$", string.Empty, RegexOptions.IgnoreCase);
            // Only if no pattern matched is one more extension dropped, so "x.zip" gives "x" and
            // "x.2024.tar.gz" gives "x.2024".
            if (name == Path.GetFileName(archivePath))
                name = Path.GetFileNameWithoutExtension(name);
            // A name that ends up empty, as with ".zip", becomes "archive".
            return name.Length == 0 ? "archive" : name;
        }

        public static string UniquePath(string path, bool isDir)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            string ext = isDir ? string.Empty : Path.GetExtension(path);
            for (int i = 2; ; i++)
            {
                // Numbering starts at 2 and counts up until a name is free: "a.zip" gives "a
                // (2).zip", and a folder "out" gives "out (2)".
                string p = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(p) && !Directory.Exists(p)) return p;
            }
        }

        /// <summary>
        /// Per-process root, made on first use from the process id and the clock ticks, so
        /// concurrent processes get separate roots.
        /// </summary>
        static string tempRoot;

        public static string NewTempDir()
        {
            if (tempRoot == null)
                tempRoot = Path.Combine(Path.GetTempPath(), "Q-ZIPS", "s" + Process.GetCurrentProcess().Id + "-" + DateTime.Now.Ticks.ToString("x"));
            // Each call gets its own new subfolder, named with 10 hex characters, under the root.
            string d = Path.Combine(tempRoot, Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Deletes every folder NewTempDir made in this process and ignores errors; a later
        /// NewTempDir recreates the root, since CreateDirectory builds missing parents.
        /// </summary>
        public static void CleanupTemp() { try { if (tempRoot != null && Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { } }

        public static string WriteList(IEnumerable<string> items)
        {
            string f = Path.Combine(NewTempDir(), "list.txt");
            // UTF-8 without a byte-order mark and one item per line, so the first line starts with
            // the item itself.
            File.WriteAllLines(f, items.ToArray(), new UTF8Encoding(false));
            return f;
        }

        public static void ShowInFolder(string path)
        {
            try
            {
                // On Windows a folder is opened, and a file is shown selected in its folder;
                // elsewhere xdg-open gets the folder or the file's parent. Failures are ignored.
                if (App.IsWindows)
                {
                    if (Directory.Exists(path)) Process.Start("explorer.exe", Q(path));
                    else Process.Start("explorer.exe", "/select," + Q(path));
                }
                else
                    Process.Start("xdg-open", Q(Directory.Exists(path) ? path : Path.GetDirectoryName(path)));
            }
            catch { }
        }

        public static void ShellOpen(string path)
        {
            // Shell execution opens the file with its associated application (xdg-open off
            // Windows); failures are shown, not thrown.
            try { Process.Start(App.IsWindows ? new ProcessStartInfo(path) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", Q(path))); }
            catch (Exception ex) { Msg.Error(null, "Can't open file", ex.Message); }
        }

        public static long PathSize(string p)
        {
            try
            {
                if (File.Exists(p)) return new FileInfo(p).Length;
                // Each entry is sized on its own, so one unreadable or vanished entry counts as 0
                // and not the whole folder.
                if (Directory.Exists(p))
                    return Directory.EnumerateFileSystemEntries(p).Sum(e => PathSize(e));
            }
            catch { }
            return 0;
        }
    }

    class RunResult
    {
        public int ExitCode;
        public string Out = string.Empty;
        public string Err = string.Empty;
        public bool Cancelled;
        /// <summary>
        /// Exit code 1 is a warning and still counts as success unless the run was cancelled.
        /// </summary>
        public bool Ok { get { return !Cancelled && (ExitCode == 0 || ExitCode == 1); } }
        public bool Warning { get { return ExitCode == 1; } }
        public bool PasswordError
        {
            get
            {
                string all = Err + "\n" + Out;
                return all.IndexOf("Wrong password", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       all.IndexOf("Can not open encrypted archive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       all.IndexOf("Cannot open encrypted archive", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        public string Message
        {
            get
            {
                if (Cancelled) return "The operation was cancelled.";
                // Backspace characters are removed, and lines starting with the banner or Scanning
                // text are dropped.
                var lines = (Err + "\n" + Out).Split('\n').Select(l => l.Replace("\b", string.Empty).Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("7-Zip") && !l.StartsWith("Scanning") && !l.StartsWith("p7zip")).ToList();
                var bad = lines.Where(l => l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
                                            l.StartsWith("WARNING", StringComparison.OrdinalIgnoreCase) ||
                                            l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            l.StartsWith("Can not") || l.StartsWith("Cannot")).Distinct().Take(8).ToList();
                // Shows up to 8 distinct error-like lines; if there are none, the last 4 lines; if
                // there are no lines at all, a generic message with the exit code.
                if (bad.Count == 0) bad = lines.Skip(Math.Max(0, lines.Count - 4)).ToList();
                if (bad.Count == 0) return "The archive engine reported an error (code " + ExitCode + ").";
                return string.Join("\n", bad);
            }
        }
    }

    static class SevenZip
    {
        // 7-Zip refuses an empty -p argument, so an explicitly-empty password is sent as this
        // sentinel, which no real password will ever be.
        private const string NoPassword = "qzips-no-password";

        public static string Exe
        {
            // Windows uses the copy in the engine folder; elsewhere "7z" is found through the
            // system search path.
            get { return App.IsWindows ? Path.Combine(App.Dir, "engine", "7z.exe") : "7z"; }
        }

        public static string SfxModule
        {
            get { return Path.Combine(App.Dir, "engine", "7z.sfx"); }
        }

        public static bool Available { get { return !App.IsWindows || File.Exists(Exe); } }

        /// <summary>
        /// Always sends a quoted -p switch, so the engine never stops to ask for a password; null
        /// or empty becomes the sentinel.
        /// </summary>
        public static string Pwd(string p) { return Util.Q("-p" + (string.IsNullOrEmpty(p) ? NoPassword : p)); }

        /// <summary>
        /// Captures a 1 to 3 digit percentage and the text after it, up to a backspace, line end or
        /// another percent sign.
        /// </summary>
        static readonly Regex Pct = new Regex(@"(\d{1,3})%(?:\s+\d+)?(?:\s+[+\-=U]\s)?\s*([^\x08\r\n%]*)");

        public static RunResult Run(string args, Action<int, string> progress, Func<bool> cancel, string workDir = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            if (workDir != null) psi.WorkingDirectory = workDir;
            Process p;
            try { p = Process.Start(psi); }
            catch (Exception ex)
            {
                return new RunResult { ExitCode = 2, Err = "ERROR: Could not start the archive engine (" + Exe + "): " + ex.Message };
            }
            try { p.StandardInput.Close(); } catch { }  // never let 7-Zip wait for keyboard input

            StringBuilder err = new StringBuilder(), outSb = new StringBuilder();
            // Both streams are read concurrently on background threads, so a full pipe cannot
            // stall the engine while this thread waits for it to exit.
            Thread te = new Thread(() => { try { err.Append(p.StandardError.ReadToEnd()); } catch { } }) { IsBackground = true };
            Thread to = new Thread(() =>
            {
                char[] buf = new char[4096];
                try
                {
                    int n;
                    while ((n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
                    {
                        string chunk = new string(buf, 0, n);
                        lock (outSb) outSb.Append(chunk);
                        if (progress != null)
                        {
                            MatchCollection ms = Pct.Matches(chunk);
                            if (ms.Count > 0)
                            {
                                // Only the last percentage in a chunk is reported, capped at 100,
                                // with its trailing text as the second argument.
                                Match m = ms[ms.Count - 1];
                                int pct; int.TryParse(m.Groups[1].Value, out pct);
                                progress(Math.Min(100, pct), m.Groups[2].Value.Trim());
                            }
                        }
                    }
                }
                catch { }
            }) { IsBackground = true };
            te.Start(); to.Start();

            bool killed = false;
            // Polls cancel every 100 ms; a true result kills the process and yields exit code 255
            // with Cancelled set.
            while (!p.WaitForExit(100))
            {
                if (cancel != null && cancel()) { try { p.Kill(); } catch { } killed = true; break; }
            }
            try { p.WaitForExit(); } catch { }
            // Each reader thread gets at most 3 s to finish, so a stuck stream cannot hang the
            // caller.
            to.Join(3000); te.Join(3000);
            int code = 2; try { code = p.ExitCode; } catch { }
            p.Dispose();
            return new RunResult { ExitCode = killed ? 255 : code, Out = outSb.ToString(), Err = err.ToString(), Cancelled = killed };
        }

        /// <summary>Lists an archive. Returns null on a hard failure (bad file / wrong password).</summary>
        public static ArchiveModel List(string archive, string password, out RunResult rr, Func<bool> cancel = null)
        {
            // -slt gives the technical listing Parse expects, -sccUTF-8 matches the UTF-8 decoding
            // of the streams, and -- ends switch parsing, so a name starting with "-" is read as a
            // path.
            rr = Run("l -slt -sccUTF-8 " + Pwd(password) + " -- " + Util.Q(archive), null, cancel);
            if (rr.Cancelled) return null;
            ArchiveModel m = ArchiveModel.Parse(archive, rr.Out);
            if (m != null) m.Password = password;
            // Null on cancel, on unparsable output, or on failure with no entries; a failed run
            // that still listed entries returns the model, and rr keeps the error text.
            if (m == null || (!rr.Ok && m.All.Count == 0)) return null;
            return m;
        }
    }
}
