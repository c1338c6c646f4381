/* Stand-in for Windows' MessageBoxW from user32.dll, for running Uninstall.Interactive off
 * Windows. It prints the caption, the text and the buttons that the type asks for, reads the
 * answer from standard input and returns its id. At the end of input it answers Cancel, or No
 * where there is no Cancel.
 *
 *   gcc -shared -fPIC -o libuser32.dll.so user32.c
 *   LD_LIBRARY_PATH=stubs/user32 ...
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { IDOK = 1, IDCANCEL = 2, IDRETRY = 4, IDYES = 6, IDNO = 7 };

/* UTF-16, as .NET marshals CharSet.Unicode, printed as UTF-8. */
static void print16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar((int)c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static int has(const int ids[3], int id)
{
    for (int i = 0; i < 3; i++)
        if (ids[i] == id) return 1;
    return 0;
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    static const struct { const char *names; int ids[3]; } sets[] = {
        [0] = {"OK", {IDOK}},
        [3] = {"Yes/No/Cancel", {IDYES, IDNO, IDCANCEL}},
        [4] = {"Yes/No", {IDYES, IDNO}},
        [5] = {"Retry/Cancel", {IDRETRY, IDCANCEL}},
    };
    static const char *names[] = {[IDOK] = "ok", [IDCANCEL] = "cancel", [IDRETRY] = "retry", [IDYES] = "yes", [IDNO] = "no"};
    unsigned buttons = type & 0xF;
    (void)window;
    if (buttons >= sizeof sets / sizeof sets[0] || !sets[buttons].names) buttons = 0;

    printf("[");
    print16(caption);
    printf("]\n");
    print16(text);
    printf("\n");
    for (;;) {
        char line[64];
        printf("%s? ", sets[buttons].names);
        fflush(stdout);
        if (!fgets(line, sizeof line, stdin)) {
            int last = has(sets[buttons].ids, IDCANCEL) ? IDCANCEL : has(sets[buttons].ids, IDNO) ? IDNO : IDOK;
            printf("%s\n", names[last]);
            return last;
        }
        line[strcspn(line, "\r\n")] = 0;
        for (char *p = line; *p; p++) *p = (char)tolower((unsigned char)*p);
        /* The answer is a button's name or its first letter. */
        for (int i = 0; i < 3 && sets[buttons].ids[i]; i++) {
            const char *name = names[sets[buttons].ids[i]];
            if (line[0] && (strcmp(line, name) == 0 || (line[1] == 0 && line[0] == name[0])))
                return sets[buttons].ids[i];
        }
    }
}
