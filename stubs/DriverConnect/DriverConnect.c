/*
 * Stand-in for the ZalvoTroDriver kernel firewall driver and its user-mode library
 * DriverConnect.dll, built off Windows as libDriverConnect.so (Mono's DllImport("DriverConnect.dll")
 * finds it beside the exe). It has only the entry points FirewallConnect calls.
 *
 * The device is the Service Control Manager stand-in's file ZalvoTroDriver.device in the folder
 * named by ZALVOTRO_SCM (default <temp>/zalvotro-scm). The configuration is ZalvoTro/ipbc.bin in
 * the working directory, as FirewallManager writes it. Nothing is really filtered: packet counts
 * are this machine's IP counters from /proc/net/snmp, and no packet is blocked.
 */
#define _POSIX_C_SOURCE 200809L /* clock_gettime, strtok_r */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Windows error codes (winerror.h values) for the failures. */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_READ_FAULT 30

#define MAX_ACTUATIONS 10
#define NOT_MET 0xFFFF

/* Mirrors the C# struct FirewallStatistics (sequential, natural alignment; 52 bytes). */
typedef struct {
    uint32_t InboundPackets;  /* 0 */
    uint32_t BlockedPackets;  /* 4 */
    int32_t ErrorCode;        /* 8 */
    uint32_t UpTime;          /* 12 */
    uint32_t OutboundPackets; /* 16 */
    uint8_t PtLoadFactor;     /* 20 */
    uint32_t PtSize;          /* 24 */
    uint32_t PtErrors;        /* 28 */
    uint16_t Actuations[MAX_ACTUATIONS]; /* 32 */
} FirewallStatistics;

_Static_assert(sizeof(FirewallStatistics) == 52, "layout of FirewallStatistics");

/* One rule of ipbc.bin. */
typedef struct {
    int32_t multisetId;
    uint8_t condition;
    uint16_t threshold;
    uint8_t pairCount;
    uint16_t ports[2 * 255];
    uint8_t protocol;
    uint8_t category;
} Rule;

typedef struct {
    int64_t version;
    uint8_t inboundCount;
    uint16_t inboundPorts[255];
    uint8_t ruleCount;
    Rule rules[255];
} Config;

static int connected;
static int filtering;
static time_t startTime; /* monotonic seconds */
static uint64_t startIn, startOut;
static Config config;

/* <temp> as Mono's Path.GetTempPath gives it: TMPDIR, TMP, TEMP, else /tmp. */
static const char *TempDir(void)
{
    const char *names[] = { "TMPDIR", "TMP", "TEMP" };
    for (int i = 0; i < 3; i++) {
        const char *v = getenv(names[i]);
        if (v)
            return v;
    }
    return "/tmp";
}

/* Whether the SCM stand-in's file says the device is Running (compared as ServiceController does:
   contents trimmed of white space). */
static int DeviceRunning(void)
{
    char path[4096];
    const char *scm = getenv("ZALVOTRO_SCM");
    if (scm)
        snprintf(path, sizeof path, "%s/ZalvoTroDriver.device", scm);
    else
        snprintf(path, sizeof path, "%s/zalvotro-scm/ZalvoTroDriver.device", TempDir());

    FILE *f = fopen(path, "rb");
    if (!f)
        return 0;
    char buf[64];
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;

    char *s = buf;
    if (n >= 3 && memcmp(s, "\xEF\xBB\xBF", 3) == 0) /* File.ReadAllText drops a UTF-8 BOM */
        s += 3;
    while (*s == ' ' || (*s >= '\t' && *s <= '\r'))
        s++;
    size_t len = strlen(s);
    while (len > 0 && (s[len - 1] == ' ' || (s[len - 1] >= '\t' && s[len - 1] <= '\r')))
        len--;
    return len == 7 && memcmp(s, "Running", 7) == 0;
}

static time_t Now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec;
}

/* Reads Ip: InReceives and OutRequests from /proc/net/snmp; 0 on success. */
static int ReadIpCounters(uint64_t *in, uint64_t *out)
{
    FILE *f = fopen("/proc/net/snmp", "r");
    if (!f)
        return -1;

    char header[2048], values[2048];
    int found = 0;
    while (fgets(header, sizeof header, f)) {
        if (strncmp(header, "Ip:", 3) == 0) {
            found = fgets(values, sizeof values, f) != NULL && strncmp(values, "Ip:", 3) == 0;
            break;
        }
    }
    fclose(f);
    if (!found)
        return -1;

    /* The first Ip: line names the columns, the second holds the values. */
    int gotIn = 0, gotOut = 0;
    char *hs, *vs;
    char *h = strtok_r(header + 3, " \n", &hs);
    char *v = strtok_r(values + 3, " \n", &vs);
    while (h && v) {
        if (strcmp(h, "InReceives") == 0) {
            *in = strtoull(v, NULL, 10);
            gotIn = 1;
        } else if (strcmp(h, "OutRequests") == 0) {
            *out = strtoull(v, NULL, 10);
            gotOut = 1;
        }
        h = strtok_r(NULL, " \n", &hs);
        v = strtok_r(NULL, " \n", &vs);
    }
    return gotIn && gotOut ? 0 : -1;
}

/* Little-endian readers over the file body; each fails once the data runs out. */
typedef struct {
    const uint8_t *p;
    size_t left;
} Reader;

