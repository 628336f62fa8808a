/*
 * A full-virtual-screen overlay for picking a capture rectangle. It snapshots all monitors once
 * and paints the snapshot dimmed, then redraws the dragged part undimmed with a red border.
 * Releasing the mouse over a non-empty selection stores it in screen coordinates in Result and
 * closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrineTra {
    /// <summary>모든 화면을 덮고 어둡게 한 화면 사진 위에서 끌어서 녹화할 영역을 고른다. Esc는 취소.</summary>
    public sealed class RegionPicker : Form {
        public Rectangle Result;
        readonly Bitmap _shot;
        Point _start;
        Rectangle _sel;

        public RegionPicker() {
            Rectangle vs = SystemInformation.VirtualScreen;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = vs;
            TopMost = true; ShowInTaskbar = false; DoubleBuffered = true; Cursor = Cursors.Cross; KeyPreview = true;
            // The snapshot is taken in the constructor, before the form is shown, so the overlay
            // is not in it.
            _shot = new Bitmap(vs.Width, vs.Height);
            using (var g = Graphics.FromImage(_shot)) g.CopyFromScreen(vs.Location, Point.Empty, vs.Size);
            MouseDown += (s, e) => { _start = e.Location; _sel = Rectangle.Empty; };
            MouseMove += (s, e) => {
                if (e.Button != MouseButtons.Left) return;
                // Normalised so that dragging up or to the left still gives a positive width and
                // height.
                _sel = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y), Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
                Invalidate();
            };
            MouseUp += (s, e) => {
                // A click without a drag leaves the selection empty, so the picker stays open.
                if (_sel.Width <= 0 || _sel.Height <= 0) return;
                // Adds the virtual screen origin, which is negative when a monitor lies left of or
                // above the primary. With the origin at x = -1920, a selection at x = 100 becomes
                // -1820.
                Result = new Rectangle(_sel.X + vs.X, _sel.Y + vs.Y, _sel.Width, _sel.Height);
                DialogResult = DialogResult.OK;
            };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.DrawImage(_shot, 0, 0);
            using (var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) e.Graphics.FillRectangle(dim, ClientRectangle);
            if (_sel.IsEmpty) return;
            // Using the same source and destination rectangle repaints that area from the snapshot
            // without the dimming.
            e.Graphics.DrawImage(_shot, _sel, _sel, GraphicsUnit.Pixel);
            e.Graphics.DrawRectangle(Pens.Red, _sel);
        }

        protected override void Dispose(bool disposing) { if (disposing) _shot.Dispose(); base.Dispose(disposing); }
    }
}
