/* Stand-in for Windows' wlanapi.dll: the seven WLAN API functions the program declares. Mono
 * binds [DllImport("wlanapi.dll")] to libwlanapi.so on LD_LIBRARY_PATH. The interfaces and the
 * access points they see are read from the data file named by WLANAPI_DATA, afresh on each call;
 * an unset variable or a missing file means no WLAN interface. Buffers use the Windows x64
 * layouts the program reads (WLAN_INTERFACE_INFO_LIST, WLAN_BSS_LIST) and are freed by
 * WlanFreeMemory. Opcode 1 (auto-connect, a 4-byte BOOL) is kept per interface in memory,
 * starting enabled.
 *
 * Data file lines ('#' starts a comment):
 *   interface <GUID> <description>
 *   ap <ssid>|<bssid aa:bb:cc:dd:ee:ff>|<PHY type number>|<link quality 0-100>|<frequency kHz>|<open|protected>
 * Each ap line belongs to the interface above it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_INTERFACES 8
#define MAX_APS 64

typedef struct { unsigned char guid[16]; char description[256]; } Interface;
typedef struct { int owner; char ssid[33]; unsigned char bssid[6]; uint32_t phy, quality, khz; int secure; } AccessPoint;

static Interface interfaces[MAX_INTERFACES];
static AccessPoint aps[MAX_APS];
static int interface_count, ap_count;
static unsigned char autoconf_guids[MAX_INTERFACES][16];
static int autoconf_values[MAX_INTERFACES], autoconf_count;

/* GUID text to the Windows in-memory layout (Data1..Data3 little-endian, Data4 as written). */
static int parse_guid(const char *text, unsigned char *out)
{
    unsigned int d1, d2, d3, b[8];
    if (*text == '{') text++;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    memcpy(out, &d1, 4);
    out[4] = d2 & 0xff; out[5] = d2 >> 8; out[6] = d3 & 0xff; out[7] = d3 >> 8;
    for (int i = 0; i < 8; i++) out[8 + i] = (unsigned char)b[i];
    return 1;
}

static void load(void)
{
    char line[512], guid[64];
    const char *path = getenv("WLANAPI_DATA");
    FILE *file = path && *path ? fopen(path, "r") : NULL;
    interface_count = ap_count = 0;
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        int offset = 0;
        if (sscanf(line, "interface %63s %n", guid, &offset) == 1 && interface_count < MAX_INTERFACES) {
            Interface *it = &interfaces[interface_count];
            if (!parse_guid(guid, it->guid)) continue;
            snprintf(it->description, sizeof it->description, "%s", offset ? line + offset : "");
            interface_count++;
        } else if (strncmp(line, "ap ", 3) == 0 && interface_count > 0 && ap_count < MAX_APS) {
            AccessPoint *ap = &aps[ap_count];
            char security[16];
            unsigned int m[6];
            if (sscanf(line + 3, "%32[^|]|%2x:%2x:%2x:%2x:%2x:%2x|%u|%u|%u|%15s", ap->ssid,
                       &m[0], &m[1], &m[2], &m[3], &m[4], &m[5], &ap->phy, &ap->quality, &ap->khz, security) != 11) continue;
            for (int i = 0; i < 6; i++) ap->bssid[i] = (unsigned char)m[i];
            ap->secure = strcmp(security, "protected") == 0;
            ap->owner = interface_count - 1;
            ap_count++;
        }
    }
    fclose(file);
}

static int find_interface(const unsigned char *guid)
{
    load();
    for (int i = 0; i < interface_count; i++)
        if (memcmp(interfaces[i].guid, guid, 16) == 0) return i;
    return -1;
}

