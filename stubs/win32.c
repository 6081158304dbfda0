/*
 * Stand-in for the Windows API (kernel32.dll, user32.dll, setupapi.dll, hid.dll) on Linux; not
 * the real Windows API. Only the functions that GlobalCommon.Win32Rap.W32Function and the
 * Calibrator declare are here, each doing for its caller what Windows does:
 *   - profile (INI) files are really read and written;
 *   - injected input, posted messages, HID feature reports and system cursor changes are appended
 *     to the journal file named by $TP_JOURNAL (one line each);
 *   - the device interfaces are the virtual HID mouse and the USB touch panels of usbdriver.c;
 *   - the monitors are the X display's ($DISPLAY), or the layout in $TP_MONITORS.
 * Errors are handed to Mono through errno, which Mono reads for Marshal.GetLastWin32Error.
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#include "stub.h"

/* ---------------------------------------------------------------------------------------------
 * Lock, handles, journal
 */

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

void stub_lock(void) { pthread_mutex_lock(&mu); }
void stub_unlock(void) { pthread_mutex_unlock(&mu); }

#define MAX_HANDLES 1024
static struct hobj handles[MAX_HANDLES];
static uintptr_t next_handle = 0x1000;

uintptr_t stub_handle_new(int type, int arg, void *ptr)
{
    int i;

    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].value == 0) {
            next_handle += 4;
            handles[i].value = next_handle;
            handles[i].type = type;
            handles[i].arg = arg;
            handles[i].arg2 = 0;
            handles[i].ptr = ptr;
            return next_handle;
        }
    return 0;
}

struct hobj *stub_handle_get(HANDLE h, int type)
{
    uintptr_t v = (uintptr_t)h;
    int i;

    if (v == 0 || h == INVALID_HANDLE_VALUE)
        return NULL;
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].value == v)
            return (type == 0 || handles[i].type == type) ? &handles[i] : NULL;
    return NULL;
}

void stub_handle_free(struct hobj *o)
{
    free(o->ptr);
    memset(o, 0, sizeof *o);
}

void stub_journal(const char *fmt, ...)
{
    const char *path = getenv("TP_JOURNAL");
    char line[512];
    va_list ap;
    int n, fd, saved = errno;

    if (!path || !*path)
        return;
    va_start(ap, fmt);
    n = vsnprintf(line, sizeof line - 1, fmt, ap);
    va_end(ap);
    if (n < 0)
        return;
    if (n > (int)sizeof line - 2)
        n = sizeof line - 2;
    line[n++] = '\n';
    fd = open(path, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0666);
    if (fd >= 0) {
        if (write(fd, line, n) != n)
            fprintf(stderr, "libwin32stub: journal %s: short write\n", path);
        close(fd);
    }
    errno = saved;
}

/* The return value of a SetLastError=true function: errno carries the Win32 error. */
static int fail(int err)
{
    errno = err;
    return FALSE;
}

static int win_error_of_errno(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: case EISDIR: return ERROR_ACCESS_DENIED;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_GEN_FAILURE;
    }
}

/* ---------------------------------------------------------------------------------------------
 * kernel32: profile (INI) files
 *
 * Lines: "[section]", "key=value", ";comment", blank. Names match case-insensitively with blanks
 * around them ignored; values are trimmed and lose one pair of enclosing quotes. Lines before the
 * first section belong to none. Sizes count bytes (Mono passes UTF-8).
 */

enum { L_OTHER, L_SECTION, L_KEY, L_COMMENT };

struct iline {
    size_t off, len, full;      /* start, length without EOL, length with EOL */
    int kind;
    const char *name, *val;     /* val NULL: key line without '=' */
    size_t nlen, vlen;
};

struct ini {
    char *buf;
    size_t size;
    struct iline *lines;
    int n;
};

static int is_blank(char c) { return c == ' ' || c == '\t' || c == '\r'; }

static void trim(const char **s, size_t *n)
{
    while (*n && is_blank(**s)) { (*s)++; (*n)--; }
    while (*n && is_blank((*s)[*n - 1])) (*n)--;
}

