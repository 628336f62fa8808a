/*
 * Lets the user pick a screen or region, sound sources, quality and output folder, then records
 * them to an MP4. Toggle drives three states. With _tick set and _r null a countdown is running;
 * with _r set a recording is running; with both null the form is idle. The countdown timer calls
 * BeginRec, which builds a Recorder. The Recorder's Finished event brings control back to Done on
 * the UI thread, and Done clears the state. Hotkeys arrive through WndProc, and the floating
 * RecBar's buttons lead into the same Toggle and TogglePause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CyraliaShared;

namespace BrineTra {
    /// <summary>
    /// 창: 범위·소리·화질을 고르고 "녹화 시작"을 누르면, 선택한 화면만 MP4로 저장한다.
    /// 녹화 중에는 화면 위쪽에 작은 막대기(경과 시간·일시정지·중지)만 뜨고,
    /// F9로 시작·중지, F10으로 일시정지한다. 막대기는 영상에 찍히지 않는다.
    /// 영역 지정은 전체 화면 위에서 끌어서 고른다.
    /// </summary>
    public sealed class RecForm : Form {
        /// <summary>
        /// Shown in the title and passed to the update check.
        /// </summary>
        public const string Version = "1.0.0";

        readonly RadioButton _full = new RadioButton { Text = "전체 화면", AutoSize = true, Checked = true, Margin = new Padding(0, 6, 6, 0) };
        readonly ComboBox _screen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        readonly RadioButton _region = new RadioButton { Text = "영역 지정", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
        readonly Button _pick = Ui.Btn("영역 고르기", false);
        readonly Label _regionTxt = new Label { AutoSize = true, ForeColor = Ui.Soft, Margin = new Padding(8, 9, 0, 0), Text = "아직 안 골랐어요" };
        /// <summary>
        /// Stays empty until a region is picked. Once picked, its width and height are even.
        /// </summary>
        Rectangle _area = Rectangle.Empty;
        readonly CheckBox _sys = new CheckBox { Text = "컴퓨터 소리 (유튜브·게임·회의 소리)", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 18, 0) };
        readonly CheckBox _mic = new CheckBox { Text = "마이크 (내 목소리)", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        readonly ComboBox _quality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        readonly ComboBox _size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        readonly CheckBox _cursor = new CheckBox { Text = "마우스 커서 보이기", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 18, 0) };
        readonly CheckBox _count = new CheckBox { Text = "시작 전 3초 세기", AutoSize = true, Checked = true, Margin = new Padding(0, 4, 0, 0) };
        readonly Label _dir = new Label { AutoSize = true, Margin = new Padding(0, 9, 8, 0) };
        readonly Button _chDir = Ui.Btn("바꾸기", false), _openDir = Ui.Btn("폴더 열기", false);
        readonly Button _rec = Ui.Btn("●  녹화 시작 (F9)", true);
        readonly Label _status = new Label { AutoSize = true, ForeColor = Ui.Soft, Margin = new Padding(12, 12, 0, 0), MaximumSize = new Size(560, 0) };

        string _outDir;
        /// <summary>
        /// Non-null from BeginRec until Done, so it marks "recording or saving".
        /// </summary>
        Recorder _r;
        RecBar _bar;
        /// <summary>
        /// One timer serves first as the countdown and then as the once-a-second elapsed clock on
        /// the bar.
        /// </summary>
        Timer _tick;
        int _countdown;
        /// <summary>
        /// Set only after a successful recording. "Open folder" uses it to select that file in
        /// Explorer.
        /// </summary>
        string _lastFile;

        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, int mod, int vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
        /// <summary>
        /// Static labels for the hotkeys. Shown may replace them with the Ctrl+Shift names or null,
        /// and every button label reads them.
        /// </summary>
        internal static string KeyStop = "F9", KeyPause = "F10";

        public RecForm() {
            Ui.Setup(this, "prileto 화면 녹화 " + Version + " (무료)", new Size(760, 600));
            MinimumSize = new Size(700, 560);
            var upd = Ui.Header(this, "prileto 화면 녹화", "화면과 소리를 MP4로 녹화해요 · 워터마크·시간 제한 없음 · 무료 · 광고 없음");

            string vids = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // Falls back to a "Videos" folder under the user profile when the known folder path
            // comes back empty.
            if (string.IsNullOrEmpty(vids)) vids = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
            _outDir = Path.Combine(vids, "prileto 녹화");

            foreach (Screen s in Screen.AllScreens) _screen.Items.Add((s.Primary ? "주 모니터 " : "모니터 ") + s.Bounds.Width + "×" + s.Bounds.Height);
            // FindIndex gives -1 when no screen is primary. The next line then falls back to the
            // first screen.
            _screen.SelectedIndex = Array.FindIndex(Screen.AllScreens, s => s.Primary);
            if (_screen.SelectedIndex < 0) _screen.SelectedIndex = 0;
            _quality.Items.AddRange(new object[] { "보통 (30프레임, 추천)", "선명하게 (30프레임, 용량 큼)", "부드럽게 (60프레임, 게임용)" });
            _quality.SelectedIndex = 0;
            _size.Items.AddRange(new object[] { "원래 크기 그대로", "1080p로 줄이기", "720p로 줄이기" });
            _size.SelectedIndex = 0;

            // A two-column grid: a 110-pixel label column and a filling control column. Each add
            // call puts in a label and a control, which fill one row.
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 14, 22, 10), ColumnCount = 2, AutoScroll = true };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Func<Control[], FlowLayoutPanel> row = cs => { var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 2, 0, 8) }; f.Controls.AddRange(cs); return f; };
            Action<string, Control> add = (name, c) => {
                var l = new Label { Text = name, AutoSize = true, Font = Ui.Font(10, FontStyle.Bold), ForeColor = Ui.Ink, Margin = new Padding(0, 9, 0, 0) };
                t.Controls.Add(l); t.Controls.Add(c);
            };

            var scope = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1, Margin = new Padding(0) };
            scope.Controls.Add(row(new Control[] { _full, _screen }));
            scope.Controls.Add(row(new Control[] { _region, _pick, _regionTxt }));
            add("녹화 범위", scope);
            add("소리", row(new Control[] { _sys, _mic }));
            add("화질", row(new Control[] { _quality, _size }));
            add("기타", row(new Control[] { _cursor, _count }));
            add("저장 위치", row(new Control[] { _dir, _chDir, _openDir }));
            // The empty labels fill the label column, so the record row and the note sit in the
            // control column.
            t.Controls.Add(new Label());
            t.Controls.Add(row(new Control[] { _rec, _status }));
            t.Controls.Add(new Label());
            Label note = Ui.Note("녹화 중에는 화면 위쪽에 작은 막대가 떠요(영상에는 안 찍혀요). 막대는 끌어서 옮길 수 있어요.\r\n넷플릭스 같은 보호된 영상은 윈도우가 막아서 검게 녹화돼요.\r\n다른 사람의 영상·음악을 허락 없이 올리면 저작권 문제가 될 수 있어요.", null, null);
            note.Height = 66; note.Dock = DockStyle.Top; note.Width = 560; note.Margin = new Padding(0, 8, 0, 0);
            t.Controls.Add(note);
            Controls.Add(t); t.BringToFront();
            _rec.Font = Ui.Font(11, FontStyle.Bold); _rec.Padding = new Padding(14, 6, 14, 6);

            UpdateDir();
            _pick.Click += (s, e) => PickRegion();
            // Choosing "region" with nothing picked yet opens the picker at once.
            _region.CheckedChanged += (s, e) => { if (_region.Checked && _area.IsEmpty) PickRegion(); };
            _chDir.Click += (s, e) => { using (var d = new FolderBrowserDialog { SelectedPath = Directory.Exists(_outDir) ? _outDir : "" }) if (d.ShowDialog(this) == DialogResult.OK) { _outDir = d.SelectedPath; UpdateDir(); } };
            // Creates the folder first so Explorer always has something to open. It selects the
            // last file only if that file still exists.
            _openDir.Click += (s, e) => { Directory.CreateDirectory(_outDir); if (_lastFile != null && File.Exists(_lastFile)) Process.Start("explorer.exe", "/select,\"" + _lastFile + "\""); else Ui.Open(_outDir); };
            _rec.Click += (s, e) => Toggle();

            Shown += (s, e) => {
                // F9 and F10 with no modifier are tried first (0x4000 is the no-repeat flag). If F9
                // is taken, Ctrl+Shift (0x0006) is tried. If both fail, the key names become null
                // and the buttons are the only control.
                if (RegisterHotKey(Handle, 1, 0x4000, (int)Keys.F9)) RegisterHotKey(Handle, 2, 0x4000, (int)Keys.F10);
                else if (RegisterHotKey(Handle, 1, 0x4006, (int)Keys.F9)) {
                    RegisterHotKey(Handle, 2, 0x4006, (int)Keys.F10);
                    // These names feed the button and bar labels, so they must match the keys
                    // actually registered.
                    KeyStop = "Ctrl+Shift+F9"; KeyPause = "Ctrl+Shift+F10";
                } else { KeyPause = null; KeyStop = null; }
                _rec.Text = "●  녹화 시작" + (KeyStop != null ? " (" + KeyStop + ")" : "");
                _status.Text = KeyStop != null ? "단축키: " + KeyStop + " 녹화 시작·중지, " + KeyPause + " 일시정지" : "단축키를 쓸 수 없어서(다른 프로그램이 사용 중) 버튼으로 녹화해 주세요.";
                Ui.CheckUpdate(this, upd, "screenrec", Version);
            };
            // While recording, OK stops and blocks in Wait until the file is finished. Cancel
            // keeps the window open and skips unregistering the hotkeys.
            FormClosing += (s, e) => {
                if (_r != null) {
                    if (MessageBox.Show(this, "녹화 중이에요. 녹화를 끝내고 저장한 뒤 닫을까요?", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) { e.Cancel = true; return; }
                    _r.Stop = true; _r.Wait();
                }
                UnregisterHotKey(Handle, 1); UnregisterHotKey(Handle, 2);
            };
        }

        // 자동 점검: 녹화를 시작해 일시정지·재개한 뒤 멈추고, 막대기 표시와 결과를 로그 파일에 적는다.
        internal void AutoTest(string dir, string log) {
            _outDir = dir;
            _count.Checked = true;
            _mic.Checked = true;
            List<string> steps = new List<string>();
            int n = 0;
            Timer t = new Timer { Interval = 1000 };
            t.Tick += (s, e) => {
                n++;
                if (n == 1) Toggle();
                if (n == 2) steps.Add("bar:" + _bar?.Time.Text);
                if (n == 6) { steps.Add("bar:" + _bar?.Time.Text); TogglePause(); steps.Add("pause:" + _bar?.Pause.Text); }
                if (n == 7) TogglePause();
                if (n == 9) { steps.Add("bar:" + _bar?.Time.Text); Toggle(); }
                if (n >= 10 && _r == null) { t.Stop(); steps.Add("status:" + _status.Text); steps.Add("file:" + _lastFile); File.WriteAllLines(log, steps); Application.Exit(); }
                if (n > 40) { t.Stop(); steps.Add("timeout"); File.WriteAllLines(log, steps); Application.Exit(); }
            };
            t.Start();
        }

        /// <summary>
        /// Gives m:ss under an hour and h:mm:ss from an hour up. For example, 75 s gives "1:15" and
        /// 3725 s gives "1:02:05".
        /// </summary>
        static string Clock(TimeSpan t) { return t.TotalHours >= 1 ? ((int)t.TotalHours).ToString() + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00") : ((int)t.TotalMinutes).ToString() + ":" + t.Seconds.ToString("00"); }

        // 광고용 화면 사진: 실제 경로 대신 예시 문구를 띄운다.
        internal void ShotMode() {
            _dir.Text = "C:\\Users\\사용자\\Videos\\" + "prileto 녹화";
            _rec.Text = "●  녹화 시작 (F9)";
            _status.Text = "단축키: F9 녹화 시작·중지, F10 일시정지";
        }

        /// <summary>
        /// Paths over 46 characters keep their last 45 behind an ellipsis, so the label stays 46
        /// characters wide.
        /// </summary>
        void UpdateDir() { string d = _outDir; if (d.Length > 46) d = "…" + d.Substring(d.Length - 45); _dir.Text = d; }

        void PickRegion() {
            // Minimizes the window and waits 250 ms so the minimize takes effect before the picker
            // opens.
            WindowState = FormWindowState.Minimized;
            System.Threading.Thread.Sleep(250);
            using (var p = new RegionPicker()) {
                if (p.ShowDialog() == DialogResult.OK) {
                    _area = p.Result;
                    // Clearing the lowest bit rounds down to even, so 1001 becomes 1000.
                    _area.Width &= ~1; _area.Height &= ~1; // 인코더가 짝수 크기를 원한다
                    _regionTxt.Text = _area.Width + "×" + _area.Height + " (" + _area.X + ", " + _area.Y + ")";
                    _region.Checked = true;
                } else if (_area.IsEmpty) _full.Checked = true;
            }
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // 단축키: F9(시작·중지), F10(일시정지).
        protected override void WndProc(ref Message m) {
            const int WM_HOTKEY = 0x0312;
            if (m.Msg == WM_HOTKEY) {
                int id = m.WParam.ToInt32();
                if (id == 1) Toggle();
                else if (id == 2 && _r != null) TogglePause();
            }
            base.WndProc(ref m);
        }

        Rectangle Target() {
            // Uses the picked region only when "region" is checked and one has been picked.
            // Otherwise it uses the chosen monitor, and Math.Max guards against an index of -1.
            if (!_region.Checked || _area.IsEmpty) return Screen.AllScreens[Math.Max(0, _screen.SelectedIndex)].Bounds;
            return _area;
        }

        void Toggle() {
            // A second press during the countdown cancels it and restores the window. A press
            // while recording or saving goes to StopRec.
            if (_tick != null && _r == null) {
                // 3초 세는 중이면 취소한다.
                _tick.Stop(); _tick = null;
                _bar?.Close(); _bar = null;
                WindowState = FormWindowState.Normal;
                return;
            }
            if (_r != null) { StopRec(); return; }

            // The area is fixed at the press, so later changes to the options don't reach this
            // recording. The bar goes on the monitor that holds most of that area.
            Rectangle area = Target();
            Rectangle screen = Screen.FromRectangle(area).Bounds;
            _bar = new RecBar(screen);
            if (KeyStop == null) { _bar.StopB.Text = "■ 중지"; _bar.Pause.Text = "일시정지"; }
            else { _bar.StopB.Text = "■ 중지 (" + KeyStop + ")"; _bar.Pause.Text = "일시정지 (" + KeyPause + ")"; }
            _bar.StopB.Click += (s, e) => Toggle();
            _bar.Pause.Click += (s, e) => TogglePause();
            WindowState = FormWindowState.Minimized; // 카운트다운도 안 보이게 치워 둔다

            _countdown = _count.Checked ? 3 : 0;
            _bar.Time.Text = _countdown > 0 ? "  " + _countdown + "초 뒤 시작" : "준비 중";
            _bar.Show();
            _tick = new Timer { Interval = 1000 };
            // With a count of 3, the first two ticks show 2 and 1 and the third calls BeginRec.
            // After that _r is set, so every tick just updates the clock.
            _tick.Tick += (s, e) => {
                if (_r != null) { _bar.Time.Text = (_r.Paused ? "❚❚ " : "● ") + Clock(_r.Elapsed); return; }
                if (--_countdown > 0) { _bar.Time.Text = "  " + _countdown + "초 뒤 시작"; return; }
                BeginRec(area);
            };
            // With no countdown, recording starts at once and the timer only runs the clock.
            if (_countdown == 0) BeginRec(area);
            _tick.Start();
        }

        void BeginRec(Rectangle area) {
            int w = area.Width, h = area.Height;
            // Scales down only when taller than the chosen height, keeping the aspect. For
            // example, 2560×1440 at 1080p becomes round(2560*1080/1440) = 1920 × 1080. "Original
            // size" uses 99999, so it never scales here.
            int maxH = _size.SelectedIndex == 1 ? 1080 : _size.SelectedIndex == 2 ? 720 : 99999;
            if (h > maxH) { w = (int)Math.Round(w * (double)maxH / h); h = maxH; }
            // 인코더의 최대 영상 크기(4K) 안에 들게 줄인다.
            if (w > 4096 || h > 2304) { double k = Math.Min(4096.0 / w, 2304.0 / h); w = (int)(w * k); h = (int)(h * k); }
            w &= ~1; h &= ~1; // 인코더가 짝수 크기를 원한다 (1366×768을 720p로 줄이면 1281×720이 된다)
            Directory.CreateDirectory(_outDir);
            // The name carries the start time to the second.
            string path = Path.Combine(_outDir, "녹화_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4");
            var r = new Recorder {
                Area = area, OutW = w, OutH = h,
                Fps = _quality.SelectedIndex == 2 ? 60 : 30,
                Bpp = _quality.SelectedIndex == 1 ? 0.12 : _quality.SelectedIndex == 2 ? 0.05 : 0.07,
                Cursor = _cursor.Checked, Path = path,
            };
            string warn = "", why;
            // Each source that reports a message adds it to warn, which Done shows after saving.
            if (_sys.Checked) { r.Sys = AudioSource.Open(true, out why); if (why != null) warn += why + ". "; }
            if (_mic.Checked) { r.Mic = AudioSource.Open(false, out why); if (why != null) warn += why + ". "; }
            // Turns down system sound only when both sources are mixed.
            if (r.Sys != null && r.Mic != null) r.Sys.Gain = 0.8f; // 둘을 섞어도 귀가 아프지 않게
            // BeginInvoke posts Done to the form's thread whichever thread raises Finished. The
            // lambda captures this recorder, so Done gets it even after _r changes.
            r.Finished += () => BeginInvoke(new Action(() => Done(r, warn)));
            _r = r;
            _bar.Time.Text = "● 0:00";
            r.Start();
        }

        void TogglePause() {
            if (_r == null) return;
            _r.Paused = !_r.Paused;
            _bar.Pause.Text = (_r.Paused ? "이어서" : "일시정지") + (KeyPause != null ? " (" + KeyPause + ")" : "");
            // Updates the clock right away instead of waiting for the next tick.
            _bar.Time.Text = (_r.Paused ? "❚❚ " : "● ") + Clock(_r.Elapsed);
        }

        // 파일을 마무리하는 동안 막대기에 "저장 중"을 띄워 두고, 끝나면 Done에서 치운다.
        void StopRec() {
            if (_r == null) return;
            _bar.Time.Text = "저장 중…";
            // Only asks the recorder to stop, and _r stays set until Done. A repeated hotkey press
            // just repeats this, and the disabled buttons stop repeat clicks.
            _bar.StopB.Enabled = _bar.Pause.Enabled = false;
            _r.Stop = true;
        }

        void Done(Recorder r, string warn) {
            _tick?.Stop(); _tick = null;
            _bar?.Close(); _bar = null;
            _r = null;
            WindowState = FormWindowState.Normal;
            Activate();
            if (r.Error != null) {
                string why = r.Error.Message;
                // These two HRESULTs are shown as a missing video encoder. Any other error shows
                // its own message.
                if (r.Error is COMException ce)
                    if (ce.ErrorCode == unchecked((int)0xC00D36B4) || ce.ErrorCode == unchecked((int)0xC00D5212))
                        why = "이 PC의 윈도우에 동영상 인코더가 없어요. Windows N 버전이면 '미디어 기능 팩'을 설치해 주세요.";
                _status.ForeColor = Ui.Danger;
                _status.Text = "녹화하지 못했어요: " + why;
                // On failure, a file under 1024 bytes is deleted, and any error in doing so is
                // ignored.
                try { if (File.Exists(r.Path) && new FileInfo(r.Path).Length < 1024) File.Delete(r.Path); } catch { }
                return;
            }
            _lastFile = r.Path;
            // The size shows 0 if the file isn't there.
            long sz = File.Exists(r.Path) ? new FileInfo(r.Path).Length : 0;
            _status.ForeColor = Ui.BrandDeep;
            // Warnings go on a second line. "Recorded without sound" is added only when neither
            // source opened.
            _status.Text = "저장했어요: " + Path.GetFileName(r.Path) + " (" + Clock(r.Elapsed) + ", " + Ui.Size(sz) + ")" + (warn != "" ? "\r\n" + warn + (r.Sys == null && r.Mic == null ? "소리 없이 녹화했어요." : "") : "");
        }
    }
}