static int *autoconf(const unsigned char *guid)
{
    for (int i = 0; i < autoconf_count; i++)
        if (memcmp(autoconf_guids[i], guid, 16) == 0) return &autoconf_values[i];
    if (autoconf_count == MAX_INTERFACES) return NULL;
    memcpy(autoconf_guids[autoconf_count], guid, 16);
    autoconf_values[autoconf_count] = 1;
    return &autoconf_values[autoconf_count++];
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle)
{
    (void)reserved;
    if (version < 1 || version > 2 || !negotiated || !handle) return 87;
    *negotiated = version;
    *handle = (void *)1;
    return 0;
}

uint32_t WlanCloseHandle(void *handle, void *reserved) { (void)reserved; return handle ? 0 : 6; }

void WlanFreeMemory(void *memory) { free(memory); }

uint32_t WlanEnumInterfaces(void *handle, void *reserved, void **list)
{
    (void)reserved;
    if (!handle || !list) return 87;
    load();
    unsigned char *buffer = calloc(1, 8 + (size_t)interface_count * 532);
    if (!buffer) return 8;
    memcpy(buffer, &interface_count, 4);
    for (int i = 0; i < interface_count; i++) {
        unsigned char *entry = buffer + 8 + i * 532;
        memcpy(entry, interfaces[i].guid, 16);
        /* The description as UTF-16LE; the data file keeps it to ASCII. */
        for (int c = 0; c < 255 && interfaces[i].description[c]; c++) entry[16 + c * 2] = (unsigned char)interfaces[i].description[c];
        entry[528] = 1; /* wlan_interface_state_connected */
    }
    *list = buffer;
    return 0;
}

uint32_t WlanGetNetworkBssList(void *handle, const unsigned char *guid, void *ssid, int type, int security, void *reserved, void **list)
{
    (void)ssid; (void)type; (void)security; (void)reserved;
    if (!handle || !guid || !list) return 87;
    int owner = find_interface(guid);
    if (owner < 0) return 1168;
    uint32_t count = 0;
    for (int i = 0; i < ap_count; i++) count += aps[i].owner == owner;
    uint32_t size = 8 + count * 360;
    unsigned char *buffer = calloc(1, size);
    if (!buffer) return 8;
    memcpy(buffer, &size, 4);
    memcpy(buffer + 4, &count, 4);
    unsigned char *entry = buffer + 8;
    for (int i = 0; i < ap_count; i++) {
        if (aps[i].owner != owner) continue;
        uint32_t length = (uint32_t)strlen(aps[i].ssid), infrastructure = 1;
        uint16_t capability = aps[i].secure ? 0x11 : 0x01;
        memcpy(entry, &length, 4);
        memcpy(entry + 4, aps[i].ssid, length);
        memcpy(entry + 40, aps[i].bssid, 6);
        memcpy(entry + 48, &infrastructure, 4);
        memcpy(entry + 52, &aps[i].phy, 4);
        memcpy(entry + 60, &aps[i].quality, 4);
        memcpy(entry + 88, &capability, 2);
        memcpy(entry + 92, &aps[i].khz, 4);
        entry += 360;
    }
    *list = buffer;
    return 0;
}

uint32_t WlanQueryInterface(void *handle, const unsigned char *guid, int opcode, void *reserved, uint32_t *size, void **data, int *type)
{
    (void)reserved;
    if (!handle || !guid || !size || !data) return 87;
    if (opcode != 1) return 50;
    if (find_interface(guid) < 0) return 1168;
    int *value = autoconf(guid), *copy = malloc(sizeof(int));
    if (!value || !copy) { free(copy); return 8; }
    *copy = *value;
    *size = sizeof(int);
    *data = copy;
    if (type) *type = 0;
    return 0;
}

uint32_t WlanSetInterface(void *handle, const unsigned char *guid, int opcode, uint32_t size, const int *data, void *reserved)
{
    (void)reserved;
    if (!handle || !guid || !data || size != sizeof(int)) return 87;
    if (opcode != 1) return 50;
    if (find_interface(guid) < 0) return 1168;
    int *value = autoconf(guid);
    if (!value) return 8;
    *value = *data != 0;
    return 0;
}