static void ini_parse(struct ini *f)
{
    size_t off = 0;
    int cap = 0;

    f->lines = NULL;
    f->n = 0;
    while (off < f->size) {
        const char *p = f->buf + off, *nl = memchr(p, '\n', f->size - off), *eq;
        size_t len = nl ? (size_t)(nl - p) : f->size - off, n = len;
        struct iline *l;

        if (f->n == cap) {
            cap = cap ? cap * 2 : 64;
            f->lines = realloc(f->lines, cap * sizeof *f->lines);
        }
        l = &f->lines[f->n++];
        memset(l, 0, sizeof *l);
        l->off = off;
        l->len = len;
        l->full = nl ? len + 1 : len;
        off += l->full;

        if (l->off == 0 && n >= 3 && memcmp(p, "\xEF\xBB\xBF", 3) == 0) {      /* UTF-8 BOM */
            p += 3;
            n -= 3;
        }
        trim(&p, &n);
        if (n == 0) {
            l->kind = L_OTHER;
        } else if (*p == '[') {
            const char *e = memchr(p, ']', n);
            l->kind = L_SECTION;
            l->name = p + 1;
            l->nlen = e ? (size_t)(e - p - 1) : n - 1;
            trim(&l->name, &l->nlen);
        } else if (*p == ';') {
            l->kind = L_COMMENT;
        } else {
            l->kind = L_KEY;
            eq = memchr(p, '=', n);
            l->name = p;
            l->nlen = eq ? (size_t)(eq - p) : n;
            trim(&l->name, &l->nlen);
            if (eq) {
                l->val = eq + 1;
                l->vlen = n - (eq + 1 - p);
                trim(&l->val, &l->vlen);
            }
        }
    }
}

/* Reads the whole file under a shared (read) or the held exclusive lock of fd. */
static int ini_read_fd(int fd, struct ini *f)
{
    struct stat st;
    size_t got = 0;

    memset(f, 0, sizeof *f);
    if (fstat(fd, &st) < 0)
        return -1;
    f->buf = malloc(st.st_size + 1);
    if (!f->buf)
        return -1;
    while (got < (size_t)st.st_size) {
        ssize_t r = pread(fd, f->buf + got, st.st_size - got, got);
        if (r <= 0)
            break;
        got += r;
    }
    f->size = got;
    f->buf[got] = 0;
    ini_parse(f);
    return 0;
}

static void ini_free(struct ini *f)
{
    free(f->buf);
    free(f->lines);
}

static int name_eq(const char *a, size_t an, const char *b)
{
    size_t bn = strlen(b);

    trim(&b, &bn);
    return an == bn && strncasecmp(a, b, an) == 0;
}

/* Index of the first "[section]" line, or -1; *end gets the index after its last line. */
static int ini_find_section(const struct ini *f, const char *sec, int *end)
{
    int i, j;

    for (i = 0; i < f->n; i++)
        if (f->lines[i].kind == L_SECTION && name_eq(f->lines[i].name, f->lines[i].nlen, sec)) {
            for (j = i + 1; j < f->n && f->lines[j].kind != L_SECTION; j++)
                ;
            *end = j;
            return i;
        }
    return -1;
}

static int ini_find_key(const struct ini *f, int from, int end, const char *key)
{
    int i;

    for (i = from; i < end; i++)
        if (f->lines[i].kind == L_KEY && name_eq(f->lines[i].name, f->lines[i].nlen, key))
            return i;
    return -1;
}

static DWORD copy_string(char *out, DWORD size, const char *s, size_t n)
{
    if (n >= size)
        n = size - 1;
    memcpy(out, s, n);
    out[n] = 0;
    return (DWORD)n;
}

/* Copies a list of NUL-terminated names plus a final NUL; truncated like Windows (size - 2). */
static DWORD copy_list(char *out, DWORD size, const char *list, size_t n)
{
    if (size < 2) {
        out[0] = 0;
        return 0;
    }
    if (n + 1 <= size) {
        memcpy(out, list, n);
        out[n] = 0;
        if (n == 0)
            out[1] = 0;
        return (DWORD)n;
    }
    memcpy(out, list, size - 2);
    out[size - 2] = 0;
    out[size - 1] = 0;
    return size - 2;
}

