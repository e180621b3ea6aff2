/* Stand-in for the Broadcom ControlVault telemetry library (bcmBIPDll.dll): firmware version and records from cv.txt. */
#include "machine.h"

static char loaded[PATH_MAX];
static Lines cv;
static int initialized, logging;

static void cv_sync(void)
{
    if (!machine_changed(loaded))
        return;
    lines_load(&cv, loaded, "cv.txt");
    initialized = 0;
    logging = 0;
}

static int cv_trace(const char *call, int rc)
{
    if (tracing())
        fprintf(stderr, "[CV] %s => %d\n", call, rc);
    return rc;
}

/* Encodes `<type> <yyyy-mm-dd> <hh:mm:ss> <payload>` as a 16-byte record; 0 when the line is malformed. */
static int cv_record(const char *text, uint8_t record[16])
{
    unsigned type, year, month, day, hour, minute, second;
    int pos = 0;

    if (sscanf(text, "%u %u-%u-%u %u:%u:%u %n", &type, &year, &month, &day, &hour, &minute, &second, &pos) != 7)
        return 0;
    memset(record, 0, 16);
    record[0] = (uint8_t)type;
    put_u32(record + 1, day | month << 5 | (year - 2000) << 9 | hour << 15 | minute << 20 | (second / 2) << 26);
    hex_parse(text + pos, strcspn(text + pos, " \t"), record + 5, 11);
    return 1;
}

int cvTelemetryInitialize(void)
{
    cv_sync();
    if (cv.count > 0)
        initialized = 1;
    return cv_trace("initialize", cv.count > 0);
}

int cvTelemetryUninitialize(void)
{
    cv_sync();
    return cv_trace("uninitialize", 1);
}

int cvGetFirmwareVersion(uint32_t size, char *buffer)
{
    const char *version;
    int rc = 0;

    cv_sync();
    version = lines_value(&cv, "firmware ");
    if (initialized && version != NULL && buffer != NULL && strlen(version) < size) {
        memcpy(buffer, version, strlen(version) + 1);
        rc = 1;
    }
    if (tracing())
        fprintf(stderr, "[CV] firmware size=%u => %d %s\n", size, rc, rc ? version : "");
    return rc;
}

int cvReadTelemetryData(uint8_t *buffer, uint32_t *bytesRead, uint8_t *overflow)
{
    const char *flag;
    uint32_t capacity, count = 0;
    int i;

    cv_sync();
    if (!initialized || bytesRead == NULL)
        return cv_trace("read", 0);
    capacity = buffer != NULL ? *bytesRead : 0;
    for (i = 0; i < cv.count && 16 * (count + 1) <= capacity; i++)
        if (strncmp(cv.line[i], "record ", 7) == 0 && cv_record(cv.line[i] + 7, buffer + 16 * count))
            count++;
    *bytesRead = 16 * count;
    flag = lines_value(&cv, "overflow ");
    if (overflow != NULL)
        *overflow = flag != NULL && atoi(flag) != 0;
    if (tracing()) {
        fprintf(stderr, "[CV] read capacity=%u => 1 overflow=%d data=", capacity, flag != NULL && atoi(flag) != 0);
        hex_print(stderr, buffer, 16 * count);
        fprintf(stderr, "\n");
    }
    return 1;
}

int cvStartTelemetryLogs(void)
{
    cv_sync();
    if (initialized)
        logging = 1;
    return cv_trace("start logs", initialized);
}

int cvStopTelemetryLogs(void)
{
    int rc;

    cv_sync();
    rc = initialized && logging;
    logging = 0;
    return cv_trace("stop logs", rc);
}
