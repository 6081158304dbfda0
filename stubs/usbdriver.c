/*
 * Stand-in for the MES_2X USB touch-panel kernel driver (and its panels) on Linux; not the real
 * driver. It serves the device interface {5B1C2E7A-3F4D-4A8E-9C61-2D7B0E84F1A3}, whose handles
 * come from CreateFile in win32.c, through DeviceIoControl and ReadFile, as
 * 004_TPManager/src/TouchPanelDevice*.cs call them.
 *
 * Panels: $TP_USB_PANELS = "<feedpath>,<id>,<eeprom 0|1>[;...]"; the n-th entry is the device
 * \\?\usb#vid_0000&pid_0000#<n>#{5b1c2e7a-3f4d-4a8e-9c61-2d7b0e84f1a3}. A panel's state (mode, id,
 * EEPROM, last touch) lasts for the process. Touches come from the feed file or FIFO, followed
 * like tail -f: "down X Y", "up", "reset" (X, Y 0..1023); they are delivered only while the
 * panel runs (calibrated or raw mode), and in calibrated mode the EEPROM calibration is applied
 * as the panel firmware does.
 */
#define _GNU_SOURCE                     /* memrchr */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#include "stub.h"

const GUID TPD_INTERFACE_GUID = { 0x5B1C2E7A, 0x3F4D, 0x4A8E, { 0x9C, 0x61, 0x2D, 0x7B, 0x0E, 0x84, 0xF1, 0xA3 } };
#define PATH_FMT "\\\\?\\usb#vid_0000&pid_0000#%d#{5b1c2e7a-3f4d-4a8e-9c61-2d7b0e84f1a3}"

/* W32FixedValue.TPD_IOCTL_* function numbers of CTL_CODE(0x22, fn, METHOD_BUFFERED, FILE_ANY_ACCESS) */
#define IOCTL_DEVICE 0x22
#define FN_RUN 0x810
#define FN_RUN_RAW 0x811
#define FN_RESET 0x812
#define FN_RELOAD 0x820
#define FN_SETUP 0x830
#define FN_MANUAL 0x831
#define FN_LOAD 0x835
#define FN_GETINFO 0x840
#define FN_GETSTATE 0x841
#define FN_SETID 0x842
#define FN_SEND 0x850

/* W32FixedValue.DEVICE_MODE_* */
#define MODE_INIT 0x00
#define MODE_RAW1 0x01
#define MODE_IDLE 0x05
#define MODE_CAL1 0x0A

/* TP_RAW_DATA.stat */
#define STAT_SAUP 0x0F
#define STAT_UP 0x10
#define STAT_DOWN 0x11
#define STAT_RESET 0x12

/* panel protocol bytes (answers to SEND) */
#define ACK 0x06
#define NAK 0x15

#define READ_WAIT_MS 50
#define TP_MAX 1023

struct panel {
    int used, present;
    char feed[256];
    char id[8];
    int eeprom;
    uint8_t mode;
    TPD_EEPROM_LOAD_DATA ee;
    int lastx, lasty, down;
    int fd, wfd;            /* feed; wfd holds a FIFO open for writing so it never reads EOF */
    int is_fifo;
    off_t pos;
    char buf[512];
    int blen;
};

static struct panel panels[USB_MAX_PANELS];

static int is_raw(uint8_t m) { return m == 0x01 || m == 0x21 || m == 0x31; }
static int is_cal(uint8_t m) { return m == 0x0A || m == 0x2A || m == 0x3A; }
static int is_running(uint8_t m) { return is_raw(m) || is_cal(m); }

/* ---------------------------------------------------------------------------------------------
 * Panels and their feeds
 */

static void feed_close(struct panel *p)
{
    if (p->fd >= 0)
        close(p->fd);
    if (p->wfd >= 0)
        close(p->wfd);
    p->fd = p->wfd = -1;
    p->blen = 0;
}

/* Opens the feed positioned at its end: only lines appended from now on count. */
static void feed_open(struct panel *p)
{
    struct stat st;

    if (p->fd >= 0)
        return;
    p->is_fifo = stat(p->feed, &st) == 0 && S_ISFIFO(st.st_mode);
    if (p->is_fifo) {
        p->fd = open(p->feed, O_RDONLY | O_NONBLOCK | O_CLOEXEC);
        p->wfd = open(p->feed, O_WRONLY | O_NONBLOCK | O_CLOEXEC);
    } else {
        p->fd = open(p->feed, O_RDONLY | O_CREAT | O_CLOEXEC, 0666);
        p->pos = p->fd >= 0 ? lseek(p->fd, 0, SEEK_END) : 0;
    }
    p->blen = 0;
}

