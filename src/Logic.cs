/*
 * Turns raw Wi-Fi readings into what the screen shows. Net is one seen access point and derives
 * its channel and band from its frequency, and Room collects repeated signal samples for a named
 * place. Logic holds stateless helpers: signal grades and bars, a per-channel congestion score
 * that Busy builds from Weight and Covers, a channel pick by Best, advice text that ties these
 * together, and CSV export. Advice calls Busy and then Best with the connection's band, so both
 * work on the same channel list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MibeBex
{
    // 家の中の Wi-Fi の電波を見る道具。
    //
    // 周りの Wi-Fi の様子を Windows に頼んで受け取ります（名前・BSSID・強さ・チャンネル・暗号方式など）。

    // 見つけた Wi-Fi の電波 1 本。
    public class Net
    {
        public string Ssid = "";
        public string Bssid = "";
        public int Rssi;         // 受信の強さ（dBm。0 に近いほど強い・-50 より大きい目が良く、-80 より小さいとつながらないことが多い）
        public int Quality;      // Windows が出す目安（0〜100）
        public int FreqMhz;
        public int Width = 20;   // 電波の幅（MHz）。使っているチャンネル数はこれで決まる
        public string Auth = "";
        public string Phy = "";  // 規格（11n・11ac・11ax など）
        public bool Connected;

        /// <summary>
        /// Channel and Band are computed on every read from FreqMhz, so a Net whose frequency was
        /// never set reports channel 0 and band "?".
        /// </summary>
        public int Channel => Logic.Channel(FreqMhz);
        public string Band => Logic.Band(FreqMhz);
    }

    // 「ここの電波は」と記録した部屋。何回か歩いて集めた値の平均で見ます。
    public class Room
    {
        public string Name = "";
        public List<int> Samples = new List<int>();   // dBm。計測のたびに足して平均を出す
        public DateTime At;
        public string Ssid = "";
        public string Band = "";
    }

    public static class Logic
    {
        // ---- チャンネル・帯 ----

        public static int Channel(int f)
        {
            // Channel 14 is tested on its own because 2484 does not sit on the 5 MHz grid of
            // channels 1 to 13.
            if (f == 2484) return 14;
            if (f >= 2412 && f <= 2472) return (f - 2407) / 5;
            // The 6 GHz range is tested first, and 5955 MHz gives (5955 − 5950) / 5 = 1. The 2.4
            // GHz rule maps 2437 MHz to 6, and any frequency outside every range gives 0, which
            // Busy skips.
            if (f >= 5955 && f <= 7115) return (f - 5950) / 5;
            if (f >= 5150 && f <= 5895) return (f - 5000) / 5;
            return 0;
        }

        public static string Band(int f)
        {
            if (f >= 5925) return "6GHz";
            if (f >= 5000) return "5GHz";
            if (f >= 2400) return "2.4GHz";
            return "?";
        }

        // 5GHz のうち、気象レーダーなどを見つけると止まることがあるのは
        // W53（52〜64）と W56（100〜144）。W52（36〜48）はそれをしない。
        public static string W5(int ch)
        {
            if (ch >= 36 && ch <= 48) return "W52";
            if (ch >= 52 && ch <= 64) return "W53";
            if (ch >= 100 && ch <= 144) return "W56";
            return "";
        }

        // ---- 強さの目安 ----

        // 5 段階の棒と言葉。
        public static string Grade(int rssi)
        {
            if (rssi >= -50) return "とても強い";
            if (rssi >= -60) return "強い";
            if (rssi >= -67) return "ふつう";
            if (rssi >= -75) return "弱い";
            return "とても弱い";
        }

        public static int Bars(int rssi)
        {
            if (rssi >= -55) return 4;
            if (rssi >= -65) return 3;
            if (rssi >= -73) return 2;
            if (rssi >= -82) return 1;
            return 0;
        }

        public static string BarText(int rssi)
        {
            int n = Bars(rssi);
            return new string('■', n) + new string('□', 4 - n);
        }

        // Windows の品質（0 = -100dBm, 100 = -50dBm で 品質 2 ごとに 1 dB）
        public static int QualityToRssi(int q)
        {
            // Quality is clamped to 0–100, so the result stays within -100…-50 dBm. For example,
            // 60 gives 60 / 2 − 100 = -70, and integer division makes 61 give -70 as well.
            q = Math.Max(0, Math.Min(100, q));
            return q / 2 - 100;
        }

        // ---- チャンネルの混み具合 ----

        // この値が大きいほど重い。チャンネルが重なっていたら同じ電波の奪い合いです。
        public static double Weight(int rssi)
        {
            // RSSI is clamped to -95…-30 dBm, and every 20 dB is a factor of 10, scaled so that
            // -55 dBm weighs 1.0. So -75 gives 0.1, -95 gives 0.01, and anything stronger than -30
            // stops at about 17.8.
            return Math.Pow(10, (Math.Max(-95, Math.Min(-30, rssi)) + 95) / 20.0) / 100.0;
        }

        // 使われているチャンネルごとの混み具合。電波の幅で使うチャンネル数は変わるので
        // ずらして足し合わせます（2.4GHz は前後 4 チャンネル分を端から 0.2・0.4・0.6・0.8・1.0）。
        public static Dictionary<int, double> Busy(IEnumerable<Net> nets, string band, string mineBssid)
        {
            // Every channel of the band starts at 0, so an unused channel still has an entry that
            // Best can choose.
            var allChs = Channels(band);
            var busy = allChs.ToDictionary(c => c, c => 0.0);
            foreach (var n in nets)
            {
                if (n.Band != band || n.Channel == 0) continue;
                // 自分の電波は除く（自分の割り当てが減ることではない）
                if (string.Equals(n.Bssid, mineBssid, StringComparison.OrdinalIgnoreCase)) continue;
                var w = Weight(n.Rssi);
                foreach (var ch in allChs)
                {
                    int d = Math.Abs(ch - n.Channel);
                    // In 2.4 GHz a network of weight w adds w to its own channel and 0.8w, 0.6w,
                    // 0.4w and 0.2w to channels 1–4 away, whatever its Width. For example, a -55
                    // dBm network on 6 adds 1.0 to 6, 0.8 to 5 and 7, and nothing to 1 or 11.
                    if (band == "2.4GHz")
                    {
                        // 2.4 のチャンネルは番号差 5 で重ならない
                        if (d <= 4) busy[ch] += w * (1 - d * 0.2);
                    }
                    else if (Covers(n.Channel, n.Width, ch, band)) busy[ch] += w;
                }
            }
            return busy;
        }

        // 5GHz は 20MHz の番号が 4 刻み。40・80・160MHz 幅は使う数だけ同時に塞ぐ。
        public static bool Covers(int primary, int width, int ch, string band)
        {
            // span is the block size in channel numbers: 20 MHz gives 4 (the primary alone), 40
            // gives 8, 80 gives 16 and 160 gives 32. Widths below 20 count as 20.
            int span = Math.Max(1, Math.Max(20, width) / 20) * 4;
            if (span == 4) return ch == primary;
            int start = band == "6GHz" ? 1 : primary >= 149 ? 149 : primary >= 100 ? 100 : 36;
            // Blocks are aligned from the first channel of the primary's sub-band. For example,
            // primary 44 at 80 MHz gives span 16 and block 36, covering 36–48, while primary 60 at
            // 40 MHz gives block 60, covering 60 and 64.
            int block = start + (primary - start) / span * span;
            return ch >= block && ch < block + span;
        }

        // 調べるチャンネルの並び（6GHz は 1・5・9…93 の 24 個）
        public static int[] Channels(string band)
        {
            if (band == "2.4GHz") return Enumerable.Range(1, 13).ToArray();
            if (band == "6GHz") return Enumerable.Range(0, 24).Select(i => 1 + i * 4).ToArray();
            return new[] { 36, 40, 44, 48, 52, 56, 60, 64, 100, 104, 108, 112, 116, 120, 124, 128, 132, 136, 140, 144 };
        }

        // いちばん空いているチャンネル。2.4GHz は 1・6・11 のどれかにそろえる
        // （2.4GHz で 1・6・11 以外を使うと、すぐそばの Wi-Fi と重なり続けます）。
        public static int Best(Dictionary<int, double> busy, string band)
        {
            IEnumerable<int> cand = band == "2.4GHz" ? new[] { 1, 6, 11 } : (IEnumerable<int>)busy.Keys;
            // Scores are first bucketed into 0.05-wide steps, so near ties go to the later rules.
            // For example, 0.04 and 0.01 share step 0, so in 5 GHz W52 channel 36 at 0.04 beats
            // channel 52 at 0.01. With no candidates, FirstOrDefault gives 0.
            return cand.Where(busy.ContainsKey)
                .OrderBy(c => Math.Floor(busy[c] / 0.05))                                 // ほとんど差がないときは…
                .ThenBy(c => band == "5GHz" && W5(c) != "W52" ? 1 : 0)                     // 止まるおそれの少ない方、次に混み具合、最後は番号の若い方
                .ThenBy(c => busy[c])
                .ThenBy(c => c)
                .FirstOrDefault();
        }

        public static string BusyWord(double v)
        {
            if (v < 0.05) return "空いている";
            if (v < 0.3) return "少し混む";
            if (v < 1.0) return "混んでいる";
            return "とても混んでいる";
        }

        // ---- まとめ ----

        // 今の電波を見て返す一言。
        public static List<string> Advice(Net mine, List<Net> nets)
        {
            var list = new List<string>();
            if (mine == null) { list.Add("Wi-Fi につながっていません。"); return list; }

            // These thresholds equal Grade's two lowest steps, and at most one of the two signal
            // lines is added.
            if (mine.Rssi < -75)
                list.Add("電波がとても弱いです。ルーターに近づくか、間の壁・棚・水槽・電子レンジを避けると良くなります。中継器やメッシュ Wi-Fi も考えどきです。");
            else if (mine.Rssi < -67)
                list.Add("電波が弱めです。動画や会議でとぎれるなら、ルーターを家の真ん中・高い所に置くと良くなることが多いです。");

            var busy = Busy(nets, mine.Band, mine.Bssid);
            var best = Best(busy, mine.Band);
            // A change is suggested only when the current channel has a score, Best returned a
            // different nonzero channel, and the gap exceeds 0.2. For example, 1.1 against 0.3
            // gives a gap of 0.8, so the line is added.
            if (busy.ContainsKey(mine.Channel) && best != 0 && best != mine.Channel
               && busy[mine.Channel] - busy[best] > 0.2)
                list.Add($"今のチャンネル {mine.Channel} は{BusyWord(busy[mine.Channel])}。ルーターの設定でチャンネルを {best} にすると空いています（自動にしている場合は、ルーターを入れ直すと選び直すことがあります）。");

            // 2.4 しか使っていなくて 5GHz が見えているのに気づいた、ごく多い見落とし
            if (mine.Band == "2.4GHz" && nets.Any(n => n.Ssid == mine.Ssid && n.Band == "5GHz" && n.Rssi > -70))
                list.Add("同じ名前の 5GHz が届いています。5GHz の方が速く混みにくいので、つなぎ先を 5GHz にすると速くなることが多いです。");
            if (mine.Band == "5GHz" && (W5(mine.Channel) == "W53" || W5(mine.Channel) == "W56"))
                list.Add($"チャンネル {mine.Channel}（{W5(mine.Channel)}）は、気象レーダーなどを見つけると1分ほど止まることがあります。とぎれるときは W52（36〜48）にすると止まりません。");

            if (!list.Any()) list.Add("電波も混み具合も問題ありません。");
            return list;
        }

        // ---- 部屋（平均の記録） ----

        public static double Avg(List<int> s) => s.Count == 0 ? 0 : s.Average();
        /// <summary>
        /// Both helpers return 0 for an empty list. Samples -60, -70 and -65 give an average of -65
        /// and a spread of 10.
        /// </summary>
        public static int Spread(List<int> s) => s.Count == 0 ? 0 : s.Max() - s.Min();  // ゆれ幅

        // ---- 書き出し ----

        public static string Csv(IEnumerable<Net> nets, IEnumerable<Room> rooms, DateTime at)
        {
            var sb = new StringBuilder();
            // E quotes a field, doubles any inner quotes and turns null into an empty field.
            // BSSID, band and numbers are written unquoted.
            string E(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
            // Each line ends with CRLF, and the time uses the invariant culture so its form does
            // not follow system settings.
            sb.Append("記録した日時," + at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\r\n\r\n");
            sb.Append("名前,BSSID,強さ(dBm),強さ,帯,チャンネル,幅(MHz),規格,暗号,つないでいる\r\n");
            foreach (var n in nets)
                sb.Append(string.Join(",",
                    E(n.Ssid == "" ? "（名前なし）" : n.Ssid), n.Bssid, n.Rssi, Grade(n.Rssi),
                    n.Band, n.Channel, n.Width, E(n.Phy), E(n.Auth), n.Connected ? "○" : "") + "\r\n");
            // Rooms are listed once so that the count test and the loop see the same items. The
            // room block, with its own header after a blank line, appears only when at least one
            // room exists.
            var rl = rooms.ToList();
            if (rl.Count > 0)
            {
                // Averages go through Math.Round, which by default rounds halves to even, so -62.5
                // is written and graded as -62.
                sb.Append("\r\n部屋,平均(dBm),強さ,ゆれ(dB),回数,つなぎ先,帯,測った時刻\r\n");
                foreach (var r in rl)
                    sb.Append(string.Join(",",
                        E(r.Name), Math.Round(Avg(r.Samples)), Grade((int)Math.Round(Avg(r.Samples))), Spread(r.Samples),
                        r.Samples.Count, E(r.Ssid), r.Band, r.At.ToString("HH:mm", CultureInfo.InvariantCulture)) + "\r\n");
            }
            return sb.ToString();
        }

        // Windows の暗号の番号を人の言葉に
        public static string AuthName(int a, bool secured)
        {
            // Codes without a case fall back to a plain yes/no label from the secured flag, and
            // code 1 with secured set is labelled WEP.
            switch (a)
            {
                case 1: return secured ? "WEP（古い・危ない）" : "なし（暗号化なし）";  // open
                case 2: return "WEP（古い・危ない）";                                   // shared
                case 3: case 4: return "WPA";
                case 6: case 7: return "WPA2";
                case 8: case 9: return "WPA3";
                case 10: return "OWE";
                case 11: return "WPA3";
                default: return secured ? "あり" : "なし";
            }
        }

        public static string PhyName(int p)
        {
            switch (p) { case 4: return "11a"; case 5: return "11b"; case 6: return "11g";
                case 7: return "Wi-Fi 4（11n）"; case 8: return "Wi-Fi 5（11ac）";
                case 9: return "11ad"; case 10: return "Wi-Fi 6（11ax）"; case 11: return "Wi-Fi 7（11be）"; }
            return "";
        }

        // つないでいる電波を上に、あとは強さの順。
        public static List<Net> Sort(IEnumerable<Net> nets) =>
            nets.OrderByDescending(n => n.Connected).ThenByDescending(n => n.Rssi).ToList();
    }
}
