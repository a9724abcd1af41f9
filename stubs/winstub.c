/*
 * Stand-in for the parts of Windows that the library calls through user32.dll, kernel32.dll and
 * powrprof.dll: the display-configuration and display-settings calls over a set of displays read
 * from a plain text file, the two file-system redirection calls, and the power-setting
 * notifications for the console display state. Built into libwinstub.so by the library's build
 * and mapped by Quavilor.SecondScreen.Display.dll.config. Structs take the layouts that Mono
 * marshals on Linux (1-byte characters).
 *
 * The display file is named by WINSTUB_DISPLAYS, else displays.txt beside this library; one
 * display a line (# starts a comment):
 *   name technology edid-product monitor-id width height rate x y orientation modes preferred scale
 * technology is internal, hdmi, displayport, miracast or a number; orientation in degrees; modes a
 * comma list of WxH@RATE (landscape); preferred WxH; scale the offsets min,current,max, left out
 * where the source can't be scaled.
 * winstub_reset(path) loads another file and starts over; winstub_set_console_display_state(state)
 * reports a console display change to the registered callbacks.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_FAILED (-1)
#define DISP_CHANGE_BADMODE (-2)
#define CDS_TEST 0x2
#define CDS_SET_PRIMARY 0x10
#define CDS_NORESET 0x10000000
#define DM_POSITION 0x20
#define DM_DISPLAYORIENTATION 0x80
#define DM_BITSPERPEL 0x40000
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define DM_DISPLAYFREQUENCY 0x400000
#define SDC_TOPOLOGY_INTERNAL 0x1
#define SDC_TOPOLOGY_CLONE 0x2
#define SDC_TOPOLOGY_EXTEND 0x4
#define SDC_TOPOLOGY_EXTERNAL 0x8
#define SDC_USE_SUPPLIED_DISPLAY_CONFIG 0x20
#define SDC_APPLY 0x80
#define PATH_ACTIVE 0x1
#define QDC_DATABASE_CURRENT 0x4
#define TECH_INTERNAL 0x80000000u
#define DEVICE_NOTIFY_CALLBACK 0x2
#define PBT_POWERSETTINGCHANGE 0x8013
#define ADAPTER_LOW 0x1e2f3
#define TARGET_ID_BASE 4352

typedef struct { uint32_t low, high; } luid_t;
typedef struct { uint32_t type, size; luid_t adapter; uint32_t id; } header_t;
typedef struct { uint32_t num, den; } rational_t;
typedef struct {
    uint64_t pixel_rate;
    rational_t hsync, vsync;
    uint32_t active_cx, active_cy, total_cx, total_cy, standard, scanline;
} signal_t;
typedef struct {
    uint32_t type, id;
    luid_t adapter;
    union {
        signal_t target;
        struct { uint32_t width, height, format; int32_t x, y; } source;
    } u;
} modeinfo_t;
typedef struct { luid_t adapter; uint32_t id, mode_idx, status; } path_source_t;
typedef struct {
    luid_t adapter;
    uint32_t id, mode_idx, tech, rotation, scaling;
    rational_t refresh;
    uint32_t scanline;
    int32_t available;
    uint32_t status;
} path_target_t;
typedef struct { path_source_t source; path_target_t target; uint32_t flags; } path_t;
typedef struct { header_t h; uint32_t flags, tech; uint16_t manufacturer, product; uint32_t connector; char friendly[64], path[128]; } target_name_t;
typedef struct { header_t h; char gdi[32]; } source_name_t;
typedef struct { header_t h; uint32_t tech; } base_type_t;
typedef struct { header_t h; uint32_t width, height; signal_t mode; } preferred_t;
typedef struct { header_t h; int32_t min, current, max; } scale_get_t;
typedef struct { header_t h; int32_t scale; } scale_set_t;
typedef struct {
    char device_name[32];
    int16_t spec_version, driver_version, size, driver_extra;
    uint32_t fields;
    int32_t x, y, orientation, fixed_output;
    int16_t color, duplex, y_resolution, tt_option, collate;
    char form_name[32];
    int16_t log_pixels;
    int32_t bits_per_pel, width, height, display_flags, frequency;
    int32_t icm_method, icm_intent, media_type, dither_type, reserved1, reserved2, panning_width, panning_height;
} devmode_t;

typedef struct { int width, height, rate; } res_t;
typedef struct { int width, height, x, y, orientation; } setting_t;
typedef struct {
    char name[64], monitor_id[64];
    uint32_t tech;
    unsigned product;
    setting_t now, held;                  /* width and height as the orientation shows them */
    int rate;
    res_t modes[64];
    int mode_count, preferred_width, preferred_height, scale_min, scale_current, scale_max;
    int active, unscaled;
    int is_held, held_primary;
} display_t;

