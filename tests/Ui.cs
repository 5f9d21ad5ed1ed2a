using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QZips.Tests
{
    // Shared by the tests: a private settings folder, sample files, and a timer that answers the
    // windows the code under test opens, on the test's own thread.
    internal static class Ui
    {
        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
            Theme.Apply(false);
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "qzips-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // a.txt and d/e/c.txt in a new folder
        public static string Sample()
        {
            string d = Temp();
            File.WriteAllText(Path.Combine(d, "a.txt"), "hello");
            Directory.CreateDirectory(Path.Combine(d, "d", "e"));
            File.WriteAllText(Path.Combine(d, "d", "e", "c.txt"), "world");
            return d;
        }

        // a 7z of the sample in a folder of its own, made by the engine; switches such as "-psecret -mhe=on" are added
        public static string Sample7z(string switches = "")
        {
            string d = Sample();
            string arc = Path.Combine(Temp(), "s.7z");
            RunResult r = SevenZip.Run("a " + switches + " " + Util.Q(arc) + " a.txt d", null, null, d);
            Assert.True(r.Ok, r.Message);
            return arc;
        }

        public static List<string> Names(string archive, string password = null)
        {
            RunResult rr;
            ArchiveModel m = SevenZip.List(archive, password, out rr);
            Assert.NotNull(m);
            return m.All.Where(e => !e.IsDir).Select(e => e.Path).OrderBy(p => p).ToList();
        }

        /// <summary>
        /// Runs work while every dialog it opens (not the progress window) is handed to answer;
        /// returns the titles of those dialogs in order.
        /// </summary>
        public static List<string> Run(Action work, Action<Form> answer)
        {
            List<string> seen = new List<string>();
            List<Form> done = new List<Form>();
            Exception failure = null;
            using (Timer t = new Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f.Visible && !(f is ProgressForm) && !(f is MainForm) && !done.Contains(f))
                        {
                            done.Add(f);
                            seen.Add(f.Text);
                            f.BeginInvoke(new Action(() =>
                            {
                                // A failed answer closes its window, so the test ends and reports it.
                                try { answer(f); }
                                catch (Exception ex) { failure = failure ?? ex; f.Close(); }
                            }));
                        }
                };
                t.Start();
                work();
            }
            if (failure != null) throw new Exception("answering " + string.Join(", ", seen), failure);
            return seen;
        }

        public static void Ok(Form f) { f.AcceptButton.PerformClick(); }
        public static void No(Form f) { f.CancelButton.PerformClick(); }

        // types a full path into Mono's file dialog and opens it
        public static void Pick(Form f, string path)
        {
            Find<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Find<Button>(f).First(b => b.Text == "Open").PerformClick();
        }
        public static List<T> Find<T>(Control root) where T : Control
        {
            List<T> all = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) all.Add((T)c);
                all.AddRange(Find<T>(c));
            }
            return all;
        }

        public static FlatButton Button(Control root, string text) { return Find<FlatButton>(root).First(b => b.Text == text); }

        // raises a control's event the way its input would
        public static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }
    }
}