static int Take(Reader *r, void *dst, size_t n)
{
    if (r->left < n)
        return 0;
    uint64_t v = 0;
    for (size_t i = 0; i < n; i++)
        v |= (uint64_t)r->p[i] << (8 * i);
    switch (n) {
    case 1: *(uint8_t *)dst = (uint8_t)v; break;
    case 2: *(uint16_t *)dst = (uint16_t)v; break;
    case 4: *(uint32_t *)dst = (uint32_t)v; break;
    case 8: *(uint64_t *)dst = v; break;
    }
    r->p += n;
    r->left -= n;
    return 1;
}

/* Parses ipbc.bin into cfg: header "IBC", version 2, checksum over the bytes from offset 8 on,
   then the body exactly as FirewallManager.ProcessConfig writes it. 0 on success. */
static int ParseConfig(const uint8_t *data, size_t size, Config *cfg)
{
    if (size < 8 || memcmp(data, "IBC", 3) != 0 || data[3] != 2)
        return -1;

    uint32_t stored = data[4] | (uint32_t)data[5] << 8 | (uint32_t)data[6] << 16 | (uint32_t)data[7] << 24;
    uint32_t crc = 0;
    for (size_t i = 8; i < size; i++)
        crc ^= (uint32_t)data[i] << (8 * (i % 4));
    if (crc != stored)
        return -1;

    Reader r = { data + 8, size - 8 };
    if (!Take(&r, &cfg->version, 8) || !Take(&r, &cfg->inboundCount, 1))
        return -1;
    for (int i = 0; i < cfg->inboundCount; i++)
        if (!Take(&r, &cfg->inboundPorts[i], 2))
            return -1;
    if (!Take(&r, &cfg->ruleCount, 1))
        return -1;
    for (int i = 0; i < cfg->ruleCount; i++) {
        Rule *rule = &cfg->rules[i];
        if (!Take(&r, &rule->multisetId, 4) || !Take(&r, &rule->condition, 1) || !Take(&r, &rule->threshold, 2)
            || !Take(&r, &rule->pairCount, 1))
            return -1;
        for (int j = 0; j < 2 * rule->pairCount; j++)
            if (!Take(&r, &rule->ports[j], 2))
                return -1;
        if (!Take(&r, &rule->protocol, 1) || !Take(&r, &rule->category, 1))
            return -1;
    }
    return r.left == 0 ? 0 : -1;
}

/* Opens the connection to the device; 0, or ERROR_FILE_NOT_FOUND when the device is not running. */
uint64_t DriverConnect(void)
{
    if (!DeviceRunning())
        return ERROR_FILE_NOT_FOUND;
    connected = 1;
    return 0;
}

/* Closes the connection, which also ends filtering; 1 on success, 0 when not connected. */
int32_t DriverDisconnect(void)
{
    if (!connected)
        return 0;
    connected = 0;
    filtering = 0;
    return 1;
}

/* Starts filtering and the counters; *failedStep is 1 when not connected, 2 when the counters
   cannot be read. */
uint64_t Start(int32_t *failedStep)
{
    *failedStep = 0;
    if (!connected) {
        *failedStep = 1;
        return ERROR_INVALID_HANDLE;
    }
    if (ReadIpCounters(&startIn, &startOut) != 0) {
        *failedStep = 2;
        return ERROR_READ_FAULT;
    }
    startTime = Now();
    filtering = 1;
    return 0;
}

/* Stops filtering; *failedStep is 1 when not connected. */
uint64_t Stop(int32_t *failedStep)
{
    *failedStep = 0;
    if (!connected) {
        *failedStep = 1;
        return ERROR_INVALID_HANDLE;
    }
    filtering = 0;
    return 0;
}

/* Loads ZalvoTro/ipbc.bin; a missing or bad file leaves the loaded rules as they were.
   The key is not needed: ipbc.bin is written unkeyed. */
uint64_t RequestConfigUpdate(uint8_t key)
{
    (void)key;
    if (!connected)
        return ERROR_INVALID_HANDLE;

    FILE *f = fopen("ZalvoTro/ipbc.bin", "rb");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    /* The largest valid file (18 bytes of header and counts, 255 ports, 255 rules of 10 + 4*255
       bytes) and one more, so that a longer file fails as bad. */
    static uint8_t data[18 + 2 * 255 + 255 * (10 + 4 * 255) + 1];
    size_t size = fread(data, 1, sizeof data, f);
    fclose(f);

    static Config loaded;
    if (ParseConfig(data, size, &loaded) != 0)
        return ERROR_INVALID_DATA;
    config = loaded;
    return 0;
}

/* Fills the statistics since Start; one actuation slot per loaded rule (0, as nothing is blocked),
   NOT_MET past the rule count. */
uint32_t GetStats(FirewallStatistics *stats)
{
    memset(stats, 0, sizeof *stats);
    if (!connected)
        return ERROR_INVALID_HANDLE;

    if (filtering) {
        uint64_t in, out;
        if (ReadIpCounters(&in, &out) != 0)
            return ERROR_READ_FAULT;
        stats->InboundPackets = (uint32_t)(in - startIn);
        stats->OutboundPackets = (uint32_t)(out - startOut);
        stats->UpTime = (uint32_t)(Now() - startTime);
    }
    for (int i = 0; i < MAX_ACTUATIONS; i++)
        stats->Actuations[i] = i < config.ruleCount ? 0 : NOT_MET;
    return 0;
}
