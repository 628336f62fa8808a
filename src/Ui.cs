/*
 * Gives the program's windows a shared look: fixed colours, a Malgun Gothic font factory, flat
 * buttons, form setup, a header bar, notes with an optional link and byte-size text. It also opens
 * paths in Explorer. CheckUpdate asks on its own thread and hands any change back to the form's
 * thread with BeginInvoke, revealing the hidden link that Header returned.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CyraliaShared {
    /// <summary>창들이 함께 쓰는 색·글꼴·버튼·머리글과 업데이트 확인.</summary>
    public static class Ui {
        public static readonly Color Ink = Color.FromArgb(33, 37, 41), Soft = Color.FromArgb(108, 117, 125), Danger = Color.FromArgb(200, 35, 51);
        public static readonly Color Brand = Color.FromArgb(37, 99, 235), BrandDeep = Color.FromArgb(30, 64, 175);
        // A test can point this elsewhere.
        public static string UpdateUrl = ConfigurationManager.AppSettings["UpdateUrl"];

        /// <summary>
        /// Each call creates a new Font object.
        /// </summary>
        public static Font Font(float size, FontStyle style) { return new Font("Malgun Gothic", size, style); }

        /// <summary>
        /// Primary buttons get a brand fill with white text; the others are white with dark text
        /// and a silver border.
        /// </summary>
        public static Button Btn(string text, bool primary) {
            var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 2, 8, 0), Padding = new Padding(8, 2, 8, 2),
                BackColor = primary ? Brand : Color.White, ForeColor = primary ? Color.White : Ink };
            b.FlatAppearance.BorderColor = primary ? BrandDeep : Color.Silver;
            return b;
        }

        public static void Setup(Form f, string title, Size size) {
            f.Text = title; f.Size = size; f.Font = Font(9.5f, FontStyle.Regular);
            f.BackColor = Color.White; f.StartPosition = FormStartPosition.CenterScreen;
        }

        // 업데이트 확인이 채울 링크를 숨겨 둔 채로 돌려준다.
        public static LinkLabel Header(Form f, string title, string sub) {
            var p = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Brand, Padding = new Padding(22, 10, 22, 0) };
            var upd = new LinkLabel { AutoSize = true, Dock = DockStyle.Right, Visible = false, LinkColor = Color.White, Font = Font(9.5f, FontStyle.Bold) };
            // Docking runs from the last control added to the first. The link therefore takes the
            // right edge, then the title takes the top, and the subtitle sits under it.
            p.Controls.Add(new Label { Text = sub, AutoSize = true, Dock = DockStyle.Top, ForeColor = Color.White });
            p.Controls.Add(new Label { Text = title, AutoSize = true, Dock = DockStyle.Top, ForeColor = Color.White, Font = Font(16, FontStyle.Bold) });
            p.Controls.Add(upd);
            f.Controls.Add(p);
            return upd;
        }

        public static Label Note(string text, string link, string url) {
            // The link covers the first occurrence of link within text.
            var l = link == null ? new Label() : new LinkLabel { LinkArea = new LinkArea(text.IndexOf(link), link.Length) };
            l.Text = text; l.ForeColor = Soft;
            if (l is LinkLabel ll) ll.LinkClicked += (s, e) => Open(url);
            return l;
        }

        public static string Size(long bytes) {
            // The thresholds are 1024, 2^20 and 2^30. For example, 1536 gives "1.5 KB" and
            // 5,000,000 gives "4.8 MB", using the current culture's decimal mark.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1L << 20) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1L << 30) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1073741824.0).ToString("0.0") + " GB";
        }

        /// <summary>
        /// The path is quoted so spaces survive. CheckUpdate also passes the update URL here.
        /// </summary>
        public static void Open(string path) { Process.Start("explorer.exe", "\"" + path + "\""); }

        // 창을 막지 않게 따로 묻고, 더 새 버전이면 머리글에 링크를 띄운다. 실패하면 아무것도 바꾸지 않는다.
        public static void CheckUpdate(Form f, LinkLabel upd, string product, string version) {
            // A background thread, so the check never keeps the process alive.
            new Thread(() => {
                try {
                    string v = new WebClient().DownloadString(UpdateUrl + product).Trim();
                    // Compares as System.Version, so "1.10" is newer than "1.9". A reply that does
                    // not parse throws and is swallowed below.
                    if (new Version(v) <= new Version(version)) return;
                    // BeginInvoke queues the change on the form's thread without waiting for it.
                    f.BeginInvoke(new Action(() => {
                        upd.Text = "새 버전 " + v; upd.Visible = true;
                        // The link opens UpdateUrl itself, not the address with the product name
                        // appended.
                        upd.LinkClicked += (s, e) => Open(UpdateUrl);
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
