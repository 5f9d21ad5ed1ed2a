/*
 * Keeps user preferences in static fields with built-in defaults and stores them as key=value
 * lines in settings.ini under the roaming application-data folder. Load runs at startup before the
 * theme is applied. AddRecent and Save rewrite the whole file. File errors are swallowed, so
 * defaults or partly loaded values remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QZips
{
    // user preferences persisted under %APPDATA%\Q-ZIPS\settings.ini
    internal static class Settings
    {
        public static bool Dark = false;
        public static string Format = "7z";
        public static int Level = 5;
        public static bool ShowFolderAfter = true;
        public static int Overwrite = 0;
        public static int WinW = 0, WinH = 0;  // remembered window size
        public static List<string> Recent = new List<string>();

        private static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Q-ZIPS");
            }
        }
        private static string FilePath
        {
            get
            {
                return Path.Combine(Folder, "settings.ini");
            }
        }

        public static void Load()
        {
            // The system setting is only the starting value; a dark line in the file overrides it.
            Dark = SystemUsesDark();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = raw.IndexOf('=');
                    // Lines without '=' or with nothing before it are skipped, and unknown keys
                    // fall through the switch.
                    if (i <= 0) continue;
                    string k = raw.Substring(0, i).Trim();
                    string v = raw.Substring(i + 1).Trim();
                    switch (k)
                    {
                        case "dark": Dark = v == "1"; break;
                        // Any other format value keeps the current one.
                        case "format": if (v == "7z" || v == "zip" || v == "tar") Format = v; break;
                        // A level that fails to parse keeps the current one. Overwrite, WinW
                        // and WinH become 0, which is their default.
                        case "level": { int n; if (int.TryParse(v, out n)) Level = n; } break;
                        case "showfolder": ShowFolderAfter = v == "1"; break;
                        case "overwrite": int.TryParse(v, out Overwrite); break;
                        case "w": int.TryParse(v, out WinW); break;
                        case "h": int.TryParse(v, out WinH); break;
                        // Recent entries keep their file order and stop at ten, matching
                        // AddRecent's limit.
                        case "recent": if (v.Length > 0 && Recent.Count < 10) Recent.Add(v); break;
                    }
                }
            }
            catch { }
        }

        public static void Save()
        {
            try
            {
                // The folder is created first because it may not exist yet, and each save replaces
                // the whole file.
                Directory.CreateDirectory(Folder);
                StringBuilder b = new StringBuilder();
                b.AppendLine("dark=" + (Dark ? "1" : "0"));
                b.AppendLine("format=" + Format);
                b.AppendLine("level=" + Level);
                b.AppendLine("showfolder=" + (ShowFolderAfter ? "1" : "0"));
                b.AppendLine("overwrite=" + Overwrite);
                b.AppendLine("w=" + WinW);
                b.AppendLine("h=" + WinH);
                foreach (string r in Recent)
                    b.AppendLine("recent=" + r);
                File.WriteAllText(FilePath, b.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static void AddRecent(string path)
        {
            // Example: with [a, b, c], adding "B" removes b case-insensitively and gives [B, a,
            // c]; the list is then trimmed to ten and saved at once.
            Recent.RemoveAll(delegate(string r) { return string.Equals(r, path, StringComparison.OrdinalIgnoreCase); });
            Recent.Insert(0, path);
            while (Recent.Count > 10) Recent.RemoveAt(Recent.Count - 1);
            Save();
        }

        private static bool SystemUsesDark()
        {
            if (!App.IsWindows) return false;
            try
            {
                object v = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                // Only an explicit 0 means dark. A missing value returns the default 1, and a
                // missing key returns null; both mean light.
                return v is int && (int)v == 0;
            }
            catch { return false; }
        }
    }
}
