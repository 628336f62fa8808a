/*
 * End-to-end tests that drive BrineTra by launching it as a child process in its test, gui-test
 * and shot modes, then checking the log, picture or video files it writes. Other tests build
 * RecForm and RegionPicker inside the test process, using reflection to set private fields and
 * call protected handlers. Those tests pump the message loop by hand while they wait for results.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BrineTra;
using CyraliaShared;
using Xunit;

// One class, so the tests run one after another on the one display.
public class Tests {
    /// <summary>
    /// Each call makes a new GUID-named folder under the temp path and returns its full path, so no
    /// two tests share output files.
    /// </summary>
    static string Dir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName; }

    // Runs the built BrineTra.exe with mono, as a user would.
    static void Run(Action<ProcessStartInfo> env, params string[] args) {
        // The host runtime runs BrineTra.exe from the test folder, and every argument is wrapped
        // in double quotes so paths with spaces stay whole; UseShellExecute must be false for the
        // environment changes below to reach the child.
        var p = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrineTra.exe") }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        env?.Invoke(p);
        // A run that hasn't exited after 120000 ms (two minutes) fails the test instead of hanging
        // it.
        using (Process run = Process.Start(p)) Assert.True(run.WaitForExit(120000));
    }

    [Fact]
    public void TestModeRecordsWithSystemSoundProbesAndSavesAFrame() {
        string dir = Dir(), mp4 = Path.Combine(dir, "a.mp4"), wav = Path.Combine(dir, "s.wav");
        // ffmpeg writes a one-second, 48 kHz, stereo, 16-bit sine tone that the child reads back
        // as system sound.
        Process.Start("ffmpeg", "-v error -f lavfi -i sine=r=48000 -ac 2 -t 1 -c:a pcm_s16le \"" + wav + "\"").WaitForExit();
        // MIC_SOUND_WAV is removed so that a value inherited from the test runner cannot turn the
        // microphone on.
        Run(p => { p.EnvironmentVariables["SYSTEM_SOUND_WAV"] = wav; p.EnvironmentVariables.Remove("MIC_SOUND_WAV"); }, "--test", mp4, "3", "1", "1", "320", "240");
        string log = File.ReadAllText(mp4 + ".txt");
        Assert.Contains("out 320x240", log);
        Assert.True(int.Parse(Regex.Match(log, @"frames (\d+)").Groups[1].Value) > 0, log);
        // The error field must be empty, which leaves only a space before the CRLF.
        Assert.Contains("error \r\n", log);
        // 3 s of recording around a 1 s pause: the pause is left out.
        double seconds = double.Parse(Regex.Match(log, @"file \d+B 320x240 ([\d.]+)s audio True").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // The range allows for timing drift on either side of the expected length.
        Assert.InRange(seconds, 2.5, 3.7);
        Assert.Matches(@"mic False \S", log);
        Assert.Contains("frame 320x240", log);
        Assert.True(File.Exists(mp4 + ".png"));
    }

    [Fact]
    public void TestModeWithoutAnEncoderLogsTheMissingCodec() {
        string mp4 = Path.Combine(Dir(), "n.mp4");
        // With PATH pointing nowhere, the child finds no external tools, and its log must carry
        // the code below.
        Run(p => p.EnvironmentVariables["PATH"] = "/nonexistent", "--test", mp4, "1", "0", "0");
        Assert.Contains("0xC00D5212", File.ReadAllText(mp4 + ".txt"));
    }

    [Fact]
    public void GuiTestCountsDownRecordsPausesAndSaves() {
        string dir = Dir(), log = Path.Combine(dir, "gui.log");
        Run(null, "--guitest", dir, log);
        string[] lines = File.ReadAllLines(log);
        Assert.Contains(lines, l => l.StartsWith("bar:") && l.Contains("초 뒤 시작"));
        Assert.Contains(lines, l => l.StartsWith("bar:● 0:"));
        Assert.Contains("pause:이어서", lines);
        // Only the first status line is checked, so a later status cannot hide a failed save.
        Assert.StartsWith("status:저장했어요", lines.First(l => l.StartsWith("status:")));
        // Substring(5) strips the five-character "file:" prefix to leave the saved path.
        Assert.True(File.Exists(lines.First(l => l.StartsWith("file:")).Substring(5)));
    }

    // The window at 720p on an area that scales to an odd width (1010×800 → 909×720): H.264 takes only even sizes.
    [Fact]
    public void WindowRecordsAt720pAnAreaThatScalesToAnOddWidth() {
        const BindingFlags at = BindingFlags.NonPublic | BindingFlags.Instance;
        using (var f = new RecForm()) {
            Func<string, object> field = n => typeof(RecForm).GetField(n, at).GetValue(f);
            typeof(RecForm).GetField("_outDir", at).SetValue(f, Dir());
            typeof(RecForm).GetField("_area", at).SetValue(f, new Rectangle(0, 0, 1010, 800));
            ((RadioButton)field("_region")).Checked = true;
            ((ComboBox)field("_size")).SelectedIndex = 2;
            ((CheckBox)field("_count")).Checked = false;
            f.Show();
            MethodInfo toggle = typeof(RecForm).GetMethod("Toggle", at);
            toggle.Invoke(f, null);
            // Pumps messages for one second so the form's events run on this thread while it
            // records.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 1000; Thread.Sleep(20)) Application.DoEvents();
            toggle.Invoke(f, null);
            // Waits up to 30 s for the form's _r field to become null before reading the status
            // label.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 30000 && field("_r") != null; Thread.Sleep(20)) Application.DoEvents();
            Assert.StartsWith("저장했어요", ((Label)field("_status")).Text);
        }
    }

    [Fact]
    public void ShotSavesAPictureOfTheWindowsSize() {
        string png = Path.Combine(Dir(), "shot.png");
        Run(null, "--shot", png);
        using (var b = new Bitmap(png)) Assert.Equal(new Size(760, 600), b.Size);
    }

    /// <summary>
    /// Calls a control's protected On… handler through reflection, so tests can feed it input
    /// without a real mouse or keyboard.
    /// </summary>
    static void Raise(Control c, string on, EventArgs e) { typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }); }

    [Fact]
    public void RegionPickerNormalisesADragUpAndLeftAndEscCancels() {
        Rectangle vs = SystemInformation.VirtualScreen;
        using (var p = new RegionPicker()) {
            Raise(p, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 200, 0));
            Raise(p, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 100, 50, 0));
            Raise(p, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 100, 50, 0));
            Assert.Equal(DialogResult.OK, p.DialogResult);
            // A drag from (300,200) to (100,50) becomes a top-left corner of (100,50) with size
            // 300−100=200 by 200−50=150, offset by the virtual screen's origin.
            Assert.Equal(new Rectangle(vs.X + 100, vs.Y + 50, 200, 150), p.Result);
        }
        using (var p = new RegionPicker()) {
            Raise(p, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(DialogResult.Cancel, p.DialogResult);
        }
    }

    [Fact]
    public void UpdateCheckShowsOnlyANewerVersion() {
        // The first pass answers with a newer version and the second with the current one, which
        // must not show the link.
        foreach (string answer in new[] { "1.0.1", RecForm.Version }) {
            var server = new HttpListener();
            Ui.UpdateUrl = "http://127.0.0.1:8766/";
            // Each pass opens its own listener on the fixed port and closes it at the end, so the
            // next pass can bind again.
            server.Prefixes.Add(Ui.UpdateUrl); server.Start();
            // Serves exactly one request on a pool thread; GetContext blocks until the update
            // check calls.
            ThreadPool.QueueUserWorkItem(_ => {
                HttpListenerContext c = server.GetContext();
                byte[] b = Encoding.UTF8.GetBytes(answer);
                c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            });
            using (var f = new Form()) {
                LinkLabel upd = Ui.Header(f, "title", "sub");
                f.Show();
                Ui.CheckUpdate(f, upd, "screenrec", RecForm.Version);
                // Polls for up to 3 s, stopping early once the link appears.
                for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 3000 && !upd.Visible; Thread.Sleep(20)) Application.DoEvents();
                Assert.Equal(answer != RecForm.Version, upd.Visible);
                if (upd.Visible) Assert.Equal("새 버전 1.0.1", upd.Text);
            }
            server.Close();
        }
    }
}
