/* Stand-in for the DbUtil driver API (DbUtilApi.dll): software SMIs into the firmware, CPU MMIO reads from cpu.txt. */
#include "machine.h"

static char loaded[PATH_MAX];
static Lines machine, cpu;

static void dbutil_sync(void)
{
    if (!machine_changed(loaded))
        return;
    lines_load(&machine, loaded, "machine.txt");
    lines_load(&cpu, loaded, "cpu.txt");
}

static int finish(int rc, int *status)
{
    if (status != NULL)
        *status = rc;
    return rc;
}

/* Reads the value cpu.txt lists at offset: 0 when found, 1 without the driver, 2 (invalid address) otherwise. */
static int mmio_read(int offset, int bits, uint64_t *value, int *status)
{
    char *end;
    int i, rc;

    dbutil_sync();
    rc = machine_has_driver(&machine, "dbutil") ? 2 : 1;
    *value = 0;
    for (i = 0; rc == 2 && i < cpu.count; i++) {
        if (strncmp(cpu.line[i], "mmio ", 5) == 0 && (uint32_t)strtoul(cpu.line[i] + 5, &end, 16) == (uint32_t)offset) {
            *value = strtoull(end, NULL, 16);
            rc = 0;
        }
    }
    if (tracing())
        fprintf(stderr, "[DBUTIL] mmio%d offset=%08X => status=%d value=%016llX\n", bits, (uint32_t)offset, rc,
                (unsigned long long)*value);
    return finish(rc, status);
}

int DbUtilExecuteSmi(uint32_t regs[6], uint8_t *buffer, uint32_t length, int *status)
{
    int rc = 1;

    dbutil_sync();
    if (machine_has_driver(&machine, "dbutil") && regs != NULL)
        rc = fw_smi(regs, buffer, length);
    if (tracing())
        fprintf(stderr, "[DBUTIL] smi length=%u => status=%d\n", length, rc);
    return finish(rc, status);
}

int DbUtilReadCpuMmio32(int offset, int32_t *value, int *status)
{
    uint64_t v;
    int rc = mmio_read(offset, 32, &v, status);

    if (rc == 0 && value != NULL)
        *value = (int32_t)(uint32_t)v;
    return rc;
}

int DbUtilReadCpuMmio64(int offset, int64_t *value, int *status)
{
    uint64_t v;
    int rc = mmio_read(offset, 64, &v, status);

    if (rc == 0 && value != NULL)
        *value = (int64_t)v;
    return rc;
}
