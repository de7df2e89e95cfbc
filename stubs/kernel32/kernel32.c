/* Stand-in for Windows' kernel32 profile functions, for machines without Windows.
   Only the two that src/Helper/IniFile.cs imports, written from that caller and the documented
   behaviour of the calls; src/Helper/Helper.csproj builds it into libkernel32.so when not on Windows.
   A backslash in a path is a separator, as on Windows; sections and keys match whatever their case. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* The whole file as a string, or NULL when there is none. */
static char *read_all(const char *path)
{
    char *name = unix_path(path), *text;
    FILE *f = fopen(name, "rb");
    long n;
    free(name);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(n + 1);
    n = (long)fread(text, 1, n, f);
    text[n] = 0;
    fclose(f);
    return text;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b))
        (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - b) == n && strncasecmp(b, name, n) == 0;
}

/* Where a key stands: its line and value, or else the end of its section's last line (NULL: no section). */
struct place
{
    const char *line, *line_end, *value, *value_end, *section_end;
};

static struct place find(const char *text, const char *section, const char *key)
{
    struct place at = {0};
    const char *p = text;
    int in_section = 0;
    while (*p)
    {
        const char *eol = strchr(p, '\n');
        const char *next = eol ? eol + 1 : p + strlen(p);
        const char *b = p, *e = eol ? eol : next;
        trim(&b, &e);
        if (b < e && *b == '[')
        {
            const char *nb = b + 1, *ne = memchr(b, ']', e - b);
            if (ne)
                trim(&nb, &ne);
            in_section = ne && same(nb, ne, section);
        }
        else if (in_section && b < e && *b != ';')
        {
            const char *kb = b, *ke = memchr(b, '=', e - b);
            if (ke)
            {
                const char *vb = ke + 1, *ve = e;
                trim(&kb, &ke);
                if (same(kb, ke, key))
                {
                    trim(&vb, &ve);
                    if (ve - vb >= 2 && (*vb == '"' || *vb == '\'') && ve[-1] == *vb)
                        vb++, ve--;
                    at.line = p, at.line_end = next, at.value = vb, at.value_end = ve;
                    return at;
                }
            }
        }
        if (in_section && b < e)
            at.section_end = next;
        p = next;
    }
    return at;
}

/* Copies the key's value (or the default) into the buffer, cut to its size; returns the count copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    char *text = read_all(path);
    const char *b = def ? def : "", *e = b + strlen(b);
    int n;
    struct place at = {0};
    if (text)
        at = find(text, section, key);
    if (at.line)
        b = at.value, e = at.value_end;
    else
        trim(&b, &e);
    n = (int)(e - b);
    if (size <= 0)
        n = 0;
    else
    {
        if (n > size - 1)
            n = size - 1;
        memcpy(buffer, b, n);
        buffer[n] = 0;
    }
    free(text);
    return n;
}

/* Writes or replaces the key, adding the section, or the file, when missing; nonzero when written. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *text = read_all(path), *name = unix_path(path);
    FILE *out = fopen(name, "wb");
    struct place at;
    free(name);
    if (!text)
        text = strdup("");
    if (!out)
    {
        free(text);
        return 0;
    }
    at = find(text, section, key);
    if (at.line)
    {
        fwrite(text, 1, at.line - text, out);
        fprintf(out, "%s=%s\r\n%s", key, value, at.line_end);
    }
    else if (at.section_end)
    {
        fwrite(text, 1, at.section_end - text, out);
        fprintf(out, "%s%s=%s\r\n%s", at.section_end[-1] == '\n' ? "" : "\r\n", key, value, at.section_end);
    }
    else
        fprintf(out, "%s%s[%s]\r\n%s=%s\r\n", text, *text && text[strlen(text) - 1] != '\n' ? "\r\n" : "", section, key, value);
    fclose(out);
    free(text);
    return 1;
}