/* Next complete line of the feed into line (NUL-terminated); 0 if none has arrived yet. */
static int feed_getline(struct panel *p, char *line, size_t size)
{
    struct stat st;
    char *nl;
    ssize_t r;

    feed_open(p);
    if (p->fd < 0)
        return 0;
    if (!p->is_fifo && fstat(p->fd, &st) == 0 && st.st_size < p->pos) {     /* truncated */
        lseek(p->fd, 0, SEEK_SET);
        p->pos = 0;
        p->blen = 0;
    }
    for (;;) {
        nl = memchr(p->buf, '\n', p->blen);
        if (nl) {
            size_t n = nl - p->buf;
            if (n >= size)
                n = size - 1;
            memcpy(line, p->buf, n);
            line[n] = 0;
            p->blen -= nl + 1 - p->buf;
            memmove(p->buf, nl + 1, p->blen);
            return 1;
        }
        if (p->blen == (int)sizeof p->buf)          /* overlong line: dropped */
            p->blen = 0;
        r = read(p->fd, p->buf + p->blen, sizeof p->buf - p->blen);
        if (r <= 0)
            return 0;
        p->blen += r;
        p->pos += r;
    }
}

/* Lines that arrived while the panel did not run are not touches it reports later. */
static void feed_drain(struct panel *p)
{
    char line[256];

    while (feed_getline(p, line, sizeof line))
        ;
}

static void set_mode(struct panel *p, uint8_t m)
{
    if (!is_running(p->mode) && is_running(m))
        feed_drain(p);
    p->mode = m;
}

/* Identity 4-point calibration in a 2x2 grid: what a new panel's EEPROM holds. */
static void eeprom_default(TPD_EEPROM_LOAD_DATA *d)
{
    static const uint16_t v[4][2] = { { 102, 102 }, { 921, 102 }, { 102, 921 }, { 921, 921 } };
    int i;

    memset(d, 0, sizeof *d);
    d->PointNum_X = d->PointNum_Y = 2;
    d->PointNum = 4;
    d->XMax = d->YMax = TP_MAX;
    for (i = 0; i < 4; i++) {
        d->RAW_X[i] = d->CAL_X[i] = v[i][0];
        d->RAW_Y[i] = d->CAL_Y[i] = v[i][1];
    }
}

/* Re-reads $TP_USB_PANELS: entry n keeps its state while its feed path stays the same. */
static void panels_sync(void)
{
    const char *s = getenv("TP_USB_PANELS");
    int n = 0, i;

    while (s && *s && n < USB_MAX_PANELS) {
        const char *e = strchr(s, ';'), *c1, *c2;
        size_t len = e ? (size_t)(e - s) : strlen(s);
        char ent[300];
        struct panel *p = &panels[n];

        if (len < sizeof ent) {
            memcpy(ent, s, len);
            ent[len] = 0;
        } else {
            ent[0] = 0;
        }
        c2 = strrchr(ent, ',');
        c1 = c2 ? memrchr(ent, ',', c2 - ent) : NULL;
        if (c1 && c1 > ent && (size_t)(c1 - ent) < sizeof p->feed && c2 - c1 - 1 > 0 &&
            c2 - c1 - 1 < (int)sizeof p->id) {
            if (!p->used || strlen(p->feed) != (size_t)(c1 - ent) ||
                strncmp(p->feed, ent, c1 - ent) != 0) {
                if (p->used)
                    feed_close(p);
                memset(p, 0, sizeof *p);
                p->used = 1;
                p->fd = p->wfd = -1;
                memcpy(p->feed, ent, c1 - ent);
                memcpy(p->id, c1 + 1, c2 - c1 - 1);
                p->eeprom = atoi(c2 + 1) != 0;
                p->mode = MODE_INIT;
                p->down = 0;
                eeprom_default(&p->ee);
                feed_open(p);
            }
            p->present = 1;
        } else if (p->used) {
            p->present = 0;
        }
        n++;
        s = e ? e + 1 : NULL;
    }
    for (i = n; i < USB_MAX_PANELS; i++)
        panels[i].present = 0;
}

int usb_panel_paths(char paths[][DEVPATH_MAX], int max)
{
    int i, n = 0;

    panels_sync();
    for (i = 0; i < USB_MAX_PANELS && n < max; i++)
        if (panels[i].used && panels[i].present)
            snprintf(paths[n++], DEVPATH_MAX, PATH_FMT, i);
    return n;
}

