using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace QZips
{
    // shared branding constants + asset loading
    internal static class App
    {
        public const string Name = "Q-ZIPS";
        public const string Version = "1.0.0";
        public const string Company = "MELVORIO";
        // display-scaling factor (1.0 at 96dpi); all dimensions are authored at 96dpi and scaled
        public static float Scale = 1f;
        public static int S(int v) { return (int)Math.Round(v * Scale); }
        public static float SF(float v) { return v * Scale; }
        public static Icon AppIcon;
        private static byte[] iconBytes;
        private static Bitmap logoSrc;
        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
        public static string Dir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }
        public static void LoadIcon()
        {
            try
            {
                // The icon bytes are copied into an array so the Icon can be built from a fresh
                // stream once the resource stream has been disposed.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("QZips.icon"))
                {
                    if (s == null) return;
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    iconBytes = ms.ToArray();
                }
                AppIcon = new Icon(new MemoryStream(iconBytes));
            }
            catch { }
        }
        public static Bitmap Logo(int size)
        {
            try
            {
                // The decoded source bitmap is cached as a copy, which does not need the disposed
                // resource stream; each call returns a new resampled bitmap that the caller owns.
                if (logoSrc == null)
                {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("QZips.logo"))
                        if (s != null) using (Bitmap read = new Bitmap(s)) logoSrc = new Bitmap(read);
                }
                if (logoSrc == null) return null;
                // resample to the requested size
                Bitmap dst = new Bitmap(size, size);
                using (Graphics dg = Graphics.FromImage(dst))
                { dg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                  dg.DrawImage(logoSrc, 0, 0, size, size); }
                return dst;
            }
            catch { return null; }
        }
        public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(IsWindows ? "Segoe UI" : "DejaVu Sans", size, style);
        }
        public static Font SemiBold(float size)
        {
            if (IsWindows)
                try
                {
                    Font f = new Font("Segoe UI Semibold", size);   // falls back silently if absent
                    // Creating a font with a name that is not installed does not throw, so the
                    // resolved name is compared to detect the substitution.
                    if (f.Name == "Segoe UI Semibold") return f;
                    f.Dispose();
                }
                catch { }
            return UiFont(size, FontStyle.Bold);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Must run before any window or Graphics is created, or the DPI read below returns the
            // virtualised 96.
            try { if (App.IsWindows) Native.SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // display scale at 96dpi (1.0, 1.5, 2.0...)
            try
            {
                // Reads the DPI of the primary screen only; a value below 96 is clamped to 1.0.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) App.Scale = Math.Max(1f, g.DpiX / 96f);
            }
            catch { }
            Settings.Load();
            // Settings must load before the theme is applied, because the stored dark flag
            // overrides the system default.
            Theme.Apply(Settings.Dark);
            App.LoadIcon();
            Application.ThreadException += (s, e) =>
            {
                Msg.Error(null, "Something went wrong", e.Exception.Message);
            };

            // An argument starting with "/" that is not an existing file (off Windows an absolute
            // path starts with "/" too) selects command-line mode, which returns the CLI exit code
            // without showing the main window. Any other first argument is opened as an archive.
            if (args.Length > 0 && args[0].StartsWith("/") && !File.Exists(args[0]))
            {
                int code = Cli.Run(args);
                // Temp cleanup runs after both the CLI and the GUI paths.
                Util.CleanupTemp();
                return code;
            }
            MainForm main = new MainForm();
            if (args.Length > 0) main.PendingOpen = Util.Full(args[0]);
            Application.Run(main);
            Util.CleanupTemp();
            return 0;
        }
    }
}
