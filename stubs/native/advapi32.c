/* Stand-in for Windows' advapi32.dll registry change notification (loaded by Mono as
 * libadvapi32.so): RegOpenKeyEx, RegNotifyChangeKeyValue and RegCloseKey over Mono's own
 * registry folder ($MONO_REGISTRY_PATH, default /etc/mono/registry), watched with inotify.
 * The event handle it is given is a Mono wait handle; it is set through Mono's embedding
 * API (System.Threading.NativeEventCalls.SetEvent_internal). */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS        0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_LOCAL_MACHINE   ((int32_t)0x80000002)

typedef struct Key {
    char path[4096];
    pthread_t watcher;
    int watching;
    int inotifyFd;
    int cancel[2];
    intptr_t event;
} Key;

/* Sets a Mono wait handle from a thread that Mono does not know. */
static void set_mono_event(intptr_t handle)
{
    void *(*get_root_domain)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *(*thread_attach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    void (*thread_detach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    void *(*get_corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*get_method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (!get_root_domain || !thread_attach || !thread_detach || !get_corlib || !class_from_name
        || !get_method || !runtime_invoke)
        return;
    void *thread = thread_attach(get_root_domain());
    void *klass = class_from_name(get_corlib(), "System.Threading", "NativeEventCalls");
    void *method = klass ? get_method(klass, "SetEvent_internal", 1) : NULL;
    if (method) {
        void *args[1] = { &handle };
        runtime_invoke(method, NULL, args, NULL);
    }
    thread_detach(thread);
}

static void *watch_thread(void *arg)
{
    Key *key = arg;
    struct pollfd fds[2] = { { key->inotifyFd, POLLIN, 0 }, { key->cancel[0], POLLIN, 0 } };
    while (poll(fds, 2, -1) < 0)
        ;
    if (fds[0].revents & POLLIN)
        set_mono_event(key->event);
    return NULL;
}

static void stop_watch(Key *key)
{
    if (!key->watching)
        return;
    if (write(key->cancel[1], "x", 1) < 0)
        perror("advapi32 stand-in");
    pthread_join(key->watcher, NULL);
    close(key->cancel[0]);
    close(key->cancel[1]);
    close(key->inotifyFd);
    key->watching = 0;
}

int32_t RegOpenKeyEx(intptr_t hKey, const char *subKey, uint32_t options, int32_t samDesired, Key **result)
{
    (void)options;
    (void)samDesired;
    *result = NULL;
    if ((int32_t)hKey != HKEY_LOCAL_MACHINE)
        return ERROR_FILE_NOT_FOUND;
    const char *root = getenv("MONO_REGISTRY_PATH");
    Key *key = calloc(1, sizeof *key);
    int n = snprintf(key->path, sizeof key->path, "%s/LocalMachine/", root && *root ? root : "/etc/mono/registry");
    for (const char *c = subKey; *c && n + 1 < (int)sizeof key->path; c++)
        key->path[n++] = *c == '\\' ? '/' : (char)tolower((unsigned char)*c);
    key->path[n] = 0;
    struct stat st;
    if (stat(key->path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(key);
        return ERROR_FILE_NOT_FOUND;
    }
    *result = key;
    return ERROR_SUCCESS;
}

/* Asynchronous only: returns at once and sets hEvent on the first change of the key's folder. */
int32_t RegNotifyChangeKeyValue(Key *key, int32_t watchSubtree, int32_t filter, intptr_t hEvent, int32_t asynchronous)
{
    (void)watchSubtree;
    (void)filter;
    (void)asynchronous;
    if (!key)
        return ERROR_INVALID_HANDLE;
    stop_watch(key);
    key->inotifyFd = inotify_init1(IN_CLOEXEC);
    if (key->inotifyFd < 0)
        return ERROR_INVALID_HANDLE;
    if (inotify_add_watch(key->inotifyFd, key->path,
                          IN_CLOSE_WRITE | IN_MOVED_TO | IN_CREATE | IN_DELETE | IN_ATTRIB) < 0
        || pipe(key->cancel) != 0) {
        close(key->inotifyFd);
        return ERROR_FILE_NOT_FOUND;
    }
    key->event = hEvent;
    key->watching = 1;
    pthread_create(&key->watcher, NULL, watch_thread, key);
    return ERROR_SUCCESS;
}

int32_t RegCloseKey(Key *key)
{
    if (!key)
        return ERROR_INVALID_HANDLE;
    stop_watch(key);
    free(key);
    return ERROR_SUCCESS;
}
