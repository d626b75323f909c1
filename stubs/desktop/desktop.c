/* Stand-in for the Windows desktop, which is not on these machines: the user32, gdi32 and winmm
 * functions of src/Native.cs, put beside the agent under those DLL names. Its screen is a fixed
 * 1280x720 gradient; input and windows are written to stderr as "[desktop] ..." lines. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>

#define WIDTH 1280
#define HEIGHT 720
#define WM_QUIT 0x0012

typedef struct { int32_t dx, dy, mouseData; uint32_t dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uintptr_t hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;
/* Only the leading fields that GetDIBits reads. */
typedef struct { int32_t biSize, biWidth, biHeight; uint16_t biPlanes, biBitCount; } BITMAPINFOHEADER;

/* The one posted message that waits for GetMessageW; every handle is a dummy 1. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static MSG mailbox;
static int waiting;

/* UTF-16 units as UTF-8, each on its own (a surrogate pair is not joined). */
static void put_utf16(const uint16_t *s, int n) {
    for (int i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

uint32_t timeBeginPeriod(uint32_t period) { return 0; }
uint32_t timeEndPeriod(uint32_t period) { return 0; }

int32_t SetProcessDPIAware(void) { return 1; }
int32_t GetSystemMetrics(int32_t index) { return index == 0 ? WIDTH : index == 1 ? HEIGHT : 0; }
uintptr_t GetDC(uintptr_t window) { return 1; }
int32_t ReleaseDC(uintptr_t window, uintptr_t dc) { return 1; }

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size) {
    static const char *buttons[] = { "left", "right", "middle" };
    if (size != sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0) {
            uint32_t f = in->u.mi.dwFlags;
            if (f & 0x0001) fprintf(stderr, "[desktop] mouse move %d,%d\n", in->u.mi.dx, in->u.mi.dy);
            for (int b = 0; b < 3; b++) {
                if (f & (0x0002 << 2 * b)) fprintf(stderr, "[desktop] button %s down\n", buttons[b]);
                if (f & (0x0004 << 2 * b)) fprintf(stderr, "[desktop] button %s up\n", buttons[b]);
            }
            if (f & 0x0800) fprintf(stderr, "[desktop] wheel %d\n", in->u.mi.mouseData);
        } else if (in->u.ki.dwFlags & 0x0004) {
            fputs("[desktop] text '", stderr);
            put_utf16(&in->u.ki.wScan, 1);
            fprintf(stderr, "' %s\n", in->u.ki.dwFlags & 0x0002 ? "up" : "down");
        } else {
            fprintf(stderr, "[desktop] key 0x%02X %s\n", in->u.ki.wVk, in->u.ki.dwFlags & 0x0002 ? "up" : "down");
        }
    }
    fflush(stderr);
    return count;
}

uintptr_t CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *text, uint32_t style,
                          int32_t x, int32_t y, int32_t width, int32_t height,
                          uintptr_t parent, uintptr_t menu, uintptr_t instance, uintptr_t param) {
    int n = 0;
    while (text && text[n]) n++;
    fputs("[desktop] window '", stderr);
    put_utf16(text, n);
    fprintf(stderr, "' at %d,%d %d×%d\n", x, y, width, height);
    fflush(stderr);
    return 1;
}

int32_t GetMessageW(MSG *msg, uintptr_t window, uint32_t min, uint32_t max) {
    pthread_mutex_lock(&lock);
    while (!waiting) pthread_cond_wait(&posted, &lock);
    *msg = mailbox;
    waiting = 0;
    pthread_mutex_unlock(&lock);
    return msg->message != WM_QUIT;
}

intptr_t DispatchMessageW(const MSG *msg) { return 0; }

int32_t PostMessageW(uintptr_t window, uint32_t message, intptr_t wParam, intptr_t lParam) {
    pthread_mutex_lock(&lock);
    mailbox = (MSG){ window, message, wParam, lParam, 0, 0, 0 };
    waiting = 1;
    pthread_cond_signal(&posted);
    pthread_mutex_unlock(&lock);
    return 1;
}

int32_t DestroyWindow(uintptr_t window) {
    fputs("[desktop] window closed\n", stderr);
    fflush(stderr);
    return 1;
}

uintptr_t CreateCompatibleDC(uintptr_t dc) { return 1; }
uintptr_t CreateCompatibleBitmap(uintptr_t dc, int32_t width, int32_t height) { return 1; }
uintptr_t SelectObject(uintptr_t dc, uintptr_t obj) { return 1; }
int32_t BitBlt(uintptr_t dc, int32_t x, int32_t y, int32_t cx, int32_t cy, uintptr_t src, int32_t x1, int32_t y1, uint32_t rop) { return 1; }
int32_t DeleteObject(uintptr_t obj) { return 1; }
int32_t DeleteDC(uintptr_t dc) { return 1; }

/* The screen as 32-bit BGRA rows: blue grows to the right, green downwards. */
int32_t GetDIBits(uintptr_t dc, uintptr_t bitmap, uint32_t start, uint32_t lines, uint8_t *bits,
                  BITMAPINFOHEADER *info, uint32_t usage) {
    if (info->biBitCount != 32 || info->biWidth != WIDTH) return 0;
    for (uint32_t r = 0; r < lines && start + r < HEIGHT; r++) {
        uint32_t y = info->biHeight < 0 ? start + r : HEIGHT - 1 - (start + r);
        for (int x = 0; x < WIDTH; x++) {
            uint8_t *p = bits + ((size_t)r * WIDTH + x) * 4;
            p[0] = x * 255 / (WIDTH - 1);
            p[1] = y * 255 / (HEIGHT - 1);
            p[2] = 96;
            p[3] = 255;
        }
    }
    return lines;
}