static display_t displays[16];
static int display_count, loaded, primary, cloned;

int winstub_reset(const char *path)
{
    char fallback[4096], line[2048], tech[32], modes[1024];
    int fields;
    FILE *file;
    Dl_info info;

    if (!path) path = getenv("WINSTUB_DISPLAYS");
    if (!path && dladdr((void *)winstub_reset, &info) && info.dli_fname) {
        snprintf(fallback, sizeof fallback, "%s", info.dli_fname);
        char *slash = strrchr(fallback, '/');
        strcpy(slash ? slash + 1 : fallback, "displays.txt");
        path = fallback;
    }
    loaded = 1;
    display_count = primary = cloned = 0;
    if (!path || !(file = fopen(path, "r"))) return -1;
    while (fgets(line, sizeof line, file) && display_count < 16) {
        display_t *d = &displays[display_count];
        memset(d, 0, sizeof *d);
        if (line[0] == '#' || (fields = sscanf(line, "%63s %31s %u %63s %d %d %d %d %d %d %1023s %dx%d %d,%d,%d",
                d->name, tech, &d->product, d->monitor_id, &d->now.width, &d->now.height, &d->rate, &d->now.x, &d->now.y,
                &d->now.orientation, modes, &d->preferred_width, &d->preferred_height,
                &d->scale_min, &d->scale_current, &d->scale_max)) < 13)
            continue;
        d->unscaled = fields < 16;
        d->tech = !strcmp(tech, "internal") ? TECH_INTERNAL : !strcmp(tech, "hdmi") ? 5
            : !strcmp(tech, "displayport") ? 10 : !strcmp(tech, "miracast") ? 15 : (uint32_t)strtoul(tech, NULL, 0);
        d->now.orientation /= 90;
        for (char *m = strtok(modes, ","); m && d->mode_count < 64; m = strtok(NULL, ",")) {
            res_t *r = &d->modes[d->mode_count];
            if (sscanf(m, "%dx%d@%d", &r->width, &r->height, &r->rate) == 3) d->mode_count++;
        }
        d->active = 1;
        display_count++;
    }
    fclose(file);
    return display_count;
}

static void load(void)
{
    if (!loaded) winstub_reset(NULL);
}

static int is_internal(const display_t *d) { return d->tech == TECH_INTERNAL; }

static display_t *by_source(const header_t *h)
{
    return h->adapter.low == ADAPTER_LOW && !h->adapter.high && h->id < (uint32_t)display_count ? &displays[h->id] : NULL;
}

static display_t *by_target(const luid_t *adapter, uint32_t id)
{
    uint32_t i = id - TARGET_ID_BASE;
    return adapter->low == ADAPTER_LOW && !adapter->high && i < (uint32_t)display_count ? &displays[i] : NULL;
}

static display_t *by_gdi(const char *name)
{
    int n;
    return name && sscanf(name, "\\\\.\\DISPLAY%d", &n) == 1 && n >= 1 && n <= display_count ? &displays[n - 1] : NULL;
}

static int offered(const display_t *d, int width, int height, int orientation)
{
    for (int i = 0; i < d->mode_count; i++) {
        const res_t *r = &d->modes[i];
        if (orientation % 2 ? r->width == height && r->height == width : r->width == width && r->height == height)
            return 1;
    }
    return 0;
}

/* Windows keeps one primary display, at (0, 0): the first active one when the primary goes off. */
static void keep_primary(void)
{
    for (int i = 0; i < display_count && !displays[primary].active; i++)
        if (displays[i].active) primary = i;
}

static uint32_t topology(void)
{
    int active = 0, internal_active = 0, internal = 0;
    for (int i = 0; i < display_count; i++) {
        internal += is_internal(&displays[i]);
        active += displays[i].active;
        internal_active += displays[i].active && is_internal(&displays[i]);
    }
    if (cloned && active > 1) return SDC_TOPOLOGY_CLONE;
    if (internal && !internal_active) return SDC_TOPOLOGY_EXTERNAL;
    return active > internal_active && active > 1 ? SDC_TOPOLOGY_EXTEND : SDC_TOPOLOGY_INTERNAL;
}

