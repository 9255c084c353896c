/*
 * Stand-in for the Windows clipboard, for ExportBridge under Mono on Linux: the five calls that it
 * imports from user32.dll (OpenClipboard, GetClipboardData, CloseClipboard) and kernel32.dll
 * (GlobalLock, GlobalUnlock). It reads the X11 CLIPBOARD selection through xclip and hands the
 * text back as NUL-terminated UTF-16LE. BOOL is a 4-byte int, as on Windows.
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CF_UNICODETEXT 13

/* The handle that GetClipboardData hands out; CloseClipboard frees it. */
static char *clipText;

int OpenClipboard(void *owner)
{
    return 1;
}

void *GetClipboardData(unsigned int format)
{
    char buf[4096], *utf8 = NULL, *in, *out;
    size_t len = 0, n, inLeft, outLeft;
    FILE *xclip;
    iconv_t cd;

    if (format != CF_UNICODETEXT) return NULL;
    xclip = popen("xclip -selection clipboard -o -t UTF8_STRING 2>/dev/null", "r");
    if (xclip == NULL) return NULL;
    while ((n = fread(buf, 1, sizeof buf, xclip)) > 0)
    {
        utf8 = realloc(utf8, len + n);
        memcpy(utf8 + len, buf, n);
        len += n;
    }
    pclose(xclip);
    if (len == 0) return NULL;

    /* A UTF-8 byte gives at most two UTF-16 bytes; calloc leaves the NUL at the end. */
    free(clipText);
    clipText = calloc(len + 1, 2);
    in = utf8;
    inLeft = len;
    out = clipText;
    outLeft = len * 2;
    cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    free(utf8);
    return clipText;
}

void *GlobalLock(void *mem)
{
    return mem;
}

int GlobalUnlock(void *mem)
{
    return 1;
}

int CloseClipboard(void)
{
    free(clipText);
    clipText = NULL;
    return 1;
}
