/*
 * Stand-in for the native update client dortelor_upgrade_klient, which cannot be had here.
 * Built by stubs/native.targets into libdortelor_upgrade_klient.so. It exports exactly what
 * ZalreTo's DORTELORUpgradeKlient declares and does the work for real: it asks the upgrade
 * server over HTTP, writes the versions.xml URL where UpgradeService reads it, and checks the
 * installer. Windows Installer is a host that is not rebuilt: the msiexec command is only logged.
 * State is process-wide; Init and Close are counted.
 */
#include <errno.h>
#include <netdb.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

enum {
    OK = 0, ERR_FILE_OPEN = 8013, ERR_BAD_ANSWER = 8017,
    ERR_ERROR_ANSWER = 8020, ERR_CONNECTION = 8021, ERR_BAD_PARAM = 8023,
    ERR_NO_CONFIG = 8028, ERR_DOWNLOAD_PATH = 8029, ERR_BAD_CONFIG = 8031, ERR_BAD_LOG_LEVEL = 8010
};
enum { LOG_DEBUG = 0, LOG_INFO = 1, LOG_ERROR = 2, LOG_OFF = 3 };

typedef struct { uint32_t major, minor, build, revision; } Version;

/* Field order and string kinds of ConfigSt: char* are ANSI, uint16_t* are UTF-16. */
typedef struct {
    const char *ClientApp, *DistroId, *Address;
    const uint16_t *AgentName, *ProgramPath, *DllPath, *DownloadPath, *LogFilename, *ExecuteFilename;
    const char *RelaxNGPath;
    Version Version;
    int Language, RunAsAdmin;
} ConfigSt;

static struct {
    int loaded, initCount, loggingCount, level;
    intptr_t logger;
    char *clientApp, *distroId, *address, *downloadPath;
    Version version;
    char *versionsUrl;
    char *log;
    size_t logLen;
} st = { .level = LOG_DEBUG };