int GetDisplayConfigBufferSizes(uint32_t flags, int *paths, int *modes)
{
    load();
    *paths = 0;
    for (int i = 0; i < display_count; i++) *paths += displays[i].active;
    *modes = *paths + (cloned ? 1 : *paths);
    return ERROR_SUCCESS;
}

int QueryDisplayConfig(uint32_t flags, int *path_count, path_t *paths, int *mode_count, modeinfo_t *modes, uint32_t *topology_id)
{
    int needed_paths, needed_modes, p = 0, m = 0, shared = -1;
    GetDisplayConfigBufferSizes(flags, &needed_paths, &needed_modes);
    /* Only a database-current query reports the topology; the others take none. */
    if (!(flags & QDC_DATABASE_CURRENT) != !topology_id) return ERROR_INVALID_PARAMETER;
    if (*path_count < needed_paths || *mode_count < needed_modes) return ERROR_INSUFFICIENT_BUFFER;
    for (int i = 0; i < display_count; i++) {
        const display_t *d = &displays[i];
        int source = cloned ? primary : i, source_mode = shared;
        if (!d->active) continue;
        if (source_mode < 0) {
            modeinfo_t *s = &modes[m];
            memset(s, 0, sizeof *s);
            s->type = 1;
            s->id = source;
            s->adapter.low = ADAPTER_LOW;
            s->u.source.width = displays[source].now.width;
            s->u.source.height = displays[source].now.height;
            s->u.source.format = 4;
            s->u.source.x = displays[source].now.x;
            s->u.source.y = displays[source].now.y;
            source_mode = m++;
            if (cloned) shared = source_mode;
        }
        modeinfo_t *t = &modes[m];
        memset(t, 0, sizeof *t);
        t->type = 2;
        t->id = TARGET_ID_BASE + i;
        t->adapter.low = ADAPTER_LOW;
        t->u.target.active_cx = t->u.target.total_cx = d->now.width;
        t->u.target.active_cy = t->u.target.total_cy = d->now.height;
        t->u.target.vsync = (rational_t){ d->rate, 1 };
        t->u.target.scanline = 1;
        path_t *path = &paths[p++];
        memset(path, 0, sizeof *path);
        path->source = (path_source_t){ { ADAPTER_LOW, 0 }, source, source_mode, 1 };
        path->target.adapter.low = ADAPTER_LOW;
        path->target.id = t->id;
        path->target.mode_idx = m++;
        path->target.tech = d->tech;
        path->target.rotation = d->now.orientation + 1;
        path->target.scaling = 1;
        path->target.refresh = (rational_t){ d->rate, 1 };
        path->target.scanline = 1;
        path->target.available = 1;
        path->target.status = 1;
        path->flags = PATH_ACTIVE;
    }
    *path_count = p;
    *mode_count = m;
    if (topology_id) *topology_id = topology();
    return ERROR_SUCCESS;
}

int DisplayConfigGetDeviceInfo(header_t *h)
{
    display_t *d;
    load();
    switch (h->type) {
    case 1: {
        source_name_t *r = (source_name_t *)h;
        if (h->size != sizeof *r || !(d = by_source(h))) return ERROR_INVALID_PARAMETER;
        snprintf(r->gdi, sizeof r->gdi, "\\\\.\\DISPLAY%d", (int)h->id + 1);
        return ERROR_SUCCESS;
    }
    case 2: {
        target_name_t *r = (target_name_t *)h;
        if (h->size != sizeof *r || !(d = by_target(&h->adapter, h->id))) return ERROR_INVALID_PARAMETER;
        r->flags = 1;
        r->tech = d->tech;
        r->manufacturer = ((d->monitor_id[0] & 31) << 10) | ((d->monitor_id[1] & 31) << 5) | (d->monitor_id[2] & 31);
        r->product = d->product;
        r->connector = 0;
        snprintf(r->friendly, sizeof r->friendly, "%s", d->name);
        snprintf(r->path, sizeof r->path, "\\\\?\\DISPLAY#%s#5&1f0a2b3c&0&UID%u#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}",
                 d->monitor_id, h->id);
        return ERROR_SUCCESS;
    }
    case 3: {
        preferred_t *r = (preferred_t *)h;
        if (h->size != sizeof *r || !(d = by_target(&h->adapter, h->id))) return ERROR_INVALID_PARAMETER;
        memset(&r->mode, 0, sizeof r->mode);
        r->width = r->mode.active_cx = r->mode.total_cx = d->preferred_width;
        r->height = r->mode.active_cy = r->mode.total_cy = d->preferred_height;
        return ERROR_SUCCESS;
    }
    case 6: {
        base_type_t *r = (base_type_t *)h;
        if (h->size != sizeof *r || !(d = by_target(&h->adapter, h->id))) return ERROR_INVALID_PARAMETER;
        r->tech = d->tech;
        return ERROR_SUCCESS;
    }
    case 0xFFFFFFFD: {
        scale_get_t *r = (scale_get_t *)h;
        if (h->size != sizeof *r || !(d = by_source(h)) || d->unscaled) return ERROR_INVALID_PARAMETER;
        r->min = d->scale_min;
        r->current = d->scale_current;
        r->max = d->scale_max;
        return ERROR_SUCCESS;
    }
    }
    return ERROR_INVALID_PARAMETER;
}

