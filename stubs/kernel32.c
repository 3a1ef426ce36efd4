/*
 * Stand-in for kernel32 on Linux: GetPrivateProfileString, the one function that Program.cs
 * declares, reading the INI file for real. Strings arrive as UTF-16 (CharSet.Unicode); the
 * file is read as UTF-8.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* UTF-16 to UTF-8 */
static void narrow(const uint16_t *w, char *s, size_t n)
{
    size_t i = 0;
    for (; w && *w && i + 4 < n; w++) {
        unsigned c = *w;
        if (c < 0x80) {
            s[i++] = c;
        } else if (c < 0x800) {
            s[i++] = 0xc0 | c >> 6;
            s[i++] = 0x80 | (c & 0x3f);
        } else {
            s[i++] = 0xe0 | c >> 12;
            s[i++] = 0x80 | (c >> 6 & 0x3f);
            s[i++] = 0x80 | (c & 0x3f);
        }
    }
    s[i] = 0;
}

/* UTF-8 to UTF-16, at most size-1 characters and a NUL; returns the count copied */
static int widen(const char *s, uint16_t *w, int size)
{
    int n = 0;
    if (size <= 0)
        return 0;
    while (*s && n < size - 1) {
        unsigned c = (unsigned char)*s++;
        if (c >= 0xe0 && s[0] && s[1]) {
            c = (c & 0x0f) << 12 | (s[0] & 0x3f) << 6 | (s[1] & 0x3f);
            s += 2;
        } else if (c >= 0xc0 && s[0]) {
            c = (c & 0x1f) << 6 | (*s++ & 0x3f);
        }
        w[n++] = c;
    }
    w[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *e = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

int GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *def,
    uint16_t *retStr, int bufferSize, const uint16_t *filePath)
{
    char sec[256], k[256], path[4096], value[1024], line[1024];
    int in = 0;
    narrow(section, sec, sizeof sec);
    narrow(key, k, sizeof k);
    narrow(def, value, sizeof value);
    narrow(filePath, path, sizeof path);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';

    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq = strchr(s, '=');
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end)
                *end = 0;
            in = strcasecmp(trim(s + 1), sec) == 0;
        } else if (in && eq) {
            *eq = 0;
            if (strcasecmp(trim(s), k) == 0) {
                snprintf(value, sizeof value, "%s", trim(eq + 1));
                break;
            }
        }
    }
    if (f)
        fclose(f);
    return widen(value, retStr, bufferSize);
}