static char *u16_to_utf8(const uint16_t *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

static char *copy_str(const char *s) { return s ? strdup(s) : NULL; }
static void replace(char **field, char *value) { free(*field); *field = value; }

/* Appends one line to the log when the level is on. Lines hold no braces: the log is handed to
   the host logger as a template. */
static void logline(int level, const char *fmt, ...)
{
    if (level < st.level) return;
    char line[2048];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    for (char *p = line; *p; p++) if (*p == '{' || *p == '}') *p = '(' + (*p == '}');
    size_t n = strlen(line);
    st.log = realloc(st.log, st.logLen + n + 2);
    memcpy(st.log + st.logLen, line, n);
    st.logLen += n;
    st.log[st.logLen++] = '\n';
    st.log[st.logLen] = 0;
}

int dortelor_upgrade_klient_InitializeLogging(intptr_t loggerHandle, int enable)
{
    st.logger = loggerHandle;
    st.loggingCount++;
    (void)enable;
    return 1;
}

int dortelor_upgrade_klient_UnInitializeLogging(void)
{
    if (st.loggingCount > 0 && --st.loggingCount == 0) st.logger = 0;
    return OK;
}

int dortelor_upgrade_klient_GetVersionString_C(char **version)
{
    *version = strdup("dortelor_upgrade_klient stand-in 1.0.0");
    return 1;
}

void dortelor_upgrade_klient_FreeString(char *str) { free(str); }

int ICAUPGR_SetLogLevel(int level)
{
    if (level < LOG_DEBUG || level > LOG_OFF) return ERR_BAD_LOG_LEVEL;
    st.level = level;
    return OK;
}

int ICAUPGR_LoadConfiguration_C(ConfigSt c)
{
    if (!c.Address || !*c.Address || !c.ClientApp || !*c.ClientApp) {
        logline(LOG_ERROR, "LoadConfiguration: the server address and client application are required");
        return ERR_BAD_CONFIG;
    }
    if (!c.DownloadPath || !*c.DownloadPath) {
        logline(LOG_ERROR, "LoadConfiguration: the download path is empty");
        return ERR_DOWNLOAD_PATH;
    }
    replace(&st.clientApp, copy_str(c.ClientApp));
    replace(&st.distroId, copy_str(c.DistroId ? c.DistroId : ""));
    replace(&st.address, copy_str(c.Address));
    replace(&st.downloadPath, u16_to_utf8(c.DownloadPath));
    replace(&st.versionsUrl, NULL);
    st.version = c.Version;
    st.loaded = 1;
    logline(LOG_DEBUG, "LoadConfiguration: app %s, distro %s, version %u.%u.%u.%u, server %s", st.clientApp,
            st.distroId, c.Version.major, c.Version.minor, c.Version.build, c.Version.revision, st.address);
    return OK;
}

int ICAUPGR_Init(int init)
{
    (void)init;
    if (!st.loaded) return ERR_NO_CONFIG;
    st.initCount++;
    return OK;
}

int ICAUPGR_Close(void)
{
    /* An instance finalized after a later one was created only takes back its own Init. */
    if (st.initCount > 0) st.initCount--;
    return OK;
}

/* Splits http://host[:port]/path?query and sends a GET; returns the body or NULL with *err set. */
static char *http_get(const char *url, int *err)
{
    char host[256], port[16] = "80";
    const char *p = strncmp(url, "http://", 7) == 0 ? url + 7 : NULL;
    if (!p) { *err = ERR_BAD_CONFIG; return NULL; }
    size_t hl = strcspn(p, ":/");
    if (hl == 0 || hl >= sizeof host) { *err = ERR_BAD_CONFIG; return NULL; }
    memcpy(host, p, hl);
    host[hl] = 0;
    p += hl;
    if (*p == ':') { size_t pl = strcspn(++p, "/"); snprintf(port, sizeof port, "%.*s", (int)pl, p); p += pl; }
    const char *path = *p ? p : "/";

    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai;
    if (getaddrinfo(host, port, &hints, &ai) != 0) { *err = ERR_CONNECTION; return NULL; }
    int fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
    struct timeval tv = { .tv_sec = 10 };
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    int connected = fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) == 0;
    freeaddrinfo(ai);
    if (!connected) { if (fd >= 0) close(fd); *err = ERR_CONNECTION; return NULL; }

    char req[4096];
    int rl = snprintf(req, sizeof req, "GET %s HTTP/1.0\r\nHost: %s\r\nConnection: close\r\n\r\n", path, host);
    if (send(fd, req, rl, 0) != rl) { close(fd); *err = ERR_CONNECTION; return NULL; }
    size_t cap = 4096, len = 0;
    char *buf = malloc(cap);
    ssize_t n;
    while ((n = recv(fd, buf + len, cap - len - 1, 0)) > 0) {
        len += n;
        if (cap - len < 2) buf = realloc(buf, cap *= 2);
    }
    close(fd);
    buf[len] = 0;
    int status = 0;
    char *body = strstr(buf, "\r\n\r\n");
    if (sscanf(buf, "HTTP/%*s %d", &status) != 1 || !body) { free(buf); *err = ERR_BAD_ANSWER; return NULL; }
    if (status != 200) { free(buf); *err = ERR_ERROR_ANSWER; return NULL; }
    char *out = strdup(body + 4);
    free(buf);
    return out;
}

static int newer(Version a, Version b)
{
    uint32_t x[] = { a.major, a.minor, a.build, a.revision }, y[] = { b.major, b.minor, b.build, b.revision };
    for (int i = 0; i < 4; i++) if (x[i] != y[i]) return x[i] > y[i];
    return 0;
}

