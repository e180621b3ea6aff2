/* Stand-in helpers shared by the native stand-ins: finding the simulated machine, reading its files, tracing. */
#ifndef MACHINE_H
#define MACHINE_H

#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* The firmware's calls, exported by libtorritixfw.so. */
int fw_smi(uint32_t regs[6], uint8_t *buffer, uint32_t length);
int fw_daci(const uint8_t *request, uint32_t requestLength, uint8_t *response, uint32_t responseCapacity,
            uint32_t *responseLength, const char *password);

/* The lines of a machine file: trimmed, without blanks and # comments. */
typedef struct {
    char **line;
    int count;
} Lines;

/* Writes the machine folder chosen by CPS_MACHINE (default x64) into dir, as an absolute path. */
static inline void machine_dir(char *dir, size_t size)
{
    const char *name = getenv("CPS_MACHINE");
    char path[PATH_MAX], cwd[PATH_MAX];
    const char *slash;
    Dl_info info;

    if (name == NULL || *name == '\0')
        name = "x64";
    if (strchr(name, '/') != NULL)
        snprintf(path, sizeof path, "%s", name);
    else if (dladdr((void *)machine_dir, &info) && info.dli_fname != NULL
             && (slash = strrchr(info.dli_fname, '/')) != NULL)
        snprintf(path, sizeof path, "%.*s/machine/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
    else
        snprintf(path, sizeof path, "machine/%s", name);
    if (path[0] == '/' || getcwd(cwd, sizeof cwd) == NULL)
        snprintf(dir, size, "%s", path);
    else if (snprintf(dir, size, "%s/%s", cwd, path) >= (int)size)
        dir[size - 1] = '\0';
}

/* Returns 1 (and records the new folder in loaded) when the machine folder differs from loaded. */
static inline int machine_changed(char loaded[PATH_MAX])
{
    char dir[PATH_MAX];

    machine_dir(dir, sizeof dir);
    if (strcmp(dir, loaded) == 0)
        return 0;
    snprintf(loaded, PATH_MAX, "%s", dir);
    return 1;
}

static inline char *trim(char *s)
{
    char *end;

    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static inline void lines_free(Lines *l)
{
    int i;

    for (i = 0; i < l->count; i++)
        free(l->line[i]);
    free(l->line);
    l->line = NULL;
    l->count = 0;
}

/* Replaces l with the lines of dir/file (none when the file is missing). */
static inline void lines_load(Lines *l, const char *dir, const char *file)
{
    char path[PATH_MAX];
    char *buf = NULL, *s;
    size_t cap = 0;
    FILE *f;

    lines_free(l);
    if (snprintf(path, sizeof path, "%s/%s", dir, file) >= (int)sizeof path)
        return;
    f = fopen(path, "r");
    if (f == NULL)
        return;
    while (getline(&buf, &cap, f) != -1) {
        s = trim(buf);
        if (*s == '\0' || *s == '#')
            continue;
        l->line = realloc(l->line, (l->count + 1) * sizeof *l->line);
        l->line[l->count++] = strdup(s);
    }
    free(buf);
    fclose(f);
}

/* The rest of the first line starting with prefix (leading blanks skipped), or NULL. */
static inline const char *lines_value(const Lines *l, const char *prefix)
{
    size_t n = strlen(prefix);
    const char *s;
    int i;

    for (i = 0; i < l->count; i++) {
        if (strncmp(l->line[i], prefix, n) == 0) {
            s = l->line[i] + n;
            while (isspace((unsigned char)*s))
                s++;
            return s;
        }
    }
    return NULL;
}

/* 1 when the machine.txt line drivers=... lists driver. */
static inline int machine_has_driver(const Lines *machine, const char *driver)
{
    const char *s = lines_value(machine, "drivers=");
    size_t n = strlen(driver), len;

    while (s != NULL && *s != '\0') {
        s += strspn(s, ", \t");
        len = strcspn(s, ", \t");
        if (len == n && strncasecmp(s, driver, n) == 0)
            return 1;
        s += len;
    }
    return 0;
}

static inline int tracing(void)
{
    const char *t = getenv("CPS_TRACE");

    return t != NULL && strcmp(t, "1") == 0;
}

static inline int hex_digit(char c)
{
    return isdigit((unsigned char)c) ? c - '0' : tolower((unsigned char)c) - 'a' + 10;
}

/* Decodes hex digit pairs from s (at most n chars) into out (at most max bytes); returns the byte count. */
static inline size_t hex_parse(const char *s, size_t n, uint8_t *out, size_t max)
{
    size_t count = 0;

    while (n >= 2 && count < max && isxdigit((unsigned char)s[0]) && isxdigit((unsigned char)s[1])) {
        out[count++] = (uint8_t)(hex_digit(s[0]) << 4 | hex_digit(s[1]));
        s += 2;
        n -= 2;
    }
    return count;
}

static inline void hex_print(FILE *f, const uint8_t *p, size_t n)
{
    size_t i;

    for (i = 0; i < n; i++)
        fprintf(f, "%02X", p[i]);
}

static inline uint16_t get_u16(const uint8_t *p)
{
    return (uint16_t)(p[0] | p[1] << 8);
}

static inline uint32_t get_u32(const uint8_t *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static inline void put_u16(uint8_t *p, uint16_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
}

static inline void put_u32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
    p[2] = (uint8_t)(v >> 16);
    p[3] = (uint8_t)(v >> 24);
}

#endif
