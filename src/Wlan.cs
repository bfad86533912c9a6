/*
 * Reads Wi-Fi state through the native WLAN API, using one lazily opened handle that every call
 * shares until Close; each read works on the first wireless interface only. Read builds a
 * ScanResult in three passes. The first takes security labels by SSID from the available-network
 * list, the second reads the current connection, and the third reads the BSS list, whose entry for
 * the connected BSSID fills in Mine's signal, frequency and width. Native buffers are copied into
 * managed objects and freed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MibeBex
{
    // wlanapi.dll を直に呼びます。
    // 見えている Wi-Fi を Windows から読みます。

    public class ScanResult
    {
        public List<Net> Nets = new List<Net>();
        public string Adapter = "";     // Wi-Fi のカード名
        public int Error;               // 0 なら正常。NO_ADAPTER=無線なし、NO_SERVICE=Wi-Fi 基本サービスが止まっている
        public int RxMbps, TxMbps;      // つないでいる速さ（受信・送信。Mbps）
        public Net Mine;                // つないでいる電波
        public string Note = "";        // 取れないときの理由
    }

    public static class Wlan
    {
        public const int NO_ADAPTER = -1;
        public const int NO_SERVICE = 1062; // ERROR_SERVICE_NOT_ACTIVE — Wi-Fi 基本サービスが止まっている
        public const int ACCESS_DENIED = 5;

        public class WlanError : Exception { public int Code; public WlanError(int c) : base("wlan " + c) { Code = c; } }

        [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint ver, IntPtr r, out uint neg, out IntPtr h);
        [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(IntPtr h, IntPtr r);
        [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(IntPtr h, IntPtr r, out IntPtr list);
        [DllImport("wlanapi.dll")] static extern int WlanScan(IntPtr h, ref Guid g, IntPtr ssid, IntPtr ie, IntPtr r);
        [DllImport("wlanapi.dll")] static extern int WlanGetNetworkBssList(IntPtr h, ref Guid g, IntPtr ssid, int bssType, bool sec, IntPtr r, out IntPtr list);
        [DllImport("wlanapi.dll")] static extern int WlanGetAvailableNetworkList(IntPtr h, ref Guid g, uint flags, IntPtr r, out IntPtr list);
        [DllImport("wlanapi.dll")] static extern int WlanQueryInterface(IntPtr h, ref Guid g, int op, IntPtr r, out int size, out IntPtr data, out int type);
        [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(IntPtr p);

        static IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// The handle is opened on first use and cached in a static field. A failed open throws
        /// WlanError with the returned code, which Read turns into its Error value.
        /// </summary>
        static IntPtr H()
        {
            if (handle == IntPtr.Zero)
            {
                uint neg; IntPtr h;
                int r = WlanOpenHandle(2, IntPtr.Zero, out neg, out h);
                if (r != 0) throw new WlanError(r);
                handle = h;
            }
            return handle;
        }
        public static void Close()
        {
            // Clearing the field lets the next H call open a fresh handle.
            if (handle != IntPtr.Zero) { WlanCloseHandle(handle, IntPtr.Zero); handle = IntPtr.Zero; }
        }

        static List<Tuple<Guid, string>> Interfaces()
        {
            IntPtr list;
            int r = WlanEnumInterfaces(H(), IntPtr.Zero, out list);
            if (r != 0) throw new WlanError(r);
            var ifs = new List<Tuple<Guid, string>>();
            try
            {
                int n = Marshal.ReadInt32(list, 0);
                for (int i = 0; i < n; i++)
                {
                    // Entries follow an 8-byte header at a 532-byte stride, with the GUID at the
                    // start of each entry and the name string 16 bytes in.
                    IntPtr p = list + 8 + i * 532;              // WLAN_INTERFACE_INFO
                    var g = (Guid)Marshal.PtrToStructure(p, typeof(Guid));
                    ifs.Add(Tuple.Create(g, Marshal.PtrToStringUni(p + 16)));
                }
            }
            finally { WlanFreeMemory(list); }
            return ifs;
        }

        // 周りの Wi-Fi を見直すよう、すべての無線カードについて Windows に頼む。
        public static void Scan() { try { foreach (var it in Interfaces()) { var g = it.Item1; WlanScan(H(), ref g, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); } } catch (Exception) {} }

        static string Ssid(IntPtr p)
        {
            // The length is capped at 32 and the bytes are decoded as strict UTF-8. If that throws
            // on invalid bytes, Encoding.Default is used instead.
            int n = Math.Min(32, Marshal.ReadInt32(p));
            var b = new byte[n];
            Marshal.Copy(p + 4, b, 0, n);
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (Exception) { return Encoding.Default.GetString(b); }
        }
        static string Mac(IntPtr p)
        {
            var b = new byte[6];
            Marshal.Copy(p, b, 0, 6);
            // The six bytes become uppercase hex pairs joined by colons, and they are compared
            // case-insensitively below.
            return BitConverter.ToString(b).Replace("-", ":");
        }

        public static ScanResult Read()
        {
            var res = new ScanResult();
            List<Tuple<Guid, string>> ifs;
            // Each early return leaves Nets empty and sets only Error. A WlanError keeps its code,
            // a missing wlanapi.dll maps to NO_SERVICE, and no interface maps to NO_ADAPTER.
            try { ifs = Interfaces(); }
            catch (WlanError e) { res.Error = e.Code; return res; }
            catch (DllNotFoundException) { res.Error = NO_SERVICE; return res; }  // 無線 LAN AutoConfig が入っていない
            if (ifs.Count == 0) { res.Error = NO_ADAPTER; return res; }
            var g = ifs[0].Item1;
            res.Adapter = ifs[0].Item2;

            // 暗号は BSS の一覧には付いていないので、名前ごとの「利用できる電波」の一覧から引く
            // （同じ名前がいくつもあるときは先に見えた方）。
            var authBy = new Dictionary<string, string>();
            const int WLAN_AVAILABLE_NETWORK_SIZE = 628;
            IntPtr plist;
            // If this list cannot be read, networks keep an empty Auth.
            if (WlanGetAvailableNetworkList(H(), ref g, 0, IntPtr.Zero, out plist) == 0)
            {
                try
                {
                    int n = Marshal.ReadInt32(plist, 0);
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr e = plist + 8 + i * WLAN_AVAILABLE_NETWORK_SIZE;
                        string name = Ssid(e + 512);
                        bool secured = Marshal.ReadInt32(e, 608) != 0;
                        int a = Marshal.ReadInt32(e, 612);
                        if (!authBy.ContainsKey(name)) authBy[name] = Logic.AuthName(a, secured);
                    }
                }
                finally { WlanFreeMemory(plist); }
            }

            // 自分のつないでいる電波。見えていなくてもここに出ます（受け取れない遠さでも、つながってはいるので）
            string bssid = null;
            {
                IntPtr p; int sz, dt;
                // Mine is filled only when the state reads as connected. Its Rssi is first
                // estimated from quality and is replaced later if the BSS list holds the same
                // BSSID.
                if (WlanQueryInterface(H(), ref g, 7, IntPtr.Zero, out sz, out p, out dt) == 0) // current_connection
                {
                    try
                    {
                        if (Marshal.ReadInt32(p, 0) == 1) // connected
                        {
                            bssid = Mac(p + 560);    // wlanAssociationAttributes.dot11Bssid
                            // Rates are divided by 1000 and truncated to whole Mbps.
                            res.RxMbps = Marshal.ReadInt32(p, 580) / 1000;
                            res.TxMbps = Marshal.ReadInt32(p, 584) / 1000;
                            res.Mine = new Net
                            {
                                Ssid = Ssid(p + 520), Bssid = bssid, Quality = Marshal.ReadInt32(p, 576),
                                Phy = Logic.PhyName(Marshal.ReadInt32(p, 568)), Connected = true,
                                Rssi = Logic.QualityToRssi(Marshal.ReadInt32(p, 576)),
                                Auth = Logic.AuthName(Marshal.ReadInt32(p, 596), Marshal.ReadInt32(p, 588) != 0),
                            };
                        }
                    }
                    finally { WlanFreeMemory(p); }
                }
            }

            const int WLAN_BSS_ENTRY_SIZE = 360;         // WLAN_BSS_ENTRY の大きさ
            IntPtr list;
            int r = WlanGetNetworkBssList(H(), ref g, IntPtr.Zero, 3, false, IntPtr.Zero, out list);
            // A failure here returns what was already gathered, including Adapter and Mine, along
            // with the error code.
            if (r != 0) { res.Error = r; return res; }
            try
            {
                // The item count is read 4 bytes in, and entries start after the 8-byte header at
                // a 360-byte stride.
                int n = Marshal.ReadInt32(list, 4);
                for (int i = 0; i < n; i++)
                {
                    IntPtr p = list + 8 + i * WLAN_BSS_ENTRY_SIZE;
                    string name = Ssid(p);
                    var net = new Net
                    {
                        Ssid = name, Bssid = Mac(p + 40),
                        Phy = Logic.PhyName(Marshal.ReadInt32(p, 52)),
                        Rssi = Marshal.ReadInt32(p, 56), Quality = Marshal.ReadInt32(p, 60),
                        FreqMhz = Marshal.ReadInt32(p, 92) / 1000,
                    };
                    // ビーコンの情報（IE）から、電波の幅を決める
                    int off = Marshal.ReadInt32(p, 352), len = Marshal.ReadInt32(p, 356);
                    // IE bytes sit at an offset from the entry's start. A length of 0, or of 4096
                    // and above, is not read, which leaves Width at 20.
                    if (len > 0 && len < 4096)
                    {
                        var ie = new byte[len];
                        Marshal.Copy(p + off, ie, 0, len);
                        net.Width = Width(ie, net.FreqMhz);
                    }
                    string auth; if (authBy.TryGetValue(name, out auth)) net.Auth = auth;
                    // bssid is set only together with Mine, so Mine exists whenever this match
                    // succeeds. The connection's own Auth is kept unless it is empty.
                    if (bssid != null && string.Equals(net.Bssid, bssid, StringComparison.OrdinalIgnoreCase))
                    {
                        net.Connected = true;
                        res.Mine.Rssi = net.Rssi;       // こちらは今の強さ（上の値は品質から逆算したもの）
                        res.Mine.FreqMhz = net.FreqMhz; // 周波数と幅はつながりの情報に無いので、ここで引く
                        res.Mine.Width = net.Width;
                        if (res.Mine.Auth == "") res.Mine.Auth = net.Auth;
                    }
                    res.Nets.Add(net);
                }
            }
            finally { WlanFreeMemory(list); }
            return res;
        }

        // 今の電波の強さ（dBm）。取れないときは null。
        public static int? Rssi()
        {
            try
            {
                var ifs = Interfaces();
                // Every failure path, including an exception while opening the handle or listing
                // interfaces, gives null.
                if (ifs.Count == 0) return null;
                var g = ifs[0].Item1;
                IntPtr p; int sz, t;
                int r = WlanQueryInterface(H(), ref g, 0x10000102, IntPtr.Zero, out sz, out p, out t); // WLAN_INTF_OPCODE_RSSI
                if (r != 0) return null;
                try
                {
                    int v = Marshal.ReadInt32(p); // 負の数のはず。大きな正の数は見ない
                    // Only values strictly between -120 and 0 are returned.
                    return v < 0 && v > -120 ? (int?)v : null;
                }
                finally { WlanFreeMemory(p); }
            }
            catch (Exception) { return null; }
        }

        // ビーコンの情報（IE）から、使っている幅を決める。
        // 40MHz は HT の運用情報（61）、80MHz・160MHz は VHT の運用情報（192）で見ます。
        // 読み取れなかったときは 20MHz として扱います。
        public static int Width(byte[] ie, int freq)
        {
            int width = 20, i = 0;
            // The buffer is walked as id, length and body triples. An element whose body would run
            // past the end stops the walk, keeping the width found so far.
            while (i + 2 <= ie.Length)
            {
                int id = ie[i], len = ie[i + 1];
                if (i + 2 + len > ie.Length) break;
                int s = i + 2;
                // An HT operation element whose second body byte has either of its low two bits
                // set means 40 MHz.
                if (id == 61 && len >= 2 && (ie[s + 1] & 3) != 0) width = Math.Max(width, 40);
                // A VHT operation element with a first body byte of 1 or more means 80 MHz, or 160
                // MHz when the third byte is nonzero and differs from the second by exactly 8. For
                // example, 42 and 50 give 160, while 42 and 0 give 80, and Math.Max keeps the
                // widest.
                if (id == 192 && len >= 3 && ie[s] >= 1)          // VHT の運用情報
                    width = Math.Max(width, ie[s + 2] != 0 && Math.Abs(ie[s + 2] - ie[s + 1]) == 8 ? 160 : 80);
                i = s + len;
            }
            // 2.4GHz は 40MHz までとして扱う
            if (freq < 3000) return Math.Min(width, 40);
            return width;
        }
    }
}
