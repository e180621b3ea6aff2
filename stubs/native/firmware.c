/* Stand-in for the Torritix BIOS firmware: answers A3 SMI and DACI calls from the machine's smi.txt and daci.txt. */
#include "machine.h"
#include <pthread.h>

#define MAX_VARS 256

typedef struct {
    const char *name;
    int index;
    int shift;
    uint32_t mask;
} Reg;

static const Reg regs_table[] = {
    { "eax", 0, 0, 0xFFFFFFFF }, { "ebx", 1, 0, 0xFFFFFFFF }, { "ecx", 2, 0, 0xFFFFFFFF },
    { "edx", 3, 0, 0xFFFFFFFF }, { "esi", 4, 0, 0xFFFFFFFF }, { "edi", 5, 0, 0xFFFFFFFF },
    { "ax", 0, 0, 0xFFFF }, { "bx", 1, 0, 0xFFFF }, { "cx", 2, 0, 0xFFFF }, { "dx", 3, 0, 0xFFFF },
    { "al", 0, 0, 0xFF }, { "ah", 0, 8, 0xFF }, { "bl", 1, 0, 0xFF }, { "bh", 1, 8, 0xFF },
    { "cl", 2, 0, 0xFF }, { "ch", 2, 8, 0xFF }, { "dl", 3, 0, 0xFF }, { "dh", 3, 8, 0xFF },
};

static pthread_mutex_t fw_lock = PTHREAD_MUTEX_INITIALIZER;
static char loaded[PATH_MAX];
static Lines smi, daci;
static struct {
    char name[64];
    uint32_t value;
} vars[MAX_VARS];
static int nvars;
static uint32_t last_regs[6];
static int last_entry = -1;

static const Reg *reg_find(const char *name, size_t n)
{
    size_t i;

    for (i = 0; i < sizeof regs_table / sizeof regs_table[0]; i++)
        if (strlen(regs_table[i].name) == n && strncasecmp(regs_table[i].name, name, n) == 0)
            return &regs_table[i];
    return NULL;
}

static uint32_t reg_get(const Reg *r, const uint32_t regs[6])
{
    return regs[r->index] >> r->shift & r->mask;
}

static void reg_set(const Reg *r, uint32_t regs[6], uint32_t value)
{
    regs[r->index] = (regs[r->index] & ~(r->mask << r->shift)) | (value & r->mask) << r->shift;
}

static int var_find(const char *name, size_t n)
{
    int i;

    for (i = 0; i < nvars; i++)
        if (strlen(vars[i].name) == n && strncmp(vars[i].name, name, n) == 0)
            return i;
    return -1;
}

static uint32_t var_get(const char *name, size_t n)
{
    int i = var_find(name, n);

    return i < 0 ? 0 : vars[i].value;
}

static void var_set(const char *name, size_t n, uint32_t value)
{
    int i = var_find(name, n);

    if (i < 0 && nvars < MAX_VARS && n < sizeof vars[0].name) {
        i = nvars++;
        memcpy(vars[i].name, name, n);
        vars[i].name[n] = '\0';
    }
    if (i >= 0)
        vars[i].value = value;
}

/* Parses n chars of hex into *value; 1 when they are all hex digits. */
static int hex_value(const char *s, size_t n, uint32_t *value)
{
    char text[32];
    char *end;

    if (n == 0 || n >= sizeof text)
        return 0;
    memcpy(text, s, n);
    text[n] = '\0';
    *value = (uint32_t)strtoul(text, &end, 16);
    return *end == '\0';
}

/* Returns the next blank-separated token of *p (a "quoted" part may hold blanks) and its length in *n. */
static const char *token(const char **p, size_t *n)
{
    const char *s = *p, *start;
    int quoted = 0;

    while (isspace((unsigned char)*s))
        s++;
    start = s;
    while (*s != '\0' && (quoted || !isspace((unsigned char)*s))) {
        if (*s == '"')
            quoted = !quoted;
        s++;
    }
    *p = s;
    *n = (size_t)(s - start);
    return *n > 0 ? start : NULL;
}

/* 1 when every reg=hex pair before "=>" in line equals the caller's register. */
static int smi_matches(const char *line, const uint32_t regs[6])
{
    const char *arrow = strstr(line, "=>");
    const char *p = line, *t, *eq;
    const Reg *r;
    uint32_t value;
    size_t n;

    if (arrow == NULL)
        return 0;
    while ((t = token(&p, &n)) != NULL && t < arrow) {
        eq = memchr(t, '=', n);
        if (eq == NULL || (r = reg_find(t, (size_t)(eq - t))) == NULL)
            return 0;
        if (!hex_value(eq + 1, n - (size_t)(eq - t) - 1, &value) || reg_get(r, regs) != value)
            return 0;
    }
    return 1;
}