int DisplayConfigSetDeviceInfo(header_t *h)
{
    scale_set_t *r = (scale_set_t *)h;
    display_t *d;
    load();
    if (h->type != 0xFFFFFFFC || h->size != sizeof *r || !(d = by_source(h)) || d->unscaled || r->scale < d->scale_min || r->scale > d->scale_max)
        return ERROR_INVALID_PARAMETER;
    d->scale_current = r->scale;
    return ERROR_SUCCESS;
}

int EnumDisplaySettings(const char *name, int mode, devmode_t *dm)
{
    display_t *d;
    load();
    if (!(d = by_gdi(name))) return 0;
    snprintf(dm->device_name, sizeof dm->device_name, "%s", name);
    dm->size = sizeof *dm;
    dm->bits_per_pel = 32;
    dm->orientation = d->now.orientation;
    if (mode < 0) {
        if (!d->active) return 0;
        dm->fields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_POSITION | DM_DISPLAYORIENTATION;
        dm->width = d->now.width;
        dm->height = d->now.height;
        dm->frequency = d->rate;
        dm->x = d->now.x;
        dm->y = d->now.y;
        return 1;
    }
    if (mode >= d->mode_count) return 0;
    const res_t *r = &d->modes[mode];
    dm->fields = DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_DISPLAYORIENTATION;
    dm->width = d->now.orientation % 2 ? r->height : r->width;
    dm->height = d->now.orientation % 2 ? r->width : r->height;
    dm->frequency = r->rate;
    return 1;
}

int ChangeDisplaySettingsEx(const char *name, devmode_t *dm, void *hwnd, uint32_t flags, void *param)
{
    display_t *d;
    load();
    if (!name && !dm) {
        for (int i = 0; i < display_count; i++) {
            d = &displays[i];
            if (!d->is_held) continue;
            d->now = d->held;
            if (d->held_primary) primary = i;
            d->is_held = d->held_primary = 0;
        }
        return DISP_CHANGE_SUCCESSFUL;
    }
    if (!(d = by_gdi(name)) || !d->active || !dm) return DISP_CHANGE_FAILED;
    setting_t to = d->is_held ? d->held : d->now;
    if (dm->fields & DM_PELSWIDTH) to.width = dm->width;
    if (dm->fields & DM_PELSHEIGHT) to.height = dm->height;
    if (dm->fields & DM_POSITION) to.x = dm->x, to.y = dm->y;
    if (dm->fields & DM_DISPLAYORIENTATION) to.orientation = dm->orientation;
    if (!offered(d, to.width, to.height, to.orientation)) return DISP_CHANGE_BADMODE;
    if (flags & CDS_TEST) return DISP_CHANGE_SUCCESSFUL;
    if (flags & CDS_NORESET) {
        d->is_held = 1;
        d->held_primary |= !!(flags & CDS_SET_PRIMARY);
        d->held = to;
        return DISP_CHANGE_SUCCESSFUL;
    }
    d->now = to;
    if (flags & CDS_SET_PRIMARY) primary = d - displays;
    return DISP_CHANGE_SUCCESSFUL;
}

