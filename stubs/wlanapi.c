// Windows の wlanapi.dll の代役（stand-in）。無線カードも Windows も無いマシンで、
// Mono の上の src/Wlan.cs が呼ぶ 8 つの関数だけを出します。
// 周りの電波は、環境変数 WLAN_STUB が指すテキストから毎回読み直します（書式は stubs/home.txt の頭）。
// 返す中身は Windows の構造体と同じ位置に置きます（Wlan.cs が読むオフセット）。
// gcc -shared -fPIC -o stubs/libwlanapi.so stubs/wlanapi.c
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXN 64
#define NOT_CONNECTED 5023   // ERROR_INVALID_STATE — つながっていない

typedef struct
{
    char ssid[33];
    int len, dbm, mhz, width, phy, auth, sec;
    uint8_t mac[6];
} Bss;

static Bss nets[MAXN];
static int count, mine, rx, tx, openErr, listErr, noAdapter;

static void put32(uint8_t *p, int off, int v) { memcpy(p + off, &v, 4); }

// 名前は行の残り（空白も含む。空なら名前なし）
static int parse(const char *s, Bss *b)
{
    char sec[8]; int n = 0; unsigned m[6];
    if (sscanf(s, " %x:%x:%x:%x:%x:%x %d %d %d %d %d %7s %n", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5],
               &b->dbm, &b->mhz, &b->width, &b->phy, &b->auth, sec, &n) < 12 || n == 0) return 0;
    for (int i = 0; i < 6; i++) b->mac[i] = (uint8_t)m[i];
    b->sec = strcmp(sec, "on") == 0;
    b->len = (int)strlen(s + n);
    if (b->len > 32) b->len = 32;
    memcpy(b->ssid, s + n, b->len);
    return 1;
}

// WLAN_STUB のファイルを読み直す。無い・読めないときは無線カードなし
static void load(void)
{
    count = 0; mine = -1; openErr = listErr = 0; noAdapter = 1;
    const char *path = getenv("WLAN_STUB");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return;
    noAdapter = 0;
    char line[512];
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        int n = 0;
        if (line[0] == '#') continue;
        if (strncmp(line, "no-adapter", 10) == 0) noAdapter = 1;
        else if (sscanf(line, "open-error %d", &openErr) == 1) {}
        else if (sscanf(line, "list-error %d", &listErr) == 1) {}
        else if (count < MAXN && strncmp(line, "bss ", 4) == 0) count += parse(line + 4, &nets[count]);
        else if (count < MAXN && sscanf(line, "connected %d %d %n", &rx, &tx, &n) == 2 && n > 0 && parse(line + n, &nets[count]))
            mine = count++;
    }
    fclose(f);
}

static int quality(int dbm) { int q = (dbm + 100) * 2; return q < 0 ? 0 : q > 100 ? 100 : q; }

static int channel(int f)
{
    if (f == 2484) return 14;
    if (f < 3000) return (f - 2407) / 5;
    return f >= 5955 ? (f - 5950) / 5 : (f - 5000) / 5;
}

// ビーコンと同じく、幅を HT の運用情報（61）と VHT の運用情報（192）で書く。返すのは長さ
static int ies(const Bss *b, uint8_t *p)
{
    int ch = channel(b->mhz), n = 0;
    int start = b->mhz < 3000 || b->mhz >= 5955 ? 1 : ch >= 149 ? 149 : ch >= 100 ? 100 : 36;
    uint8_t off = 0;
    if (b->width >= 40) off = b->mhz < 3000 ? (ch <= 7 ? 1 : 3) : ((ch - start) / 4 % 2 == 0 ? 1 : 3);
    p[n++] = 61; p[n++] = 22; memset(p + n, 0, 22); p[n] = (uint8_t)ch; p[n + 1] = off | (off ? 4 : 0); n += 22;
    if (b->width >= 80 && b->mhz > 5000)
    {
        int c80 = start + (ch - start) / 16 * 16 + 6, c160 = start + (ch - start) / 32 * 32 + 14;
        p[n++] = 192; p[n++] = 5;
        p[n++] = 1; p[n++] = (uint8_t)c80; p[n++] = (uint8_t)(b->width >= 160 ? c160 : 0); p[n++] = 0xFF; p[n++] = 0xFF;
    }
    return n;
}

