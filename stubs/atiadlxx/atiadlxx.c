/* Stand-in for the AMD display driver's atiadlxx.dll: no driver is called. Its adapters and
 * PMLog sensors come from the text file named by the environment variable ADL_STUB_ADAPTERS:
 *   index bus device function present active status pnp   (one adapter a line)
 *   sensor N VALUE                                          (PMLog sensor N, 0 to 255)
 * where status is what ADL2_New_QueryPMLogData_Get returns for that adapter. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ADAPTERS 64
#define SENSORS 256
#define ROW_BYTES 1572

typedef void *(*Allocate)(int bytes);

typedef struct {
    int index, bus, device, function, present, active, status;
    char pnp[256];
} Adapter;

typedef struct {
    int count;
    Adapter adapters[MAX_ADAPTERS];
    int supported[SENSORS];
    int values[SENSORS];
} Context;

static Adapter *find(Context *ctx, int index)
{
    for (int i = 0; i < ctx->count; i++)
        if (ctx->adapters[i].index == index) return &ctx->adapters[i];
    return NULL;
}

int ADL2_Main_Control_Create(Allocate alloc, int connected, Context **out)
{
    const char *path = getenv("ADL_STUB_ADAPTERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    (void)connected;
    if (!file) return -1;
    Context *ctx = alloc(sizeof(Context));
    if (!ctx) { fclose(file); return -1; }
    memset(ctx, 0, sizeof(Context));
    while (fgets(line, sizeof line, file)) {
        Adapter a;
        int n, value;
        if (sscanf(line, "sensor %d %d", &n, &value) == 2) {
            if (n >= 0 && n < SENSORS) { ctx->supported[n] = 1; ctx->values[n] = value; }
        } else if (ctx->count < MAX_ADAPTERS && sscanf(line, "%d %d %d %d %d %d %d %255s", &a.index, &a.bus,
                       &a.device, &a.function, &a.present, &a.active, &a.status, a.pnp) == 8) {
            ctx->adapters[ctx->count++] = a;
        }
    }
    fclose(file);
    *out = ctx;
    return 0;
}

/* The caller frees what it allocated for the context. */
int ADL2_Main_Control_Destroy(Context *ctx) { return ctx ? 0 : -1; }

int ADL2_Adapter_NumberOfAdapters_Get(Context *ctx, int *count)
{
    *count = ctx->count;
    return 0;
}

/* Fills the AdapterInfo rows that AmdPmLog.cs lays out: Size, Index, UDID[256], Bus, Device,
 * Function, Vendor, Name[256], Display[256], Present, Exist, DriverPath[256], DriverPathExt[256],
 * PNP[256], OSDisplayIndex. */
int ADL2_Adapter_AdapterInfo_Get(Context *ctx, char *rows, int bytes)
{
    if (bytes < ctx->count * ROW_BYTES) return -1;
    for (int i = 0; i < ctx->count; i++) {
        char *row = rows + i * ROW_BYTES;
        Adapter *a = &ctx->adapters[i];
        int head[2] = {ROW_BYTES, a->index}, pci[4] = {a->bus, a->device, a->function, 0x1002};
        int flags[2] = {a->present, 1};
        memset(row, 0, ROW_BYTES);
        memcpy(row, head, sizeof head);
        memcpy(row + 264, pci, sizeof pci);
        memcpy(row + 792, flags, sizeof flags);
        strcpy(row + 1312, a->pnp);
    }
    return 0;
}

int ADL2_Adapter_Active_Get(Context *ctx, int index, int *active)
{
    Adapter *a = find(ctx, index);
    if (!a) return -1;
    *active = a->active;
    return 0;
}

/* Word 0 (the buffer size) stays as the caller set it; sensor N goes to words 1+2N and 2+2N. */
int ADL2_New_QueryPMLogData_Get(Context *ctx, int index, int *result)
{
    Adapter *a = find(ctx, index);
    if (!a) return -1;
    for (int n = 0; n < SENSORS; n++) {
        result[1 + 2 * n] = ctx->supported[n];
        result[2 + 2 * n] = ctx->values[n];
    }
    return a->status;
}
