/*
 * Stand-in for the Windows headers (windef.h, winerror.h, setupapi.h) on Linux; not the real
 * ones. Shared declarations of libwin32stub.so: win32.c (kernel32/user32/setupapi/hid) and
 * usbdriver.c (the MES_2X USB touch-panel driver). Sizes follow 64-bit Windows, which is what the
 * C# declarations of GlobalCommon.Win32Rap marshal to under 64-bit Mono.
 */
#ifndef STUB_H
#define STUB_H

#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;                       /* 4-byte Win32 BOOL */
typedef unsigned char BOOLEAN;          /* 1-byte BOOLEAN (hid.dll) */
typedef uint32_t DWORD;
typedef void *HANDLE;

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* Win32 error codes, handed to Mono through errno (Marshal.GetLastWin32Error reads errno). */
#define ERROR_SUCCESS                   0
#define ERROR_INVALID_FUNCTION          1
#define ERROR_FILE_NOT_FOUND            2
#define ERROR_PATH_NOT_FOUND            3
#define ERROR_ACCESS_DENIED             5
#define ERROR_INVALID_HANDLE            6
#define ERROR_NOT_ENOUGH_MEMORY         8
#define ERROR_INVALID_DATA              13
#define ERROR_BAD_COMMAND               22
#define ERROR_GEN_FAILURE               31
#define ERROR_FILE_EXISTS               80
#define ERROR_INVALID_PARAMETER         87
#define ERROR_INSUFFICIENT_BUFFER       122
#define ERROR_NO_MORE_ITEMS             259
#define ERROR_DEVICE_NOT_CONNECTED      1167
#define ERROR_INVALID_WINDOW_HANDLE     1400
#define ERROR_INVALID_CURSOR_HANDLE     1402
#define ERROR_INVALID_USER_BUFFER       1784
#define ERROR_RESOURCE_TYPE_NOT_FOUND   1813
#define ERROR_RESOURCE_NAME_NOT_FOUND   1814

typedef struct {
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

/* Touch panel driver structures (W32Struct.cs, Pack = 1). */
#pragma pack(push, 1)
typedef struct {
    uint8_t PointNum_X, PointNum_Y;
    uint16_t PointNum, XMax, YMax;
    uint16_t RAW_X[25], RAW_Y[25], CAL_X[25], CAL_Y[25];
} TPD_EEPROM_LOAD_DATA;

typedef struct {
    char id[8];
    uint8_t available, IsEEPROM, FirmwareCalibration, IsDigitalMode;
} TPD_DEVINFO;

typedef struct {
    uint16_t data;
    uint8_t reserve[2];
} TPD_DEVSTATE;

typedef struct {
    uint8_t stat;
    uint16_t x, y;
} TP_RAW_DATA;
#pragma pack(pop)

_Static_assert(sizeof(TPD_EEPROM_LOAD_DATA) == 208, "TPD_EEPROM_LOAD_DATA");
_Static_assert(sizeof(TPD_DEVINFO) == 12, "TPD_DEVINFO");
_Static_assert(sizeof(TPD_DEVSTATE) == 4, "TPD_DEVSTATE");
_Static_assert(sizeof(TP_RAW_DATA) == 5, "TP_RAW_DATA");

/* Internal to the library from here on (not exported). */
#pragma GCC visibility push(hidden)

/* Handles given out by the library (win32.c). Values are never reused within a process. */
enum htype { H_DEVINFO = 1, H_HID, H_PANEL, H_ICON };

struct hobj {
    uintptr_t value;    /* 0 = free slot */
    int type;
    int arg;            /* H_PANEL: panel index; H_ICON: image id */
    int arg2;           /* H_ICON: system cursor id of a shared LoadCursor handle, else 0 */
    void *ptr;          /* H_DEVINFO: the interface snapshot */
};

/* The one lock of the library: handle table, panels, cursors. */
void stub_lock(void);
void stub_unlock(void);
/* With the lock held. */
uintptr_t stub_handle_new(int type, int arg, void *ptr);
struct hobj *stub_handle_get(HANDLE h, int type);     /* type 0: any type */
void stub_handle_free(struct hobj *o);

/* Appends one line (no newline in fmt) to $TP_JOURNAL with a single O_APPEND write. */
void stub_journal(const char *fmt, ...) __attribute__((format(printf, 1, 2)));

/* USB touch panels (usbdriver.c), with the lock held. */
#define USB_MAX_PANELS 16
#define DEVPATH_MAX 128
extern const GUID TPD_INTERFACE_GUID;
/* Fills the device paths of the panels present now (index = position); returns the count. */
int usb_panel_paths(char paths[][DEVPATH_MAX], int max);
/* Panel index of a present panel with this device path (case-insensitive), or -1. */
int usb_panel_find(const char *path);

#pragma GCC visibility pop

#endif
