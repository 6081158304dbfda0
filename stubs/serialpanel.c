/*
 * serialpanel.c - stand-in for the serial (RS-232) touch panel that SELBELIO.SerialTouchPanel
 * drives. It is not the real device: it plays the panel on a pseudo-terminal, following the
 * protocol as the C# code (002_SELBELIO/src/SerialTouchPanel.cs) sends and parses it.
 *
 * Usage: serialpanel [-n] [-e] [-d] [-p PEN] LINK FEED
 *   LINK  path made a symlink to the pty slave (/dev/pts/N), e.g. /dev/ttyUSB7; an old symlink
 *         there is replaced (anything else there is refused). Mono's SerialPort.GetPortNames()
 *         lists /dev/ttyS*, /dev/ttyUSB*, /dev/ttyACM*. The host needs libptyshim.so preloaded.
 *   FEED  touch feed: a regular file (created if missing; followed from its current end, like
 *         tail -f, restarting at 0 if truncated) or a FIFO. One line per event:
 *           down X Y   pen down / drag at X,Y (0..1023, clamped): sends HDR_DOWN XH XL YH YL
 *           up         pen up: sends HDR_UP (1 byte)
 *           reset      the panel restarts: sends the 0x12 notice, mode becomes 00 (init)
 *         Empty lines and lines starting with '#' are ignored.
 *   -n    no EEPROM: GETINFO flags bit7 set; SETUP (0D/0E) and LOAD (1D) answer NAK 15 08
 *   -e    EEPROM present but empty: RATE answers NAK 15 01 (the host then writes its default
 *         4-point set) until a SETUP stores points; LOAD returns 0 points
 *   -d    Digital panel: GETINFO answers 1 byte (flags, bit6 set); headers are 11/10
 *   -p    pen-ID flag bits 0x00, 0x04, 0x08 or 0x0C (DMC only): headers 11/10, 51/50, 91/90,
 *         D1/D0, reported in GETINFO flags bits 2-3
 * Default: DMC, EEPROM holding the identity 4-point set (102,102) (921,102) (102,921)
 * (921,921) in a 2x2 grid, pen bits 0x00.
 *
 * Commands (host -> panel) and replies; ACK is 06 00, NAK is 15 rr:
 *   55          RESET          -> ACK; mode 00
 *   15          GETINFO        -> [mode, flags] (DMC) or [flags] (Digital)
 *   05 rr       RATE (rr 40..45 or 50) -> ACK (NAK 15 01 if the EEPROM is empty); mode 05.
 *               Other rr -> NAK 15 02
 *   01 21 31    raw modes, 0A 2A 3A calibrated modes -> no reply; mode = that byte
 *   02 0B 0F    end raw / end calibrated / stop -> ACK; mode = that byte
 *   0D nx ny + nx*ny x 8 B + 4 B   SETUP grid (nx,ny 1..5, nx*ny <= 25)
 *   0E + 5 x 8 B + 4 B             SETUP 5 points (stored as grid 5 x 1)
 *               each 8 B record is raw X, raw Y, cal X, cal Y (u16 big-endian, <= 0x3FF); the
 *               last 4 bytes (clock/rate, 03 FF 03 FF from the host) are kept. -> stores the
 *               points, ACK; mode 05. Bad data -> NAK 15 02; no EEPROM -> NAK 15 08
 *   1D          LOAD           -> 202 bytes: [nx, ny] then 25 x (raw X, raw Y, cal X, cal Y) as
 *               u16 big-endian, unused slots 0; mode 05. No EEPROM -> NAK 15 08
 *   anything else -> NAK 15 02 (each unknown byte is its own command)
 * A command whose payload is still incomplete 250 ms after its first byte gets NAK 15 02 and is
 * dropped.
 *
 * Touches are sent only in a run mode (01 21 31 = raw, 0A 2A 3A = calibrated); in other modes
 * `down`/`up` lines are read and dropped (logged). In raw modes X,Y are sent as given; in
 * calibrated modes they are mapped through an affine least-squares fit of the stored
 * raw -> cal points (identity if there are fewer than 3 usable points). `reset` is sent in any
 * mode. For 550 ms after the last byte from the host the feed is not read (lines wait, nothing
 * is lost), so touch packets do not land inside a command reply the host is still reading.
 *
 * The pty master is kept open for the whole run and the slave is also held open here, so the
 * host can close and reopen the port (it does on every reset notice) without the pty going away.
 * Every command received and every reply/packet sent is logged on stderr, one line each.
 * Runs until SIGTERM/SIGINT, then removes LINK and exits.
 */
