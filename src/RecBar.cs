/*
 * A borderless, always-on-top toolbar shown at the top centre of the given screen rectangle. It
 * holds an elapsed-time label and pause and stop buttons that the caller wires up. Dragging on the
 * form, its row or the label moves it, and its window is excluded from screen capture.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyraliaShared;

namespace BrineTra {
    /// <summary>녹화 중에 화면 위쪽에 뜨는 작은 막대기: 경과 시간·일시정지·중지. 끌어서 옮길 수 있고 영상에는 안 찍힌다.</summary>
    public sealed class RecBar : Form {
        public readonly Label Time = new Label { AutoSize = true, ForeColor = Color.White, Font = Ui.Font(11, FontStyle.Bold), MinimumSize = new Size(120, 0), Margin = new Padding(4, 9, 8, 0) };
        public readonly Button Pause = Ui.Btn("일시정지", false), StopB = Ui.Btn("■ 중지", true);
        /// <summary>
        /// The press point, in the coordinates of whichever control received the press.
        /// </summary>
        Point _down;

        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr h, int affinity);

        public RecBar(Rectangle screen) {
            FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; BackColor = Ui.Ink; Font = Ui.Font(9.5f, FontStyle.Regular);
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(6) };
            row.Controls.AddRange(new Control[] { Time, Pause, StopB });
            Controls.Add(row);
            foreach (Control c in new Control[] { this, row, Time }) {
                c.MouseDown += (s, e) => _down = e.Location;
                // The pressed control moves with the form, so the offset stays relative to the
                // grab point. For example, a press at (10,5) followed by a move to (15,5) shifts
                // the form 5 pixels right.
                c.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - _down.X, Top + e.Y - _down.Y); };
            }
            // The size is set on Load, after the label and buttons have autosized. The bar is then
            // centred horizontally and placed 12 pixels below the screen's top edge.
            Load += (s, e) => { ClientSize = row.PreferredSize; Location = new Point(screen.X + (screen.Width - Width) / 2, screen.Y + 12); };
        }

        // 0x11 = WDA_EXCLUDEFROMCAPTURE: the bar stays out of the recording.
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SetWindowDisplayAffinity(Handle, 0x11); }
    }
}
