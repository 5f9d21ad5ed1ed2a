/*
 * Builds two kinds of modal themed dialog. Msg lays out a tinted icon badge, a wrapped title and a
 * height-capped message, then adds one or two buttons; every public helper goes through Show,
 * which creates, shows and disposes the form. ProgressForm runs a caller-supplied work delegate on
 * a background thread while the UI thread animates a bar. The work reports back through Report and
 * Phase and polls the Cancelled flag. When the work returns, the form closes itself and Run hands
 * back its RunResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QZips
{
    // Themed message boxes (Info / Success / Question / Error)
    internal class Msg : ThemedForm
    {
        private Msg(string title, string text, MsgKind kind, string yes, string no, bool danger)
            : base(title, 460)
        {
            // icon badge
            Color col = kind == MsgKind.Success ? Theme.Success : kind == MsgKind.Error ? Theme.Danger
                      : kind == MsgKind.Warning ? Theme.Warning : Theme.Accent;
            // Error and Warning share the warning glyph and differ only in the colour chosen
            // above.
            string g = kind == MsgKind.Success ? Glyph.Check : kind == MsgKind.Error || kind == MsgKind.Warning ? Glyph.Warn
                      : kind == MsgKind.Question ? Glyph.Question : Glyph.Info;
            var badge = new Panel { Size = new Size(App.S(44), App.S(44)), Location = new Point(M, App.S(22)) };
            // The badge is painted by hand as a circle with a corner radius of half the width. It
            // is filled with the kind colour mixed 82% of the way toward the surface colour, with
            // the glyph drawn on top in the full colour, so it reads as a soft tint in either
            // theme.
            badge.Paint += (s, e) =>
            {
                e.Graphics.Clear(Theme.Surface);
                Draw.Fill(e.Graphics, new RectangleF(0, 0, badge.Width - 1, badge.Height - 1),
                    badge.Width / 2f, Theme.Mix(col, Theme.Surface, 0.82f));
                Draw.GlyphText(e.Graphics, g, 14, badge.ClientRectangle, col);
            };
            Body.Controls.Add(badge);

            // The badge sits at the left margin and is 44 units wide, so starting the text 60
            // units in leaves a 16-unit gap; the text column takes whatever width remains before
            // the right margin.
            int textX = M + App.S(60);
            int textW = W - textX - M;
            var lt = new Lbl(title, false, 11.5f, true);
            lt.Location = new Point(textX, App.S(22));
            lt.Size = new Size(textW, TextRenderer.MeasureText(title, lt.Font, new Size(textW, 1000),
                TextFormatFlags.WordBreak).Height + App.S(4));
            Body.Controls.Add(lt);

            var lm = new Lbl(text ?? string.Empty, true, 9.75f, false);
            lm.Location = new Point(textX, lt.Bottom + App.S(6));
            // The message is measured with word wrapping like the title but capped at 320 scaled
            // units, so very long text cannot stretch the dialog past that.
            lm.Size = new Size(textW, Math.Min(App.S(320),
                TextRenderer.MeasureText(text ?? string.Empty, lm.Font, new Size(textW, 2000),
                TextFormatFlags.WordBreak).Height + App.S(6)));
            Body.Controls.Add(lm);

            Y = Math.Max(badge.Bottom, lm.Bottom) + App.S(22);
            var ok = new FlatButton(yes, true) { DialogResult = DialogResult.OK, Danger = danger };
            // With two buttons, Escape maps to the second one and returns Cancel. With one button,
            // Escape presses the same button as Enter, so the single-button helpers get OK either
            // way.
            if (no != null)
            {
                var cancel = new FlatButton(no, false) { DialogResult = DialogResult.Cancel };
                Buttons(cancel, ok);
                CancelButton = cancel;
            }
            else { Buttons(ok); CancelButton = ok; }
            AcceptButton = ok;
            Finish();
            Shown += (s, e) => ok.Focus();
            if (App.AppIcon != null) Icon = App.AppIcon;
        }

        /// <summary>
        /// Without an owner there is no window to centre on or stay in front of, so the dialog
        /// centres on screen, gets a taskbar entry and stays topmost, as for the thread-exception
        /// handler.
        /// </summary>
        private static DialogResult Show(IWin32Window owner, string title, string text, MsgKind kind, string yes, string no, bool danger = false)
        {
            using (var f = new Msg(title, text, kind, yes, no, danger))
            {
                if (owner == null) { f.StartPosition = FormStartPosition.CenterScreen; f.ShowInTaskbar = true; f.TopMost = true; }
                return f.ShowDialog(owner);
            }
        }
        public static void Info(IWin32Window o, string title, string text)    { Show(o, title, text, MsgKind.Info, "OK", null); }
        public static void Success(IWin32Window o, string title, string text) { Show(o, title, text, MsgKind.Success, "Done", null); }
        public static void Error(IWin32Window o, string title, string text)   { Show(o, title, text, MsgKind.Error, "Close", null); }
        /// <summary>
        /// Returns true only when the confirm button ends the dialog; Cancel, Escape or closing the
        /// window give false. Danger also switches to the warning colour and glyph.
        /// </summary>
        public static bool Confirm(IWin32Window o, string title, string text, string yes = "Yes", string no = "Cancel", bool danger = false)
        { return Show(o, title, text, danger ? MsgKind.Warning : MsgKind.Question, yes, no, danger) == DialogResult.OK; }
    }

    // progress dialog that runs work on a background thread and reports via callbacks
    internal class ProgressForm : ThemedForm
    {
        /// <summary>
        /// Written on the UI thread by the Cancel button and read by the work on the background
        /// thread. Setting it closes nothing: the form stays open until the work returns.
        /// </summary>
        public volatile bool Cancelled;
        public RunResult Result;
        private readonly Func<ProgressForm, RunResult> work;
        private readonly Lbl status;
        private readonly Lbl file;
        private readonly Lbl pctLabel;
        private readonly Panel bar;
        /// <summary>
        /// -1 means no percentage is known, so the bar shows the sliding animation; Report sets a
        /// percentage and Phase resets it to -1.
        /// </summary>
        private int pct = -1;
        private string phase;
        private readonly Timer anim;
        private int animPos;
        private bool done;

        private ProgressForm(string title, string phaseText, Func<ProgressForm, RunResult> work) : base(title, 460)
        {
            this.work = work;
            phase = phaseText;
            Y = App.S(24);
            status = Label(phaseText, false, 4, 11f, true);
            file = Add(new Lbl(string.Empty, true, 9f, false), App.S(20), 14);
            file.AutoEllipsis = true;
            bar = Add(new Panel(), App.S(8), 10);
            // Panel's DoubleBuffered property is protected, so it is set by reflection to keep the
            // bar from flickering under repaints every 30 ms.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                         .SetValue(bar, true, null);
            bar.Paint += PaintBar;
            pctLabel = Add(new Lbl(string.Empty, true, 9f, false), App.S(20), 8);
            var cancel = new FlatButton("Cancel", false);
            cancel.Click += (s, e) =>
            {
                Cancelled = true;
                cancel.Enabled = false;
                status.Text = "Cancelling…";
            };
            Buttons(cancel);
            // With no cancel button and no control box, neither Escape nor the title bar can close
            // the dialog; the close posted by Worker is the way out.
            CancelButton = null;
            Finish();
            ControlBox = false;
            anim = new Timer { Interval = 30 };
            // Example: a 300-unit bar at scale 1 wraps animPos at 420, and PaintBar draws the
            // 120-unit segment at animPos − 120, so it slides from fully off the left edge to
            // fully off the right. Math.Max keeps the modulus above zero.
            anim.Tick += (s, e) => { animPos = (animPos + App.S(6)) % Math.Max(1, (bar.Width + App.S(120))); bar.Invalidate(); };
            anim.Start();
            // results that finish quickly never appear at all
            Opacity = 0;
            var showTimer = new Timer { Interval = 350 };
            showTimer.Tick += (s, e) => { showTimer.Stop(); if (!done) Opacity = 1; };
            // The thread starts on Load, once the window handle exists, so the BeginInvoke calls
            // made by the work and by Worker have a window to post to.
            Load += (s, e) => { showTimer.Start(); new System.Threading.Thread(Worker) { IsBackground = true }.Start(); };
        }

        private void Worker()
        {
            RunResult r;
            // An exception from the work becomes exit code 2 with its message, so Run still gets a
            // result and the dialog still closes.
            try { r = work(this); }
            catch (Exception ex) { r = new RunResult { ExitCode = 2, Err = "ERROR: " + ex.Message }; }
            Result = r;
            done = true;
            // done is set before the close is posted, so a show timer that fires late leaves the
            // form invisible. BeginInvoke throws if the handle is already gone, and that is
            // ignored.
            try { BeginInvoke(new Action(() => { anim.Stop(); DialogResult = DialogResult.OK; Close(); })); }
            catch { }
        }

        private void PaintBar(object s, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Surface);
            var r = new RectangleF(0, 0, bar.Width - 1, bar.Height - 1);
            Draw.Fill(g, r, bar.Height / 2f, Theme.Surface2);
            if (pct >= 0)
            {
                // Width never drops below the bar height, so 0% still shows a round dot. On a 301
                // × 8 bar, 25% gives 75, while 1% gives 3, which is raised to 8.
                float w = Math.Max(bar.Height, (bar.Width - 1) * pct / 100f);
                Draw.Fill(g, new RectangleF(0, 0, w, bar.Height - 1), bar.Height / 2f, Theme.Accent);
            }
            else
            {
                float x = animPos - App.S(120);
                g.SetClip(new RectangleF(0, 0, bar.Width, bar.Height));
                Draw.Fill(g, new RectangleF(x, 0, App.S(120), bar.Height - 1), bar.Height / 2f, Theme.Accent);
            }
        }

        public void Report(int percent, string currentFile)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    pct = percent;
                    if (!string.IsNullOrEmpty(currentFile)) file.Text = currentFile;
                    pctLabel.Text = percent + "%";
                    bar.Invalidate();
                }));
            }
            catch { }
        }

        public void Phase(string text)
        {
            try
            {
                // A new phase clears the percentage and the file name, returning the bar to the
                // animation until the next Report.
                BeginInvoke(new Action(() => { status.Text = text; pct = -1; pctLabel.Text = string.Empty; file.Text = string.Empty; }));
            }
            catch { }
        }

        public static RunResult Run(IWin32Window owner, string title, string phase, Func<ProgressForm, RunResult> work)
        {
            using (var f = new ProgressForm(title, phase, work))
            {
                if (owner == null) { f.StartPosition = FormStartPosition.CenterScreen; f.ShowInTaskbar = true; }
                f.ShowDialog(owner);
                // A work delegate that returns null is reported as a cancelled result.
                return f.Result ?? new RunResult { Cancelled = true };
            }
        }
    }
}