#define _XOPEN_SOURCE 700
#define _DEFAULT_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define NPT 25
#define CMD_TIMEOUT_MS 250
#define HOLD_MS 550

/* panel state */
static unsigned char mode = 0x00;
static int eeprom = 1, empty = 0, digital = 0, penbits = 0;
static unsigned char ee_nx, ee_ny, ee_tail[4];
static int ee_n;
static unsigned short ee_pt[NPT][4];        /* raw x, raw y, cal x, cal y */

static int master = -1, slave = -1;
static const char *link_path;
static char slave_name[128];
static volatile sig_atomic_t stop;
static double t0;

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static void logbytes(const char *what, const char *name, const unsigned char *b, int n)
{
    int i;
    fprintf(stderr, "serialpanel %9.3f %s %s:", (now_ms() - t0) / 1000.0, what, name);
    for (i = 0; i < n; i++)
        fprintf(stderr, " %02X", b[i]);
    fprintf(stderr, "\n");
}

static void logmsg(const char *fmt, const char *arg)
{
    fprintf(stderr, "serialpanel %9.3f ", (now_ms() - t0) / 1000.0);
    fprintf(stderr, fmt, arg);
    fprintf(stderr, "\n");
}

static void send_bytes(const char *name, const unsigned char *b, int n)
{
    ssize_t w = write(master, b, n);
    if (w == n)
        logbytes("tx", name, b, n);
    else
        logbytes("tx-DROPPED (host not reading)", name, b, n);
}

static void ack(const char *name)
{
    unsigned char r[2] = { 0x06, 0x00 };
    send_bytes(name, r, 2);
}

static void nak(const char *name, unsigned char reason)
{
    unsigned char r[2] = { 0x15, reason };
    send_bytes(name, r, 2);
}

static int in_run_mode(void)
{
    switch (mode) {
    case 0x01: case 0x21: case 0x31:
    case 0x0A: case 0x2A: case 0x3A:
        return 1;
    }
    return 0;
}

static int is_cal_mode(void)
{
    return mode == 0x0A || mode == 0x2A || mode == 0x3A;
}

static unsigned short be16(const unsigned char *p)
{
    return (unsigned short)((p[0] << 8) | p[1]);
}

/* Total length of the command at b[0..n), or -1 while that cannot be known yet. */
static int cmd_len(const unsigned char *b, int n)
{
    switch (b[0]) {
    case 0x05:
        return 2;
    case 0x0D:
        if (n < 3)
            return -1;
        if (b[1] < 1 || b[1] > 5 || b[2] < 1 || b[2] > 5 || b[1] * b[2] > NPT)
            return 3;       /* bad grid: answered with NAK, rest flushed */
        return 3 + b[1] * b[2] * 8 + 4;
    case 0x0E:
        return 1 + 5 * 8 + 4;
    }
    return 1;
}

/* SETUP: store npt records from rec (8 bytes each), then 4 tail bytes. */
static void do_setup(const char *name, unsigned char nx, unsigned char ny,
                     const unsigned char *rec, int npt)
{
    int i, k;

    if (!eeprom) {
        nak(name, 0x08);
        return;
    }
    for (i = 0; i < npt * 4; i++)
        if (be16(rec + i * 2) > 0x3FF) {
            nak(name, 0x02);
            return;
        }
    memset(ee_pt, 0, sizeof ee_pt);
    for (i = 0; i < npt; i++)
        for (k = 0; k < 4; k++)
            ee_pt[i][k] = be16(rec + i * 8 + k * 2);
    memcpy(ee_tail, rec + npt * 8, 4);
    ee_nx = nx;
    ee_ny = ny;
    ee_n = npt;
    empty = 0;
    mode = 0x05;
    ack(name);
}

