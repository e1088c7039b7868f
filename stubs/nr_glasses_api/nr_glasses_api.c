/*
 * STAND-IN for the glasses vendor library libnr_glasses_api (the real glasses and their library
 * can't be had). It exports the entry points that GlassesUpdater's NativeMethods declares and
 * simulates one pair of glasses:
 *   - NR_GLASSES_STATE names a state file of key=value lines: type=<GlassType number>,
 *     sku=<text>, and one <component>=<version> line per on-device component (mcu, dp, dsp, ...);
 *   - NR_GLASSES_TYPE and NR_GLASSES_SKU override type and sku. No type at all: no glasses.
 *     They hold for the run: they never reach the state file.
 * NROTAGetNumber reads <bundle>/Firmware/manifest.txt ("name file need_update" lines), counts the
 * components whose version (file name without ".bin" and "_YYYYMMDD") differs from the device's
 * and marks them in the manifest, changing only their need fields. NROTAStart "flashes" the
 * marked components (all when forced), reporting progress through update_progress over about
 * three seconds, then records the flashed versions in the state file, and glasses flashed from a
 * bootloader state come back in their family's running state. The rest of the state file stays
 * as it was. The state is read again on every call.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { NR_RESULT_OK = 0, NR_RESULT_FILE_CANT_ACCESS = 1, NR_RESULT_FILE_CANT_OPEN = 2,
       NR_RESULT_NO_GLASS_USB = 3, NR_RESULT_ERROR = 8 };
enum { NR_OTA_STATUS_SUCCESS = 0, NR_OTA_STATUS_UPGRADING = 1, NR_OTA_STATUS_FAILED = 2 };

typedef struct {
    const char *path;
    unsigned int path_size;
    const char *key;
    unsigned int key_size;
} NROTAInfo;

typedef struct {
    void (*update_progress)(int status, int fw_type, int fw_status, unsigned int progress, const char *key);
    int (*get_permission)(unsigned short vid, unsigned short pid, const char *key, unsigned int key_size);
    int (*output_log)(const char *text);
    int (*get_fd)(unsigned short vid, unsigned short pid, const char *key);
    void (*close_fd)(const char *key);
    int (*get_glass_type)(const char *key);
    int (*write_cb)(int fd, short inter, unsigned char *data, unsigned int length);
    int (*read_cb)(int fd, short inter, unsigned char *data, unsigned int length, int timeout_ms);
} NROTACallback;

#define MAX_ITEMS 32
#define TEXT 256

typedef struct { char key[64]; char value[TEXT]; } Pair;
typedef struct { int count; Pair items[MAX_ITEMS]; } State;

typedef struct { char name[64]; char file[TEXT]; int need; } Component;
typedef struct { int count; Component items[MAX_ITEMS]; } Manifest;

static void say(NROTACallback *cb, const char *text)
{
    if (cb && cb->output_log) cb->output_log(text);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static const char *get(const State *st, const char *key)
{
    for (int i = 0; i < st->count; i++)
        if (strcmp(st->items[i].key, key) == 0) return st->items[i].value;
    return NULL;
}

static void set(State *st, const char *key, const char *value)
{
    for (int i = 0; i < st->count; i++)
        if (strcmp(st->items[i].key, key) == 0) {
            snprintf(st->items[i].value, TEXT, "%s", value);
            return;
        }
    if (st->count == MAX_ITEMS) return;
    snprintf(st->items[st->count].key, sizeof st->items[0].key, "%s", key);
    snprintf(st->items[st->count].value, TEXT, "%s", value);
    st->count++;
}

/* A state line's key, and its value, trimmed and cut apart in place; NULL for a comment or a line
 * without "=". */
static char *state_line(char *line, char **value)
{
    char *l = trim(line), *eq = strchr(l, '=');
    if (*l == '#' || !eq) return NULL;
    *eq = 0;
    *value = trim(eq + 1);
    return trim(l);
}

static void load_state(State *st)
{
    memset(st, 0, sizeof *st);
    const char *path = getenv("NR_GLASSES_STATE");
    FILE *f = path && *path ? fopen(path, "r") : NULL;
    if (f) {
        char line[2 * TEXT];
        while (fgets(line, sizeof line, f)) {
            char *value, *key = state_line(line, &value);
            if (key) set(st, key, value);
        }
        fclose(f);
    }
    if (getenv("NR_GLASSES_TYPE")) set(st, "type", getenv("NR_GLASSES_TYPE"));
    if (getenv("NR_GLASSES_SKU")) set(st, "sku", getenv("NR_GLASSES_SKU"));
}