static DWORD profile_get(const char *sec, const char *key, const char *def, char *out, DWORD size,
                         const char *file)
{
    struct ini f;
    int fd, i, end, have = 0;
    DWORD ret;

    if (!out || size == 0)
        return 0;
    memset(&f, 0, sizeof f);
    fd = file ? open(file, O_RDONLY | O_CLOEXEC) : -1;
    if (fd >= 0) {
        flock(fd, LOCK_SH);
        have = ini_read_fd(fd, &f) == 0;
        close(fd);
    }

    if (!sec || !key) {         /* listing: section names, or the key names of a section */
        char *list = malloc((have ? f.size : 0) + 2);
        size_t n = 0;
        int from = 0;

        end = 0;
        if (!list) {
            ini_free(&f);
            return 0;
        }
        if (have && !sec) {
            end = f.n;
        } else if (have) {
            from = ini_find_section(&f, sec, &end) + 1;
            if (from == 0)
                end = 0;
        }
        for (i = from; i < end; i++) {
            const struct iline *l = &f.lines[i];
            if (l->kind == (sec ? L_KEY : L_SECTION) && l->nlen) {
                memcpy(list + n, l->name, l->nlen);
                n += l->nlen;
                list[n++] = 0;
            }
        }
        ret = copy_list(out, size, list, n);
        free(list);
    } else {
        int s = have ? ini_find_section(&f, sec, &end) : -1;
        int k = s < 0 ? -1 : ini_find_key(&f, s + 1, end, key);

        if (k >= 0) {
            const char *v = f.lines[k].val ? f.lines[k].val : "";
            size_t n = f.lines[k].val ? f.lines[k].vlen : 0;
            if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) {
                v++;
                n -= 2;
            }
            ret = copy_string(out, size, v, n);
        } else {
            const char *d = def ? def : "";
            size_t n = strlen(d);
            while (n && is_blank(d[n - 1]))
                n--;
            ret = copy_string(out, size, d, n);
        }
    }
    if (have)
        ini_free(&f);
    return ret;
}

EXPORT DWORD GetPrivateProfileString(const char *sec, const char *key, const char *def, char *out,
                                     DWORD size, const char *file)
{
    return profile_get(sec, key, def, out, size, file);
}

EXPORT DWORD GetPrivateProfileStringA(const char *sec, const char *key, const char *def, char *out,
                                      DWORD size, const char *file)
{
    return profile_get(sec, key, def, out, size, file);
}

/* Replaces bytes [off, off + len) of f->buf with ins; returns the new buffer (size in *n). */
static char *splice(const struct ini *f, size_t off, size_t len, const char *ins, size_t *n)
{
    size_t il = strlen(ins);
    char *b = malloc(f->size - len + il + 1);

    if (!b)
        return NULL;
    memcpy(b, f->buf, off);
    memcpy(b + off, ins, il);
    memcpy(b + off + il, f->buf + off + len, f->size - off - len);
    *n = f->size - len + il;
    return b;
}