int usb_panel_find(const char *path)
{
    char p[DEVPATH_MAX];
    int i;

    panels_sync();
    for (i = 0; i < USB_MAX_PANELS; i++)
        if (panels[i].used && panels[i].present) {
            snprintf(p, sizeof p, PATH_FMT, i);
            if (strcasecmp(p, path) == 0)
                return i;
        }
    return -1;
}

/* ---------------------------------------------------------------------------------------------
 * Calibration (panel firmware in calibrated mode): affine least-squares fit of the EEPROM points
 */

static double det3(const double m[3][3])
{
    return m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
         - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
         + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
}

/* Solves m * out = v by Cramer's rule; 0 if m is singular. */
static int solve3(const double m[3][3], const double v[3], double out[3])
{
    double d = det3(m), t[3][3];
    int i, j;

    if (d > -1e-9 && d < 1e-9)
        return 0;
    for (i = 0; i < 3; i++) {
        memcpy(t, m, sizeof t);
        for (j = 0; j < 3; j++)
            t[j][i] = v[j];
        out[i] = det3(t) / d;
    }
    return 1;
}

static int clamp(double v)
{
    return v < 0 ? 0 : v > TP_MAX ? TP_MAX : (int)(v + 0.5);
}

static void calibrate(const TPD_EEPROM_LOAD_DATA *d, int *x, int *y)
{
    double m[3][3] = { { 0 } }, vx[3] = { 0 }, vy[3] = { 0 }, cx[3], cy[3];
    int i, j, k, n = d->PointNum;

    if (n < 3 || n > 25)
        return;
    for (i = 0; i < n; i++) {
        double q[3] = { d->RAW_X[i], d->RAW_Y[i], 1 };
        for (j = 0; j < 3; j++) {
            for (k = 0; k < 3; k++)
                m[j][k] += q[j] * q[k];
            vx[j] += q[j] * d->CAL_X[i];
            vy[j] += q[j] * d->CAL_Y[i];
        }
    }
    if (!solve3(m, vx, cx) || !solve3(m, vy, cy))
        return;
    i = clamp(cx[0] * *x + cx[1] * *y + cx[2]);
    *y = clamp(cy[0] * *x + cy[1] * *y + cy[2]);
    *x = i;
}

/* One feed line; 1 if it gives a TP_RAW_DATA record. */
static int feed_line(struct panel *p, const char *s, TP_RAW_DATA *r)
{
    int x, y;

    while (*s == ' ' || *s == '\t')
        s++;
    if (strncmp(s, "reset", 5) == 0) {             /* the panel reset itself */
        p->mode = MODE_INIT;
        p->down = 0;
        r->stat = STAT_RESET;
        r->x = r->y = 0;
        return 1;
    }
    if (sscanf(s, "down %d %d", &x, &y) == 2) {
        if (!is_running(p->mode))
            return 0;
        x = clamp(x);
        y = clamp(y);
        if (is_cal(p->mode) && p->eeprom)
            calibrate(&p->ee, &x, &y);
        p->lastx = x;
        p->lasty = y;
        p->down = 1;
        r->stat = STAT_DOWN;
        r->x = x;
        r->y = y;
        return 1;
    }
    if (strncmp(s, "up", 2) == 0 && (s[2] == 0 || s[2] == ' ' || s[2] == '\t' || s[2] == '\r')) {
        if (!is_running(p->mode))
            return 0;
        r->stat = p->down ? STAT_UP : STAT_SAUP;
        r->x = p->lastx;
        r->y = p->lasty;
        p->down = 0;
        return 1;
    }
    return 0;                                       /* blank, comment or unknown */
}

/* ---------------------------------------------------------------------------------------------
 * Registry (Mono's files) for SETUP: HKLM\SYSTEM\CurrentControlSet\Services\MES_2X\<id>
 */

static int reg_int(const char *xml, const char *name, int *v)
{
    char pat[64];
    const char *p, *gt;
    char *end;
    long l;

    snprintf(pat, sizeof pat, "name=\"%s\"", name);
    p = strstr(xml, pat);
    gt = p ? strchr(p, '>') : NULL;
    if (!gt || gt[-1] == '/')
        return 0;
    l = strtol(gt + 1, &end, 10);
    if (end == gt + 1)
        return 0;
    *v = (int)l;
    return 1;
}

