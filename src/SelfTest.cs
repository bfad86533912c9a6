/*
 * Smoke-tests the app. It opens the main window off screen, pumps the message loop until the first
 * reading has loaded, and prints an OK or NG line for each thing read and shown. It then measures
 * idle CPU and memory, saves a screenshot, and returns the number of failed checks.
 */
using System;
using System.Linq;

namespace MibeBex
{
    internal static class SelfTest
    {
        // 起動して計測し、はじめの表示までの ms・読めた値・待機中の重さを調べて、画面を wifi.png に残す。
        public static int Run(string[] args)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int ng = 0;
            // t prints one check line and increments ng on failure, and ng becomes the return
            // value.
            Action<bool, string> t = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };

            var app = new App { StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Location = new System.Drawing.Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            System.Windows.Forms.Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");
            // DoEvents drives the form while this thread polls. After 20 seconds the wait stops,
            // and the Loaded check below then fails.
            while (!app.Loaded && sw.ElapsedMilliseconds < 20000)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Console.WriteLine("はじめの表示 " + app.LoadMs + " ms");

            t(app.Loaded && app.last != null, "読める（エラー " + (app.last == null ? -9 : app.last.Error) + "）");
            if (app.last != null && app.last.Error == 0)
            {
                t(app.last.Nets.Count > 0, "周りの電波 " + app.last.Nets.Count + " 個");
                t(app.lv.Items.Count == app.last.Nets.Count, "一覧に全部");
                t(app.last.Nets.All(n => n.Channel > 0 && n.Rssi < 0), "チャンネルと強さが読める");
                if (app.last.Mine != null)
                {
                    t(app.last.Mine.Channel > 0 && app.last.Mine.Rssi < -10,
                      "つながり: " + app.last.Mine.Band + " ch" + app.last.Mine.Channel + " " + app.last.Mine.Rssi + "dBm");
                    t(app.head.Text.Contains("dBm"), "上に今のつながり");
                    t(app.advice.Text.Length > 0, "一言: " + app.advice.Text.Replace("\r\n", " / "));
                }
                t(app.best.Text.StartsWith("おすすめ") || app.best.Text.Contains("見つかりません"), "おすすめ: " + app.best.Text);
                var rssi = Wlan.Rssi();
                t(app.last.Mine == null || rssi.HasValue, "今の強さを軽く読める（" + rssi + "）");
                // The CSV has a time line, a blank line, a header and one line per network, so
                // splitting on newline gives at least the net count + 3 pieces.
                t(Logic.Csv(app.last.Nets, app.roomList, DateTime.Now).Split('\n').Length >= app.last.Nets.Count + 3, "CSV");
            }
            var self = System.Diagnostics.Process.GetCurrentProcess();
            var cpu = self.TotalProcessorTime;
            var wall = System.Diagnostics.Stopwatch.StartNew();
            while (wall.ElapsedMilliseconds < 8000) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            self.Refresh();
            // This is the CPU time used during the wait divided by wall time, as a share of all
            // cores. For example, 80 ms over 8000 ms on 4 cores reads 0.25 %.
            Console.WriteLine("待機 CPU " + ((self.TotalProcessorTime - cpu).TotalMilliseconds / wall.ElapsedMilliseconds * 100 /
                Environment.ProcessorCount).ToString("0.00") + " %（8秒）・メモリ " + self.WorkingSet64 / 1048576 + " MB");

            using (var bmp = new System.Drawing.Bitmap(app.Width, app.Height))
            {
                app.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, app.Width, app.Height));
                // The folder comes from the second argument, so args must hold at least two
                // entries.
                bmp.Save(System.IO.Path.Combine(args[1], "wifi.png"));
            }
            app.Close();
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
