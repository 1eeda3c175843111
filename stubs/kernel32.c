/* Stand-in for the five kernel32 functions that ReadLockFile calls, which these machines do not
   have: OutputDebugString writes to stderr (the stand-in's debugger view), and the four
   private-profile functions read and write INI files. Strings are ANSI, as the imports marshal
   them. A '\' in a file path is read as '/', since MONO_IOMAP does not reach native code. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int (*line_fn)(void *ctx, const char *section, const char *key, const char *value, size_t start, size_t end);

void OutputDebugString(const char *message)
{
    fprintf(stderr, "%s\n", message);
}

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static char *unix_path(const char *file)
{
    char *path = strdup(file), *c;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    return path;
}

/* The whole file as a string; an empty one when it cannot be read. */
static char *read_file(const char *file)
{
    char *path = unix_path(file), *text;
    FILE *f = fopen(path, "rb");
    long size = 0;
    free(path);
    if (f && fseek(f, 0, SEEK_END) == 0)
        size = ftell(f);
    text = calloc(1, size > 0 ? size + 1 : 1);
    if (f && size > 0) {
        rewind(f);
        size = fread(text, 1, size, f);
        text[size] = '\0';
    }
    if (f)
        fclose(f);
    return text;
}

/* Calls fn for each section header (key NULL) and each key=value line, with the offsets of the
   line and of the one after it, until fn returns non-zero. */
static void each_line(const char *text, line_fn fn, void *ctx)
{
    char section[1024] = "";
    size_t pos = 0, len = strlen(text);
    while (pos < len) {
        size_t end = pos;
        int stop = 0;
        char *line, *s, *eq;
        while (end < len && text[end] != '\n')
            end++;
        line = strndup(text + pos, end - pos);
        if (end < len)
            end++;
        s = trim(line);
        eq = strchr(s, '=');
        if (s[0] == '[' && strchr(s, ']')) {
            *strchr(s, ']') = '\0';
            snprintf(section, sizeof section, "%s", trim(s + 1));
            stop = fn(ctx, section, NULL, NULL, pos, end);
        } else if (eq) {
            *eq = '\0';
            stop = fn(ctx, section, trim(s), trim(eq + 1), pos, end);
        }
        free(line);
        if (stop)
            return;
        pos = end;
    }
}

struct lookup { const char *section, *key; char *value; };

static int find_value(void *ctx, const char *section, const char *key, const char *value, size_t start, size_t end)
{
    struct lookup *l = ctx;
    if (key && strcasecmp(section, l->section) == 0 && strcasecmp(key, l->key) == 0) {
        l->value = strdup(value);
        return 1;
    }
    return 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
    struct lookup l = { section, key, NULL };
    char *text = read_file(file);
    int count;
    each_line(text, find_value, &l);
    count = snprintf(buffer, size, "%s", l.value ? l.value : def);
    if (count > size - 1)
        count = size - 1;
    free(l.value);
    free(text);
    return count;
}

/* Where a key goes: the line that holds it, else the end of its section's last line. */
struct place { const char *section, *key; long key_start, key_end, section_end; };

static int find_place(void *ctx, const char *section, const char *key, const char *value, size_t start, size_t end)
{
    struct place *p = ctx;
    if (strcasecmp(section, p->section) != 0 || (key == NULL && p->section_end >= 0))
        return 0;
    p->section_end = end;
    if (key && strcasecmp(key, p->key) == 0) {
        p->key_start = start;
        p->key_end = end;
        return 1;
    }
    return 0;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    struct place p = { section, key, -1, -1, -1 };
    char *text = read_file(file), *path = unix_path(file);
    FILE *f = fopen(path, "wb");
    size_t len = strlen(text), head, tail;
    free(path);
    if (!f) {
        free(text);
        return 0;
    }
    each_line(text, find_place, &p);
    head = p.key_start >= 0 ? (size_t)p.key_start : p.section_end >= 0 ? (size_t)p.section_end : len;
    tail = p.key_end >= 0 ? (size_t)p.key_end : head;
    fwrite(text, 1, head, f);
    if (head > 0 && text[head - 1] != '\n')
        fputs("\n", f);
    if (p.section_end < 0)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s\n", key, value);
    fwrite(text + tail, 1, len - tail, f);
    free(text);
    return fclose(f) == 0;
}

/* A list of NUL-ended strings, as the section functions return it. */
struct list { const char *section; char *buffer; unsigned size, used; };

static void add(struct list *l, const char *a, const char *b)
{
    size_t len = strlen(a) + (b ? strlen(b) + 1 : 0);
    if (l->used + len + 2 > l->size)
        return;
    sprintf(l->buffer + l->used, b ? "%s=%s" : "%s", a, b);
    l->used += len + 1;
}

static unsigned finish(struct list *l)
{
    if (l->size > 0)
        l->buffer[l->used] = '\0';
    return l->used;
}

static int add_key(void *ctx, const char *section, const char *key, const char *value, size_t start, size_t end)
{
    struct list *l = ctx;
    if (key && strcasecmp(section, l->section) == 0)
        add(l, key, value);
    return 0;
}

static int add_section(void *ctx, const char *section, const char *key, const char *value, size_t start, size_t end)
{
    if (key == NULL)
        add(ctx, section, NULL);
    return 0;
}

unsigned GetPrivateProfileSection(const char *section, char *buffer, unsigned size, const char *file)
{
    struct list l = { section, buffer, size, 0 };
    char *text = read_file(file);
    each_line(text, add_key, &l);
    free(text);
    return finish(&l);
}

unsigned GetPrivateProfileSectionNames(char *buffer, unsigned size, const char *file)
{
    struct list l = { NULL, buffer, size, 0 };
    char *text = read_file(file);
    each_line(text, add_section, &l);
    free(text);
    return finish(&l);
}
