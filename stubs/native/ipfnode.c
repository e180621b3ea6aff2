/* Stand-in for the Intel IPF node library (ipfnode.dll): clients, nodes and schemas listed in ipf.txt. */
#include "machine.h"

static char loaded[PATH_MAX];
static Lines ipf;
static intptr_t last_handle;
static unsigned char *open_client; /* open_client[handle]: 1 from create to destroy */

static void ipf_sync(void)
{
    if (!machine_changed(loaded))
        return;
    lines_load(&ipf, loaded, "ipf.txt");
    last_handle = 0;
}

/* 1 when handle is a client created and not yet destroyed. */
static int client_open(intptr_t handle)
{
    return handle > 0 && handle <= last_handle && open_client[handle];
}

/* Writes the message into error (truncated to errorSize) and returns 0. */
static int fail(char *error, int errorSize, const char *message)
{
    if (error != NULL && errorSize > 0)
        snprintf(error, (size_t)errorSize, "%s", message);
    return 0;
}

/* The json of the ipf.txt line `<kind> <path> <json>`, or NULL. */
static const char *ipf_find(const char *kind, const char *path)
{
    size_t k = strlen(kind), p = strlen(path);
    const char *s;
    int i;

    for (i = 0; i < ipf.count; i++) {
        s = ipf.line[i];
        if (strncmp(s, kind, k) != 0 || !isspace((unsigned char)s[k]))
            continue;
        s += k + strspn(s + k, " \t");
        if (strncmp(s, path, p) != 0 || (s[p] != '\0' && !isspace((unsigned char)s[p])))
            continue;
        s += p;
        return s + strspn(s, " \t");
    }
    return NULL;
}

static int ipf_answer(const char *kind, const char *path, intptr_t handle, char *json, int jsonSize, char *error,
                      int errorSize)
{
    char message[PATH_MAX + 32];
    const char *found = NULL;
    int rc = 0;

    ipf_sync();
    if (!client_open(handle))
        snprintf(message, sizeof message, "invalid client handle");
    else if (kind == NULL)
        snprintf(message, sizeof message, "invalid schema type");
    else if (path == NULL || (found = ipf_find(kind, path)) == NULL)
        snprintf(message, sizeof message, "node not found: %.*s", PATH_MAX, path != NULL ? path : "");
    else if (json == NULL || (long)strlen(found) > (long)jsonSize - 1)
        snprintf(message, sizeof message, "buffer too small");
    else
        rc = 1;
    if (rc)
        memcpy(json, found, strlen(found) + 1);
    else
        fail(error, errorSize, message);
    if (tracing())
        fprintf(stderr, "[IPF] %s %s handle=%ld => %s %s\n", kind != NULL ? kind : "schema", path != NULL ? path : "",
                (long)handle, rc ? "ok" : "error", rc ? found : message);
    return rc;
}

/* 1 when the trimmed config starts with '{' and ends with '}'. */
static int config_ok(const char *config)
{
    const char *end;

    if (config == NULL)
        return 0;
    config += strspn(config, " \t\r\n");
    end = config + strlen(config);
    while (end > config && isspace((unsigned char)end[-1]))
        end--;
    return end - config >= 2 && config[0] == '{' && end[-1] == '}';
}

int IpfCreateClient(const char *config, intptr_t *handle, char *error, int errorSize)
{
    const char *message = NULL;

    ipf_sync();
    if (ipf.count == 0)
        message = "IPF service is not available";
    else if (!config_ok(config) || handle == NULL)
        message = "invalid client configuration";
    if (message == NULL) {
        open_client = realloc(open_client, (size_t)last_handle + 2);
        open_client[++last_handle] = 1;
    }
    if (handle != NULL)
        *handle = message == NULL ? last_handle : 0;
    if (tracing() && message == NULL)
        fprintf(stderr, "[IPF] create %s => ok handle=%ld\n", config, (long)last_handle);
    else if (tracing())
        fprintf(stderr, "[IPF] create %s => error %s\n", config != NULL ? config : "", message);
    return message == NULL ? 1 : fail(error, errorSize, message);
}

int IpfDestroyClient(intptr_t handle)
{
    int rc;

    ipf_sync();
    rc = client_open(handle);
    if (rc)
        open_client[handle] = 0;
    if (tracing())
        fprintf(stderr, "[IPF] destroy handle=%ld => %s\n", (long)handle, rc ? "ok" : "error invalid client handle");
    return rc;
}

int IpfGetNode(const char *path, intptr_t handle, char *json, int jsonSize, char *error, int errorSize)
{
    return ipf_answer("node", path, handle, json, jsonSize, error, errorSize);
}

int IpfQueryNode(const char *path, intptr_t handle, char *json, int jsonSize, char *error, int errorSize)
{
    return ipf_answer("query", path, handle, json, jsonSize, error, errorSize);
}

int IpfGetSchema(const char *path, intptr_t handle, int schemaType, char *json, int jsonSize, char *error,
                 int errorSize)
{
    const char *kind = schemaType == 0 ? "schema-get" : schemaType == 1 ? "schema-query" : NULL;

    return ipf_answer(kind, path, handle, json, jsonSize, error, errorSize);
}