/* Fills d with this panel's registry calibration; 0 or a Win32 error. */
static int reg_calibration(const char *id, TPD_EEPROM_LOAD_DATA *d)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char path[512], *xml, name[16], key[sizeof ((struct panel *)0)->id];
    static const char *const names[4] = { "CroX_", "CroY_", "CalX_", "CalY_" };
    int fd, cnt, i, k, v, err = 0;
    struct stat st;
    ssize_t r;

    if (!root || !*root)
        root = "/etc/mono/registry";
    if (!*id || strchr(id, '/') || strcmp(id, ".") == 0 || strcmp(id, "..") == 0)
        return ERROR_FILE_NOT_FOUND;
    for (i = 0; id[i] && i < (int)sizeof key - 1; i++)     /* Mono keeps key folders lower-cased */
        key[i] = id[i] >= 'A' && id[i] <= 'Z' ? id[i] + 'a' - 'A' : id[i];
    key[i] = 0;
    snprintf(path, sizeof path, "%s/LocalMachine/system/currentcontrolset/services/mes_2x/%s/values.xml",
             root, key);
    fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0)
        return ERROR_FILE_NOT_FOUND;
    if (fstat(fd, &st) < 0 || !(xml = malloc(st.st_size + 1))) {
        close(fd);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    r = read(fd, xml, st.st_size);
    close(fd);
    xml[r > 0 ? r : 0] = 0;

    if (!reg_int(xml, "PointCnt", &cnt))
        cnt = 4;                    /* the default the driver and the settings tools share */
    memset(d, 0, sizeof *d);
    switch (cnt) {
    case 4: d->PointNum_X = 2; d->PointNum_Y = 2; break;
    case 5: d->PointNum_X = 5; d->PointNum_Y = 1; break;
    case 9: d->PointNum_X = 3; d->PointNum_Y = 3; break;
    default: err = ERROR_INVALID_DATA;
    }
    d->PointNum = cnt;
    d->XMax = d->YMax = TP_MAX;
    for (i = 0; i < cnt && !err; i++)
        for (k = 0; k < 4 && !err; k++) {
            snprintf(name, sizeof name, "%s%d", names[k], i);
            if (!reg_int(xml, name, &v))
                err = ERROR_FILE_NOT_FOUND;
            else if (v < 0 || v > TP_MAX)
                err = ERROR_INVALID_DATA;
            else
                (k == 0 ? d->RAW_X : k == 1 ? d->RAW_Y : k == 2 ? d->CAL_X : d->CAL_Y)[i] = v;
        }
    free(xml);
    return err;
}

/* ---------------------------------------------------------------------------------------------
 * Raw panel commands (IOCTL SEND): the panel's own byte protocol
 */

static int be16(const uint8_t *b) { return b[0] << 8 | b[1]; }

/* SETUP records: npt x (raw X, raw Y, expected X, expected Y) big-endian, then XMax, YMax. */
static int cmd_setup(struct panel *p, int nx, int ny, const uint8_t *rec, uint8_t *out)
{
    TPD_EEPROM_LOAD_DATA d;
    int i, npt = nx * ny;

    out[0] = NAK;
    if (!p->eeprom) {
        out[1] = 0x08;
        return 2;
    }
    for (i = 0; i < npt * 4; i++)
        if (be16(rec + i * 2) > TP_MAX) {
            out[1] = 0x02;
            return 2;
        }
    memset(&d, 0, sizeof d);
    d.PointNum_X = nx;
    d.PointNum_Y = ny;
    d.PointNum = npt;
    for (i = 0; i < npt; i++) {
        d.RAW_X[i] = be16(rec + i * 8);
        d.RAW_Y[i] = be16(rec + i * 8 + 2);
        d.CAL_X[i] = be16(rec + i * 8 + 4);
        d.CAL_Y[i] = be16(rec + i * 8 + 6);
    }
    d.XMax = be16(rec + npt * 8);
    d.YMax = be16(rec + npt * 8 + 2);
    p->ee = d;
    set_mode(p, MODE_IDLE);
    out[0] = ACK;
    out[1] = 0x00;
    return 2;
}

