/*
 * Supplies the shared look of the UI. Theme holds the active colour palette and notifies listeners
 * when Apply swaps it. Glyph picks an installed icon font once and maps each icon name to a code
 * in that font or to a plain Unicode symbol. Native wraps Windows calls for dark title bars and
 * scrollbars and for the shell's file icons and type names, caching lookups per lowercased
 * extension so files with the same extension share one bitmap and one description. Off Windows the
 * native helpers do nothing or fall back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QZips
{
    // light and dark colour palettes
    internal static class Theme
    {
        /// <summary>
        /// Mirrors the last value passed to Apply; the colour fields stay empty until Apply is
        /// first called.
        /// </summary>
        public static bool Dark = false;
        public static Color Bg, Surface, Surface2, Border, Text, SubText, Accent, AccentHover, AccentText, Hover, Selected, Danger, Success, Warning;

        /// <summary>
        /// Raised with a null sender only after every colour has been replaced, so handlers repaint
        /// with a consistent palette.
        /// </summary>
        public static event EventHandler Changed;

        private static Color H(string hex) { return ColorTranslator.FromHtml(hex); }

        public static void Apply(bool dark)
        {
            Dark = dark;
            if (dark)
            {
                Bg = H("#111118"); Surface = H("#1A1A23"); Surface2 = H("#24242F");
                Border = H("#30303E"); Text = H("#ECECF3"); SubText = H("#9A9AB2");
                Accent = H("#7C6CFF"); AccentHover = H("#9183FF"); AccentText = Color.White;
                Hover = H("#252533"); Selected = H("#2F2A5C");
                Danger = H("#FF6B70"); Success = H("#3DD68C"); Warning = H("#F5B94A");
            }
            else
            {
                Bg = H("#F3F4F9"); Surface = H("#FFFFFF"); Surface2 = H("#EEF0F6");
                Border = H("#DCDFEA"); Text = H("#1B1D2A"); SubText = H("#6A6F86");
                Accent = H("#5B4CF0"); AccentHover = H("#4A3BDB"); AccentText = Color.White;
                Hover = H("#F0EEFF"); Selected = H("#E4E0FF");
                Danger = H("#E5484D"); Success = H("#1F9D6B"); Warning = H("#C98A10");
            }
            if (Changed != null) Changed(null, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the colour's RGB values and replaces only its alpha, which must be 0–255.
        /// </summary>
        public static Color Fade(Color c, int alpha) { return Color.FromArgb(alpha, c); }
        /// <summary>
        /// Linear blend per channel: t = 0 gives a, t = 1 gives b, and the result is opaque
        /// whatever the inputs' alpha. Example: channel 100 toward 255 with t = 0.82 gives 100 +
        /// 155 × 0.82 = 227.1, which is truncated to 227.
        /// </summary>
        public static Color Mix(Color a, Color b, float t) { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }
    }

    // icon glyphs from the Fluent / MDL2 system font, with Unicode fallbacks
    internal static class Glyph
    {
        public static readonly string FontName;
        /// <summary>
        /// Runs once, on first use of Glyph, and the first matching family wins. If neither font is
        /// installed or enumeration fails, FontName stays null and every glyph uses its fallback.
        /// </summary>
        static Glyph()
        {
            try
            {
                using (InstalledFontCollection ifc = new InstalledFontCollection())
                {
                    var names = ifc.Families.Select(f => f.Name).ToList();
                    if (names.Contains("Segoe Fluent Icons")) FontName = "Segoe Fluent Icons";
                    else if (names.Contains("Segoe MDL2 Assets")) FontName = "Segoe MDL2 Assets";
                }
            }
            catch { }
        }
        public static bool HasIconFont { get { return FontName != null; } }
        private static string G(string mdl, string fallback) { return HasIconFont ? mdl : fallback; }

        public static string Open { get { return G("\uE838", "▤"); } }
        public static string New { get { return G("\uE710", "+"); } }
        public static string Add { get { return G("\uE8F4", "+"); } }
        public static string Extract { get { return G("\uE896", "↓"); } }
        public static string Test { get { return G("\uE9D5", "✓"); } }
        public static string Delete { get { return G("\uE74D", "✕"); } }
        public static string Convert { get { return G("\uE8AB", "⇄"); } }
        public static string Info { get { return G("\uE946", "i"); } }
        public static string Up { get { return G("\uE74A", "↑"); } }
        public static string Search { get { return G("\uE721", "⌕"); } }
        public static string Close { get { return G("\uE711", "✕"); } }
        public static string Moon { get { return G("\uE708", "☾"); } }
        public static string Sun { get { return G("\uE706", "☀"); } }
        public static string Lock { get { return G("\uE72E", "⚿"); } }
        public static string Folder { get { return G("\uE8B7", "■"); } }
        public static string File { get { return G("\uE8A5", "□"); } }
        public static string Package { get { return G("\uE7B8", "▣"); } }
        public static string Check { get { return G("\uE73E", "✓"); } }
        public static string Warn { get { return G("\uE7BA", "!"); } }
        public static string Question { get { return G("\uE9CE", "?"); } }
        public static string Eye { get { return G("\uE7B3", "◉"); } }
        public static string Browse { get { return G("\uE8DA", "…"); } }
        public static string Share { get { return G("\uE72D", "↗"); } }

        /// <summary>
        /// Returns a new Font that the caller owns; without an icon font, the fallback symbols are
        /// drawn in bold UI text.
        /// </summary>
        public static Font IconFont(float size) { return HasIconFont ? new Font(FontName, size) : App.UiFont(size, FontStyle.Bold); }
    }

    internal static class Native
    {
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr h, string app, string idList);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr h);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attr, ref SHFILEINFO info, uint cb, uint flags);

        public static void DarkTitleBar(Form f, bool dark)
        {
            if (!App.IsWindows) return;
            try
            {
                // Tries one window attribute id and, if that call returns a failure code, a second
                // id with the same value; any exception is ignored.
                int v = dark ? 1 : 0;
                if (DwmSetWindowAttribute(f.Handle, 20, ref v, 4) != 0)
                    DwmSetWindowAttribute(f.Handle, 19, ref v, 4);
            }
            catch { }
        }

        public static void ScrollbarTheme(Control c, bool dark)
        {
            if (!App.IsWindows) return;
            try { SetWindowTheme(c.Handle, dark ? "DarkMode_Explorer" : "Explorer", null); } catch { }
        }

        /// <summary>
        /// Both caches are keyed by the result of Key and are never evicted; a cached bitmap is
        /// shared by every caller.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> iconCache = new Dictionary<string, Bitmap>();
        private static readonly Dictionary<string, string> typeCache = new Dictionary<string, string>();

        private static string Key(string name, bool dir) { if (dir) return "<dir>"; string e = Path.GetExtension(name).ToLowerInvariant(); return (e == ".exe" || e == ".ico" || e == ".lnk") ? e : (e.Length == 0 ? "<none>" : e); }

        // the shell's own associated 16px icon for a file name or folder
        public static Bitmap FileIcon(string name, bool dir)
        {
            if (!App.IsWindows) return null;
            string key = Key(name, dir);
            Bitmap cached;
            if (iconCache.TryGetValue(key, out cached)) return cached;
            try
            {
                SHFILEINFO info = new SHFILEINFO();
                // With the file-attributes flag, the shell works from the dummy name and
                // attributes alone, so no real file has to exist.
                IntPtr r = SHGetFileInfo(dir ? "folder" : "file" + Path.GetExtension(name),
                    dir ? 0x10u : 0x80u, ref info, (uint)Marshal.SizeOf(info), 0x111u); // SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES
                if (r != IntPtr.Zero && info.hIcon != IntPtr.Zero)
                {
                    // ToBitmap copies the pixels, so the native icon handle can then be released
                    // with DestroyIcon.
                    using (Icon ic = Icon.FromHandle(info.hIcon)) cached = ic.ToBitmap();
                    DestroyIcon(info.hIcon);
                }
            }
            catch { }
            // A key is stored even when the lookup failed, so from then on that key returns null
            // without asking the shell again.
            iconCache[key] = cached;
            return cached;
        }

        // Explorer-style type description ("Application", "JPEG image")
        public static string TypeName(string name, bool dir)
        {
            // Folders return fixed text without touching the cache.
            if (dir) return "File folder";
            string key = Key(name, false);
            string cached;
            if (typeCache.TryGetValue(key, out cached)) return cached;
            cached = null;
            if (App.IsWindows)
                try
                {
                    SHFILEINFO info = new SHFILEINFO();
                    SHGetFileInfo("file" + Path.GetExtension(name), 0x80, ref info,
                        (uint)Marshal.SizeOf(info), 0x10 | 0x400); // SHGFI_USEFILEATTRIBUTES | SHGFI_TYPENAME
                    cached = info.szTypeName;
                }
                catch { }
            // If the shell returned no description for "notes.abc", the result is "ABC File"; a
            // name with no extension gives "File".
            if (string.IsNullOrEmpty(cached))
            {
                string ext = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
                cached = ext.Length > 0 ? ext + " File" : "File";
            }
            typeCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Sequential Unicode layout with fixed 260- and 80-character buffers, so Marshal.SizeOf
        /// matches the size the shell call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
    }
}