int WlanOpenHandle(uint32_t ver, void *r, uint32_t *neg, void **h)
{
    load();
    if (openErr) return openErr;
    *neg = 2; *h = (void *)1;
    return 0;
}

int WlanCloseHandle(void *h, void *r) { return 0; }
int WlanScan(void *h, void *g, void *ssid, void *ie, void *r) { return 0; }
void WlanFreeMemory(void *p) { free(p); }

// WLAN_INTERFACE_INFO_LIST: 数、その後 8 から 532 バイトずつ（GUID と UTF-16 の説明）
int WlanEnumInterfaces(void *h, void *r, uint8_t **list)
{
    load();
    uint8_t *p = calloc(1, 8 + 532);
    if (!noAdapter)
    {
        const char *d = "Wi-Fi stand-in";
        put32(p, 0, 1);
        for (int i = 0; i < 16; i++) p[8 + i] = (uint8_t)(0x10 + i);
        for (int i = 0; d[i]; i++) p[8 + 16 + i * 2] = (uint8_t)d[i];
    }
    *list = p;
    return 0;
}

// WLAN_BSS_LIST: 全体の大きさ、数、その後 8 から 360 バイトずつ。IE は各項目の後ろに置く
int WlanGetNetworkBssList(void *h, void *g, void *ssid, int type, int sec, void *r, uint8_t **list)
{
    load();
    if (listErr) return listErr;
    int size = 8 + count * (360 + 64);
    uint8_t *p = calloc(1, size), *ie = p + 8 + count * 360;
    put32(p, 0, size); put32(p, 4, count);
    for (int i = 0; i < count; i++, ie += 64)
    {
        uint8_t *e = p + 8 + i * 360;
        put32(e, 0, nets[i].len); memcpy(e + 4, nets[i].ssid, nets[i].len);
        memcpy(e + 40, nets[i].mac, 6);
        put32(e, 52, nets[i].phy); put32(e, 56, nets[i].dbm); put32(e, 60, quality(nets[i].dbm));
        put32(e, 92, nets[i].mhz * 1000);
        put32(e, 356, ies(&nets[i], ie)); put32(e, 352, (int)(ie - e));
    }
    *list = p;
    return 0;
}

// WLAN_AVAILABLE_NETWORK_LIST: 数、その後 8 から 628 バイトずつ（名前 512・暗号 608・認証 612）
int WlanGetAvailableNetworkList(void *h, void *g, uint32_t flags, void *r, uint8_t **list)
{
    load();
    uint8_t *p = calloc(1, 8 + count * 628);
    put32(p, 0, count);
    for (int i = 0; i < count; i++)
    {
        uint8_t *e = p + 8 + i * 628;
        put32(e, 512, nets[i].len); memcpy(e + 516, nets[i].ssid, nets[i].len);
        put32(e, 608, nets[i].sec); put32(e, 612, nets[i].auth);
    }
    *list = p;
    return 0;
}

// 7: 今のつながり（WLAN_CONNECTION_ATTRIBUTES）、0x10000102: 今の強さ（dBm）
int WlanQueryInterface(void *h, void *g, int op, void *r, int *size, uint8_t **data, int *type)
{
    load();
    if (mine < 0) return NOT_CONNECTED;
    Bss *b = &nets[mine];
    *type = 0;
    if (op == 0x10000102)
    {
        *size = 4; *data = calloc(1, 4); put32(*data, 0, b->dbm);
        return 0;
    }
    if (op != 7) return 50;   // ERROR_NOT_SUPPORTED
    uint8_t *p = calloc(1, 608);
    put32(p, 0, 1);
    put32(p, 520, b->len); memcpy(p + 524, b->ssid, b->len);
    memcpy(p + 560, b->mac, 6);
    put32(p, 568, b->phy); put32(p, 576, quality(b->dbm));
    put32(p, 580, rx * 1000); put32(p, 584, tx * 1000);
    put32(p, 588, b->sec); put32(p, 596, b->auth);
    *size = 608; *data = p;
    return 0;
}