static void do_load(void)
{
    unsigned char r[2 + NPT * 8];
    int i, k;

    if (!eeprom) {
        nak("LOAD", 0x08);
        return;
    }
    memset(r, 0, sizeof r);
    if (!empty) {
        r[0] = ee_nx;
        r[1] = ee_ny;
        for (i = 0; i < ee_n; i++)
            for (k = 0; k < 4; k++) {
                r[2 + i * 8 + k * 2] = ee_pt[i][k] >> 8;
                r[2 + i * 8 + k * 2 + 1] = ee_pt[i][k] & 0xFF;
            }
    }
    mode = 0x05;
    send_bytes("LOAD", r, sizeof r);
}

/* Handle one complete command of n bytes. Returns 1 if the rest of the input must be flushed. */
static int handle_cmd(const unsigned char *b, int n)
{
    unsigned char r[2];

    switch (b[0]) {
    case 0x55:
        logbytes("rx", "RESET", b, n);
        mode = 0x00;
        ack("RESET");
        break;
    case 0x15:
        logbytes("rx", "GETINFO", b, n);
        r[0] = mode;
        r[1] = (eeprom ? 0x00 : 0x80) | (digital ? 0x40 : 0x00) | penbits;
        if (digital)
            send_bytes("GETINFO", r + 1, 1);
        else
            send_bytes("GETINFO", r, 2);
        break;
    case 0x05:
        logbytes("rx", "RATE", b, n);
        if ((b[1] >= 0x40 && b[1] <= 0x45) || b[1] == 0x50) {
            mode = 0x05;
            if (eeprom && empty)
                nak("RATE", 0x01);
            else
                ack("RATE");
        } else {
            nak("RATE", 0x02);
        }
        break;
    case 0x01: case 0x21: case 0x31:
        logbytes("rx", "MODE_RAW (no reply)", b, n);
        mode = b[0];
        break;
    case 0x0A: case 0x2A: case 0x3A:
        logbytes("rx", "MODE_CAL (no reply)", b, n);
        mode = b[0];
        break;
    case 0x02: case 0x0B: case 0x0F:
        logbytes("rx", b[0] == 0x02 ? "RAW_END" : b[0] == 0x0B ? "CAL_END" : "STOP", b, n);
        mode = b[0];
        ack(b[0] == 0x02 ? "RAW_END" : b[0] == 0x0B ? "CAL_END" : "STOP");
        break;
    case 0x0D:
        logbytes("rx", "SETUP", b, n);
        if (n == 3) {
            nak("SETUP", 0x02);
            return 1;
        }
        do_setup("SETUP", b[1], b[2], b + 3, b[1] * b[2]);
        break;
    case 0x0E:
        logbytes("rx", "SETUP5", b, n);
        do_setup("SETUP5", 5, 1, b + 1, 5);
        break;
    case 0x1D:
        logbytes("rx", "LOAD", b, n);
        do_load();
        break;
    default:
        logbytes("rx", "UNKNOWN", b, n);
        nak("UNKNOWN", 0x02);
        break;
    }
    return 0;
}

/* Affine least-squares fit of cal = a*rawx + b*rawy + c over the stored points. */
static int solve3(double m[3][3], const double v[3], double out[3])
{
    double d = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
             - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
             + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
    int i, j;

    if (d > -1e-6 && d < 1e-6)
        return 0;
    for (i = 0; i < 3; i++) {
        double t[3][3];
        memcpy(t, m, sizeof t);
        for (j = 0; j < 3; j++)
            t[j][i] = v[j];
        out[i] = (t[0][0] * (t[1][1] * t[2][2] - t[1][2] * t[2][1])
                - t[0][1] * (t[1][0] * t[2][2] - t[1][2] * t[2][0])
                + t[0][2] * (t[1][0] * t[2][1] - t[1][1] * t[2][0])) / d;
    }
    return 1;
}

static int clamp(double v)
{
    return v < 0 ? 0 : v > 1023 ? 1023 : (int)(v + 0.5);
}

static void calibrate(int *x, int *y)
{
    double m[3][3] = { { 0 } }, vx[3] = { 0 }, vy[3] = { 0 }, cx[3], cy[3];
    int i, j, k;

    if (!eeprom || empty || ee_n < 3)
        return;
    for (i = 0; i < ee_n; i++) {
        double p[3] = { ee_pt[i][0], ee_pt[i][1], 1 };
        for (j = 0; j < 3; j++) {
            for (k = 0; k < 3; k++)
                m[j][k] += p[j] * p[k];
            vx[j] += p[j] * ee_pt[i][2];
            vy[j] += p[j] * ee_pt[i][3];
        }
    }
    if (!solve3(m, vx, cx) || !solve3(m, vy, cy))
        return;
    i = clamp(cx[0] * *x + cx[1] * *y + cx[2]);
    *y = clamp(cy[0] * *x + cy[1] * *y + cy[2]);
    *x = i;
}