/* Copies the bytes of a buf= value (hex or "text") to the buffer; returns how many were copied. */
static uint32_t smi_buffer(const char *s, size_t n, uint8_t *buffer, uint32_t length)
{
    uint32_t count = 0;
    size_t i;

    if (buffer == NULL)
        return 0;
    if (n == 0 || s[0] != '"')
        return (uint32_t)hex_parse(s, n, buffer, length);
    for (i = 1; i < n && s[i] != '"' && count < length; i++) {
        if (s[i] == '\\' && i + 1 < n && s[i + 1] == '0') {
            buffer[count++] = 0;
            i++;
        } else {
            buffer[count++] = (uint8_t)s[i];
        }
    }
    return count;
}

/* Applies the items after "=>" in line to the registers and buffer; returns the bytes written to the buffer. */
static uint32_t smi_apply(const char *line, const uint32_t request[6], uint32_t regs[6], uint8_t *buffer,
                          uint32_t length)
{
    const char *p = strstr(line, "=>") + 2, *t, *eq;
    const Reg *r;
    uint32_t value, written = 0;
    size_t n, key;

    while ((t = token(&p, &n)) != NULL) {
        eq = memchr(t, '=', n);
        if (eq == NULL)
            continue;
        key = (size_t)(eq - t);
        if (t[0] == '@') {
            if ((r = reg_find(eq + 1, n - key - 1)) != NULL)
                var_set(t + 1, key - 1, reg_get(r, request));
        } else if (key == 3 && strncmp(t, "buf", 3) == 0) {
            written = smi_buffer(eq + 1, n - key - 1, buffer, length);
        } else if ((r = reg_find(t, key)) != NULL) {
            if (eq[1] == '$')
                reg_set(r, regs, var_get(eq + 2, n - key - 2));
            else if (hex_value(eq + 1, n - key - 1, &value))
                reg_set(r, regs, value);
        }
    }
    return written;
}

static void print_regs(const uint32_t r[6])
{
    fprintf(stderr, "eax=%08X ebx=%08X ecx=%08X edx=%08X esi=%08X edi=%08X", r[0], r[1], r[2], r[3], r[4], r[5]);
}

/* Reloads the tables and resets the firmware's state when the machine folder changed. */
static void fw_sync(void)
{
    const char *p, *t, *eq;
    uint32_t value;
    size_t n;
    int i;

    if (!machine_changed(loaded))
        return;
    lines_load(&smi, loaded, "smi.txt");
    lines_load(&daci, loaded, "daci.txt");
    nvars = 0;
    last_entry = -1;
    memset(last_regs, 0, sizeof last_regs);
    for (i = 0; i < smi.count; i++) {
        if (strncmp(smi.line[i], "var ", 4) != 0)
            continue;
        p = smi.line[i] + 4;
        t = token(&p, &n);
        if (t != NULL && (eq = memchr(t, '=', n)) != NULL && hex_value(eq + 1, n - (size_t)(eq - t) - 1, &value))
            var_set(t, (size_t)(eq - t), value);
    }
}

int fw_smi(uint32_t regs[6], uint8_t *buffer, uint32_t length)
{
    uint32_t request[6], written = 0;
    int i, repeat, first = -1, use = -1;

    pthread_mutex_lock(&fw_lock);
    fw_sync();
    memcpy(request, regs, sizeof request);
    repeat = last_entry >= 0 && memcmp(request, last_regs, sizeof request) == 0;
    for (i = 0; i < smi.count; i++) {
        if (strncmp(smi.line[i], "var ", 4) == 0 || !smi_matches(smi.line[i], request))
            continue;
        if (first < 0)
            first = i;
        if (!repeat || i > last_entry) {
            use = i;
            break;
        }
    }
    if (use < 0)
        use = first;
    if (use >= 0)
        written = smi_apply(smi.line[use], request, regs, buffer, length);
    else
        regs[0] |= 0xFFFF;
    memcpy(last_regs, request, sizeof last_regs);
    last_entry = use;
    if (tracing()) {
        fprintf(stderr, "[SMI] ");
        print_regs(request);
        fprintf(stderr, " => ");
        print_regs(regs);
        if (written > 0) {
            fprintf(stderr, " buf=");
            hex_print(stderr, buffer, written);
        }
        fprintf(stderr, "\n");
    }
    pthread_mutex_unlock(&fw_lock);
    return 0;
}

