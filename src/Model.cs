/*
 * Builds a browsable tree from the engine's technical listing text. Parse reads archive properties
 * between the "--" line and the dashed line. It then turns each blank-line-separated record that
 * has a Path into an Entry through AddEntry. Build links every entry under its parent folder,
 * creates any folder entries the listing lacked through EnsureDir, and adds each file's sizes and
 * count to all its ancestors. Callers browse with ChildrenOf, keyed by slash-separated folder path
 * with "" as the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QZips
{
    class Entry
    {
        public string Path = string.Empty;   // slash-separated, no leading "./"
        public string Name = string.Empty;
        public string Parent = string.Empty;
        public bool IsDir;
        public bool Encrypted;
        public bool IsUp;       // synthetic ".." row
        public long Size;
        public long Packed;
        public DateTime Modified;
        public string Method = string.Empty;
        public int Files;       // descendants, folders only
    }

    class ArchiveModel
    {
        public string FilePath;
        public string Password;            // password used to read it (null if unknown/none)
        public Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Entry> All = new List<Entry>();
        /// <summary>
        /// Maps each folder path to its folder entry, case-insensitively, including folders that
        /// EnsureDir synthesized.
        /// </summary>
        public Dictionary<string, Entry> Dirs = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each parent path to its direct children; the root's list is stored under the empty
        /// string.
        /// </summary>
        public Dictionary<string, List<Entry>> Children = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        public long TotalSize, TotalPacked;
        public int FileCount, DirCount;
        public bool AnyEncrypted;

        public string Type { get { string t; return Props.TryGetValue("Type", out t) ? t : "Archive"; } }
        public bool CanModify
        {
            get
            {
                string t = Type.ToLowerInvariant();
                // Multivolume "+" or a Volumes value other than empty or "1", such as "3", makes
                // CanModify false.
                bool multivol = Prop("Multivolume") == "+" || (Prop("Volumes").Length > 0 && Prop("Volumes") != "1");
                return !multivol && (t == "7z" || t == "zip" || t == "tar");
            }
        }
        public string Prop(string k) { string v; return Props.TryGetValue(k, out v) ? v : string.Empty; }
        public long PhysicalSize
        {
            get
            {
                long s;
                // Prefers the listed physical size, then the file's length, then 0 if the file
                // cannot be read.
                if (long.TryParse(Prop("Physical Size"), out s)) return s;
                try { return new FileInfo(FilePath).Length; } catch { return 0; }
            }
        }

        public static ArchiveModel Parse(string archive, string text)
        {
            ArchiveModel m = new ArchiveModel { FilePath = archive };
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            int i = 0;
            // Skips to the "--" line that opens the properties; text without one is not treated as
            // a listing and yields null.
            for (; i < lines.Length && lines[i].Trim() != "--"; i++) { }
            if (i >= lines.Length) return null;
            i++;
            for (; i < lines.Length; i++)
            {
                string l = lines[i];
                // The dashed line ends the properties; if a key repeats, its last value wins.
                if (l.StartsWith("----------")) { i++; break; }
                int e = l.IndexOf(" = ");
                if (e > 0) m.Props[l.Substring(0, e)] = l.Substring(e + 3);
            }
            // records are separated by blank lines, each holding "Key = Value" lines
            Dictionary<string, string> cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Running one step past the end feeds an empty line, which flushes the last record
            // when the text has no trailing blank line.
            for (; i <= lines.Length; i++)
            {
                string l = i < lines.Length ? lines[i] : string.Empty;
                if (l.Trim().Length == 0)
                {
                    // Records without a Path key are dropped.
                    if (cur.ContainsKey("Path")) m.AddEntry(cur);
                    cur.Clear();
                    continue;
                }
                int e = l.IndexOf(" = ");
                if (e > 0) cur[l.Substring(0, e)] = l.Substring(e + 3);
                else if (l.EndsWith(" =")) cur[l.Substring(0, l.Length - 2)] = string.Empty;
            }
            m.Build();
            return m;
        }

        void AddEntry(Dictionary<string, string> e)
        {
            // "\dir\a.txt" becomes "dir/a.txt"; a path that is empty after trimming adds nothing.
            string p = e["Path"].Replace('\\', '/').Trim('/');
            if (p.Length == 0) return;
            string v;
            // A record is a folder if Folder is "+" or its Attributes begin with "D".
            bool isDir = (e.TryGetValue("Folder", out v) && v == "+") || (e.TryGetValue("Attributes", out v) && v.StartsWith("D"));
            Entry en = new Entry { Path = p, IsDir = isDir };
            long n;
            if (e.TryGetValue("Size", out v) && long.TryParse(v, out n)) en.Size = n;
            if (e.TryGetValue("Packed Size", out v) && long.TryParse(v, out n)) en.Packed = n;
            if (e.TryGetValue("Encrypted", out v) && v == "+") en.Encrypted = true;
            if (e.TryGetValue("Method", out v)) en.Method = v;
            DateTime dt;
            // Only the first 19 characters are parsed; shorter or unparsable values leave Modified
            // at its default.
            if (e.TryGetValue("Modified", out v) && v.Length >= 19 && DateTime.TryParse(v.Substring(0, 19), out dt)) en.Modified = dt;
            int s = p.LastIndexOf('/');
            en.Name = s >= 0 ? p.Substring(s + 1) : p;
            en.Parent = s >= 0 ? p.Substring(0, s) : string.Empty;
            All.Add(en);
        }

        Entry EnsureDir(string path)
        {
            // The root has no entry, which ends the recursion up through the ancestors.
            if (path.Length == 0) return null;
            Entry d;
            if (Dirs.TryGetValue(path, out d)) return d;
            int s = path.LastIndexOf('/');
            d = new Entry { Path = path, IsDir = true, Name = s >= 0 ? path.Substring(s + 1) : path, Parent = s >= 0 ? path.Substring(0, s) : string.Empty };
            Dirs[path] = d;
            // link into its parent, creating ancestor folders if the archive omitted their own entries
            EnsureDir(d.Parent);
            // Ancestors are made first, so "a/b/c.txt" with no folder records creates "a" under
            // the root, then "a/b" under "a".
            Child(d.Parent).Add(d);
            return d;
        }
        List<Entry> Child(string parent)
        {
            List<Entry> l;
            if (!Children.TryGetValue(parent, out l)) { l = new List<Entry>(); Children[parent] = l; }
            return l;
        }

        void Build()
        {
            // The root list exists even for an archive with no entries.
            Children[string.Empty] = new List<Entry>();
            foreach (Entry e in All.Where(x => x.IsDir))
            {
                Entry d;
                // Folders go before files so listed folders are registered instead of synthetic
                // ones. If a deeper folder already synthesized this one, or the record repeats,
                // the listed entry only gives its Modified time.
                if (Dirs.TryGetValue(e.Path, out d)) { d.Modified = e.Modified; continue; }
                Dirs[e.Path] = e;
                EnsureDir(e.Parent);
                Child(e.Parent).Add(e);
            }
            foreach (Entry e in All.Where(x => !x.IsDir))
            {
                EnsureDir(e.Parent);
                Child(e.Parent).Add(e);
                FileCount++;
                TotalSize += e.Size;
                TotalPacked += e.Packed;
                if (e.Encrypted) AnyEncrypted = true;
                // roll sizes up into every ancestor folder
                string p = e.Parent;
                while (p.Length > 0)
                {
                    // Every ancestor is in Dirs because EnsureDir created it: a 10-byte
                    // "a/b/c.txt" adds 10 to both "a/b" and "a", and one to each Files.
                    Entry d = Dirs[p];
                    d.Size += e.Size;
                    d.Packed += e.Packed;
                    d.Files++;
                    if (e.Encrypted) d.Encrypted = true;
                    int s = p.LastIndexOf('/');
                    p = s >= 0 ? p.Substring(0, s) : string.Empty;
                }
            }
            // Listed and synthesized folders count alike.
            DirCount = Dirs.Count;
            // An archive-level Encrypted "+" marks the archive encrypted even if no entry says so.
            if (Prop("Encrypted") == "+") AnyEncrypted = true;
        }

        public List<Entry> ChildrenOf(string folder)
        {
            List<Entry> l;
            // An unknown folder gets a new empty list, which is not stored.
            return Children.TryGetValue(folder, out l) ? l : new List<Entry>();
        }

        public static string Native(string p) { return p.Replace('/', Path.DirectorySeparatorChar); }
    }
}
