/*
 * Custom-painted controls for the main window: a header strip with logo, name and badge, a card
 * for dropping files, a clickable list of recently used files, and a ListView without flicker. The
 * first three derive from PaintControl and draw everything in OnPaint, passing each size through
 * App.S or App.SF so layout follows the display scale. DropZone only reads DragActive, so whoever
 * sets it must also repaint the control. RecentList keeps the hovered row in hot and raises Picked
 * with the path of a clicked row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QZips
{
    internal class HeaderBar : PaintControl
    {
        private Bitmap logo;
        public HeaderBar()
        {
            // The logo is fetched once at the same scaled size that OnPaint draws it at.
            Height = App.S(58);
            logo = App.Logo(App.S(32));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Surface);
            int box = App.S(32);
            int x = App.S(18);
            // Centers the logo vertically; at unit scale, Height 58 and box 32 give y = 13.
            int y = (Height - box) / 2;
            if (logo != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, x, y, box, box);
            }
            else Draw.Fill(g, new RectangleF(x, y, box, box), App.SF(8), Theme.Accent);

            using (Font f = App.SemiBold(13))
            {
                // NoPadding measures the exact width of the name, so the badge can start right
                // after it.
                Size sz = TextRenderer.MeasureText(g, "Q-ZIPS", f, Size.Empty, TextFormatFlags.NoPadding);
                int tx = x + box + App.S(12);
                Draw.Text(g, "Q-ZIPS", f, new Rectangle(tx, 0, sz.Width + 4, Height), Theme.Text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // small brand mark next to the name
                using (Font bf = App.UiFont(8.5f))
                {
                    int bx = tx + sz.Width + App.S(10);
                    string by = "by Example Labs";
                    Size bs = TextRenderer.MeasureText(by, bf);
                    // The badge is 22 scaled pixels tall and centered vertically; its width adds 8
                    // scaled pixels to the measured text.
                    RectangleF br = new RectangleF(bx, (Height - App.S(22)) / 2f, bs.Width + App.S(8), App.S(22));
                    Draw.Fill(g, br, App.SF(11), Theme.Mix(Theme.Accent, Theme.Surface, 0.86f));
                    Draw.Text(g, by, bf, Rectangle.Round(br), Theme.Accent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }

            // The border is drawn at Height - 1 because a line at Height would fall outside the
            // control.
            using (Pen p = new Pen(Theme.Border))
                g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }

    internal class DropZone : PaintControl
    {
        /// <summary>
        /// Switches the fill, stroke color and heading text to the drag state on the next paint.
        /// </summary>
        public bool DragActive;
        public DropZone() { Height = App.S(230); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBg);
            // The card is inset by 1 and narrowed by 3 so the dashed stroke is not clipped at the
            // edges.
            RectangleF card = new RectangleF(App.SF(1), App.SF(1), Width - App.SF(3), Height - App.SF(3));
            Draw.Fill(g, card, App.SF(18), DragActive ? Theme.Mix(Theme.Accent, Theme.Surface, 0.88f) : Theme.Surface);
            Draw.Stroke(g, card, App.SF(18), DragActive ? Theme.Accent : Theme.Mix(Theme.Border, Theme.SubText, 0.30f),
                App.SF(1.6f), DashStyle.Dash);

            int iconBox = App.S(64);
            RectangleF icon = new RectangleF((Width - iconBox) / 2f, App.S(28), iconBox, iconBox);
            // A corner radius of half the box turns the fill into a circle.
            Draw.Fill(g, icon, iconBox / 2f, Theme.Mix(Theme.Accent, Theme.Surface, 0.84f));
            Draw.GlyphText(g, Glyph.Package, 20f, Rectangle.Round(icon), Theme.Accent);

            using (Font head = App.SemiBold(14))
                Draw.Text(g, DragActive ? "Release to continue" : "Drop files or an archive here", head,
                    new Rectangle(0, App.S(104), Width, App.S(32)), Theme.Text, TextFormatFlags.HorizontalCenter);
            using (Font sub = App.UiFont(9.75f))
                Draw.Text(g, "Files and folders get compressed  ·  archives open instantly", sub,
                    new Rectangle(0, App.S(138), Width, App.S(24)), Theme.SubText, TextFormatFlags.HorizontalCenter);
        }
    }

    internal class RecentList : PaintControl
    {
        public List<string> Items = new List<string>();
        public event Action<string> Picked;
        /// <summary>
        /// Index of the hovered row, or -1 when none is hovered.
        /// </summary>
        private int hot = -1;

        public RecentList() { Cursor = Cursors.Hand; }

        private int RowH { get { return App.S(46); } }

        public void SetItems(IEnumerable<string> items)
        {
            // Paths that no longer exist are dropped before the first five are kept, so missing
            // files never take up one of the five slots.
            Items = items.Where(File.Exists).Take(5).ToList();
            // Height is never less than one row, so the empty-list message fits; three items at
            // unit scale give 3 * 46 + 2 = 140.
            Height = Math.Max(RowH, Items.Count * RowH + App.S(2));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // At unit scale, y = 100 maps to row 2. Points below the last row clear the hover.
            int i = e.Y / RowH;
            if (i >= Items.Count) i = -1;
            // Repaints only when the hovered row changes, not on every mouse move.
            if (i != hot) { hot = i; Invalidate(); }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Hover is cleared here; the base class repaints.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hot = -1; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int i = e.Y / RowH;
            // Clicks below the last row, or with no Picked handler attached, do nothing.
            if (i >= 0 && i < Items.Count && Picked != null) Picked(Items[i]);
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(ParentBg);
            if (Items.Count == 0)
            {
                using (Font f = App.UiFont(9.5f))
                    Draw.Text(g, "Archives you open will show up here.", f,
                        new Rectangle(App.S(4), 0, Width, App.S(30)), Theme.SubText, TextFormatFlags.VerticalCenter);
                return;
            }
            using (Font name = App.SemiBold(9.75f))
            using (Font path = App.UiFont(8.5f))
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    // Each row is 4 scaled pixels shorter than the row pitch, which leaves a gap
                    // between rows.
                    Rectangle row = new Rectangle(0, i * RowH, Width - 1, RowH - App.S(4));
                    Draw.Fill(g, row, App.SF(10), i == hot ? Theme.Hover : Theme.Surface);
                    Bitmap ico = Native.FileIcon(Items[i], false);
                    int x = App.S(14);
                    // The shell icon is drawn at its own size, centered in the row; the package
                    // glyph stands in when there is none.
                    if (ico != null) g.DrawImage(ico, x, row.Y + (row.Height - ico.Height) / 2, ico.Width, ico.Height);
                    else Draw.GlyphText(g, Glyph.Package, 11f, new Rectangle(x - App.S(2), row.Y, App.S(20), row.Height), Theme.Accent);
                    int tx = x + App.S(30);
                    // The text columns stop 120 scaled pixels short of the right edge, which
                    // leaves room for the size column.
                    Draw.Text(g, Path.GetFileName(Items[i]), name,
                        new Rectangle(tx, row.Y + App.S(4), Width - tx - App.S(120), App.S(20)), Theme.Text, TextFormatFlags.EndEllipsis);
                    Draw.Text(g, Path.GetDirectoryName(Items[i]), path,
                        new Rectangle(tx, row.Y + App.S(22), Width - tx - App.S(120), App.S(18)), Theme.SubText, TextFormatFlags.PathEllipsis);
                    long sz = 0;
                    // A file that has become unreadable since SetItems shows a size of 0 instead
                    // of breaking the paint.
                    try { sz = new FileInfo(Items[i]).Length; } catch { }
                    Draw.Text(g, Util.Size(sz), path, new Rectangle(Width - App.S(110), row.Y, App.S(96), row.Height),
                        Theme.SubText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
        }
    }

    // ListView with double buffering on (no flicker while resizing/scrolling)
    internal class FileListView : ListView
    {
        public FileListView()
        {
            // AllPaintingInWmPaint skips the separate background erase, so each repaint goes
            // through the buffer in one pass.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
        }
    }
}
