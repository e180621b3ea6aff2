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

/* Reads the value cpu.txt lists at offset: 0 when found, 2 (invalid address) otherwise. */
static int mmio_read(int offset, uint64_t *value)
{
    char *end;
    uint32_t listed;
    int i;

    for (i = 0; i < cpu.count; i++) {
        if (strncmp(cpu.line[i], "mmio ", 5) != 0)
            continue;
        listed = (uint32_t)strtoul(cpu.line[i] + 5, &end, 16);
        if (listed == (uint32_t)offset) {
            *value = strtoull(end, NULL, 16);
            return 0;
        }
    }
    return 2;
}

static int finish(int rc, int *status)
{
    if (status != NULL)
        *status = rc;
    return rc;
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
    uint64_t v = 0;
    int rc = 1;

    dbutil_sync();
    if (machine_has_driver(&machine, "dbutil"))
        rc = mmio_read(offset, &v);
    if (rc == 0 && value != NULL)
        *value = (int32_t)(uint32_t)v;
    if (tracing())
        fprintf(stderr, "[DBUTIL] mmio32 offset=%08X => status=%d value=%08X\n", (uint32_t)offset, rc, (uint32_t)v);
    return finish(rc, status);
}

int DbUtilReadCpuMmio64(int offset, int64_t *value, int *status)
{
    uint64_t v = 0;
    int rc = 1;

    dbutil_sync();
    if (machine_has_driver(&machine, "dbutil"))
        rc = mmio_read(offset, &v);
    if (rc == 0 && value != NULL)
        *value = (int64_t)v;
    if (tracing())
        fprintf(stderr, "[DBUTIL] mmio64 offset=%08X => status=%d value=%016llX\n", (uint32_t)offset, rc,
                (unsigned long long)v);
    return finish(rc, status);
}