static void feed_line(char *line)
{
    unsigned char hdr_down = digital ? 0x11 : 0x11 | (penbits << 4);
    unsigned char hdr_up = digital ? 0x10 : 0x10 | (penbits << 4);
    unsigned char p[5];
    int x, y;
    char *s = line;

    while (*s == ' ' || *s == '\t')
        s++;
    if (*s == 0 || *s == '#')
        return;
    if (strncmp(s, "reset", 5) == 0) {
        logmsg("feed: %s", s);
        mode = 0x00;
        p[0] = 0x12;
        send_bytes("RESET_NOTICE", p, 1);
    } else if (sscanf(s, "down %d %d", &x, &y) == 2) {
        if (!in_run_mode()) {
            logmsg("feed: %s (dropped: not in a run mode)", s);
            return;
        }
        logmsg("feed: %s", s);
        x = clamp(x);
        y = clamp(y);
        if (is_cal_mode())
            calibrate(&x, &y);
        p[0] = hdr_down;
        p[1] = x >> 8;
        p[2] = x & 0xFF;
        p[3] = y >> 8;
        p[4] = y & 0xFF;
        send_bytes("PEN_DOWN", p, 5);
    } else if (strncmp(s, "up", 2) == 0) {
        if (!in_run_mode()) {
            logmsg("feed: %s (dropped: not in a run mode)", s);
            return;
        }
        logmsg("feed: %s", s);
        p[0] = hdr_up;
        send_bytes("PEN_UP", p, 1);
    } else {
        logmsg("feed: %s (unknown line, ignored)", s);
    }
}

static void on_signal(int sig)
{
    (void)sig;
    stop = 1;
}

static void usage(void)
{
    fprintf(stderr, "usage: serialpanel [-n] [-e] [-d] [-p 0x00|0x04|0x08|0x0C] LINK FEED\n");
    exit(2);
}

static int open_feed(const char *path, int *is_fifo, int *fifo_writer)
{
    struct stat st;
    int fd;

    if (stat(path, &st) == 0 && S_ISFIFO(st.st_mode)) {
        *is_fifo = 1;
        fd = open(path, O_RDONLY | O_NONBLOCK);
        /* hold a writer ourselves so the FIFO never reads as EOF between writers */
        *fifo_writer = open(path, O_WRONLY | O_NONBLOCK);
        return fd;
    }
    *is_fifo = 0;
    fd = open(path, O_RDONLY | O_CREAT, 0666);
    if (fd >= 0)
        lseek(fd, 0, SEEK_END);
    return fd;
}

