/* Stand-in for the Arm64 BIOS inbound-call interface (BiosIntf.dll): A3 SMI and DACI calls into the firmware. */
#include "machine.h"

typedef struct {
    uint32_t arg[4];
    int32_t res1;
    uint32_t res2, res3, res4;
} TokenData;

static char loaded[PATH_MAX];
static Lines machine;

static int biosintf_available(void)
{
    if (machine_changed(loaded))
        lines_load(&machine, loaded, "machine.txt");
    return machine_has_driver(&machine, "biosintf");
}

int BiosIntfCallA3(uint32_t regs[6], uint8_t *buffer, uint32_t length)
{
    int rc = 1;

    if (biosintf_available() && regs != NULL)
        rc = fw_smi(regs, buffer, length) == 0 ? 0 : 1;
    if (tracing())
        fprintf(stderr, "[BIOSINTF] a3 length=%u => %d\n", length, rc);
    return rc;
}

int BiosIntfExecuteDaci(uint16_t cls, uint16_t sel, TokenData *data, const char *password, int pwdType)
{
    uint8_t request[40] = { 0 }, response[4096];
    uint32_t length = 0;
    int rc = 1, i;

    (void)pwdType;
    if (biosintf_available()) {
        rc = 3;
        if (data != NULL) {
            put_u16(request, cls);
            put_u16(request + 2, sel);
            for (i = 0; i < 4; i++)
                put_u32(request + 4 + 4 * i, data->arg[i]);
            put_u32(request + 20, (uint32_t)data->res1);
            put_u32(request + 24, data->res2);
            put_u32(request + 28, data->res3);
            put_u32(request + 32, data->res4);
            switch (fw_daci(request, sizeof request, response, sizeof response, &length, password)) {
            case 0:
                data->res1 = (int32_t)get_u32(response + 20);
                data->res2 = get_u32(response + 24);
                data->res3 = get_u32(response + 28);
                data->res4 = get_u32(response + 32);
                rc = 0;
                break;
            case 2:
                rc = 2;
                break;
            }
        }
    }
    if (tracing())
        fprintf(stderr, "[BIOSINTF] daci class=%04X sel=%04X => %d\n", cls, sel, rc);
    return rc;
}
