/*
 * Stand-in for the phone's native libraries, built as libcoredll.so, libsms.so and libril.so so
 * that the program's DllImports of coredll.dll, sms.dll and ril.dll find it:
 * - GetDeviceUniqueID: SHA-1 of this machine's id (/etc/machine-id) and the application data.
 * - GetDeviceCaps: the X display's dots per inch (96 without a display).
 * - SmsGetPhoneNumber: the SIM's number, taken from the GWR_SIM_NUMBER environment variable;
 *   fails when it is unset, as with no SIM.
 * - RIL_*: the radio; reports the serving cell given as "mcc,mnc,lac,cellid" in GWR_CELL, or no
 *   carrier when it is unset.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* SHA-1 (FIPS 180-4) */
#define ROL(x, n) (((x) << (n)) | ((x) >> (32 - (n))))

static void sha1_block(uint32_t h[5], const uint8_t *p)
{
    uint32_t w[80], a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f, k, t;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | p[4 * i + 1] << 16 | p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 80; i++)
        w[i] = ROL(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
    for (int i = 0; i < 80; i++) {
        if (i < 20) { f = (b & c) | (~b & d); k = 0x5A827999; }
        else if (i < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
        else if (i < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; }
        else { f = b ^ c ^ d; k = 0xCA62C1D6; }
        t = ROL(a, 5) + f + e + k + w[i];
        e = d; d = c; c = ROL(b, 30); b = a; a = t;
    }
    h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e;
}

static void sha1(const uint8_t *data, size_t len, uint8_t out[20])
{
    uint32_t h[5] = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 };
    uint8_t block[64];
    size_t i;
    for (i = 0; i + 64 <= len; i += 64)
        sha1_block(h, data + i);
    size_t rest = len - i;
    memset(block, 0, 64);
    memcpy(block, data + i, rest);
    block[rest] = 0x80;
    if (rest >= 56) {
        sha1_block(h, block);
        memset(block, 0, 64);
    }
    uint64_t bits = (uint64_t)len * 8;
    for (int j = 0; j < 8; j++)
        block[63 - j] = (uint8_t)(bits >> (8 * j));
    sha1_block(h, block);
    for (int j = 0; j < 20; j++)
        out[j] = (uint8_t)(h[j / 4] >> (24 - 8 * (j % 4)));
}

int32_t GetDeviceUniqueID(const uint8_t *appData, int32_t cbAppData, int32_t version, uint8_t *out, uint32_t *cbOut)
{
    uint8_t buf[4096];
    size_t n = 0;
    FILE *f = fopen("/etc/machine-id", "r");
    if (f) {
        n = fread(buf, 1, 64, f);
        fclose(f);
    }
    if (cbAppData < 0 || n + (size_t)cbAppData > sizeof buf || *cbOut < 20)
        return (int32_t)0x80070057; /* E_INVALIDARG */
    memcpy(buf + n, appData, cbAppData);
    sha1(buf, n + cbAppData, out);
    *cbOut = 20;
    return 0;
}

int32_t GetDeviceCaps(void *hdc, int32_t index)
{
    if (index != 88 && index != 90) /* LOGPIXELSX, LOGPIXELSY */
        return 0;
    int dpi = 96;
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    if (x11) {
        void *(*open)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
        int (*screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
        int (*px)(void *, int) = (int (*)(void *, int))dlsym(x11, index == 88 ? "XDisplayWidth" : "XDisplayHeight");
        int (*mm)(void *, int) = (int (*)(void *, int))dlsym(x11, index == 88 ? "XDisplayWidthMM" : "XDisplayHeightMM");
        int (*close)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
        void *display = open ? open(NULL) : NULL;
        if (display) {
            int s = screen(display);
            if (mm(display, s) > 0)
                dpi = (int)(px(display, s) * 25.4 / mm(display, s) + 0.5);
            close(display);
        }
    }
    return dpi;
}

intptr_t SmsGetPhoneNumber(uint8_t *address)
{
    const char *number = getenv("GWR_SIM_NUMBER");
    if (!number || !*number)
        return (int32_t)0x80004005; /* E_FAIL: no SIM */
    /* SMS_ADDRESS: the address type, then the number in UTF-16, 256 characters at most. */
    int32_t type = number[0] == '+' ? 1 : 0; /* international, unknown */
    memcpy(address, &type, 4);
    size_t len = strlen(number);
    if (len > 255)
        len = 255;
    for (size_t i = 0; i <= len; i++) {
        address[4 + 2 * i] = i < len ? (uint8_t)number[i] : 0;
        address[5 + 2 * i] = 0;
    }
    return 0;
}

typedef void (*RilResult)(uint32_t code, intptr_t cmd, const void *data, uint32_t cbData, uint32_t param);

struct ril {
    RilResult result;
    uint32_t param;
    intptr_t next;
};

int32_t RIL_Initialize(uint32_t index, RilResult result, void *notify, uint32_t classes, uint32_t param, struct ril **handle)
{
    struct ril *r = calloc(1, sizeof *r);
    r->result = result;
    r->param = param;
    r->next = 1;
    *handle = r;
    return 0;
}

/* Answers at once through the result callback, with RILCELLTOWERINFO's first six fields. */
intptr_t RIL_GetCellTowerInfo(struct ril *r)
{
    intptr_t cmd = r->next++;
    uint32_t info[6] = { sizeof info, 0x0F, 0, 0, 0, 0 };
    const char *cell = getenv("GWR_CELL");
    if (cell && sscanf(cell, "%u,%u,%u,%u", &info[2], &info[3], &info[4], &info[5]) == 4)
        r->result(1, cmd, info, sizeof info, r->param); /* RIL_RESULT_OK */
    else
        r->result(2, cmd, NULL, 0, r->param); /* RIL_RESULT_NOCARRIER */
    return cmd;
}

int32_t RIL_Deinitialize(struct ril *r)
{
    free(r);
    return 0;
}