int main(int argc, char **argv)
{
    unsigned char cmd[512];
    int clen = 0, opt, feed, is_fifo, fifo_writer = -1;
    double cmd_start = 0, last_rx = -1e9;
    char line[256];
    int llen = 0;
    off_t feed_pos;
    struct termios tio;
    struct sigaction sa;
    struct stat st;
    char *end;

    while ((opt = getopt(argc, argv, "nedp:")) != -1) {
        switch (opt) {
        case 'n': eeprom = 0; break;
        case 'e': empty = 1; break;
        case 'd': digital = 1; break;
        case 'p':
            penbits = (int)strtol(optarg, &end, 0);
            if (*end || (penbits & ~0x0C))
                usage();
            break;
        default: usage();
        }
    }
    if (argc - optind != 2)
        usage();
    link_path = argv[optind];
    t0 = now_ms();

    /* default EEPROM: identity 4-point set in a 2x2 grid */
    {
        static const unsigned short v[4][2] = { { 102, 102 }, { 921, 102 }, { 102, 921 }, { 921, 921 } };
        int i;
        for (i = 0; i < 4; i++) {
            ee_pt[i][0] = ee_pt[i][2] = v[i][0];
            ee_pt[i][1] = ee_pt[i][3] = v[i][1];
        }
        ee_n = 4;
        ee_nx = ee_ny = 2;
        memcpy(ee_tail, "\x03\xFF\x03\xFF", 4);
    }

    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) < 0 || unlockpt(master) < 0 || !ptsname(master)) {
        perror("serialpanel: posix_openpt");
        return 1;
    }
    snprintf(slave_name, sizeof slave_name, "%s", ptsname(master));
    slave = open(slave_name, O_RDWR | O_NOCTTY);
    if (slave < 0 || tcgetattr(slave, &tio) < 0) {
        perror("serialpanel: open slave");
        return 1;
    }
    cfmakeraw(&tio);
    cfsetispeed(&tio, B9600);
    cfsetospeed(&tio, B9600);
    tcsetattr(slave, TCSANOW, &tio);
    fcntl(master, F_SETFL, fcntl(master, F_GETFL) | O_NONBLOCK);

    if (lstat(link_path, &st) == 0) {
        if (!S_ISLNK(st.st_mode)) {
            fprintf(stderr, "serialpanel: %s exists and is not a symlink\n", link_path);
            return 1;
        }
        unlink(link_path);
    }
    if (symlink(slave_name, link_path) < 0) {
        perror("serialpanel: symlink");
        return 1;
    }

    feed = open_feed(argv[optind + 1], &is_fifo, &fifo_writer);
    if (feed < 0) {
        perror("serialpanel: feed");
        unlink(link_path);
        return 1;
    }
    feed_pos = is_fifo ? 0 : lseek(feed, 0, SEEK_CUR);

    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    signal(SIGPIPE, SIG_IGN);

    fprintf(stderr, "serialpanel: %s -> %s, feed %s (%s), %s, EEPROM %s, pen bits 0x%02X\n",
            link_path, slave_name, argv[optind + 1], is_fifo ? "fifo" : "file",
            digital ? "Digital" : "DMC", !eeprom ? "absent" : empty ? "empty" : "4-point identity",
            penbits);

    while (!stop) {
        struct pollfd pfd = { master, POLLIN, 0 };
        double t;
        ssize_t n;

        poll(&pfd, 1, 20);
        t = now_ms();

        /* bytes from the host */
        if (pfd.revents & POLLIN) {
            n = read(master, cmd + clen, sizeof cmd - clen);
            if (n > 0) {
                if (clen == 0)
                    cmd_start = t;
                clen += n;
                last_rx = t;
            }
        } else if (pfd.revents & (POLLHUP | POLLERR)) {
            usleep(50000);      /* should not happen while the slave is held open; retry */
        }
        while (clen > 0) {
            int need = cmd_len(cmd, clen);
            if (need < 0 || need > clen)
                break;
            if (handle_cmd(cmd, need)) {
                clen = 0;
                break;
            }
            memmove(cmd, cmd + need, clen - need);
            clen -= need;
            cmd_start = t;
        }
        if (clen > 0 && t - cmd_start > CMD_TIMEOUT_MS) {
            logbytes("rx", "INCOMPLETE", cmd, clen);
            nak("INCOMPLETE", 0x02);
            clen = 0;
        }

        /* touch feed, unless the host may still be reading a reply */
        if (t - last_rx < HOLD_MS)
            continue;
        if (!is_fifo && fstat(feed, &st) == 0 && st.st_size < feed_pos) {
            lseek(feed, 0, SEEK_SET);      /* truncated: start over */
            feed_pos = 0;
            llen = 0;
        }
        for (;;) {
            char c;
            n = read(feed, &c, 1);
            if (n != 1)
                break;
            feed_pos++;
            if (c == '\n') {
                line[llen] = 0;
                feed_line(line);
                llen = 0;
            } else if (llen < (int)sizeof line - 1) {
                line[llen++] = c;
            }
        }
    }

    fprintf(stderr, "serialpanel: stopping, removing %s\n", link_path);
    if (lstat(link_path, &st) == 0 && S_ISLNK(st.st_mode)) {
        char target[128];
        ssize_t k = readlink(link_path, target, sizeof target - 1);
        if (k > 0) {
            target[k] = 0;
            if (strcmp(target, slave_name) == 0)
                unlink(link_path);
        }
    }
    if (fifo_writer >= 0)
        close(fifo_writer);
    close(feed);
    close(slave);
    close(master);
    return 0;
}