/* Answers the command at the start of in, as the panel would; returns the reply length. */
static int panel_command(struct panel *p, const uint8_t *in, int n, uint8_t *out)
{
    int i;

    switch (in[0]) {
    case 0x55:                                      /* RESET */
        set_mode(p, MODE_INIT);
        out[0] = ACK;
        out[1] = 0x00;
        return 2;
    case 0x15:                                      /* GETINFO: mode, flags (bit7: no EEPROM) */
        out[0] = p->mode;
        out[1] = p->eeprom ? 0x00 : 0x80;
        return 2;
    case 0x05:                                      /* RATE */
        if (n >= 2 && ((in[1] >= 0x40 && in[1] <= 0x45) || in[1] == 0x50)) {
            set_mode(p, MODE_IDLE);
            out[0] = ACK;
            out[1] = 0x00;
            return 2;
        }
        break;
    case 0x01: case 0x21: case 0x31:                /* raw modes: no reply */
    case 0x0A: case 0x2A: case 0x3A:                /* calibrated modes: no reply */
        set_mode(p, in[0]);
        return 0;
    case 0x02: case 0x0B: case 0x0F:                /* idle after raw, idle after cal, stop */
        set_mode(p, in[0]);
        out[0] = ACK;
        out[1] = 0x00;
        return 2;
    case 0x0D:                                      /* SETUP nx ny records XMax YMax */
        if (n >= 3 && in[1] >= 1 && in[1] <= 5 && in[2] >= 1 && in[2] <= 5 && in[1] * in[2] <= 25 &&
            n >= 3 + in[1] * in[2] * 8 + 4)
            return cmd_setup(p, in[1], in[2], in + 3, out);
        break;
    case 0x0E:                                      /* SETUP of 5 points */
        if (n >= 1 + 5 * 8 + 4)
            return cmd_setup(p, 5, 1, in + 1, out);
        break;
    case 0x1D:                                      /* LOAD: grid, then the points big-endian */
        if (!p->eeprom) {
            out[0] = NAK;
            out[1] = 0x08;
            return 2;
        }
        set_mode(p, MODE_IDLE);
        memset(out, 0, 2 + 25 * 8);
        out[0] = p->ee.PointNum_X;
        out[1] = p->ee.PointNum_Y;
        for (i = 0; i < p->ee.PointNum && i < 25; i++) {
            uint16_t v[4] = { p->ee.RAW_X[i], p->ee.RAW_Y[i], p->ee.CAL_X[i], p->ee.CAL_Y[i] };
            int k;
            for (k = 0; k < 4; k++) {
                out[2 + i * 8 + k * 2] = v[k] >> 8;
                out[2 + i * 8 + k * 2 + 1] = v[k] & 0xFF;
            }
        }
        return 2 + 25 * 8;
    }
    out[0] = NAK;
    out[1] = 0x02;
    return 2;
}

/* ---------------------------------------------------------------------------------------------
 * kernel32 entry points on panel handles
 */

/* The panel of handle h, with the lock held; *err gets the Win32 error when there is none. */
static struct panel *panel_of(HANDLE h, int *err)
{
    struct hobj *o = stub_handle_get(h, 0);

    if (!o || (o->type != H_PANEL && o->type != H_HID)) {
        *err = ERROR_INVALID_HANDLE;
        return NULL;
    }
    if (o->type == H_HID) {
        *err = ERROR_INVALID_FUNCTION;
        return NULL;
    }
    if (!panels[o->arg].present) {
        *err = ERROR_DEVICE_NOT_CONNECTED;
        return NULL;
    }
    return &panels[o->arg];
}

