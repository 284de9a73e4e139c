/* Stand-in for kernel32's INI API (GetPrivateProfileString) on Linux, where there is no kernel32.
   BnControlIniReader calls it through [DllImport("kernel32", CharSet = CharSet.Unicode)]; .NET finds
   this library as libkernel32.so beside the program (or through LD_LIBRARY_PATH) and hands it UTF-16
   strings. Only what the reader uses: one value by section and key, both matched ignoring case, or the
   default when the file, the section or the key is missing. The INI file is UTF-8 text (bytes that
   aren't UTF-8 are read as Latin-1). Built by kernel32.targets: gcc -shared -fPIC -O2. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

/* UTF-16 file name to UTF-8 for fopen. */
static char *to_utf8(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    unsigned char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return (char *)out;
}

/* One line of the file to UTF-16; out holds at least n units. Returns the units written. */
static size_t from_utf8(const unsigned char *s, size_t n, char16_t *out)
{
    size_t o = 0;
    for (size_t i = 0; i < n;) {
        unsigned c = s[i], len = c < 0xC2 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : c < 0xF5 ? 4 : 1;
        for (unsigned k = 1; k < len; k++)
            if (i + k >= n || (s[i + k] & 0xC0) != 0x80) len = 1;
        if (len > 1) {
            c &= 0x7F >> len;
            for (unsigned k = 1; k < len; k++) c = c << 6 | (s[i + k] & 0x3F);
        }
        i += len;
        if (c >= 0x10000) { out[o++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        out[o++] = c;
    }
    return o;
}

static char16_t fold(char16_t c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }
static int blank(char16_t c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }

static void trim(const char16_t **s, size_t *n)
{
    while (*n && blank(**s)) (*s)++, (*n)--;
    while (*n && blank((*s)[*n - 1])) (*n)--;
}

/* s[0..n) equals the zero-terminated name, ignoring case. */
static int same(const char16_t *s, size_t n, const char16_t *name)
{
    for (size_t i = 0; i < n; i++, name++)
        if (!*name || fold(s[i]) != fold(*name)) return 0;
    return !*name;
}

/* Copies as much as fits (size - 1 characters and the terminating 0); returns the characters copied. */
static int copy(char16_t *dst, int size, const char16_t *src, size_t n)
{
    if (!dst || size <= 0) return 0;
    if (n > (size_t)size - 1) n = size - 1;
    memcpy(dst, src, n * sizeof *dst);
    dst[n] = 0;
    return (int)n;
}

int GetPrivateProfileStringW(const char16_t *section, const char16_t *key, const char16_t *def,
                             char16_t *ret, int size, const char16_t *path)
{
    if (!def) def = u"";
    size_t dn = 0;
    while (def[dn]) dn++;
    char *name = path ? to_utf8(path) : NULL;
    FILE *f = name && section && key ? fopen(name, "rb") : NULL;
    free(name);
    if (!f) return copy(ret, size, def, dn);

    char *line = NULL;
    char16_t *w = NULL;
    size_t cap = 0;
    ssize_t len;
    int in = 0, r = -1;
    while (r < 0 && (len = getline(&line, &cap, f)) > 0) {
        char16_t *nw = realloc(w, len * sizeof *w);
        if (!nw) break;
        w = nw;
        const unsigned char *b = (const unsigned char *)line;
        if (len >= 3 && !memcmp(b, "\xEF\xBB\xBF", 3)) b += 3, len -= 3;
        size_t n = from_utf8(b, len, w), i = 0;
        const char16_t *s = w;
        trim(&s, &n);
        if (!n || *s == ';') continue;
        if (*s == '[') {
            while (i < n && s[i] != ']') i++;
            const char16_t *h = s + 1;
            size_t hn = i ? i - 1 : 0;
            trim(&h, &hn);
            in = same(h, hn, section);
        } else if (in) {
            while (i < n && s[i] != '=') i++;
            if (i == n) continue;
            const char16_t *k = s, *v = s + i + 1;
            size_t kn = i, vn = n - i - 1;
            trim(&k, &kn);
            trim(&v, &vn);
            if (same(k, kn, key)) r = copy(ret, size, v, vn);
        }
    }
    free(line);
    free(w);
    fclose(f);
    return r < 0 ? copy(ret, size, def, dn) : r;
}

int GetPrivateProfileString(const char16_t *, const char16_t *, const char16_t *, char16_t *, int,
                            const char16_t *) __attribute__((alias("GetPrivateProfileStringW")));
