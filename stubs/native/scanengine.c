/* Stand-in for the AlmeZo ScanMail scan engine, a native COM server that implements
 * hookE12IComInvoke2 (a whole engine is not rebuilt). It reads the message through the
 * agent's callback (the MailMsg interfaces of hookE12InteropContext) and:
 *  - on hook type 0, groups the resolved recipients by the domain of their address and
 *    returns that as its policy matching result ("index,index<TAB>domain<TAB>rule;...");
 *  - on its own thread, flags the EICAR test string (drop session, 550 5.7.1) or lets the
 *    message pass (command status 0), then calls AsyncCompletion.
 * Each scan is noted in a scan log (hook type, policy rules given, white-list flag,
 * verdict) that ScanEngineScanLog hands to whoever hosts the engine. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include "com.h"

static const GUID IID_hookE12IComInvoke2 =
    { 0xE98CF6D4, 0x9E5E, 0x408E, { 0x83, 0x7C, 0x30, 0xD6, 0xB1, 0x04, 0x60, 0x46 } };
static const GUID IID_IMailMsgProperties =
    { 0xAB95FB40, 0xA34F, 0x11D1, { 0xAA, 0x8A, 0x00, 0xAA, 0x00, 0x6B, 0xC8, 0x0B } };
static const GUID IID_IMailMsgPropertyManagement =
    { 0xA2F196C0, 0xA351, 0x11D1, { 0xAA, 0x8A, 0x00, 0xAA, 0x00, 0x6B, 0xC8, 0x0B } };
static const GUID IID_ISmtpInCommandContext =
    { 0x5F15C533, 0xE90E, 0x11D1, { 0x88, 0x52, 0x00, 0xC0, 0x4F, 0xA3, 0x5B, 0x86 } };
static GUID CLSID_ContentFilterProperties =
    { 0x7DCC70E8, 0xF06A, 0x42ED, { 0x89, 0xEE, 0xDC, 0xD2, 0xFB, 0xAD, 0x95, 0xA4 } };

/* Offsets in the content filter property range (_ContentFilterProperties). */
enum { CF_RESOLVED_RECIPIENT_SET = 2, CF_POLICY_MATCHING_RESULT = 3, CF_POLICY_RULES = 4,
       CF_GLOBAL_POLICY_MATCHING_RESULT = 15, CF_COUNT = 100 };

static const char EICAR[] = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

typedef HRESULT (*QueryInterfaceFn)(void *, const GUID *, void **);
typedef uint32_t (*RefFn)(void *);
typedef HRESULT (*AllocPropIDRangeFn)(void *, GUID *, uint32_t, uint32_t *);
typedef HRESULT (*GetStringWFn)(void *, uint32_t, uint32_t, void *);
typedef HRESULT (*PutStringWFn)(void *, uint32_t, const uint16_t *);
typedef HRESULT (*GetContentSizeFn)(void *, uint32_t *, void *);
typedef HRESULT (*ReadContentFn)(void *, uint32_t, uint32_t, uint32_t *, void *, void *);
typedef HRESULT (*SetStringFn)(void *, const char *, uint32_t);
typedef HRESULT (*SetDWORDFn)(void *, uint32_t);
typedef HRESULT (*CallFn)(void *);

static void release(void *obj) { if (obj) ((RefFn)VTBL_SLOT(obj, 2))(obj); }
static void addref(void *obj) { ((RefFn)VTBL_SLOT(obj, 1))(obj); }

typedef struct Engine { void **vtbl; volatile int refs; } Engine;

typedef struct Scan {
    Engine *engine;
    void *callback, *props, *command;
    uint32_t start;
    char policy[1024];
    int whiteList;
    int64_t hookType;
} Scan;

/* ---- scan log ---- */
static pthread_mutex_t s_logLock = PTHREAD_MUTEX_INITIALIZER;
static char s_log[65536];

static void log_scan(const Scan *scan, const char *verdict)
{
    char line[1200];
    snprintf(line, sizeof line, "hook=%lld policy=%s whitelist=%d verdict=%s\n",
             (long long)scan->hookType, scan->policy, scan->whiteList, verdict);
    pthread_mutex_lock(&s_logLock);
    if (strlen(s_log) + strlen(line) >= sizeof s_log)
        s_log[0] = 0;
    strcat(s_log, line);
    pthread_mutex_unlock(&s_logLock);
}