/* Writes the changed keys into the state file, each over its own line or added at the end; every
 * other line, comments and blank ones too, stays as it was. */
static void save_state(const State *changes)
{
    const char *path = getenv("NR_GLASSES_STATE");
    if (!path || !*path) return;
    char tmp[2 * TEXT], line[2 * TEXT], copy[2 * TEXT], last = '\n';
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *in = fopen(path, "r"), *out = fopen(tmp, "w");
    if (!out) {
        if (in) fclose(in);
        return;
    }
    State written = { 0 };
    while (in && fgets(line, sizeof line, in)) {
        snprintf(copy, sizeof copy, "%s", line);
        char *value, *key = state_line(copy, &value);
        const char *now = key ? get(changes, key) : NULL;
        if (now) {
            fprintf(out, "%s=%s\n", key, now);
            set(&written, key, now);
        } else {
            fputs(line, out);
        }
        last = now ? '\n' : line[strlen(line) - 1];
    }
    for (int i = 0; i < changes->count; i++)
        if (!get(&written, changes->items[i].key)) {
            fprintf(out, "%s%s=%s\n", last != '\n' ? "\n" : "", changes->items[i].key, changes->items[i].value);
            last = '\n';
        }
    if (in) fclose(in);
    fclose(out);
    rename(tmp, path);
}

static int glass_type(const State *st)
{
    const char *t = get(st, "type");
    return t ? atoi(t) : 0;
}

/* The GlassType numbering gives each family six values from 1 on; the fifth is its running state
 * (KERNEL or APP), the third and fourth its bootloader states (ROM or UBOOT_ROM, BOOT or UBOOT),
 * except in ELLA's block (7-12: reserves and zones) and at ADAPTOR_CORE_PRO_RESERVE2 (63). */
static int running_type(int type)
{
    int state = (type - 1) % 6;
    return (state == 2 || state == 3) && (type < 7 || type > 12) && type != 63 ? type - state + 4 : type;
}

static void manifest_path(const NROTAInfo *info, char *out, size_t size)
{
    snprintf(out, size, "%s/Firmware/manifest.txt", info && info->path ? info->path : "");
}

/* A manifest line that names a component ("name file need", maybe more), and where its need is. */
static int component_line(const char *line, Component *c, int *from, int *to)
{
    const char *l = line;
    while (isspace((unsigned char)*l)) l++;
    return *l != '#' && sscanf(line, "%63s %255s %n%d%n", c->name, c->file, from, &c->need, to) == 3;
}

static int load_manifest(const char *path, Manifest *m)
{
    memset(m, 0, sizeof *m);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[2 * TEXT];
    int from, to;
    while (fgets(line, sizeof line, f))
        if (m->count < MAX_ITEMS && component_line(line, &m->items[m->count], &from, &to))
            m->count++;
    fclose(f);
    return 1;
}

/* Writes the components' need fields from m into the manifest; every other byte stays. */
static int save_manifest(const char *path, const Manifest *m)
{
    char tmp[2 * TEXT + 8], line[2 * TEXT];
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *in = fopen(path, "r"), *out = in ? fopen(tmp, "w") : NULL;
    if (!out) {
        if (in) fclose(in);
        return 0;
    }
    Component c;
    int from, to, k = 0;
    while (fgets(line, sizeof line, in)) {
        int named = k < m->count && component_line(line, &c, &from, &to);
        if (named && c.need != m->items[k].need)
            fprintf(out, "%.*s%d%s", from, line, m->items[k].need, line + to);
        else
            fputs(line, out);
        k += named;
    }
    fclose(in);
    fclose(out);
    return rename(tmp, path) == 0;
}

/* The version a bundle file carries: its name without ".bin" and a trailing "_YYYYMMDD". */
static void file_version(const char *file, char *out)
{
    snprintf(out, TEXT, "%s", file);
    size_t n = strlen(out);
    if (n > 4 && strcmp(out + n - 4, ".bin") == 0) out[n -= 4] = 0;
    if (n > 9 && out[n - 9] == '_' && strspn(out + n - 8, "0123456789") == 8) out[n - 9] = 0;
}

static int fw_type(const char *name)
{
    static const char *names[] = { "", "mcu", "dp", "audio", "camera", "bin", "app" };
    if (strcmp(name, "dsp") == 0) return 3;
    for (int i = 1; i < 7; i++)
        if (strcmp(name, names[i]) == 0) return i;
    return 0;
}

int GetCurrentGlass(const char *key, NROTACallback *cb)
{
    (void)key; (void)cb;
    State st;
    load_state(&st);
    return glass_type(&st);
}