EXPORT BOOL WritePrivateProfileString(const char *sec, const char *key, const char *val,
                                      const char *file)
{
    struct ini f;
    const char *eol = "\n", *nl;
    char *nb = NULL, *ins = NULL;
    size_t nn = 0, sl, kl;
    int fd, s, k, end, err = 0;

    if (!file || !*file || !sec)
        return fail(ERROR_INVALID_PARAMETER);
    fd = open(file, O_RDWR | O_CLOEXEC | (key && val ? O_CREAT : 0), 0666);
    if (fd < 0) {
        if (errno == ENOENT && !(key && val)) {     /* nothing to delete */
            errno = 0;
            return TRUE;
        }
        return fail(win_error_of_errno(errno));
    }
    flock(fd, LOCK_EX);
    if (ini_read_fd(fd, &f) < 0) {
        close(fd);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    nl = memchr(f.buf, '\n', f.size);
    if (nl && nl > f.buf && nl[-1] == '\r')
        eol = "\r\n";
    while (is_blank(*sec)) sec++;
    sl = strlen(sec);
    while (sl && is_blank(sec[sl - 1])) sl--;
    if (key) {
        while (is_blank(*key)) key++;
        kl = strlen(key);
        while (kl && is_blank(key[kl - 1])) kl--;
    } else {
        kl = 0;
    }
    s = ini_find_section(&f, sec, &end);
    k = (s >= 0 && key) ? ini_find_key(&f, s + 1, end, key) : -1;

    if (!key) {                                 /* delete the section */
        if (s >= 0) {
            size_t from = f.lines[s].off;
            size_t to = end < f.n ? f.lines[end].off : f.size;
            nb = splice(&f, from, to - from, "", &nn);
        }
    } else if (!val) {                          /* delete the key */
        if (k >= 0)
            nb = splice(&f, f.lines[k].off, f.lines[k].full, "", &nn);
    } else if (k >= 0) {                        /* replace the value, keeping the key's spelling */
        const struct iline *l = &f.lines[k];
        size_t at = l->name - f.buf, e = l->off + l->len;
        if (e > at && f.buf[e - 1] == '\r')         /* the line's EOL stays as it is */
            e--;
        ins = malloc(l->nlen + strlen(val) + 2);
        if (ins) {
            sprintf(ins, "%.*s=%s", (int)l->nlen, l->name, val);
            nb = splice(&f, at, e - at, ins, &nn);
        }
    } else if (s >= 0) {                        /* new key after the section's last entry */
        int last = s, i;
        size_t at;
        for (i = s + 1; i < end; i++)
            if (f.lines[i].kind != L_OTHER)
                last = i;
        at = f.lines[last].off + f.lines[last].full;
        ins = malloc(kl + strlen(val) + 8);
        if (ins) {
            sprintf(ins, "%s%.*s=%s%s", f.lines[last].full == f.lines[last].len ? eol : "",
                    (int)kl, key, val, eol);
            nb = splice(&f, at, 0, ins, &nn);
        }
    } else {                                    /* new section at the end */
        ins = malloc(sl + kl + strlen(val) + 16);
        if (ins) {
            sprintf(ins, "%s[%.*s]%s%.*s=%s%s",
                    f.size && f.buf[f.size - 1] != '\n' ? eol : "",
                    (int)sl, sec, eol, (int)kl, key, val, eol);
            nb = splice(&f, f.size, 0, ins, &nn);
        }
    }

    if ((ins || (key && val)) && !nb)
        err = ERROR_NOT_ENOUGH_MEMORY;
    if (nb) {
        size_t done = 0;
        while (done < nn) {
            ssize_t w = pwrite(fd, nb + done, nn - done, done);
            if (w <= 0) {
                err = win_error_of_errno(errno);
                break;
            }
            done += w;
        }
        if (!err && ftruncate(fd, nn) < 0)
            err = win_error_of_errno(errno);
    }
    free(ins);
    free(nb);
    ini_free(&f);
    close(fd);
    if (err)
        return fail(err);
    errno = 0;
    return TRUE;
}

/* ---------------------------------------------------------------------------------------------
 * kernel32: sessions
 */

/*
 * Mono on Linux reports System.Diagnostics.Process.SessionId as 0 for every process (checked
 * with Mono 6.8 against processes of other Unix sessions), so the console session that has the
 * desktop user's processes (ServiceFunc's logon watch looks for "explorer" there) is 0.
 */
EXPORT DWORD WTSGetActiveConsoleSessionId(void)
{
    return 0;
}

/* ---------------------------------------------------------------------------------------------
 * setupapi / hid: device interfaces, and the virtual HID mouse
 */

static const GUID HID_GUID = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char HID_PATH[] = "\\\\?\\hid#vhidmini#0#{4d1e55b2-f16f-11cf-88cb-001111000030}";

#define DIGCF_ALLCLASSES 0x04
#define SPINT_ACTIVE 1
#define HID_FEATURE_REPORT_ID 2         /* the virtual mouse's one feature report */
#define HID_FEATURE_REPORT_SIZE 10      /* HIDMINI_CONTROL_INFO */

struct devinfo_set {
    int n;
    GUID cls[1 + USB_MAX_PANELS];
    char path[1 + USB_MAX_PANELS][DEVPATH_MAX];
};

/* SP_DEVICE_INTERFACE_DATA, 32 bytes on x64 */
struct sp_device_interface_data {
    DWORD cbSize;
    GUID InterfaceClassGuid;
    DWORD Flags;
    uintptr_t Reserved;
};

/* SP_DEVICE_INTERFACE_DETAIL_DATA_A: its sizeof (8 on x64) is the cbSize callers must set */
struct sp_device_interface_detail_data_a {
    DWORD cbSize;
    char DevicePath[1];
};

static int guid_eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof *a) == 0; }

EXPORT void HidD_GetHidGuid(GUID *g)
{
    if (g)
        *g = HID_GUID;
}