/* Copies the scan log (NUL-terminated) to buf and empties it; returns its length. */
int ScanEngineScanLog(char *buf, int size)
{
    pthread_mutex_lock(&s_logLock);
    int len = (int)strlen(s_log);
    if (len >= size)
        len = size - 1;
    memcpy(buf, s_log, len);
    buf[len] = 0;
    s_log[0] = 0;
    pthread_mutex_unlock(&s_logLock);
    return len;
}

/* ---- strings: the callback's LPWStr is UTF-16; this engine keeps ASCII/UTF-8 ---- */
static int get_string(void *props, uint32_t id, char *out, size_t size)
{
    int32_t len = 0;
    out[0] = 0;
    if (!SUCCEEDED(((GetStringWFn)VTBL_SLOT(props, 9))(props, id, 0, &len)) || len <= 0)
        return 0;
    uint16_t *wide = calloc(len, sizeof(uint16_t));
    HRESULT hr = ((GetStringWFn)VTBL_SLOT(props, 9))(props, id, (uint32_t)len, wide);
    size_t n = 0;
    for (int i = 0; SUCCEEDED(hr) && i < len && wide[i] && n + 1 < size; i++)
        out[n++] = wide[i] < 128 ? (char)wide[i] : '?';
    out[n] = 0;
    free(wide);
    return SUCCEEDED(hr);
}

static HRESULT put_string(void *props, uint32_t id, const char *value)
{
    size_t len = strlen(value);
    uint16_t *wide = calloc(len + 1, sizeof(uint16_t));
    for (size_t i = 0; i < len; i++)
        wide[i] = (unsigned char)value[i];
    HRESULT hr = ((PutStringWFn)VTBL_SLOT(props, 8))(props, id, wide);
    free(wide);
    return hr;
}

/* "address,type,index;..." -> "index,index<TAB>domain<TAB>default;..." grouped by domain. */
static void group_by_domain(const char *resolved, char *result, size_t size)
{
    char domains[64][256];
    char indexes[64][512];
    int count = 0;
    char *copy = strdup(resolved), *save = NULL;
    for (char *entry = strtok_r(copy, ";", &save); entry; entry = strtok_r(NULL, ";", &save)) {
        char *type = strchr(entry, ','), *index = type ? strchr(type + 1, ',') : NULL;
        char *at = strchr(entry, '@');
        if (!index || !at || at > type)
            continue;
        *type = 0;
        char domain[256];
        snprintf(domain, sizeof domain, "%s", at + 1);
        for (char *c = domain; *c; c++)
            if (*c >= 'A' && *c <= 'Z') *c += 'a' - 'A';
        int g = 0;
        while (g < count && strcmp(domains[g], domain) != 0)
            g++;
        if (g == count) {
            if (count == 64) continue;
            strcpy(domains[count], domain);
            indexes[count++][0] = 0;
        }
        size_t used = strlen(indexes[g]);
        snprintf(indexes[g] + used, sizeof indexes[g] - used, "%s%s", used ? "," : "", index + 1);
    }
    free(copy);
    result[0] = 0;
    for (int g = 0; g < count; g++) {
        size_t used = strlen(result);
        snprintf(result + used, size - used, "%s%s\t%s\tdefault", g ? ";" : "", indexes[g], domains[g]);
    }
}

