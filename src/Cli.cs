/*
 * Turns a shell or command-line call into an action. Run reads the verb from the first argument,
 * makes the other arguments absolute paths, checks that the archive engine exists, then extracts,
 * compresses or opens the main window. Extract and compress verbs other than /xask first go
 * through Gather. Gather uses a per-user named mutex and pipe so the processes started by one
 * multi-file right-click merge their paths into one process. Run returns 2 when the engine is
 * missing, 1 for no items or an unknown verb, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QZips
{
    static class Cli
    {
        public static int Run(string[] args)
        {
            // Precondition: args holds at least the verb, which is matched lower-cased, so
            // "/XHERE" equals "/xhere".
            string verb = args[0].ToLowerInvariant();
            // Empty arguments are dropped before Util.Full strips quotes and makes each path
            // absolute.
            string[] items = args.Skip(1).Where(a => a.Length > 0).Select(Util.Full).ToArray();
            if (!SevenZip.Available)
            {
                Msg.Error(null, "Engine missing", "The Q-ZIPS archive engine was not found. Please reinstall Q-ZIPS.");
                return 2;
            }
            switch (verb)
            {
                case "/xhere":
                case "/xto":
                case "/xask":
                {
                    if (items.Length == 0) return 1;
                    // /xask skips gathering, so each process extracts only its own items.
                    List<string> archives = verb == "/xask" ? items.ToList() : Gather(verb, items);
                    // Null means this process handed its paths to the collecting process and has
                    // nothing left to do.
                    if (archives == null) return 0;
                    foreach (string a in archives) Ops.ExtractFromShell(a, verb);
                    return 0;
                }
                case "/a":
                case "/qzip":
                case "/q7z":
                {
                    if (items.Length == 0) return 1;
                    List<string> all = Gather(verb, items);
                    if (all == null) return 0;
                    if (verb == "/a") Ops.CreateWithDialog(null, all.ToArray(), null);
                    else Ops.QuickCompress(all.ToArray(), verb == "/qzip" ? "zip" : "7z");
                    return 0;
                }
                case "/open":
                {
                    MainForm form = new MainForm();
                    if (items.Length > 0) form.PendingOpen = items[0];
                    Application.Run(form);
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Holds the mutex this process owns as collector in a static field, so it stays referenced
        /// for the process's lifetime.
        /// </summary>
        static Mutex gatherMutex;

        /// <summary>
        /// Right-clicking N files starts N copies of the same shell command.
        /// The copy that creates the mutex becomes the collector: it listens on a per-user pipe for the
        /// others' paths, then returns the combined, de-duplicated list. Every other copy hands its paths
        /// over and exits. The collector stops once no sender connects within 700 ms (500 ms after each).
        /// </summary>
        static List<string> Gather(string verb, string[] initial)
        {
            // Verb and user name both go into the name, so different verbs and users gather
            // separately: /qzip for user "a b" gives "QZIPS_qzip_a_b".
            string pipe = "QZIPS_" + verb.Trim('/') + "_" + Environment.UserName.Replace(" ", "_");
            try
            {
                bool created;
                // The Local\ prefix scopes the mutex to the session; created is true only in the
                // first process, which becomes the collector.
                gatherMutex = new Mutex(true, @"Local\" + pipe, out created);
                if (!created)
                {
                    try
                    {
                        using (NamedPipeClientStream c = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                        {
                            // Waits up to 4 s for the collector's pipe; on timeout or any error,
                            // the catch makes this process handle its own items.
                            c.Connect(4000);
                            StreamWriter w = new StreamWriter(c, new UTF8Encoding(false));
                            foreach (string i in initial) w.WriteLine(i);
                            w.Flush();
                        }
                        return null;
                    }
                    catch { return initial.ToList(); }
                }

                List<string> acc = new List<string>(initial);
                DateTime deadline = DateTime.Now.AddMilliseconds(700);
                while (DateTime.Now < deadline)
                {
                    // Each pass opens one server instance for one sender, which writes its whole
                    // list and disconnects.
                    using (NamedPipeServerStream s = new NamedPipeServerStream(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        var iar = s.BeginWaitForConnection(null, null);
                        // Waits only for the time left, at least 1 ms: with the 700 ms window and
                        // a sender at 300 ms, the next wait can last up to 500 ms.
                        int wait = (int)Math.Max(1, (deadline - DateTime.Now).TotalMilliseconds);
                        if (!iar.AsyncWaitHandle.WaitOne(wait)) break;    // no more senders
                        s.EndWaitForConnection(iar);
                        StreamReader r = new StreamReader(s, Encoding.UTF8);
                        string line;
                        while ((line = r.ReadLine()) != null) if (line.Trim().Length > 0) acc.Add(line.Trim());
                        deadline = DateTime.Now.AddMilliseconds(500);     // extend: another might follow
                    }
                }
                // Paths differing only in case count once; the first occurrence wins, so the
                // collector's own items come first.
                return acc.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return initial.ToList(); }
        }
    }

    /// <summary>
    /// Defaults: format "7z", level 5, EncryptNames and ShowFolder true, every other field null or
    /// false.
    /// </summary>
    class CreateOptions
    {
        public string[] Items;
        public string Output;
        public string Format = "7z";
        public int Level = 5;
        public string Password;
        public bool EncryptNames = true;
        public string Split;
        public bool Sfx;
        public bool DeleteAfter;
        public bool ShowFolder = true;
    }
}