int SetDisplayConfig(int path_count, const path_t *paths, int mode_count, const modeinfo_t *modes, uint32_t flags)
{
    int want[16] = { 0 }, any = 0;
    load();
    if (!(flags & SDC_APPLY)) return ERROR_SUCCESS;
    if (flags & SDC_USE_SUPPLIED_DISPLAY_CONFIG) {
        if (!paths) return ERROR_INVALID_PARAMETER;
        for (int i = 0; i < path_count; i++) {
            display_t *d = by_target(&paths[i].target.adapter, paths[i].target.id);
            if (!d) return ERROR_INVALID_PARAMETER;
            want[d - displays] = paths[i].flags & PATH_ACTIVE;
        }
    } else {
        for (int i = 0; i < display_count; i++)
            want[i] = flags & SDC_TOPOLOGY_INTERNAL ? is_internal(&displays[i])
                : flags & SDC_TOPOLOGY_EXTERNAL ? !is_internal(&displays[i])
                : !!(flags & (SDC_TOPOLOGY_CLONE | SDC_TOPOLOGY_EXTEND));
    }
    for (int i = 0; i < display_count; i++) any |= want[i];
    if (!any) return ERROR_INVALID_PARAMETER;
    for (int i = 0; i < display_count; i++) displays[i].active = want[i];
    keep_primary();
    if (flags & SDC_USE_SUPPLIED_DISPLAY_CONFIG) {
        /* An active path takes the size and position of its source mode, as supplied. */
        for (int i = 0; i < path_count; i++) {
            uint32_t m = paths[i].source.mode_idx;
            if (!(paths[i].flags & PATH_ACTIVE) || !modes || m >= (uint32_t)mode_count || modes[m].type != 1) continue;
            setting_t *now = &by_target(&paths[i].target.adapter, paths[i].target.id)->now;
            now->width = modes[m].u.source.width, now->height = modes[m].u.source.height;
            now->x = modes[m].u.source.x, now->y = modes[m].u.source.y;
        }
        return ERROR_SUCCESS;
    }
    /* A topology lays the active displays out side by side from the primary one at (0, 0). */
    cloned = !!(flags & SDC_TOPOLOGY_CLONE);
    int x = displays[primary].now.width;
    displays[primary].now.x = displays[primary].now.y = 0;
    for (int i = 0; i < display_count; i++) {
        if (i == primary || !displays[i].active) continue;
        displays[i].now.x = cloned ? 0 : x;
        displays[i].now.y = 0;
        x += displays[i].now.width;
    }
    return ERROR_SUCCESS;
}

int Wow64DisableWow64FsRedirection(void **old_value)
{
    static intptr_t handed_out;
    *old_value = (void *)++handed_out;
    return 1;
}

int Wow64RevertWow64FsRedirection(void *old_value)
{
    return 1;
}

typedef uint32_t (*notify_callback)(void *context, uint32_t type, void *setting);
typedef struct { notify_callback callback; void *context; } subscribe_t;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;
typedef struct __attribute__((packed)) { guid_t setting; uint32_t length, data; } broadcast_t;

static const guid_t console_display_state = { 0x6fe69556, 0x704a, 0x47a0, { 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47 } };
static struct { guid_t setting; subscribe_t recipient; int used; } registrations[16];
static broadcast_t broadcast;

uint32_t PowerSettingRegisterNotification(const guid_t *setting, uint32_t flags, const subscribe_t *recipient, void **handle)
{
    if (flags != DEVICE_NOTIFY_CALLBACK || !recipient || !recipient->callback) return ERROR_INVALID_PARAMETER;
    for (int i = 0; i < 16; i++) {
        if (registrations[i].used) continue;
        registrations[i].setting = *setting;
        registrations[i].recipient = *recipient;
        registrations[i].used = 1;
        *handle = (void *)(intptr_t)(i + 1);
        return ERROR_SUCCESS;
    }
    return ERROR_INVALID_PARAMETER;
}

uint32_t PowerSettingUnregisterNotification(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    if (i < 0 || i >= 16 || !registrations[i].used) return ERROR_INVALID_PARAMETER;
    registrations[i].used = 0;
    return ERROR_SUCCESS;
}

static void *notify(void *registration)
{
    subscribe_t *r = registration;
    r->callback(r->context, PBT_POWERSETTINGCHANGE, &broadcast);
    return NULL;
}

/* Switches the console display state (0 off, 1 on, 2 dimmed) and tells each registered callback
 * from a thread of its own, waiting for each to return. */
void winstub_set_console_display_state(uint32_t state)
{
    broadcast = (broadcast_t){ console_display_state, sizeof state, state };
    for (int i = 0; i < 16; i++) {
        pthread_t thread;
        if (!registrations[i].used || memcmp(&registrations[i].setting, &console_display_state, sizeof(guid_t))) continue;
        subscribe_t recipient = registrations[i].recipient;
        if (!pthread_create(&thread, NULL, notify, &recipient)) pthread_join(thread, NULL);
    }
}
