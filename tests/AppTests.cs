using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MibeBex;
using Xunit;

namespace MibeBex.Tests
{
    // 仕事ごとに 1 つ。Main と同じく App を作り、wlanapi の代役（stubs/）の上の本物の Wlan で読む。
    // 代役が読むファイルはテストが書いて WLAN_STUB に入れる。
    public class AppTests
    {
        const string Home =
            "connected 144 72 A0:B1:C2:00:00:01 -62 2412 20 7 7 on ネコの家\n" +
            "bss A0:B1:C2:00:00:02 -58 5180 80 8 7 on ネコの家\n" +
            "bss 10:22:33:44:55:01 -55 2412 20 7 7 on Buffalo\n" +
            "bss 10:22:33:44:55:02 -60 2422 40 7 7 on aterm\n" +
            "bss 10:22:33:44:55:03 -80 2462 20 6 1 off FREE\n";

        static void Stub(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), "mibebex-stub.txt");
            File.WriteAllText(path, text);
            Environment.SetEnvironmentVariable("WLAN_STUB", path);
        }

        static void Pump(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        // SelfTest と同じく画面の外に出し、最初の読み直し（3.5 秒後）まで待つ
        static App Open(string text)
        {
            Stub(text);
            var app = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            Pump(() => app.Loaded && app.LoadMs >= 3000);
            return app;
        }

        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static Button Btn(App app, string text) => All(app).OfType<Button>().First(b => b.Text.StartsWith(text));
        static void Raise(Control c, string on, EventArgs e) =>
            c.GetType().GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });

        [Fact]
        public void OverviewShowsConnectionAdviceAndEveryNetwork()
        {
            using (var app = Open(Home))
            {
                Assert.Equal("📶 ネコの家　■■■□ -62 dBm（ふつう）\r\n2.4GHz・ch 1・20MHz・Wi-Fi 4（11n）・つながりの速さ 144 Mbps", app.head.Text);
                Assert.Contains("ルーターの設定でチャンネルを 11 にすると", app.advice.Text);
                Assert.Contains("同じ名前の 5GHz が届いています", app.advice.Text);
                Assert.Equal(5, app.lv.Items.Count);
                var mine = app.lv.Items.Cast<ListViewItem>().Single(i => i.Text.StartsWith("★"));
                Assert.Equal("★ ネコの家", mine.Text); Assert.True(mine.Font.Bold);
                Assert.StartsWith("5 個の電波（4 の名前）", app.status.Text);
                app.Close();
            }
        }

        [Fact]
        public void HeaderClickSortsAndFlips()
        {
            using (var app = Open(Home))
            {
                Func<string[]> names = () => app.lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[7].Text).ToArray();
                Assert.Equal("10:22:33:44:55:01", names()[0]);   // はじめは強い順
                Raise(app.lv, "OnColumnClick", new ColumnClickEventArgs(7));
                Assert.Equal(new[] { "10:22:33:44:55:01", "10:22:33:44:55:02", "10:22:33:44:55:03", "A0:B1:C2:00:00:01", "A0:B1:C2:00:00:02" }, names());
                Raise(app.lv, "OnColumnClick", new ColumnClickEventArgs(7));
                Assert.Equal("A0:B1:C2:00:00:02", names()[0]);
                Raise(app.lv, "OnColumnClick", new ColumnClickEventArgs(1));
                Assert.Equal(new[] { -55, -58, -60, -62, -80 }, app.lv.Items.Cast<ListViewItem>().Select(i => ((Net)i.Tag).Rssi));
                app.Close();
            }
        }

        [Fact]
        public void BandChoiceRecommendsAndDraws()
        {
            using (var app = Open(Home))
            {
                var chart = (Panel)typeof(App).GetField("chart", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
                // 山は色で塗る。山の無いグラフは白と灰色（線・数字）と薄いおすすめの帯だけ
                Func<bool> hills = () =>
                {
                    using (var bmp = new Bitmap(chart.Width, chart.Height))
                    {
                        chart.DrawToBitmap(bmp, new Rectangle(0, 0, chart.Width, chart.Height));
                        for (int x = 0; x < bmp.Width; x++)
                            for (int y = 0; y < bmp.Height; y++)
                            {
                                var c = bmp.GetPixel(x, y);
                                if (Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 60) return true;
                            }
                        return false;
                    }
                };
                Assert.Equal("おすすめ ch 11", app.best.Text);
                Assert.True(hills());
                Btn(app, "5GHz").PerformClick();
                Assert.Equal("おすすめ ch 52（W53）", app.best.Text);
                Btn(app, "6GHz").PerformClick();
                Assert.Equal("この帯の電波は見つかりません", app.best.Text);
                Assert.False(hills());
                app.lv.Items.Cast<ListViewItem>().First(i => ((Net)i.Tag).Band == "2.4GHz").Selected = true;
                Raise(app.lv, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal("2.4GHz", app.band); Assert.Equal("おすすめ ch 11", app.best.Text);
                app.Close();
            }
        }

        [Fact]
        public void AdviceUnderTheTopLine()
        {
            using (var app = Open("connected 300 300 A0:B1:C2:00:00:01 -70 5260 80 8 9 on ネコの家\n"))
            {
                Assert.Contains("5GHz・ch 52（W53）・80MHz", app.head.Text);
                var lines = app.advice.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal(2, lines.Length);
                Assert.StartsWith("電波が弱めです", lines[0]);
                Assert.StartsWith("チャンネル 52（W53）は、気象レーダー", lines[1]);
                app.Close();
            }
        }

        [Fact]
        public void RoomMeasurement()
        {
            using (var app = Open(Home))
            {
                All(app).OfType<TextBox>().Single().Text = "居間";
                Btn(app, "📍").PerformClick();
                Pump(() => app.roomList.Count > 0);
                Assert.Equal(Enumerable.Repeat(-62, 10), app.roomList.Single().Samples);
                var row = app.rooms.Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "居間", "-62 dBm", "■■■□ ふつう", "0 dB", "ネコの家（2.4GHz）" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(5).Select(s => s.Text));
                row.Selected = true;
                Raise(app.rooms, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Assert.Empty(app.roomList); Assert.Empty(app.rooms.Items);
                app.Close();
            }
            using (var app = Open("bss 10:22:33:44:55:01 -55 2412 20 7 7 on Buffalo\n"))
            {
                Btn(app, "📍").PerformClick();
                Assert.Equal("⚠ Wi-Fi につながってから測ってください", app.status.Text);
                Assert.Empty(app.roomList);
                app.Close();
            }
        }

        [Fact]
        public void CopyReport()
        {
            using (var app = Open(Home))
            {
                app.roomList.Add(new Room { Name = "居間", Samples = new List<int> { -60, -64 } });
                var lines = app.Report().Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.StartsWith("【Wi-Fi のようす】", lines[0]);
                Assert.Equal("つないでいる: ネコの家　-62 dBm（ふつう）・2.4GHz ch1・20MHz・Wi-Fi 4（11n）", lines[1]);
                Assert.StartsWith("・今のチャンネル 1 は", lines[2]);
                Assert.Equal(new[] { "", "部屋ごとの強さ:", "　居間: -62 dBm（ふつう）" }, lines.Skip(4));
                app.Close();
            }
        }

        [Fact]
        public void CsvOfTheMeasuredState()
        {
            using (var app = Open(Home))
            {
                app.roomList.Add(new Room { Name = "居間", Samples = new List<int> { -62 }, Ssid = "ネコの家", Band = "2.4GHz" });
                var lines = Logic.Csv(Logic.Sort(app.last.Nets), app.roomList, DateTime.Now).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal("\"ネコの家\",A0:B1:C2:00:00:01,-62,ふつう,2.4GHz,1,20,\"Wi-Fi 4（11n）\",\"WPA2\",○", lines[3]);
                Assert.Equal("\"FREE\",10:22:33:44:55:03,-80,とても弱い,2.4GHz,11,20,\"11g\",\"なし（暗号化なし）\",", lines[7]);
                Assert.StartsWith("\"居間\",-62,ふつう,0,1,\"ネコの家\",2.4GHz,", lines[10]);
                app.Close();
            }
        }

        [Fact]
        public void ErrorScreens()
        {
            using (var app = Open("list-error 5\n" + Home))
            {
                var denied = All(app).OfType<Panel>().First(p => All(p).Any(c => c.Text == "↻ もう一度"));
                Assert.Equal("位置情報の許可が必要です", app.head.Text);
                Assert.True(denied.Visible); Assert.Contains(All(denied), c => c.Text == "⚙ 位置情報の設定を開く");
                Stub(Home);
                Btn(app, "↻").PerformClick();
                Pump(() => app.last.Error == 0);
                Assert.False(denied.Visible); Assert.Contains("ネコの家", app.head.Text);
                app.Close();
            }
            var heads = new[] { "open-error 1062\n", "no-adapter\n", "list-error 87\n" }.Select(s =>
            {
                using (var app = Open(s)) { app.Close(); return app.head.Text; }
            }).ToArray();
            Assert.Equal(new[] { "Windows の Wi-Fi の機能（WLAN AutoConfig）が止まっています", "このパソコンには Wi-Fi がありません", "読めませんでした（エラー 87）" }, heads);
        }

        [Fact]
        public void SelfTestProcess()
        {
            var dir = Path.Combine(Path.GetTempPath(), "mibebex-selftest");
            Directory.CreateDirectory(dir); File.Delete(Path.Combine(dir, "wifi.png"));
            Stub(Home);
            var psi = new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" --selftest \"" + dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("ALL OK", output);
                Assert.True(File.Exists(Path.Combine(dir, "wifi.png")));
            }
        }
    }
}