static int ioctl_panel(struct panel *p, unsigned fn, const uint8_t *in, int inSize, uint8_t *out,
                       int outSize, int *ret)
{
    uint8_t reply[2 + 25 * 8];
    int n, err;

    switch (fn) {
    case FN_RUN:
        set_mode(p, MODE_CAL1);
        return 0;
    case FN_RUN_RAW:
        set_mode(p, MODE_RAW1);
        return 0;
    case FN_RESET:
        set_mode(p, MODE_INIT);
        return 0;
    case FN_RELOAD:                                 /* the driver re-reads its registry */
        return 0;
    case FN_GETINFO: {
        TPD_DEVINFO d;
        if (outSize < (int)sizeof d)
            return ERROR_INSUFFICIENT_BUFFER;
        memset(&d, 0, sizeof d);
        memcpy(d.id, p->id, strlen(p->id));
        d.available = 1;
        d.IsEEPROM = p->eeprom;
        d.FirmwareCalibration = is_cal(p->mode);
        d.IsDigitalMode = 0;
        memcpy(out, &d, sizeof d);
        *ret = sizeof d;
        return 0;
    }
    case FN_GETSTATE: {
        TPD_DEVSTATE d;
        if (outSize < (int)sizeof d)
            return ERROR_INSUFFICIENT_BUFFER;
        memset(&d, 0, sizeof d);
        d.data = p->mode << 8;
        memcpy(out, &d, sizeof d);
        *ret = sizeof d;
        return 0;
    }
    case FN_SEND:
        if (inSize < 1)
            return ERROR_INSUFFICIENT_BUFFER;
        n = panel_command(p, in, inSize, reply);
        if (n > outSize)
            n = outSize;
        memcpy(out, reply, n);
        *ret = n;
        return 0;
    case FN_SETUP: case FN_MANUAL: case FN_LOAD: case FN_SETID:
        if (!p->eeprom)
            return ERROR_BAD_COMMAND;
        break;
    default:
        return ERROR_BAD_COMMAND;
    }

    switch (fn) {                                   /* EEPROM commands */
    case FN_SETUP: {
        TPD_EEPROM_LOAD_DATA d;
        err = reg_calibration(p->id, &d);
        if (err)
            return err;
        p->ee = d;
        set_mode(p, MODE_IDLE);
        return 0;
    }
    case FN_MANUAL: {
        TPD_EEPROM_LOAD_DATA d;
        int i;
        if (inSize < (int)sizeof d)
            return ERROR_INSUFFICIENT_BUFFER;
        memcpy(&d, in, sizeof d);
        if (d.PointNum > 25)
            return ERROR_INVALID_PARAMETER;
        for (i = 0; i < d.PointNum; i++)
            if (d.RAW_X[i] > TP_MAX || d.RAW_Y[i] > TP_MAX || d.CAL_X[i] > TP_MAX || d.CAL_Y[i] > TP_MAX)
                return ERROR_INVALID_PARAMETER;
        p->ee = d;
        set_mode(p, MODE_IDLE);
        return 0;
    }
    case FN_LOAD:
        if (outSize < (int)sizeof p->ee)
            return ERROR_INSUFFICIENT_BUFFER;
        memcpy(out, &p->ee, sizeof p->ee);
        *ret = sizeof p->ee;
        set_mode(p, MODE_IDLE);
        return 0;
    default: {                                      /* FN_SETID */
        int16_t id;
        if (inSize < (int)sizeof id)
            return ERROR_INSUFFICIENT_BUFFER;
        memcpy(&id, in, sizeof id);
        if (id < 0 || id > 3)
            return ERROR_INVALID_PARAMETER;
        snprintf(p->id, sizeof p->id, "%d", id);
        return 0;
    }
    }
}

EXPORT BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, int inSize, void *out, int outSize,
                            int *returned, void *overlapped)
{
    struct panel *p;
    int err = 0, ret = 0;

    (void)overlapped;
    if (returned)
        *returned = 0;
    if (inSize < 0 || outSize < 0 || (!in && inSize) || (!out && outSize)) {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    stub_lock();
    p = panel_of(h, &err);
    if (p) {
        if ((code & 0xFFFFC003) != (IOCTL_DEVICE << 16))   /* FILE_ANY_ACCESS, METHOD_BUFFERED */
            err = ERROR_BAD_COMMAND;
        else
            err = ioctl_panel(p, (code >> 2) & 0xFFF, in, inSize, out, outSize, &ret);
    }
    stub_unlock();
    if (returned)
        *returned = ret;
    errno = err;
    return err == 0;
}

static long now_ms(void)
{
    struct timespec t;

    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* One TP_RAW_DATA, or none (TRUE with 0 bytes) when no touch arrived within READ_WAIT_MS. */
EXPORT BOOL ReadFile(HANDLE h, void *buf, int size, int *nread, void *overlapped)
{
    long deadline = now_ms() + READ_WAIT_MS;
    char line[256];
    TP_RAW_DATA r;
    struct panel *p;
    int err = 0, got = 0;

    (void)overlapped;
    if (nread)
        *nread = 0;
    if (!buf || size < (int)sizeof r) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return FALSE;
    }
    for (;;) {
        stub_lock();
        p = panel_of(h, &err);
        while (p && !got && feed_getline(p, line, sizeof line))
            got = feed_line(p, line, &r);
        stub_unlock();
        if (!p || got || now_ms() >= deadline)
            break;
        usleep(5000);
    }
    if (!p) {
        errno = err;
        return FALSE;
    }
    if (got) {
        memcpy(buf, &r, sizeof r);
        if (nread)
            *nread = sizeof r;
    }
    errno = 0;
    return TRUE;
}