static void *scan_thread(void *arg)
{
    Scan *scan = arg;
    uint32_t size = 0, read = 0;
    int found = 0;
    if (SUCCEEDED(((GetContentSizeFn)VTBL_SLOT(scan->props, 14))(scan->props, &size, NULL))) {
        char *content = malloc(size + 1);
        if (SUCCEEDED(((ReadContentFn)VTBL_SLOT(scan->props, 15))(scan->props, 0, size, &read, content, NULL)))
            found = memmem(content, read, EICAR, sizeof EICAR - 1) != NULL;
        free(content);
    }
    void *cmd = scan->command;
    if (found) {
        static const char response[] = "Message rejected: the EICAR test file (Eicar_test_file) was found";
        ((SetDWORDFn)VTBL_SLOT(cmd, 18))(cmd, 0x10000);  /* SetCommandStatus: drop session */
        ((SetDWORDFn)VTBL_SLOT(cmd, 19))(cmd, 550);      /* SetSmtpStatusCode */
        ((SetStringFn)VTBL_SLOT(cmd, 16))(cmd, "5.7.1", 5);  /* SetNativeResponse */
        ((SetStringFn)VTBL_SLOT(cmd, 14))(cmd, response, sizeof response - 1);  /* SetResponse */
    } else {
        ((SetDWORDFn)VTBL_SLOT(cmd, 18))(cmd, 0);
    }
    log_scan(scan, found ? "EICAR" : "clean");
    ((CallFn)VTBL_SLOT(scan->callback, 3))(scan->callback);  /* AsyncCompletion */
    release(scan->command);
    release(scan->props);
    release(scan->callback);
    release(scan->engine);
    free(scan);
    return NULL;
}

static HRESULT engine_ComAsyncInvokeEx(Engine *self, void *callback, int64_t hookType)
{
    QueryInterfaceFn qi = (QueryInterfaceFn)VTBL_SLOT(callback, 0);
    Scan *scan = calloc(1, sizeof *scan);
    void *management = NULL;
    if (!SUCCEEDED(qi(callback, &IID_IMailMsgProperties, &scan->props))
        || !SUCCEEDED(qi(callback, &IID_IMailMsgPropertyManagement, &management))
        || !SUCCEEDED(qi(callback, &IID_ISmtpInCommandContext, &scan->command))
        || !SUCCEEDED(((AllocPropIDRangeFn)VTBL_SLOT(management, 3))(management,
                          &CLSID_ContentFilterProperties, CF_COUNT, &scan->start))) {
        release(management);
        release(scan->command);
        release(scan->props);
        free(scan);
        return E_NOINTERFACE;
    }
    release(management);

    char *resolved = malloc(16384), *result = malloc(16384);
    if (hookType == 0 && get_string(scan->props, scan->start + CF_RESOLVED_RECIPIENT_SET, resolved, 16384)
        && resolved[0]) {
        group_by_domain(resolved, result, 16384);
        put_string(scan->props, scan->start + CF_POLICY_MATCHING_RESULT, result);
    }
    free(resolved);
    free(result);
    scan->hookType = hookType;
    get_string(scan->props, scan->start + CF_POLICY_RULES, scan->policy, sizeof scan->policy);
    char flag[8];
    scan->whiteList = get_string(scan->props, scan->start + CF_GLOBAL_POLICY_MATCHING_RESULT, flag, sizeof flag);

    addref(callback);
    addref(self);
    scan->callback = callback;
    scan->engine = self;
    pthread_t thread;
    if (pthread_create(&thread, NULL, scan_thread, scan) != 0) {
        scan_thread(scan);
        return S_OK;
    }
    pthread_detach(thread);
    return S_OK;
}

static HRESULT engine_QueryInterface(Engine *self, const GUID *riid, void **out)
{
    if (guid_equal(riid, &IID_IUnknown) || guid_equal(riid, &IID_hookE12IComInvoke2)) {
        __sync_add_and_fetch(&self->refs, 1);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t engine_AddRef(Engine *self)
{
    return __sync_add_and_fetch(&self->refs, 1);
}

static uint32_t engine_Release(Engine *self)
{
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0)
        free(self);
    return refs;
}

static void *s_engineVtbl[] = {
    (void *)engine_QueryInterface, (void *)engine_AddRef, (void *)engine_Release,
    (void *)engine_ComAsyncInvokeEx,
};

void *ScanEngineCreate(const GUID *riid)
{
    Engine *engine = calloc(1, sizeof *engine);
    void *out = NULL;
    engine->vtbl = s_engineVtbl;
    engine->refs = 1;
    engine_QueryInterface(engine, riid, &out);
    engine_Release(engine);
    return out;
}