EXPORT HANDLE SetupDiGetClassDevs(const GUID *cls, const char *enumerator, void *hwnd, DWORD flags)
{
    struct devinfo_set *set;
    char usb[USB_MAX_PANELS][DEVPATH_MAX];
    int i, n, all = (flags & DIGCF_ALLCLASSES) != 0;
    uintptr_t h;

    (void)enumerator;
    (void)hwnd;
    if (!cls && !all) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    set = calloc(1, sizeof *set);
    if (!set) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE_VALUE;
    }
    stub_lock();
    if (all || guid_eq(cls, &HID_GUID)) {
        set->cls[set->n] = HID_GUID;
        strcpy(set->path[set->n++], HID_PATH);
    }
    if (all || guid_eq(cls, &TPD_INTERFACE_GUID)) {
        n = usb_panel_paths(usb, USB_MAX_PANELS);
        for (i = 0; i < n; i++) {
            set->cls[set->n] = TPD_INTERFACE_GUID;
            strcpy(set->path[set->n++], usb[i]);
        }
    }
    h = stub_handle_new(H_DEVINFO, 0, set);
    stub_unlock();
    if (!h) {
        free(set);
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return (HANDLE)h;
}

/* Locks the handle table and returns the device-info set, or unlocks and returns NULL. */
static struct devinfo_set *lock_set(HANDLE hset)
{
    struct hobj *o;

    stub_lock();
    o = stub_handle_get(hset, H_DEVINFO);
    if (!o)
        stub_unlock();
    return o ? o->ptr : NULL;
}

EXPORT BOOL SetupDiEnumDeviceInterfaces(HANDLE hset, void *devinfo, const GUID *ifguid, int index,
                                        struct sp_device_interface_data *data)
{
    struct devinfo_set *set;
    int i, k = 0;

    (void)devinfo;
    if (!ifguid || !data || index < 0)
        return fail(ERROR_INVALID_PARAMETER);
    if (data->cbSize != sizeof *data)
        return fail(ERROR_INVALID_USER_BUFFER);
    set = lock_set(hset);
    if (!set)
        return fail(ERROR_INVALID_HANDLE);
    for (i = 0; i < set->n; i++)
        if (guid_eq(&set->cls[i], ifguid) && k++ == index) {
            data->InterfaceClassGuid = set->cls[i];
            data->Flags = SPINT_ACTIVE;
            data->Reserved = i + 1;
            stub_unlock();
            errno = 0;
            return TRUE;
        }
    stub_unlock();
    return fail(ERROR_NO_MORE_ITEMS);
}