int ICAUPGR_CheckUpdates_C(Version *serverVersion, int *needUpdate)
{
    *needUpdate = 0;
    if (!st.loaded) return ERR_NO_CONFIG;
    char url[4096];
    snprintf(url, sizeof url, "%s?app=%s&distro=%s&version=%u.%u.%u.%u", st.address, st.clientApp, st.distroId,
             st.version.major, st.version.minor, st.version.build, st.version.revision);
    logline(LOG_INFO, "CheckUpdates: GET %s", url);
    int err = OK;
    char *body = http_get(url, &err);
    if (!body) {
        logline(LOG_ERROR, "CheckUpdates: the server did not answer, result %d", err);
        return err;
    }
    Version v;
    char versionsUrl[2048];
    int ok = sscanf(body, "%u.%u.%u.%u %2047s", &v.major, &v.minor, &v.build, &v.revision, versionsUrl) == 5;
    free(body);
    if (!ok) {
        logline(LOG_ERROR, "CheckUpdates: the answer is not a version and a URL");
        return ERR_BAD_ANSWER;
    }
    *serverVersion = v;
    *needUpdate = newer(v, st.version);
    replace(&st.versionsUrl, strdup(versionsUrl));
    logline(LOG_INFO, "CheckUpdates: server has %u.%u.%u.%u, update %s", v.major, v.minor, v.build, v.revision,
            *needUpdate ? "needed" : "not needed");
    return OK;
}

int ICAUPGR_DownloadUpdates_C(void)
{
    if (!st.versionsUrl) {
        logline(LOG_ERROR, "DownloadUpdates: no check has found an update");
        return ERR_BAD_PARAM;
    }
    /* The same path string UpgradeService reads: DownloadPath + "update\._DORTELOR_UPGRADE_url". */
    char path[4096];
    snprintf(path, sizeof path, "%supdate\\._DORTELOR_UPGRADE_url", st.downloadPath);
    FILE *f = fopen(path, "w");
    if (!f) {
        logline(LOG_ERROR, "DownloadUpdates: cannot write %s: %s", path, strerror(errno));
        return ERR_DOWNLOAD_PATH;
    }
    fprintf(f, "%s\n", st.versionsUrl);
    fclose(f);
    logline(LOG_INFO, "DownloadUpdates: versions URL %s saved", st.versionsUrl);
    return OK;
}

int ICAUPGR_RunExternalInstallerUsingIM(int environment, const uint16_t *installerFile, const uint16_t *msiMethod,
                                        const uint16_t *msiParameters, int msiTimeout)
{
    if (environment < 0 || environment > 2) {
        logline(LOG_ERROR, "RunExternalInstaller: unknown environment %d", environment);
        return ERR_BAD_PARAM;
    }
    char *file = u16_to_utf8(installerFile), *method = u16_to_utf8(msiMethod), *params = u16_to_utf8(msiParameters);
    FILE *f = file ? fopen(file, "rb") : NULL;
    int res = f ? OK : ERR_FILE_OPEN;
    if (f) {
        fclose(f);
        logline(LOG_INFO, "RunExternalInstaller: msiexec %s \"%s\" %s, timeout %d s", method ? method : "", file,
                params ? params : "", msiTimeout);
    } else {
        logline(LOG_ERROR, "RunExternalInstaller: cannot open installer %s", file ? file : "(none)");
    }
    free(file);
    free(method);
    free(params);
    return res;
}

/* Hands out the whole log as UTF-16. forLogger tells that it goes to the host logger; the
   stand-in keeps the log either way. */
int ICAUPGR_GetLog_C(uint16_t **logBuffer, int forLogger)
{
    size_t n = st.logLen;
    uint16_t *out = malloc((n + 1) * sizeof *out), *o = out;
    const unsigned char *s = (const unsigned char *)(st.log ? st.log : "");
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 + (c >> 10); c = 0xDC00 + (c & 0x3FF); }
        *o++ = (uint16_t)c;
    }
    *o = 0;
    *logBuffer = out;
    (void)forLogger;
    return OK;
}

void ICAUPGR_FreeLogBuffer(uint16_t *logBuffer) { free(logBuffer); }