const char *NROTAGetSKUString(const char *key, NROTACallback *cb)
{
    (void)key; (void)cb;
    static char sku[TEXT];
    State st;
    load_state(&st);
    snprintf(sku, sizeof sku, "%s", glass_type(&st) && get(&st, "sku") ? get(&st, "sku") : "");
    return sku;
}

void Get_Glasses_FW_Version(int reserved, int arg1, const char *key, unsigned char *out, NROTACallback *cb)
{
    (void)reserved; (void)arg1; (void)key;
    State st;
    load_state(&st);
    char text[TEXT] = "";
    if (glass_type(&st))
        for (int i = 0; i < st.count; i++) {
            if (strcmp(st.items[i].key, "type") == 0 || strcmp(st.items[i].key, "sku") == 0) continue;
            size_t n = strlen(text);
            snprintf(text + n, sizeof text - n, "%s%s=%s", n ? " " : "", st.items[i].key, st.items[i].value);
        }
    char line[TEXT + 16];
    snprintf(line, sizeof line, "version is : %s", text);
    say(cb, line);
    if (out) strcpy((char *)out, text);
}

int NROTAGetNumber(NROTAInfo *info, int *total, int *needed, NROTACallback *cb)
{
    State st;
    Manifest m;
    char path[2 * TEXT], version[TEXT], line[4 * TEXT];
    load_state(&st);
    if (!glass_type(&st)) return NR_RESULT_NO_GLASS_USB;
    manifest_path(info, path, sizeof path);
    if (!load_manifest(path, &m)) return NR_RESULT_FILE_CANT_ACCESS;
    int count = 0;
    for (int i = 0; i < m.count; i++) {
        const char *on_device = get(&st, m.items[i].name);
        file_version(m.items[i].file, version);
        m.items[i].need = !on_device || strcmp(on_device, version) != 0;
        count += m.items[i].need;
        snprintf(line, sizeof line, "%s: device %s, bundle %s%s", m.items[i].name,
                 on_device ? on_device : "<none>", version, m.items[i].need ? " -> update" : "");
        say(cb, line);
    }
    if (!save_manifest(path, &m)) return NR_RESULT_FILE_CANT_OPEN;
    if (total) *total = m.count;
    if (needed) *needed = count;
    return NR_RESULT_OK;
}

int NROTAStart(NROTAInfo *info, int force, NROTACallback *cb)
{
    State st, changes = { 0 };
    Manifest m;
    char path[2 * TEXT], file[3 * TEXT], version[TEXT], line[4 * TEXT];
    const char *key = info && info->key ? info->key : "";
    load_state(&st);
    if (!glass_type(&st)) return NR_RESULT_NO_GLASS_USB;
    manifest_path(info, path, sizeof path);
    if (!load_manifest(path, &m)) return NR_RESULT_FILE_CANT_ACCESS;

    int selected = 0;
    for (int i = 0; i < m.count; i++) selected += force || m.items[i].need;
    const int steps = 10, total_ms = 3000;
    int done = 0;
    for (int i = 0; i < m.count; i++) {
        Component *c = &m.items[i];
        if (!force && !c->need) continue;
        snprintf(file, sizeof file, "%s/Firmware/%s", info->path, c->file);
        if (access(file, R_OK) != 0) {
            snprintf(line, sizeof line, "cannot open %s", file);
            say(cb, line);
            if (cb && cb->update_progress)
                cb->update_progress(NR_OTA_STATUS_FAILED, fw_type(c->name), NR_OTA_STATUS_FAILED,
                                    done * 100 / selected, key);
            return NR_RESULT_FILE_CANT_OPEN;
        }
        snprintf(line, sizeof line, "flashing %s from %s", c->name, c->file);
        say(cb, line);
        for (int s = 0; s < steps; s++) {
            usleep(total_ms * 1000 / (steps * selected));
            if (cb && cb->update_progress)
                cb->update_progress(NR_OTA_STATUS_UPGRADING, fw_type(c->name), NR_OTA_STATUS_UPGRADING,
                                    (done * steps + s + 1) * 100 / (selected * steps), key);
        }
        file_version(c->file, version);
        set(&changes, c->name, version);
        c->need = 0;
        done++;
    }
    int type = glass_type(&st);
    if (running_type(type) != type && !getenv("NR_GLASSES_TYPE")) {
        snprintf(version, sizeof version, "%d", running_type(type));
        set(&changes, "type", version);
    }
    save_state(&changes);
    save_manifest(path, &m);
    if (cb && cb->update_progress)
        cb->update_progress(NR_OTA_STATUS_SUCCESS, 0, NR_OTA_STATUS_SUCCESS, 100, key);
    return NR_RESULT_OK;
}