/* The ANSI form (CharSet.Auto is ANSI under Mono on Linux; Marshal.PtrToStringAuto reads UTF-8). */
EXPORT BOOL SetupDiGetDeviceInterfaceDetail(HANDLE hset, const struct sp_device_interface_data *data,
                                            struct sp_device_interface_detail_data_a *detail,
                                            int size, int *required, void *devinfo)
{
    struct devinfo_set *set;
    size_t need;
    int i;

    (void)devinfo;
    set = lock_set(hset);
    if (!set)
        return fail(ERROR_INVALID_HANDLE);
    i = data ? (int)data->Reserved - 1 : -1;
    if (!data || data->cbSize != sizeof *data || i < 0 || i >= set->n) {
        stub_unlock();
        return fail(ERROR_INVALID_PARAMETER);
    }
    need = offsetof(struct sp_device_interface_detail_data_a, DevicePath) + strlen(set->path[i]) + 1;
    if (required)
        *required = (int)need;
    if (!detail) {
        stub_unlock();
        return fail(size ? ERROR_INVALID_USER_BUFFER : ERROR_INSUFFICIENT_BUFFER);
    }
    if (detail->cbSize != sizeof *detail) {
        stub_unlock();
        return fail(ERROR_INVALID_USER_BUFFER);
    }
    if (size < 0 || (size_t)size < need) {
        stub_unlock();
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    strcpy(detail->DevicePath, set->path[i]);
    stub_unlock();
    errno = 0;
    return TRUE;
}

EXPORT BOOL SetupDiDestroyDeviceInfoList(HANDLE hset)
{
    struct hobj *o;

    stub_lock();
    o = stub_handle_get(hset, H_DEVINFO);
    if (o)
        stub_handle_free(o);
    stub_unlock();
    if (!o)
        return fail(ERROR_INVALID_HANDLE);
    errno = 0;
    return TRUE;
}

#define CREATE_NEW 1
#define OPEN_ALWAYS 4
#define TRUNCATE_EXISTING 5

/* hTemplate is declared uint by the C# caller; it is ignored when opening a device. */
EXPORT HANDLE CreateFile(const char *name, DWORD access, DWORD share, void *sa, DWORD disposition,
                         DWORD flags, DWORD hTemplate)
{
    uintptr_t h = 0;
    int panel, type;

    (void)access; (void)share; (void)sa; (void)flags; (void)hTemplate;
    if (!name || disposition < CREATE_NEW || disposition > TRUNCATE_EXISTING) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    stub_lock();
    panel = strcasecmp(name, HID_PATH) == 0 ? -1 : usb_panel_find(name);
    type = panel >= 0 ? H_PANEL : strcasecmp(name, HID_PATH) == 0 ? H_HID : 0;
    if (type && disposition != CREATE_NEW)
        h = stub_handle_new(type, panel, NULL);
    stub_unlock();
    if (!h) {
        errno = !type ? ERROR_FILE_NOT_FOUND : disposition == CREATE_NEW ? ERROR_FILE_EXISTS
                                                                         : ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return (HANDLE)h;
}

EXPORT BOOL CloseHandle(HANDLE h)
{
    struct hobj *o;

    stub_lock();
    o = stub_handle_get(h, 0);
    if (o && (o->type == H_HID || o->type == H_PANEL))
        stub_handle_free(o);
    else
        o = NULL;
    stub_unlock();
    if (!o)
        return fail(ERROR_INVALID_HANDLE);
    errno = 0;
    return TRUE;
}

/* HIDMINI_CONTROL_INFO: report id, control code, then Button, X, Y, dummy (u16 each). */
EXPORT BOOLEAN HidD_SetFeature(HANDLE h, const uint8_t *report, DWORD length)
{
    struct hobj *o;
    uint16_t v[3];

    stub_lock();
    o = stub_handle_get(h, H_HID);
    stub_unlock();
    if (!o)
        return (BOOLEAN)fail(ERROR_INVALID_HANDLE);
    if (!report || length != HID_FEATURE_REPORT_SIZE || report[0] != HID_FEATURE_REPORT_ID)
        return (BOOLEAN)fail(ERROR_INVALID_PARAMETER);
    memcpy(v, report + 2, sizeof v);
    stub_journal("HidD_SetFeature report=%u code=%u button=%u x=%u y=%u",
                 report[0], report[1], v[0], v[1], v[2]);
    errno = 0;
    return TRUE;
}

/* ---------------------------------------------------------------------------------------------
 * user32: input and messages
 */

/* INPUT on x64: DWORD type, 4 pad, MOUSEINPUT (the union's largest member) */
struct input {
    DWORD type;
    struct {
        int32_t dx, dy;
        DWORD mouseData, dwFlags, time;
        uintptr_t dwExtraInfo;
    } mi;
};
_Static_assert(sizeof(struct input) == 40, "INPUT");

EXPORT unsigned int SendInput(int n, const struct input *in, int cbSize)
{
    int i;

    if (n < 0 || cbSize != (int)sizeof *in || (n && !in)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    for (i = 0; i < n; i++)
        if (in[i].type > 2) {           /* INPUT_MOUSE, INPUT_KEYBOARD, INPUT_HARDWARE */
            errno = ERROR_INVALID_PARAMETER;
            return i;
        } else {
            stub_journal("SendInput type=%u dx=%d dy=%d flags=0x%x data=%d", in[i].type,
                         in[i].mi.dx, in[i].mi.dy, in[i].mi.dwFlags, (int32_t)in[i].mi.mouseData);
        }
    errno = 0;
    return n;
}

EXPORT BOOL PostMessage(void *hwnd, DWORD msg, uintptr_t wParam, uintptr_t lParam)
{
    if (!hwnd)
        return fail(ERROR_INVALID_WINDOW_HANDLE);
    stub_journal("PostMessage hwnd=0x%lx msg=0x%x wParam=0x%lx lParam=0x%lx",
                 (unsigned long)(uintptr_t)hwnd, msg, (unsigned long)wParam, (unsigned long)lParam);
    errno = 0;
    return TRUE;
}

/* ---------------------------------------------------------------------------------------------
 * user32: cursors
 *
 * A cursor handle stands for an image: each system cursor id has its own image until
 * SetSystemCursor gives it the image of another cursor; CreateIconIndirect makes a new image.
 * LoadCursor(NULL, id) returns the shared handle of system cursor id, which shows the image that
 * id has now; CopyIcon makes an own handle of the same image.
 */

static const DWORD cursor_ids[] = {
    32512, 32513, 32514, 32515, 32516,                              /* NORMAL IBEAM WAIT CROSS UP */
    32640, 32641, 32642, 32643, 32644, 32645, 32646, 32647, 32648,  /* SIZE ICON SIZE* ICOCUR NO */
    32649, 32650, 32651,                                            /* HAND APPSTARTING HELP */
};
#define NCURSORS (sizeof cursor_ids / sizeof cursor_ids[0])
static int sys_image[NCURSORS];         /* image each system cursor shows; 0 = its own */
static uintptr_t sys_handle[NCURSORS];  /* shared handle given out by LoadCursor */
static int next_image = 0x10000;        /* created images; system images are their ids */

static int cursor_slot(DWORD id)
{
    unsigned i;

    for (i = 0; i < NCURSORS; i++)
        if (cursor_ids[i] == id)
            return i;
    return -1;
}

/* Image shown through handle o: a shared handle follows its system cursor. */
static int icon_image(const struct hobj *o)
{
    int s = o->arg2 ? cursor_slot(o->arg2) : -1;

    return s >= 0 ? (sys_image[s] ? sys_image[s] : (int)cursor_ids[s]) : o->arg;
}

EXPORT HANDLE LoadCursor(void *hInstance, uintptr_t name)
{
    int s = cursor_slot((DWORD)name);
    struct hobj *o;

    if (hInstance) {            /* no module resources here */
        errno = ERROR_RESOURCE_TYPE_NOT_FOUND;
        return NULL;
    }
    if (s < 0) {
        errno = ERROR_RESOURCE_NAME_NOT_FOUND;
        return NULL;
    }
    stub_lock();
    if (!stub_handle_get((HANDLE)sys_handle[s], H_ICON)) {
        sys_handle[s] = stub_handle_new(H_ICON, 0, NULL);
        o = stub_handle_get((HANDLE)sys_handle[s], H_ICON);
        if (o)
            o->arg2 = cursor_ids[s];
    }
    stub_unlock();
    errno = sys_handle[s] ? 0 : ERROR_NOT_ENOUGH_MEMORY;
    return (HANDLE)sys_handle[s];
}

EXPORT HANDLE CopyIcon(HANDLE h)
{
    struct hobj *o;
    uintptr_t c = 0;

    stub_lock();
    o = stub_handle_get(h, H_ICON);
    if (o)
        c = stub_handle_new(H_ICON, icon_image(o), NULL);
    stub_unlock();
    errno = !o ? ERROR_INVALID_CURSOR_HANDLE : !c ? ERROR_NOT_ENOUGH_MEMORY : 0;
    return (HANDLE)c;
}

/* ICONINFO on x64: BOOL fIcon, DWORD xHotspot, yHotspot, 4 pad, HBITMAP hbmMask, hbmColor */
struct iconinfo {
    BOOL fIcon;
    DWORD xHotspot, yHotspot;
    void *hbmMask, *hbmColor;
};

EXPORT HANDLE CreateIconIndirect(const struct iconinfo *ii)
{
    uintptr_t h;

    if (!ii || !ii->hbmMask) {      /* the mask bitmap is required */
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    stub_lock();
    h = stub_handle_new(H_ICON, next_image++, NULL);
    stub_unlock();
    errno = h ? 0 : ERROR_NOT_ENOUGH_MEMORY;
    return (HANDLE)h;
}

EXPORT BOOL DestroyIcon(HANDLE h)
{
    struct hobj *o;

    stub_lock();
    o = stub_handle_get(h, H_ICON);
    if (o && !o->arg2)              /* shared system cursors are not destroyed */
        stub_handle_free(o);
    stub_unlock();
    if (!o)
        return fail(ERROR_INVALID_CURSOR_HANDLE);
    errno = 0;
    return TRUE;
}

/* System cursor id now shows the image of h; h is destroyed, as Windows does. */
EXPORT BOOL SetSystemCursor(HANDLE h, DWORD id)
{
    int s = cursor_slot(id);
    struct hobj *o;

    stub_lock();
    o = stub_handle_get(h, H_ICON);
    if (o && s >= 0) {
        sys_image[s] = icon_image(o);
        if (!o->arg2)
            stub_handle_free(o);
    }
    stub_unlock();
    if (!o)
        return fail(ERROR_INVALID_CURSOR_HANDLE);
    if (s < 0)
        return fail(ERROR_INVALID_PARAMETER);
    stub_journal("SetSystemCursor id=%u handle=0x%lx", id, (unsigned long)(uintptr_t)h);
    errno = 0;
    return TRUE;
}

/* ---------------------------------------------------------------------------------------------
 * user32: monitors
 */

#define MAX_MONITORS 16
#define MONITORINFOF_PRIMARY 1
#define HMONITOR_BASE 0x10001

typedef struct { int32_t left, top, right, bottom; } RECT;

struct monitorinfoex_a {
    DWORD cbSize;
    RECT rcMonitor, rcWork;
    DWORD dwFlags;
    char szDevice[32];
};
_Static_assert(sizeof(struct monitorinfoex_a) == 72, "MONITORINFOEXA");
#define MONITORINFO_SIZE 40

/* The size of the X screen named by $DISPLAY, through libX11 loaded at run time. */
static int x_display_size(int *w, int *h)
{
    static void *lib;
    void *(*open_display)(const char *);
    int (*close_display)(void *), (*default_screen)(void *);
    int (*display_width)(void *, int), (*display_height)(void *, int);
    void *dpy;
    int scr;

    if (!getenv("DISPLAY"))
        return 0;
    if (!lib)
        lib = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
    if (!lib)
        return 0;
    open_display = (void *(*)(const char *))dlsym(lib, "XOpenDisplay");
    close_display = (int (*)(void *))dlsym(lib, "XCloseDisplay");
    default_screen = (int (*)(void *))dlsym(lib, "XDefaultScreen");
    display_width = (int (*)(void *, int))dlsym(lib, "XDisplayWidth");
    display_height = (int (*)(void *, int))dlsym(lib, "XDisplayHeight");
    if (!open_display || !close_display || !default_screen || !display_width || !display_height)
        return 0;
    dpy = open_display(NULL);
    if (!dpy)
        return 0;
    scr = default_screen(dpy);
    *w = display_width(dpy, scr);
    *h = display_height(dpy, scr);
    close_display(dpy);
    return *w > 0 && *h > 0;
}

/* $TP_MONITORS "x,y,w,h;x,y,w,h..." (the first is primary), else the X screen, else 1024x768. */
static int get_monitors(RECT *m)
{
    const char *s = getenv("TP_MONITORS");
    int n = 0, x, y, w, h;

    while (s && *s && n < MAX_MONITORS) {
        if (sscanf(s, " %d , %d , %d , %d", &x, &y, &w, &h) == 4 && w > 0 && h > 0) {
            m[n].left = x;
            m[n].top = y;
            m[n].right = x + w;
            m[n].bottom = y + h;
            n++;
        }
        s = strchr(s, ';');
        if (s)
            s++;
    }
    if (n)
        return n;
    if (!x_display_size(&w, &h)) {
        w = 1024;
        h = 768;
    }
    m[0].left = m[0].top = 0;
    m[0].right = w;
    m[0].bottom = h;
    return 1;
}

typedef BOOL (*MONITORENUMPROC)(HANDLE, void *, RECT *, intptr_t);

EXPORT BOOL EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC cb, intptr_t data)
{
    RECT m[MAX_MONITORS], r;
    int i, n;

    (void)hdc;
    if (!cb)
        return fail(ERROR_INVALID_PARAMETER);
    n = get_monitors(m);
    for (i = 0; i < n; i++) {
        r = m[i];
        if (clip) {
            if (clip->left > r.left) r.left = clip->left;
            if (clip->top > r.top) r.top = clip->top;
            if (clip->right < r.right) r.right = clip->right;
            if (clip->bottom < r.bottom) r.bottom = clip->bottom;
            if (r.left >= r.right || r.top >= r.bottom)
                continue;
        }
        if (!cb((HANDLE)(uintptr_t)(HMONITOR_BASE + i), NULL, &r, data))
            break;
    }
    errno = 0;
    return TRUE;
}

EXPORT BOOL GetMonitorInfo(HANDLE hmon, struct monitorinfoex_a *mi)
{
    RECT m[MAX_MONITORS];
    int n = get_monitors(m), i = (int)((uintptr_t)hmon - HMONITOR_BASE);

    if (!mi || (mi->cbSize != sizeof *mi && mi->cbSize != MONITORINFO_SIZE) || i < 0 || i >= n)
        return fail(ERROR_INVALID_PARAMETER);
    mi->rcMonitor = m[i];
    mi->rcWork = m[i];
    mi->dwFlags = i == 0 ? MONITORINFOF_PRIMARY : 0;
    if (mi->cbSize == sizeof *mi)
        snprintf(mi->szDevice, sizeof mi->szDevice, "\\\\.\\DISPLAY%d", i + 1);
    errno = 0;
    return TRUE;
}
