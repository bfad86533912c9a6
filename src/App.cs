/*
 * Builds the main window of a Wi-Fi survey tool. It shows a sortable list of nearby networks
 * beside a channel chart for one band, a header and advice for the connected network, and a table
 * of signal strength measured per room. Rescan reads Wlan on a worker thread and passes the result
 * to Show on the UI thread through BeginInvoke; Show stores it in last, which Fill, Bands and Draw
 * all read. band selects which band the chart and the recommendation use. A one-second timer
 * collects samples into cur, then moves the finished room into roomList, which feeds the room
 * table, the clipboard report and the CSV export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MibeBex {
  class App : Form {
    public readonly Label head, advice, status;
    public readonly ListView lv, rooms;
    readonly Panel chart, denied;
    readonly FlowLayoutPanel bandBar;
    public readonly Label best;
    readonly TextBox room;
    readonly Button measure, csv, copy;
    /// <summary>
    /// tick rescans every six seconds; mt drives one measurement sample per second while a room is
    /// being measured.
    /// </summary>
    readonly Timer tick, mt;
    static readonly Color Ink = Color.FromArgb(40, 34, 30), Amber = Color.FromArgb(245, 158, 11),
                          Deep = Color.FromArgb(163, 95, 0), Paper = Color.FromArgb(255, 253, 248),
                          Soft = Color.FromArgb(120, 112, 104);
    /// <summary>
    /// Holds the result most recently shown and stays null until the first Show, so Fill, Bands,
    /// Draw and SaveCsv return early until then.
    /// </summary>
    public ScanResult last;
    /// <summary>
    /// Stays empty until the first successful Show picks a band; afterwards it holds one of the
    /// three band labels carried in the band buttons' Tag.
    /// </summary>
    public string band = "";
    public bool Loaded;                              // 最初の表示を終えたか
    public long LoadMs;                              // 表示するまでに掛かったミリ秒
    public List<Room> roomList = new List<Room>();
    Room cur;                                        // 測定中の部屋
    /// <summary>
    /// sortCol indexes lv's columns, and the list starts on strength, strongest first.
    /// </summary>
    int sortCol = 1; bool sortDesc = true;
    bool scanning;
    Font bold;                                       // つないでいる行の太字（一度だけ作る）

    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);   // 文字を最初からくっきり出す
    // 自分のプロセスのメモリ使用量を OS に返す
    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
    /// <summary>
    /// Forces a collection, then passes -1 for both sizes, which asks Windows to trim the working
    /// set; failures are swallowed because only the memory footprint depends on it.
    /// </summary>
    static void Trim() {
      try { GC.Collect(); SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); }
      catch (Exception) { }
    }

    public App() {
      // ネコWi-Fiしらべ — つながっている Wi-Fi と、周りの電波を並べて見る
      head = new Label { Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 8, 8, 0), Font = new Font("Yu Gothic UI", 13, FontStyle.Bold), ForeColor = Ink, Text = "しらべています…" };
      advice = new Label { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 2, 14, 0), ForeColor = Color.FromArgb(150, 80, 0) };
      lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false, HeaderStyle = ColumnHeaderStyle.Clickable };
      chart = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
      bandBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4, 3, 0, 0), WrapContents = false };
      best = new Label { AutoSize = true, Margin = new Padding(12, 7, 0, 0), ForeColor = Color.FromArgb(30, 115, 55), Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold) };
      room = new TextBox { Width = 150, Text = "" };
      measure = new Button { Text = "📍 ここで測る（10秒）", AutoSize = true, Height = 28 };
      csv = new Button { Text = "💾 CSV で保存", AutoSize = true, Height = 28 };
      copy = new Button { Text = "📋 結果をコピー", AutoSize = true, Height = 28 };
      rooms = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
      denied = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Paper };
      lv.Columns.Add("名前", 190); lv.Columns.Add("強さ", 110); lv.Columns.Add("帯", 62); lv.Columns.Add("ch", 44); lv.Columns.Add("幅", 52); lv.Columns.Add("規格", 120); lv.Columns.Add("暗号", 90); lv.Columns.Add("BSSID", 130);
      // Clicking the current column flips the direction; a new column sorts descending only for
      // strength (column 1) and ascending for every other column.
      lv.ColumnClick += (o, e) => { if (sortCol == e.Column) sortDesc = !sortDesc; else { sortCol = e.Column; sortDesc = e.Column == 1; } Fill(); };
      // The row's Tag holds its Net, so a double-click moves the chart and the recommendation to
      // that network's band.
      lv.DoubleClick += (o, e) => { if (lv.SelectedItems.Count > 0) { var n = (Net)lv.SelectedItems[0].Tag; band = n.Band; Bands(); chart.Invalidate(); } };

      foreach (var b in new[] { "2.4GHz", "5GHz", "6GHz" }) {
        var btn = new Button { Text = b, Tag = b, AutoSize = true, Height = 26, FlatStyle = FlatStyle.Flat, Margin = new Padding(2, 0, 2, 0) };
        btn.Click += (o, e) => { band = (string)((Button)o).Tag; Bands(); chart.Invalidate(); };
        bandBar.Controls.Add(btn);
      }
      bandBar.Controls.Add(best);
      chart.Paint += Draw;
      chart.Resize += (o, e) => chart.Invalidate();

      // DoubleBuffered is not public on Panel, so reflection turns it on to stop the chart
      // flickering as it repaints.
      typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(chart, true, null);
      var right = new Panel { Dock = DockStyle.Fill }; right.Controls.Add(chart); right.Controls.Add(bandBar);
      // 一覧とグラフを左右に並べる（間の線を動かすと幅が変わる）
      var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(940, 400), SplitterDistance = 480, Panel1MinSize = 200, Panel2MinSize = 200 };
      split.Panel1.Controls.Add(lv); split.Panel2.Controls.Add(right);

      rooms.Columns.Add("部屋", 150); rooms.Columns.Add("平均", 80); rooms.Columns.Add("強さ", 120); rooms.Columns.Add("ゆれ", 60); rooms.Columns.Add("つなぎ先", 200); rooms.Columns.Add("時刻", 70);
      var foot = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(6, 4, 0, 0), WrapContents = false };
      foot.Controls.AddRange(new Control[] { new Label { Text = "部屋の名前", AutoSize = true, Margin = new Padding(4, 7, 2, 0) }, room, measure, copy, csv });
      var wall = new Panel { Dock = DockStyle.Bottom, Height = 170 }; wall.Controls.Add(rooms); wall.Controls.Add(foot);
      new ToolTip().SetToolTip(measure, "ノートパソコンを持って部屋に行き、押します。10秒間、今つながっている Wi-Fi の強さを測って、下の表に並べます");
      room.KeyDown += (o, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Measure(); } };
      measure.Click += (o, e) => Measure(); csv.Click += (o, e) => SaveCsv();
      copy.Click += (o, e) => Copy();
      // Rooms are removed by reference through the row's Tag, so a duplicate name elsewhere in the
      // list is not affected.
      rooms.KeyDown += (o, e) => { if (e.KeyCode == Keys.Delete && rooms.SelectedItems.Count > 0) { roomList.Remove((Room)rooms.SelectedItems[0].Tag); FillRooms(); } };

      // 位置情報の許可が要る — Windows 11 はこれが無いと SSID も近くの電波も返さない
      var no = new Label { Dock = DockStyle.Top, Height = 150, Padding = new Padding(20, 20, 20, 0), Font = new Font("Yu Gothic UI", 10.5f),
        Text = "周りの Wi-Fi を読むには、Windows の「位置情報」の許可が必要です（Windows 11 の決まり。場所を調べたり送ったりはしません）。\r\n\r\n下のボタンで設定を開き、「位置情報サービス」と「デスクトップ アプリに位置情報へのアクセスを許可する」をオンにしてから、「もう一度」を押してください。" };
      var nrow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(18, 4, 0, 0) };
      var open = new Button { Text = "⚙ 位置情報の設定を開く", AutoSize = true, Height = 30 };
      var again = new Button { Text = "↻ もう一度", AutoSize = true, Height = 30 };
      open.Click += (o, e) => { try { System.Diagnostics.Process.Start("ms-settings:privacy-location"); } catch (Exception) { } };
      again.Click += (o, e) => Rescan(true);
      nrow.Controls.AddRange(new Control[] { open, again }); denied.Controls.Add(nrow); denied.Controls.Add(no);

      // Docking is laid out from the most recently added control outward, so head, advice and wall
      // claim their edges before split and denied fill the rest; denied overlaps split and only
      // shows when Show brings it to the front.
      Controls.Add(split); Controls.Add(denied); Controls.Add(wall); Controls.Add(advice); Controls.Add(head);
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
      status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };
      Controls.Add(status);
      Text = "ネコWi-Fiしらべ"; Font = new Font("Yu Gothic UI", 9.5f); ClientSize = new Size(940, 700); MinimumSize = new Size(640, 520);
      StartPosition = FormStartPosition.CenterScreen;
      AutoScaleMode = AutoScaleMode.Dpi;                    // 最初から今のDPIで作る
      BackColor = Paper;
      tick = new Timer { Interval = 6000 };
      // Scans are skipped while the window is minimised or hidden and while a room is being
      // measured (cur set).
      tick.Tick += (o, e) => { if (WindowState != FormWindowState.Minimized && Visible && cur == null) Rescan(false); };
      mt = new Timer { Interval = 1000 };
      mt.Tick += (o, e) => MeasureTick();
      // The first scan starts on Shown, when the form already has the handle that BeginInvoke
      // needs.
      Shown += (o, e) => { Rescan(true); tick.Start(); };
      FormClosed += (o, e) => Wlan.Close();
    }

    /// <summary>
    /// Re-entry guard: while a scan is in flight, timer ticks and the retry button return at once.
    /// scanning is only cleared on the UI thread in the continuation, so scans never overlap.
    /// </summary>
    public void Rescan(bool first) {
      if (scanning) return; scanning = true;
      var sw = System.Diagnostics.Stopwatch.StartNew();
      // 表示まで掛かった時間を測る。最初の一回は、もう一度スキャンして待たずに、直近の結果を先に出す
      System.Threading.Tasks.Task.Run(() => {
        // On the first run a cached result that has networks is shown at once, so Show can run
        // twice: once for the cache and once for the fresh scan.
        if (first) { var cached = Wlan.Read(); if (cached.Error == 0 && cached.Nets.Count > 0) BeginInvoke(new Action(() => Show(cached, sw))); }
        Wlan.Scan();
        // Waits a fixed time for the requested scan to finish before reading, and waits longer on
        // the first run.
        System.Threading.Thread.Sleep(first ? 3500 : 2500);
        return Wlan.Read();
      }).ContinueWith(t => BeginInvoke(new Action(() => {
        scanning = false;
        // A faulted task carries an AggregateException, and the message of the first inner
        // exception is shown. scanning is cleared before this return so the next tick can retry.
        if (t.IsFaulted) { status.Text = "⚠ " + t.Exception.InnerException.Message; return; }
        Show(t.Result, sw);
      })));
    }

    void Show(ScanResult r, System.Diagnostics.Stopwatch sw) {
      // LoadMs measures from the start of Rescan to this call; on a first run with a cache, the
      // cached display sets it first.
      last = r; LoadMs = sw.ElapsedMilliseconds;
      // ACCESS_DENIED is treated as location permission being refused. The denied panel covers the
      // split view only in that case and is hidden again on any other result.
      bool noloc = r.Error == Wlan.ACCESS_DENIED;
      denied.Visible = noloc; denied.BringToFront();
      // Each error branch sets Loaded and returns before the memory trim, leaving the list and
      // chart with whatever they showed before.
      if (r.Error == Wlan.NO_ADAPTER) { head.Text = "このパソコンには Wi-Fi がありません"; advice.Text = "有線 LAN だけのパソコンでは使えません。"; Loaded = true; return; }
      if (r.Error == Wlan.NO_SERVICE) { head.Text = "Windows の Wi-Fi の機能（WLAN AutoConfig）が止まっています"; advice.Text = ""; Loaded = true; return; }
      if (noloc) { head.Text = "位置情報の許可が必要です"; advice.Text = ""; Loaded = true; return; }
      if (r.Error != 0) { head.Text = "読めませんでした（エラー " + r.Error + "）"; Loaded = true; return; }

      var mine = r.Mine;
      // With one connected network at -55 dBm, the first line shows the bar text, "-55 dBm" and
      // the grade; a 5GHz channel adds the W5 label when it is non-empty, and the link speed
      // appears only when RxMbps is positive.
      head.Text = mine == null ? "Wi-Fi につながっていません（周りの Wi-Fi は下に）"
        : "📶 " + Nm(mine.Ssid) + "　" + Logic.BarText(mine.Rssi) + " " + mine.Rssi + " dBm（" + Logic.Grade(mine.Rssi) + "）\r\n" + mine.Band + "・ch " + mine.Channel + (mine.Band == "5GHz" && Logic.W5(mine.Channel) != "" ? "（" + Logic.W5(mine.Channel) + "）" : "") + "・" + mine.Width + "MHz・" + mine.Phy + (r.RxMbps > 0 ? "・つながりの速さ " + r.RxMbps + " Mbps" : "");
      // The old font is disposed only after the new one is assigned, so the label never holds a
      // disposed font.
      var hf = head.Font; head.Font = new Font("Yu Gothic UI", mine == null ? 13 : 11.5f, FontStyle.Bold); hf.Dispose();
      advice.Text = string.Join("\r\n", Logic.Advice(mine, r.Nets));
      // The band is chosen only once, from the connected network, or 2.4GHz when not connected or
      // when its band is "?"; later scans keep the user's choice.
      if (band == "") band = mine != null && mine.Band != "?" ? mine.Band : "2.4GHz";
      Fill(); Bands(); chart.Invalidate();
      // The name count uses distinct SSIDs, so all networks with an empty name count as one.
      status.Text = r.Nets.Count + " 個の電波（" + r.Nets.Select(n => n.Ssid).Distinct().Count() + " の名前）。6秒ごとに読み直します。列の名前で並べかえ、行をダブルクリックでそのチャンネルのグラフへ";
      // 最初の表示の後、描画を終えてから一度だけメモリを返す
      if (!Loaded) { Loaded = true; var tm = new Timer { Interval = 1500 }; tm.Tick += (x, y) => { tm.Stop(); tm.Dispose(); Trim(); }; tm.Start(); }
    }

    static string Nm(string s) { return string.IsNullOrEmpty(s) ? "（名前なし）" : s; }

    public void Fill() {
      if (last == null) return;
      // OrderBy is stable, so rows with equal keys keep the order that Logic.Sort gave them.
      IEnumerable<Net> ns = Logic.Sort(last.Nets);
      // The key is picked by column index, and any index from 7 upward sorts by BSSID; ints
      // compare numerically and strings as text.
      Func<Net, IComparable> key = sortCol == 0 ? new Func<Net, IComparable>(n => n.Ssid) : sortCol == 1 ? new Func<Net, IComparable>(n => n.Rssi) : sortCol == 2 ? new Func<Net, IComparable>(n => n.FreqMhz) : sortCol == 3 ? new Func<Net, IComparable>(n => n.Channel) : sortCol == 4 ? new Func<Net, IComparable>(n => n.Width) : sortCol == 5 ? new Func<Net, IComparable>(n => n.Phy) : sortCol == 6 ? new Func<Net, IComparable>(n => n.Auth) : new Func<Net, IComparable>(n => n.Bssid);
      ns = (sortDesc ? ns.OrderByDescending(key) : ns.OrderBy(key)).ToList();
      lv.BeginUpdate(); lv.Items.Clear();
      foreach (var n in ns) {
        var it = new ListViewItem(new[] { (n.Connected ? "★ " : "") + Nm(n.Ssid), Logic.BarText(n.Rssi) + " " + n.Rssi, n.Band, n.Channel.ToString(), n.Width.ToString(), n.Phy, n.Auth, n.Bssid }) { Tag = n, UseItemStyleForSubItems = false };
        // The bold font is created on the first connected row and reused on every later Fill.
        if (n.Connected) it.Font = bold ?? (bold = new Font(lv.Font, FontStyle.Bold));
        // -60 dBm or better is green, -61 to -70 uses the ink colour, and weaker is orange; for
        // example -65 falls in the middle band.
        it.SubItems[1].ForeColor = n.Rssi >= -60 ? Color.FromArgb(30, 115, 55) : n.Rssi >= -70 ? Ink : Color.FromArgb(190, 85, 0);
        if (n.Auth.Contains("危ない") || n.Auth.StartsWith("なし")) it.SubItems[6].ForeColor = Color.FromArgb(190, 40, 40);
        lv.Items.Add(it);
      }
      lv.EndUpdate();
    }

    void Bands() {
      // busy below is the per-channel crowding. It is also recomputed in Draw.
      foreach (var b in bandBar.Controls.OfType<Button>()) { bool s = (string)b.Tag == band; b.BackColor = s ? Ink : Color.White; b.ForeColor = s ? Color.White : Ink; }
      if (last == null) return;
      // The connected network's BSSID is passed along, or null when not connected.
      var busy = Logic.Busy(last.Nets, band, last.Mine != null ? last.Mine.Bssid : null);
      int rec = Logic.Best(busy, band);
      // The recommendation is shown only if at least one network uses this band.
      best.Text = last.Nets.Any(n => n.Band == band) ? "おすすめ ch " + rec + (band == "5GHz" && Logic.W5(rec) != "" ? "（" + Logic.W5(rec) + "）" : "") : "この帯の電波は見つかりません";
    }

    void Draw(object o, PaintEventArgs e) {
      var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.White);
      if (last == null) return;
      // L, R, T and B are the left, right, top and bottom margins in pixels around the plot area.
      int W = chart.ClientSize.Width, H = chart.ClientSize.Height, L = 40, R = 12, T = 12, B = 30;
      var chans = Logic.Channels(band);
      if (chans.Length == 0 || W < 100) return;
      bool b24 = band == "2.4GHz";
      // On 2.4GHz the x axis is the channel number itself, from -1 to 15; on other bands it runs
      // from -1 to the number of listed channels.
      double lo = -1, hi = b24 ? 15 : chans.Length;
      // Other bands map a channel to its index in chans plus a fraction of four channel numbers
      // per slot; with chans 36, 40, 44, channel 42 lands at 1 + 2/4 = 1.5.
      Func<double, double> P = c => { if (b24) return c; int i = 0; while (i + 1 < chans.Length && chans[i + 1] <= c) i++; return i + (c - chans[i]) / 4.0; };
      Func<double, float> x = c => (float)(L + (P(c) - lo) / (hi - lo) * (W - L - R));
      // -30 dBm maps to the top margin and -100 dBm to the bottom one across 70 dB; -65 dBm lands
      // halfway down.
      Func<double, float> y = db => (float)(T + (-30 - db) / 70.0 * (H - T - B));

      using (var p = new Pen(Color.FromArgb(235, 230, 222)))
      using (var f = new Font("Yu Gothic UI", 8)) using (var s = new SolidBrush(Soft)) {
        for (int d = -30; d >= -100; d -= 10) { g.DrawLine(p, L, y(d), W - R, y(d)); g.DrawString(d.ToString(), f, s, 4, y(d) - 7); }
        // When each channel gets less than 24 pixels, only every other channel number is labelled.
        int st = (W - L - R) / Math.Max(1, chans.Length) < 24 ? 2 : 1;
        for (int i = 0; i < chans.Length; i += st) { int c = chans[i]; var t = c.ToString(); var sz = g.MeasureString(t, f); g.DrawString(t, f, s, x(c) - sz.Width / 2, H - B + 6); }
      }
      var busy = Logic.Busy(last.Nets, band, last.Mine != null ? last.Mine.Bssid : null);
      int rec = Logic.Best(busy, band);
      // 0 means no recommendation; otherwise the shading spans two channel numbers on each side of
      // the recommended channel.
      if (rec != 0)
        using (var hl = new SolidBrush(Color.FromArgb(40, 30, 160, 60))) {
          float hw = 2;
          g.FillRectangle(hl, x(rec - hw), T, x(rec + hw) - x(rec - hw), H - T - B);
        }

      int ci = 0;
      // Weakest first, so stronger hills are painted on top of weaker ones.
      foreach (var n in last.Nets.Where(n => n.Band == band).OrderBy(n => n.Rssi)) {
        double lowC, highC;
        // A 2.4GHz network spans its channel ±2; on other bands it spans the channels it covers
        // ±2, falling back to its primary channel when none match.
        if (band == "2.4GHz") { lowC = n.Channel - 2; highC = n.Channel + 2; }
        else {
          var cs = chans.Where(c => Logic.Covers(n.Channel, n.Width, c, band)).ToList();
          lowC = (cs.Count > 0 ? cs.Min() : n.Channel) - 2; highC = (cs.Count > 0 ? cs.Max() : n.Channel) + 2;
        }
        // The connected network is always amber and does not use a palette slot, so the other
        // networks cycle through the six colours.
        var color = n.Connected ? Amber : Palette(ci++);
        using (var path = new GraphicsPath()) {
          // Signals below -100 dBm are clamped to the baseline so a hill never drops below the
          // plot.
          float bottom = y(-100), top = y(Math.Max(-100, n.Rssi));
          // The shoulder width is a quarter of the hill's width, capped at 14 pixels, so narrow
          // hills stay pointed.
          float xl = x(lowC), xr = x(highC), wr = Math.Min((xr - xl) / 4, 14);
          path.AddBezier(xl, bottom, xl + wr * 0.6f, top, xl + wr, top, xl + wr, top);
          path.AddLine(xl + wr, top, xr - wr, top);
          path.AddBezier(xr - wr, top, xr - wr, top, xr - wr * 0.6f, top, xr, bottom);
          using (var hill = new SolidBrush(Color.FromArgb(n.Connected ? 90 : 45, color))) g.FillPath(hill, path);
          using (var pen = new Pen(color, n.Connected ? 2.5f : 1.5f)) g.DrawPath(pen, path);
          using (var f = new Font("Yu Gothic UI", 8, n.Connected ? FontStyle.Bold : FontStyle.Regular))
          using (var s = new SolidBrush(n.Connected ? Deep : Color.FromArgb(90, 84, 78))) {
            // Names longer than 14 characters are cut to 13 plus an ellipsis.
            string nm = Nm(n.Ssid); if (nm.Length > 14) nm = nm.Substring(0, 13) + "…";
            var sz = g.MeasureString(nm, f);
            g.DrawString(nm, f, s, (xl + xr) / 2 - sz.Width / 2, top - sz.Height - 1);
          }
        }
      }
    }

    static Color Palette(int i) {
      var p = new[] { Color.FromArgb(52, 120, 200), Color.FromArgb(120, 90, 190), Color.FromArgb(40, 150, 140), Color.FromArgb(200, 80, 120), Color.FromArgb(110, 140, 60), Color.FromArgb(150, 110, 70) };
      return p[i % p.Length];
    }

    void Measure() {
      // Only one measurement runs at a time; a second press is ignored while cur is set.
      if (cur != null) return;
      if (last == null || last.Mine == null) { status.Text = "⚠ Wi-Fi につながってから測ってください"; return; }
      // A blank name becomes place plus the next count, skipping numbers that a room in the list
      // already has, so it never replaces that room.
      var nm = room.Text.Trim();
      // For example, with one room already named 場所2, k starts at 2, finds that name taken, and
      // the new name is 場所3.
      if (nm == "") { int k = roomList.Count + 1; while (roomList.Any(r => r.Name == "場所" + k)) k++; nm = "場所" + k; }
      // At is both the start time for the 15-second limit and the time shown in the room table.
      cur = new Room { Name = nm, At = DateTime.Now, Ssid = last.Mine.Ssid, Band = last.Mine.Band };
      // The first tick runs immediately, so a sample is taken at the press; mt then adds one each
      // second.
      measure.Enabled = false; mt.Start(); MeasureTick();
    }

    void MeasureTick() {
      // A failed read adds no sample, so reaching ten samples can take longer than ten ticks.
      var v = Wlan.Rssi(); if (v != null) cur.Samples.Add(v.Value);
      measure.Text = "測っています… " + cur.Samples.Count + "/10";
      status.Text = cur.Name + ": " + (v != null ? v.Value + " dBm" : "読めませんでした");
      // Stops at ten samples or after 15 seconds, whichever comes first.
      if (cur.Samples.Count >= 10 || (DateTime.Now - cur.At).TotalSeconds > 15) {
        mt.Stop(); measure.Text = "📍 ここで測る（10秒）"; measure.Enabled = true;
        // A run that got no samples is dropped and does not replace an existing room.
        if (cur.Samples.Count > 0) {
          roomList.RemoveAll(r => r.Name == cur.Name);   // 同じ部屋はやり直し
          roomList.Add(cur);
          // The average is rounded before it is graded, so -60.4 becomes -60 and is graded as -60.
          status.Text = cur.Name + " は 平均 " + Math.Round(Logic.Avg(cur.Samples)) + " dBm（" + Logic.Grade((int)Math.Round(Logic.Avg(cur.Samples))) + "）。次の部屋に移って、名前を変えて押してください";
        }
        // Clearing cur lets the six-second rescans run again.
        cur = null; FillRooms();
        room.SelectAll(); room.Focus();
      }
    }

    void FillRooms() {
      rooms.BeginUpdate(); rooms.Items.Clear();
      // Rooms are listed strongest average first; an existing room that was measured again sorts
      // by its new samples.
      foreach (var r in roomList.OrderByDescending(x => Logic.Avg(x.Samples))) {
        var avg = (int)Math.Round(Logic.Avg(r.Samples));
        var it = new ListViewItem(new[] { r.Name, avg + " dBm", Logic.BarText(avg) + " " + Logic.Grade(avg), Logic.Spread(r.Samples) + " dB", Nm(r.Ssid) + "（" + r.Band + "）", r.At.ToString("HH:mm") }) { Tag = r, UseItemStyleForSubItems = false };
        it.SubItems[2].ForeColor = avg >= -60 ? Color.FromArgb(30, 115, 55) : avg >= -70 ? Ink : Color.FromArgb(190, 85, 0);
        rooms.Items.Add(it);
      }
      rooms.EndUpdate();
    }

    public string Report() {
      var L = new List<string> { "【Wi-Fi のようす】" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
      // The connected-network line and its advice are added only when connected.
      if (last != null && last.Mine != null) { var m = last.Mine; L.Add("つないでいる: " + Nm(m.Ssid) + "　" + m.Rssi + " dBm（" + Logic.Grade(m.Rssi) + "）・" + m.Band + " ch" + m.Channel + "・" + m.Width + "MHz・" + m.Phy); L.AddRange(Logic.Advice(m, last.Nets).Select(s => "・" + s)); }
      // The room section is added only when at least one room has been measured, using the same
      // order and rounding as the room table.
      if (roomList.Count > 0) { L.Add(""); L.Add("部屋ごとの強さ:"); L.AddRange(roomList.OrderByDescending(x => Logic.Avg(x.Samples)).Select(r => "　" + r.Name + ": " + Math.Round(Logic.Avg(r.Samples)) + " dBm（" + Logic.Grade((int)Math.Round(Logic.Avg(r.Samples))) + "）")); }
      return string.Join("\r\n", L);
    }
    void Copy() {
      // Clipboard failures are reported in the status line instead of ending the program.
      try { Clipboard.SetText(Report()); status.Text = "コピーしました。メールやチャットに貼り付けられます"; }
      catch (Exception e) { status.Text = "⚠ コピーできませんでした（" + e.Message + "）"; }
    }

    void SaveCsv() {
      if (last == null) return;
      using (var sf = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Wi-Fi_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".csv", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) }) {
        if (sf.ShowDialog(this) != DialogResult.OK) return;
        // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs detect
        // UTF-8 in the Japanese text.
        try { File.WriteAllText(sf.FileName, Logic.Csv(Logic.Sort(last.Nets), roomList, DateTime.Now), new UTF8Encoding(true)); status.Text = "保存しました: " + sf.FileName; }
        catch (Exception e) { status.Text = "⚠ 保存できませんでした（" + e.Message + "）"; }
      }
    }

    [STAThread]
    static int Main(string[] args) {
      // The call sits in a try because the API does not exist on older Windows versions.
      try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }   // モニター毎のDPI対応
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // "--selftest" plus at least one more argument runs SelfTest without a window and returns
      // its result as the exit code.
      if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
      Application.Run(new App()); return 0;
    }
  }
}
