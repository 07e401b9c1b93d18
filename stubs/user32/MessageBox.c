/*
 * Stand-in for user32.dll's MessageBox, for running the updater on Linux, which has no user32.
 * Windows uses the real one. It writes the caption and the text to standard error and returns
 * IDOK (1) at once, as if the user had pressed OK. Built by user32.targets as libuser32.dll.so,
 * a name that .NET probes for the updater's [DllImport("user32.dll")].
 */
#include <stdint.h>
#include <stdio.h>

/* Writes UTF-16 text, as .NET passes it for CharSet.Unicode, to standard error as UTF-8. */
static void write_utf16(const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c < 0x80)
            fputc((int)c, stderr);
        else if (c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)window;
    (void)type;
    write_utf16(caption);
    fputc('\n', stderr);
    write_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}

int MessageBox(void *window, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    return MessageBoxW(window, text, caption, type);
}