/* Finds the daci.txt entry for class, selector and arg1: fills res and the output data (malloc'ed). */
static int daci_entry(uint16_t cls, uint16_t sel, uint32_t arg1, uint32_t res[4], uint8_t **data, size_t *n)
{
    const char *line, *arrow, *p;
    char *end;
    size_t len;
    int i, j;

    for (i = 0; i < daci.count; i++) {
        line = daci.line[i];
        arrow = strstr(line, "=>");
        if (arrow == NULL || strtoul(line, &end, 16) != cls || end == line)
            continue;
        p = end;
        if (strtoul(p, &end, 16) != sel || end == p)
            continue;
        p = strstr(end, "arg1=");
        if (p != NULL && p < arrow && strtoul(p + 5, NULL, 16) != arg1)
            continue;
        p = arrow + 2;
        for (j = 0; j < 4; j++) {
            res[j] = (uint32_t)strtoul(p, &end, 16);
            p = end;
        }
        p = strstr(p, "data=");
        if (p != NULL) {
            len = strcspn(p + 5, " \t");
            *data = malloc(len / 2 + 1);
            *n = hex_parse(p + 5, len, *data, len / 2);
        }
        return 1;
    }
    return 0;
}

/* Answers a DACI request: the built-in security class 0A first, then the table. */
static void daci_answer(const uint8_t *request, uint32_t requestLength, uint32_t res[4], uint8_t **data, size_t *n)
{
    uint16_t cls = get_u16(request), sel = get_u16(request + 2);
    const char *admin = lines_value(&daci, "password=");
    const char *lengths = lines_value(&daci, "passwordlength=");
    unsigned min = 0, max = 0;
    size_t len;

    if (cls == 0x0A && sel == 1) {
        res[0] = 0;
        res[1] = admin != NULL ? 0 : 1;
    } else if (cls == 0x0A && sel == 3) {
        if (lengths != NULL)
            sscanf(lengths, "%u %u", &min, &max);
        res[0] = 0;
        res[1] = min << 16 | max << 8;
    } else if (cls == 0x0A && sel == 4) {
        len = strnlen((const char *)request + 40, requestLength - 40);
        res[0] = 0;
        res[1] = admin != NULL && strlen(admin) == len && memcmp(admin, request + 40, len) == 0;
    } else if (!daci_entry(cls, sel, get_u32(request + 4), res, data, n)) {
        res[0] = 0xFFFFFFFE;
    }
}

int fw_daci(const uint8_t *request, uint32_t requestLength, uint8_t *response, uint32_t responseCapacity,
            uint32_t *responseLength, const char *password)
{
    uint32_t res[4] = { 0, 0, 0, 0 };
    uint8_t *data = NULL;
    size_t n = 0;
    const char *admin;
    int rc, i;

    pthread_mutex_lock(&fw_lock);
    fw_sync();
    admin = lines_value(&daci, "password=");
    if (request == NULL || requestLength < 40) {
        rc = 1;
    } else if (password != NULL && *password != '\0' && (admin == NULL || strcmp(password, admin) != 0)) {
        rc = 2;
    } else {
        daci_answer(request, requestLength, res, &data, &n);
        rc = 1;
        if (response != NULL && 40 + n <= responseCapacity) {
            memcpy(response, request, 40);
            for (i = 0; i < 4; i++)
                put_u32(response + 20 + 4 * i, res[i]);
            if (n > 0)
                memcpy(response + 40, data, n);
            if (responseLength != NULL)
                *responseLength = (uint32_t)(40 + n);
            rc = 0;
        }
    }
    if (tracing()) {
        if (request != NULL && requestLength >= 40)
            fprintf(stderr, "[DACI] class=%04X sel=%04X arg1=%08X arg2=%08X arg3=%08X arg4=%08X in=%u",
                    get_u16(request), get_u16(request + 2), get_u32(request + 4), get_u32(request + 8),
                    get_u32(request + 12), get_u32(request + 16), requestLength - 40);
        else
            fprintf(stderr, "[DACI] length=%u", requestLength);
        fprintf(stderr, " password=%s => rc=%d", password != NULL && *password != '\0' ? "yes" : "no", rc);
        if (rc == 0) {
            fprintf(stderr, " res1=%08X res2=%08X res3=%08X res4=%08X data=", res[0], res[1], res[2], res[3]);
            hex_print(stderr, data, n);
        }
        fprintf(stderr, "\n");
    }
    free(data);
    pthread_mutex_unlock(&fw_lock);
    return rc;
}
