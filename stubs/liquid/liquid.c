/*
 * Stand-in for the native "liquid" engine, built into libliquid.so for POSIX systems (on Windows the
 * app loads the engine's own liquid.dll). It has every function LiquidFFI.Methods declares and does
 * the work plainly:
 * - a typed key/value runtime store, seeded with suggested values, whose writes queue an event for
 *   each subscriber; the values the user sets are kept in statesync.values under the state-sync
 *   path and read back at start-up;
 * - UI, services and Stargate settings kept in a file under the state-sync path ($HOME before
 *   start-up); a log file in the bundle's local data folder;
 * - monitors from LIQUID_MONITORS ("x,y,w,h,scale;..."), missing dependencies from
 *   LIQUID_MISSING_DEPS ("Package:Operation:use case;..."), the store's new items from
 *   LIQUID_STORE_URL, Luna debug actions when LIQUID_LUNA_DEBUG is set;
 * - networks and IPv4 addresses from getifaddrs, named pipes as Unix sockets in $TMPDIR;
 * - the server manager listening on 127.0.0.1 (LIQUID_CLIENT_PORT, default any free port) for one
 *   client at a time that speaks text lines: "PAIR name", "VIDEO w h scale monitor x y w h",
 *   "QUALITY rtt last_rtt signal_rtt throughput last_throughput", "LINK type strength",
 *   "INCOMPATIBLE".
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <ifaddrs.h>
#include <math.h>
#include <net/if.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <qrencode.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

/* ---- Types shared with LiquidFFI ---- */

enum {
	LiquidResultSuccess = 0,
	LiquidResultInvalidArgument = -1,
	LiquidResultInvalidSession = -3,
	LiquidResultUnexpectedError = -1000,
	LiquidResultEmptyChannel = 3005,
	LiquidResultRustPanicError = 3008,
	LiquidResultNetworksError = 3009,
	LiquidResultNetworksWiFiAddressesNotFound = 3012,
	LiquidResultStateSyncDowngradeError = 5001,
	LiquidResultExternalSocketError = 6000,
};

typedef struct { int32_t code; char *msg; } liquid_result_t;
typedef struct { float x, y; } liquid_point_t;
typedef struct { float width, height; } liquid_size_t;
typedef struct { liquid_point_t origin; liquid_size_t size; } liquid_rect_t;
typedef struct { liquid_size_t size; float scale; } liquid_client_info_t;
typedef struct { liquid_client_info_t client_info; uint32_t monitor_id; liquid_rect_t selection; } liquid_initial_state_t;
typedef struct { double rtt, last_rtt, signal_rtt, throughput, last_throughput; int32_t connection_type; } liquid_network_quality_t;
typedef struct { int32_t event_type; void *payload; } liquid_server_manager_event_t;
typedef struct { void *session_channels; void *server_data; } liquid_conn_data_t;
typedef struct { int32_t event_type; float progress; char *failure_reason; } liquid_luna_device_setup_event_t;
typedef struct { int32_t tag; uint8_t value; } liquid_server_manager_setting;
typedef struct { int32_t package; char *use_case; int32_t operation; } liquid_dependency_t;
typedef struct { liquid_dependency_t *data; size_t len; } liquid_dependencies_t;
typedef struct { uint32_t os_id; liquid_point_t scale; int32_t upper_left_x, upper_left_y, lower_right_x, lower_right_y; } liquid_monitor_t;
typedef struct { liquid_monitor_t *data; size_t len; } liquid_monitors_t;
typedef struct { uint8_t octet_a, octet_b, octet_c, octet_d; } networks_ip_addr_t;
typedef struct { networks_ip_addr_t *data; size_t len; } networks_ip_addresses_t;
typedef struct { int32_t tag; char *custom; } LiquidRuntimeType;
typedef struct { char *key; LiquidRuntimeType *ty; } liquid_runtime_event;

enum { EvQrCodeGenerated, EvClientConnected, EvPairRequest, EvIncompatibleNetProtocol, EvIncompatibleApplication,
	EvClientDisconnected, EvServicesStarted, EvServicesStopped, EvVideoStarted, EvQualityUpdate };
enum { SetupProgress, SetupComplete, SetupFailed };
enum { TagCustom = 0, TagBool = 1, TagF32 = 2, TagI32 = 4, TagU8 = 5, TagU32 = 6 };

static liquid_result_t ok(void) { return (liquid_result_t){ LiquidResultSuccess, NULL }; }

static liquid_result_t err(int32_t code, const char *fmt, ...)
{
	liquid_result_t r = { code, NULL };
	va_list args;
	va_start(args, fmt);
	if (vasprintf(&r.msg, fmt, args) < 0)
		r.msg = NULL;
	va_end(args);
	return r;
}

void liquid_string_free(char *str) { free(str); }

static void mkdirs(const char *path)
{
	char buf[4096];
	snprintf(buf, sizeof buf, "%s", path);
	for (char *p = buf + 1; *p; p++)
		if (*p == '/') { *p = 0; mkdir(buf, 0755); *p = '/'; }
	mkdir(buf, 0755);
}

/* ---- Process, logger ---- */

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static char *state_sync_path;
static FILE *log_file;
static int log_level;

typedef struct { char *path; int level; FILE *file; } liquid_logger_t;
typedef struct { char *bundle, *version, *build; } liquid_appinfo_t;

static void load_state_sync(const char *dir);

void liquid_startup(const char *sentry_dsn, const char *log_path, const char *sync_path, const char *release)
{
	(void)sentry_dsn; (void)log_path; (void)release;
	pthread_mutex_lock(&mu);
	free(state_sync_path);
	state_sync_path = sync_path ? strdup(sync_path) : NULL;
	if (state_sync_path)
		mkdirs(state_sync_path);
	load_state_sync(state_sync_path);
	pthread_mutex_unlock(&mu);
}

void liquid_shutdown(void)
{
	pthread_mutex_lock(&mu);
	free(state_sync_path);
	state_sync_path = NULL;
	pthread_mutex_unlock(&mu);
}

/* The bundle's folder where .NET puts LocalApplicationData on Linux. */
static void bundle_data_dir(const char *bundle, char *out, size_t size)
{
	const char *xdg = getenv("XDG_DATA_HOME");
	if (xdg && *xdg)
		snprintf(out, size, "%s/%s", xdg, bundle);
	else
		snprintf(out, size, "%s/.local/share/%s", getenv("HOME") ? getenv("HOME") : "/tmp", bundle);
}

liquid_result_t liquid_logger_get_expected_log_file_path(const char *bundle, char **path)
{
	char dir[4096];
	bundle_data_dir(bundle, dir, sizeof dir);
	if (asprintf(path, "%s/liquid.log", dir) < 0)
		return err(LiquidResultUnexpectedError, "out of memory");
	return ok();
}

liquid_result_t liquid_logger_init(const char *bundle, int32_t level, liquid_logger_t **logger)
{
	liquid_logger_t *l = calloc(1, sizeof *l);
	liquid_result_t r = liquid_logger_get_expected_log_file_path(bundle, &l->path);
	l->level = level;
	*logger = l;
	return r;
}

liquid_result_t liquid_logger_start(liquid_logger_t *logger)
{
	char dir[4096];
	snprintf(dir, sizeof dir, "%s", logger->path);
	*strrchr(dir, '/') = 0;
	mkdirs(dir);
	logger->file = fopen(logger->path, "a");
	if (!logger->file)
		return err(LiquidResultUnexpectedError, "cannot open %s: %s", logger->path, strerror(errno));
	pthread_mutex_lock(&mu);
	log_file = logger->file;
	log_level = logger->level;
	pthread_mutex_unlock(&mu);
	return ok();
}

void liquid_logger_free(liquid_logger_t *logger)
{
	pthread_mutex_lock(&mu);
	if (log_file == logger->file)
		log_file = NULL;
	pthread_mutex_unlock(&mu);
	if (logger->file)
		fclose(logger->file);
	free(logger->path);
	free(logger);
}

void liquid_log(int32_t level, const char *source, uint32_t line, const char *module, const char *message)
{
	static const char *names[] = { "OFF", "ERROR", "WARN", "INFO", "DEBUG", "TRACE" };
	pthread_mutex_lock(&mu);
	if (log_file && level > 0 && level <= log_level) {
		time_t now = time(NULL);
		char stamp[32];
		strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", gmtime(&now));
		fprintf(log_file, "%s %s [%s] %s:%u %s\n", stamp, names[level], module, source, line, message);
		fflush(log_file);
	}
	pthread_mutex_unlock(&mu);
}

static void log_info(const char *message) { liquid_log(3, __FILE__, __LINE__, "liquid", message); }

liquid_result_t liquid_panic_test(void) { return err(LiquidResultRustPanicError, "panic test"); }

uint8_t liquid_luna_debug_enabled(void)
{
	const char *debug = getenv("LIQUID_LUNA_DEBUG");
	return debug && *debug && strcmp(debug, "0") != 0;
}

liquid_result_t liquid_appinfo_new(liquid_appinfo_t **appinfo, const char *bundle, const char *version, const char *build)
{
	liquid_appinfo_t *a = malloc(sizeof *a);
	a->bundle = strdup(bundle);
	a->version = strdup(version);
	a->build = strdup(build);
	*appinfo = a;
	return ok();
}

void liquid_appinfo_free(liquid_appinfo_t *a)
{
	free(a->bundle); free(a->version); free(a->build); free(a);
}

/* ---- Runtime store ---- */

typedef struct {
	const char *key;
	int32_t tag;
	int is_setting; /* restored by liquid_statesync_reset */
	double seed;
	const char *seed_json;
	double num;
	char *json;
} entry_t;

static entry_t store[] = {
	{ "accessories_warehouse.new_items_info", TagCustom, 0, 0, "{\"NewItemsUrl\":null}" },
	{ "connectivity.allowed_data_link_type", TagU8, 1, 0 },
	{ "connectivity.current_data_link_type", TagU8, 0, 0 },
	{ "connectivity.signal_strength", TagU8, 0, 0 },
	{ "connectivity.office_mode", TagBool, 1, 0 },
	{ "debug.cursor_rendering", TagU8, 1, 0 },
	{ "debug.dump_luna_edid", TagBool, 1, 0 },
	{ "luna.device_plugged", TagBool, 0, 0 },
	{ "luna.display_streamable", TagBool, 0, 0 },
	{ "luna.arrangement", TagU32, 0, 0 },
	{ "luna.retina_enabled", TagBool, 0, 0 },
	{ "luna.retina_requested", TagBool, 0, 0 },
	{ "luna.setup_progress", TagF32, 0, 0 },
	{ "luna.should_replug", TagBool, 0, 0 },
	{ "luna.device_type", TagU8, 0, 0 },
	{ "luna.init_update_run", TagBool, 0, 0 },
	{ "luna.init_update_failed_attempts", TagU8, 0, 0 },
	{ "luna.teleprompt_mode", TagBool, 1, 0 },
	{ "luna.test_mode", TagBool, 0, 0 },
	{ "luna.reconfiguring", TagBool, 0, 0 },
	{ "luna.service_did_init", TagBool, 0, 0 },
	{ "luna.max_resolution", TagCustom, 1, 0, "{\"width\":0,\"height\":0}" },
	{ "luna.max_refresh_rate", TagF32, 1, 0 },
	{ "screen.needs_refresh_id", TagU32, 0, 0 },
	{ "screen.selected_screen_index", TagI32, 0, 0 },
	{ "stargate.selected_frame", TagCustom, 0, 0, "{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}" },
	{ "video.use_retina_resolution", TagBool, 0, 0 },
	{ "workspace.frontmost_app", TagCustom, 0, 0, "{\"localizedName\":null,\"path\":null,\"bundleVersion\":null}" },
};
#define STORE_LEN (sizeof store / sizeof store[0])

typedef struct key_node { char *key; struct key_node *next; } key_node;
typedef struct liquid_runtime_subscriber {
	pthread_cond_t cond;
	key_node *head, *tail;
	struct liquid_runtime_subscriber *next;
} liquid_runtime_subscriber;
typedef struct { int unused; } liquid_runtime;

static liquid_runtime_subscriber *subscribers;

/* Called with mu held, as every use of the store is. */
static void seed_store(void)
{
	static int seeded;
	if (seeded)
		return;
	for (size_t i = 0; i < STORE_LEN; i++) {
		store[i].num = store[i].seed;
		store[i].json = store[i].seed_json ? strdup(store[i].seed_json) : NULL;
	}
	seeded = 1;
}

static entry_t *find(const char *key)
{
	seed_store();
	for (size_t i = 0; i < STORE_LEN; i++)
		if (strcmp(store[i].key, key) == 0)
			return &store[i];
	return NULL;
}

/* Called with mu held. */
static void notify(const char *key)
{
	for (liquid_runtime_subscriber *s = subscribers; s; s = s->next) {
		key_node *n = calloc(1, sizeof *n);
		n->key = strdup(key);
		if (s->tail) s->tail->next = n; else s->head = n;
		s->tail = n;
		pthread_cond_signal(&s->cond);
	}
}

static void state_sync_file(const char *dir, const char *name, char *out, size_t size)
{
	snprintf(out, size, "%s/%s", dir ? dir : getenv("HOME"), name);
}

/* Called with mu held: the values the user can change, one "key=value" line each, JSON for the
 * custom ones. */
static void save_state_sync(const char *dir)
{
	char path[4096];
	state_sync_file(dir, "statesync.values", path, sizeof path);
	FILE *f = fopen(path, "w");
	if (!f)
		return;
	for (size_t i = 0; i < STORE_LEN; i++) {
		if (!store[i].is_setting)
			continue;
		if (store[i].tag == TagCustom)
			fprintf(f, "%s=%s\n", store[i].key, store[i].json);
		else
			fprintf(f, "%s=%g\n", store[i].key, store[i].num);
	}
	fclose(f);
}

/* Called with mu held: puts the values the user can change back to their suggested ones. */
static void reset_settings_entries(int notify_subscribers)
{
	seed_store();
	for (size_t i = 0; i < STORE_LEN; i++) {
		if (!store[i].is_setting)
			continue;
		store[i].num = store[i].seed;
		if (store[i].seed_json) { free(store[i].json); store[i].json = strdup(store[i].seed_json); }
		if (notify_subscribers)
			notify(store[i].key);
	}
}

/* Called with mu held: the suggested values, then those kept under dir. */
static void load_state_sync(const char *dir)
{
	char path[4096], line[4096];
	reset_settings_entries(0);
	state_sync_file(dir, "statesync.values", path, sizeof path);
	FILE *f = fopen(path, "r");
	if (!f)
		return;
	while (fgets(line, sizeof line, f)) {
		char *value = strchr(line, '=');
		if (!value)
			continue;
		*value++ = 0;
		value[strcspn(value, "\n")] = 0;
		entry_t *e = find(line);
		if (!e || !e->is_setting)
			continue;
		if (e->tag == TagCustom) { free(e->json); e->json = strdup(value); } else e->num = atof(value);
	}
	fclose(f);
}

/* Called with mu held: a changed entry is announced, and kept when the user sets it. */
static void changed(entry_t *e)
{
	notify(e->key);
	if (e->is_setting)
		save_state_sync(state_sync_path);
}

/* Called with mu held: the entry of key, when it holds values of the given type. */
static liquid_result_t lookup(const char *key, int32_t tag, entry_t **e)
{
	*e = find(key);
	if (!*e)
		return err(LiquidResultInvalidArgument, "no key %s", key);
	if ((*e)->tag != tag)
		return err(LiquidResultInvalidArgument, "%s does not hold values of type %d", key, tag);
	return ok();
}

static liquid_result_t get_value(const char *key, int32_t tag, double *num, char **json)
{
	entry_t *e;
	pthread_mutex_lock(&mu);
	liquid_result_t r = lookup(key, tag, &e);
	if (r.code == LiquidResultSuccess) {
		if (json) *json = strdup(e->json); else *num = e->num;
	}
	pthread_mutex_unlock(&mu);
	return r;
}

static liquid_result_t set_value(const char *key, int32_t tag, double num, const char *json)
{
	entry_t *e;
	pthread_mutex_lock(&mu);
	liquid_result_t r = lookup(key, tag, &e);
	if (r.code == LiquidResultSuccess) {
		if (json) { free(e->json); e->json = strdup(json); } else e->num = num;
		changed(e);
	}
	pthread_mutex_unlock(&mu);
	return r;
}

static double get_num(const char *key)
{
	pthread_mutex_lock(&mu);
	double v = find(key)->num;
	pthread_mutex_unlock(&mu);
	return v;
}

static void set_num(const char *key, double v)
{
	pthread_mutex_lock(&mu);
	entry_t *e = find(key);
	e->num = v;
	changed(e);
	pthread_mutex_unlock(&mu);
}

static void set_json(const char *key, const char *json)
{
	liquid_result_t r = set_value(key, TagCustom, 0, json);
	free(r.msg);
}

liquid_result_t liquid_runtime_get_bool(liquid_runtime *rt, const char *key, uint8_t *v) { double n = 0; liquid_result_t r = get_value(key, TagBool, &n, NULL); *v = n != 0; return r; }
liquid_result_t liquid_runtime_set_bool(liquid_runtime *rt, const char *key, uint8_t v) { return set_value(key, TagBool, v != 0, NULL); }
liquid_result_t liquid_runtime_get_u8(liquid_runtime *rt, const char *key, uint8_t *v) { double n = 0; liquid_result_t r = get_value(key, TagU8, &n, NULL); *v = (uint8_t)n; return r; }
liquid_result_t liquid_runtime_set_u8(liquid_runtime *rt, const char *key, uint8_t v) { return set_value(key, TagU8, v, NULL); }
liquid_result_t liquid_runtime_get_i32(liquid_runtime *rt, const char *key, int32_t *v) { double n = 0; liquid_result_t r = get_value(key, TagI32, &n, NULL); *v = (int32_t)n; return r; }
liquid_result_t liquid_runtime_get_u32(liquid_runtime *rt, const char *key, uint32_t *v) { double n = 0; liquid_result_t r = get_value(key, TagU32, &n, NULL); *v = (uint32_t)n; return r; }
liquid_result_t liquid_runtime_get_f32(liquid_runtime *rt, const char *key, float *v) { double n = 0; liquid_result_t r = get_value(key, TagF32, &n, NULL); *v = (float)n; return r; }
liquid_result_t liquid_runtime_set_f32(liquid_runtime *rt, const char *key, float v) { return set_value(key, TagF32, v, NULL); }
liquid_result_t liquid_runtime_get_json(liquid_runtime *rt, const char *key, char **v) { return get_value(key, TagCustom, NULL, v); }
liquid_result_t liquid_runtime_set_json(liquid_runtime *rt, const char *key, const char *v) { return set_value(key, TagCustom, 0, v); }

liquid_result_t liquid_runtime_free(liquid_runtime *rt) { free(rt); return ok(); }

liquid_result_t liquid_runtime_subscriber_new(liquid_runtime *rt, liquid_runtime_subscriber **out)
{
	liquid_runtime_subscriber *s = calloc(1, sizeof *s);
	pthread_cond_init(&s->cond, NULL);
	pthread_mutex_lock(&mu);
	s->next = subscribers;
	subscribers = s;
	pthread_mutex_unlock(&mu);
	*out = s;
	return ok();
}

liquid_result_t liquid_runtime_subscriber_free(liquid_runtime_subscriber *s)
{
	pthread_mutex_lock(&mu);
	for (liquid_runtime_subscriber **p = &subscribers; *p; p = &(*p)->next)
		if (*p == s) { *p = s->next; break; }
	pthread_mutex_unlock(&mu);
	while (s->head) {
		key_node *n = s->head;
		s->head = n->next;
		free(n->key);
		free(n);
	}
	pthread_cond_destroy(&s->cond);
	free(s);
	return ok();
}

liquid_result_t liquid_runtime_subscriber_recv_timeout(liquid_runtime_subscriber *s, uint64_t timeout_ms, liquid_runtime_event **out)
{
	struct timespec deadline;
	clock_gettime(CLOCK_REALTIME, &deadline);
	deadline.tv_sec += timeout_ms / 1000;
	deadline.tv_nsec += (timeout_ms % 1000) * 1000000;
	if (deadline.tv_nsec >= 1000000000) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000; }

	pthread_mutex_lock(&mu);
	while (!s->head && pthread_cond_timedwait(&s->cond, &mu, &deadline) == 0)
		;
	key_node *n = s->head;
	*out = NULL;
	if (n) {
		s->head = n->next;
		if (!s->head) s->tail = NULL;
		liquid_runtime_event *ev = malloc(sizeof *ev);
		ev->key = n->key;
		ev->ty = calloc(1, sizeof *ev->ty);
		ev->ty->tag = find(n->key)->tag;
		free(n);
		*out = ev;
	}
	pthread_mutex_unlock(&mu);
	return ok();
}

void liquid_runtime_event_free(liquid_runtime_event *ev)
{
	free(ev->key);
	free(ev->ty);
	free(ev);
}

/* Puts the values the user can change back to their suggested ones. */
liquid_result_t liquid_statesync_reset(liquid_runtime *rt, uint8_t notify_subscribers)
{
	pthread_mutex_lock(&mu);
	reset_settings_entries(notify_subscribers);
	save_state_sync(state_sync_path);
	pthread_mutex_unlock(&mu);
	return ok();
}

void liquid_luna_move_left(void) { set_num("luna.arrangement", 0); }
void liquid_luna_move_right(void) { set_num("luna.arrangement", 1); }

/* ---- State sync version ---- */

#define STATE_SYNC_VERSION 1

static void write_state_sync_version(const char *dir)
{
	char path[4096];
	state_sync_file(dir, "statesync.version", path, sizeof path);
	FILE *f = fopen(path, "w");
	if (f) { fprintf(f, "%d\n", STATE_SYNC_VERSION); fclose(f); }
}

/* Starts the state sync afresh in the folder of appinfo's bundle. */
liquid_result_t liquid_global_state_rebuild(liquid_appinfo_t *appinfo, int32_t origin)
{
	char dir[4096];
	bundle_data_dir(appinfo->bundle, dir, sizeof dir);
	mkdirs(dir);
	pthread_mutex_lock(&mu);
	reset_settings_entries(1);
	save_state_sync(dir);
	write_state_sync_version(dir);
	pthread_mutex_unlock(&mu);
	return ok();
}

/* ---- Settings file ---- */

static const char *setting_names[] = { "boarded", "check_deps_every_launch", "manual_wifi_option_in_home",
	"close_to_systray", "show_welcome_screen", "gpu_diff", "hid_input", "retina_mode_enabled" };
static const int setting_defaults[] = { 0, 1, 0, 1, 1, 1, 1, 0 };
enum { SBoarded, SCheckDeps, SManualWiFi, SCloseToSysTray, SWelcome, SGpuDiff, SHidInput, SRetinaMode, SCount };

typedef struct { char *bundle; } ui_settings_manager_t;

static void settings_file(const char *bundle, char *out, size_t size)
{
	snprintf(out, size, "%s/%s.settings", state_sync_path ? state_sync_path : getenv("HOME"), bundle);
}

static void load_settings(const char *bundle, int *values)
{
	char path[4096], name[64];
	int value;
	memcpy(values, setting_defaults, sizeof setting_defaults);
	settings_file(bundle, path, sizeof path);
	FILE *f = fopen(path, "r");
	if (!f)
		return;
	while (fscanf(f, "%63[^=]=%d\n", name, &value) == 2)
		for (int i = 0; i < SCount; i++)
			if (strcmp(name, setting_names[i]) == 0)
				values[i] = value;
	fclose(f);
}

static liquid_result_t save_settings(const char *bundle, const int *values)
{
	char path[4096];
	settings_file(bundle, path, sizeof path);
	FILE *f = fopen(path, "w");
	if (!f)
		return err(LiquidResultUnexpectedError, "cannot write %s: %s", path, strerror(errno));
	for (int i = 0; i < SCount; i++)
		fprintf(f, "%s=%d\n", setting_names[i], values[i]);
	fclose(f);
	return ok();
}

static liquid_result_t get_setting(const char *bundle, int which, uint8_t *value)
{
	int values[SCount];
	pthread_mutex_lock(&mu);
	load_settings(bundle, values);
	pthread_mutex_unlock(&mu);
	*value = values[which] != 0;
	return ok();
}

static liquid_result_t set_setting(const char *bundle, int which, int value)
{
	int values[SCount];
	pthread_mutex_lock(&mu);
	load_settings(bundle, values);
	values[which] = value != 0;
	liquid_result_t r = save_settings(bundle, values);
	pthread_mutex_unlock(&mu);
	return r;
}

/* Puts the settings from first to last back to their defaults. */
static liquid_result_t reset_settings(const char *bundle, int first, int last)
{
	int values[SCount];
	pthread_mutex_lock(&mu);
	load_settings(bundle, values);
	for (int i = first; i <= last; i++)
		values[i] = setting_defaults[i];
	liquid_result_t r = save_settings(bundle, values);
	pthread_mutex_unlock(&mu);
	return r;
}

liquid_result_t ui_settings_manager_t_new(ui_settings_manager_t **out, const char *bundle)
{
	ui_settings_manager_t *m = malloc(sizeof *m);
	m->bundle = strdup(bundle);
	*out = m;
	return ok();
}

void ui_settings_manager_t_free(ui_settings_manager_t *m) { free(m->bundle); free(m); }
liquid_result_t ui_settings_reset_defaults(ui_settings_manager_t *m) { return reset_settings(m->bundle, SBoarded, SWelcome); }
liquid_result_t ui_settings_get_boarded(ui_settings_manager_t *m, uint8_t *v) { return get_setting(m->bundle, SBoarded, v); }
liquid_result_t ui_settings_set_boarded(ui_settings_manager_t *m, uint8_t v) { return set_setting(m->bundle, SBoarded, v); }
liquid_result_t ui_settings_get_check_deps_every_launch(ui_settings_manager_t *m, uint8_t *v) { return get_setting(m->bundle, SCheckDeps, v); }
liquid_result_t ui_settings_set_check_deps_every_launch(ui_settings_manager_t *m, uint8_t v) { return set_setting(m->bundle, SCheckDeps, v); }
liquid_result_t ui_settings_get_manual_wifi_option_in_home(ui_settings_manager_t *m, uint8_t *v) { return get_setting(m->bundle, SManualWiFi, v); }
liquid_result_t ui_settings_set_manual_wifi_option_in_home(ui_settings_manager_t *m, uint8_t v) { return set_setting(m->bundle, SManualWiFi, v); }
liquid_result_t ui_settings_get_close_to_systray(ui_settings_manager_t *m, uint8_t *v) { return get_setting(m->bundle, SCloseToSysTray, v); }
liquid_result_t ui_settings_set_close_to_systray(ui_settings_manager_t *m, uint8_t v) { return set_setting(m->bundle, SCloseToSysTray, v); }
liquid_result_t ui_settings_get_show_welcome_screen(ui_settings_manager_t *m, uint8_t *v) { return get_setting(m->bundle, SWelcome, v); }
liquid_result_t ui_settings_set_show_welcome_screen(ui_settings_manager_t *m, uint8_t v) { return set_setting(m->bundle, SWelcome, v); }
liquid_result_t services_settings_reset_defaults(const char *bundle) { return reset_settings(bundle, SGpuDiff, SHidInput); }
liquid_result_t services_settings_get_gpu_diff(const char *bundle, uint8_t *v) { return get_setting(bundle, SGpuDiff, v); }
liquid_result_t services_settings_get_hid_input(const char *bundle, uint8_t *v) { return get_setting(bundle, SHidInput, v); }
liquid_result_t stargate_settings_get_retina_mode_enabled(const char *bundle, uint8_t *v) { return get_setting(bundle, SRetinaMode, v); }

/* ---- Dependencies, monitors, selection maths, retina test ---- */

static int index_of(const char *name, const char **names, int count)
{
	for (int i = 0; i < count; i++)
		if (strcmp(name, names[i]) == 0)
			return i;
	return -1;
}

liquid_result_t liquid_get_missing_deps(liquid_dependencies_t *deps)
{
	static const char *packages[] = { "HidDriver", "UsbSupport" };
	static const char *operations[] = { "Install", "Update", "RebootNeeded" };
	const char *spec = getenv("LIQUID_MISSING_DEPS");
	char *copy = strdup(spec ? spec : ""), *save = NULL;
	deps->data = NULL;
	deps->len = 0;
	for (char *item = strtok_r(copy, ";", &save); item; item = strtok_r(NULL, ";", &save)) {
		char package[64], operation[64], use_case[256];
		if (sscanf(item, "%63[^:]:%63[^:]:%255[^\n]", package, operation, use_case) != 3
				|| index_of(package, packages, 2) < 0 || index_of(operation, operations, 3) < 0) {
			liquid_result_t r = err(LiquidResultInvalidArgument, "bad LIQUID_MISSING_DEPS entry: %s", item);
			free(copy);
			return r;
		}
		deps->data = realloc(deps->data, (deps->len + 1) * sizeof *deps->data);
		deps->data[deps->len++] = (liquid_dependency_t){ index_of(package, packages, 2), strdup(use_case), index_of(operation, operations, 3) };
	}
	free(copy);
	return ok();
}

void liquid_dependencies_free(liquid_dependencies_t deps)
{
	for (size_t i = 0; i < deps.len; i++)
		free(deps.data[i].use_case);
	free(deps.data);
}

liquid_result_t liquid_monitors_get_all(liquid_monitors_t *monitors)
{
	const char *spec = getenv("LIQUID_MONITORS");
	char *copy = strdup(spec && *spec ? spec : "0,0,1920,1080,1"), *save = NULL;
	monitors->data = NULL;
	monitors->len = 0;
	for (char *item = strtok_r(copy, ";", &save); item; item = strtok_r(NULL, ";", &save)) {
		int x, y, w, h;
		float scale = 1;
		if (sscanf(item, "%d,%d,%d,%d,%f", &x, &y, &w, &h, &scale) < 4)
			continue;
		monitors->data = realloc(monitors->data, (monitors->len + 1) * sizeof *monitors->data);
		monitors->data[monitors->len] = (liquid_monitor_t){ (uint32_t)monitors->len, { scale, scale }, x, y, x + w, y + h };
		monitors->len++;
	}
	free(copy);
	return ok();
}

liquid_result_t liquid_selection_get_fullscreen_rect(liquid_size_t client, liquid_size_t monitor, liquid_rect_t *rect)
{
	if (client.width <= 0)
		return err(LiquidResultInvalidArgument, "empty client size");
	/* The client's aspect ratio at the monitor's full width, centred vertically. */
	liquid_size_t size = { monitor.width, monitor.width * (client.height / client.width) };
	*rect = (liquid_rect_t){ { 0, roundf(-(size.height - monitor.height) / 2) }, size };
	return ok();
}

liquid_result_t liquid_selection_get_zoomed_client_rect(liquid_size_t client, liquid_size_t monitor, liquid_point_t scale, float zoom, liquid_rect_t *rect)
{
	if (zoom <= 0)
		return err(LiquidResultInvalidArgument, "zoom must be positive");
	liquid_size_t size = { client.width * scale.x / zoom, client.height * scale.y / zoom };
	*rect = (liquid_rect_t){ { ceilf((monitor.width - size.width) / 2), ceilf((monitor.height - size.height) / 2) }, size };
	return ok();
}

/* Frames a second at which the tiles that changed between two Retina-sized frames are found. */
liquid_result_t liquid_server_test_retina_performances(int32_t *fps)
{
	enum { W = 2880, H = 1800, TILE = 64, FRAMES = 20 };
	uint32_t *previous = calloc((size_t)W * H, 4), *current = calloc((size_t)W * H, 4);
	if (!previous || !current) {
		free(previous); free(current);
		return err(LiquidResultUnexpectedError, "out of memory");
	}
	struct timespec start, end;
	volatile long changed = 0;
	clock_gettime(CLOCK_MONOTONIC, &start);
	for (int frame = 0; frame < FRAMES; frame++) {
		for (int y = 0; y < H; y += 7)
			current[(size_t)y * W + (frame * 131 + y) % W] = (uint32_t)(frame * 2654435761u + y);
		for (int ty = 0; ty < H; ty += TILE)
			for (int tx = 0; tx < W; tx += TILE)
				for (int y = ty; y < ty + TILE && y < H; y++)
					if (memcmp(previous + (size_t)y * W + tx, current + (size_t)y * W + tx, 4 * (tx + TILE <= W ? TILE : W - tx))) {
						changed++;
						break;
					}
		memcpy(previous, current, (size_t)W * H * 4);
	}
	clock_gettime(CLOCK_MONOTONIC, &end);
	free(previous);
	free(current);
	double seconds = (end.tv_sec - start.tv_sec) + (end.tv_nsec - start.tv_nsec) / 1e9;
	*fps = (int32_t)(FRAMES / (seconds > 0 ? seconds : 1e-9));
	return ok();
}

/* ---- Networks ---- */

typedef struct { char *name; } networks_network_t;

static int usable(struct ifaddrs *a)
{
	return a->ifa_addr && a->ifa_addr->sa_family == AF_INET && (a->ifa_flags & IFF_UP) && !(a->ifa_flags & IFF_LOOPBACK);
}

liquid_result_t networks_get_first_connected(networks_network_t **out)
{
	struct ifaddrs *addrs;
	if (getifaddrs(&addrs) != 0)
		return err(LiquidResultNetworksError, "getifaddrs: %s", strerror(errno));
	*out = NULL;
	for (struct ifaddrs *a = addrs; a; a = a->ifa_next)
		if (usable(a)) {
			*out = malloc(sizeof **out);
			(*out)->name = strdup(a->ifa_name);
			break;
		}
	freeifaddrs(addrs);
	return ok();
}

liquid_result_t networks_get_name(networks_network_t *net, char **name) { *name = strdup(net->name); return ok(); }
void networks_network_t_free(networks_network_t *net) { free(net->name); free(net); }

liquid_result_t networks_ipv4_addresses(networks_ip_addresses_t *out)
{
	struct ifaddrs *addrs;
	if (getifaddrs(&addrs) != 0)
		return err(LiquidResultNetworksError, "getifaddrs: %s", strerror(errno));
	out->data = NULL;
	out->len = 0;
	for (struct ifaddrs *a = addrs; a; a = a->ifa_next)
		if (usable(a)) {
			uint8_t *o = (uint8_t *)&((struct sockaddr_in *)a->ifa_addr)->sin_addr;
			out->data = realloc(out->data, (out->len + 1) * sizeof *out->data);
			out->data[out->len++] = (networks_ip_addr_t){ o[0], o[1], o[2], o[3] };
		}
	freeifaddrs(addrs);
	if (out->len == 0)
		return err(LiquidResultNetworksWiFiAddressesNotFound, "no IPv4 address outside loopback");
	return ok();
}

liquid_result_t networks_ipv4_addresses_free(networks_ip_addresses_t addresses) { free(addresses.data); return ok(); }

/* ---- Named pipes, as Unix sockets in $TMPDIR ---- */

typedef struct { int fd; char buf[4096]; size_t len; } liquid_named_pipes_client_stream_t;

liquid_result_t liquid_named_pipes_connect_to_server(const char *name, uint64_t timeout_ms, liquid_named_pipes_client_stream_t **out)
{
	const char *base = strrchr(name, '\\') ? strrchr(name, '\\') + 1 : strrchr(name, '/') ? strrchr(name, '/') + 1 : name;
	struct sockaddr_un addr = { .sun_family = AF_UNIX };
	snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp", base);
	for (uint64_t waited = 0;; waited += 20) {
		int fd = socket(AF_UNIX, SOCK_STREAM, 0);
		if (connect(fd, (struct sockaddr *)&addr, sizeof addr) == 0) {
			*out = calloc(1, sizeof **out);
			(*out)->fd = fd;
			return ok();
		}
		close(fd);
		if (waited >= timeout_ms)
			return err(LiquidResultExternalSocketError, "nothing listens on %s", addr.sun_path);
		usleep(20000);
	}
}

liquid_result_t liquid_named_pipes_client_stream_send_msg(liquid_named_pipes_client_stream_t *s, const char *msg, uint64_t timeout_ms, uint8_t *timed_out)
{
	struct pollfd p = { s->fd, POLLOUT, 0 };
	*timed_out = poll(&p, 1, (int)timeout_ms) == 0;
	if (*timed_out)
		return ok();
	char *line;
	int len = asprintf(&line, "%s\n", msg);
	ssize_t sent = send(s->fd, line, len, MSG_NOSIGNAL);
	free(line);
	if (sent != len)
		return err(LiquidResultExternalSocketError, "send failed: %s", strerror(errno));
	return ok();
}

/* One message a line; a null message when none came within the timeout. */
liquid_result_t liquid_named_pipes_client_stream_recv_msg(liquid_named_pipes_client_stream_t *s, uint64_t timeout_ms, char **msg)
{
	*msg = NULL;
	for (;;) {
		char *newline = memchr(s->buf, '\n', s->len);
		if (newline) {
			*msg = strndup(s->buf, newline - s->buf);
			s->len -= newline + 1 - s->buf;
			memmove(s->buf, newline + 1, s->len);
			return ok();
		}
		struct pollfd p = { s->fd, POLLIN, 0 };
		if (poll(&p, 1, (int)timeout_ms) == 0)
			return ok();
		ssize_t n = recv(s->fd, s->buf + s->len, sizeof s->buf - s->len, 0);
		if (n <= 0)
			return err(LiquidResultExternalSocketError, "pipe closed");
		s->len += n;
	}
}

liquid_result_t liquid_named_pipes_client_stream_free(liquid_named_pipes_client_stream_t *s) { close(s->fd); free(s); return ok(); }

/* ---- Accessories warehouse ---- */

typedef struct { char *seen_url; } astro_accessories_warehouse_t;

liquid_result_t astro_accessories_warehouse_new(liquid_runtime *rt, astro_accessories_warehouse_t **out)
{
	*out = calloc(1, sizeof **out);
	return ok();
}

/* New items are announced once, until they have been marked as seen. */
liquid_result_t astro_accessories_warehouse_poll_network(astro_accessories_warehouse_t *w)
{
	const char *url = getenv("LIQUID_STORE_URL");
	if (!url || !*url || (w->seen_url && strcmp(url, w->seen_url) == 0))
		return ok();
	char *json;
	if (asprintf(&json, "{\"NewItemsUrl\":\"%s\"}", url) < 0)
		return err(LiquidResultUnexpectedError, "out of memory");
	set_json("accessories_warehouse.new_items_info", json);
	free(json);
	free(w->seen_url);
	w->seen_url = strdup(url);
	return ok();
}

liquid_result_t astro_accessories_warehouse_mark_new_items_as_seen(astro_accessories_warehouse_t *w)
{
	set_json("accessories_warehouse.new_items_info", "{\"NewItemsUrl\":null}");
	return ok();
}

liquid_result_t astro_accessories_warehouse_free(astro_accessories_warehouse_t *w) { free(w->seen_url); free(w); return ok(); }

/* ---- Server manager ---- */

typedef struct event_node { liquid_server_manager_event_t *event; struct event_node *next; } event_node;
typedef struct { char *string; uint8_t *code; size_t len; } liquid_server_manager_qrinfo_t;

typedef struct {
	char *bundle;
	pthread_mutex_t lock;
	event_node *head, *tail;
	int listen_fd, client_fd, port, connectivity;
	char *pending_pair;
	char known[16][64]; /* peers approved since the secret was last reset */
	int known_count;
	pthread_t thread;
	int started;
} liquid_server_manager_t;

static void push_event(liquid_server_manager_t *m, int32_t type, void *payload)
{
	event_node *n = calloc(1, sizeof *n);
	n->event = malloc(sizeof *n->event);
	*n->event = (liquid_server_manager_event_t){ type, payload };
	pthread_mutex_lock(&m->lock);
	if (m->tail) m->tail->next = n; else m->head = n;
	m->tail = n;
	pthread_mutex_unlock(&m->lock);
}

static void reply(liquid_server_manager_t *m, const char *line)
{
	if (m->client_fd >= 0)
		send(m->client_fd, line, strlen(line), MSG_NOSIGNAL);
}

static int is_known(liquid_server_manager_t *m, const char *name)
{
	for (int i = 0; i < m->known_count; i++)
		if (strcmp(m->known[i], name) == 0)
			return 1;
	return 0;
}

/* The connection's link, numbered as DataLinkType and SignalStrength; 0, 0 is no link. */
static void set_link(int type, int strength)
{
	set_num("connectivity.current_data_link_type", type);
	set_num("connectivity.signal_strength", strength);
}

/* A known peer is let in at once; another one waits for the user's approval. */
static void handle_line(liquid_server_manager_t *m, char *line)
{
	if (strncmp(line, "PAIR ", 5) == 0) {
		pthread_mutex_lock(&m->lock);
		int known = is_known(m, line + 5);
		free(m->pending_pair);
		m->pending_pair = known ? NULL : strdup(line + 5);
		if (known)
			reply(m, "OK\n");
		pthread_mutex_unlock(&m->lock);
		push_event(m, known ? EvServicesStarted : EvPairRequest, strdup(line + 5));
	} else if (strncmp(line, "VIDEO ", 6) == 0) {
		liquid_initial_state_t *s = calloc(1, sizeof *s);
		if (sscanf(line + 6, "%f %f %f %u %f %f %f %f", &s->client_info.size.width, &s->client_info.size.height,
				&s->client_info.scale, &s->monitor_id, &s->selection.origin.x, &s->selection.origin.y,
				&s->selection.size.width, &s->selection.size.height) == 8)
			push_event(m, EvVideoStarted, s);
		else
			free(s);
	} else if (strncmp(line, "QUALITY ", 8) == 0) {
		liquid_network_quality_t *q = calloc(1, sizeof *q);
		if (sscanf(line + 8, "%lf %lf %lf %lf %lf", &q->rtt, &q->last_rtt, &q->signal_rtt, &q->throughput, &q->last_throughput) == 5)
			push_event(m, EvQualityUpdate, q);
		else
			free(q);
	} else if (strncmp(line, "LINK ", 5) == 0) {
		int type, strength;
		if (sscanf(line + 5, "%d %d", &type, &strength) == 2)
			set_link(type, strength);
	} else if (strcmp(line, "INCOMPATIBLE") == 0) {
		push_event(m, EvIncompatibleNetProtocol, NULL);
	}
}

/* Serves one client at a time, while connectivity is on. */
static void *serve(void *arg)
{
	liquid_server_manager_t *m = arg;
	for (;;) {
		int fd = accept(m->listen_fd, NULL, NULL);
		if (fd < 0) {
			if (errno == EINTR || errno == ECONNABORTED)
				continue;
			return NULL;
		}
		pthread_mutex_lock(&m->lock);
		int connectivity = m->connectivity;
		if (connectivity)
			m->client_fd = fd;
		pthread_mutex_unlock(&m->lock);
		if (!connectivity) {
			close(fd);
			continue;
		}
		push_event(m, EvClientConnected, calloc(1, sizeof(liquid_conn_data_t)));
		char buf[1024];
		size_t len = 0;
		ssize_t n;
		while ((n = recv(fd, buf + len, sizeof buf - 1 - len, 0)) > 0) {
			len += n;
			char *newline;
			while ((newline = memchr(buf, '\n', len))) {
				*newline = 0;
				if (newline > buf && newline[-1] == '\r')
					newline[-1] = 0;
				handle_line(m, buf);
				len -= newline + 1 - buf;
				memmove(buf, newline + 1, len);
			}
			if (len == sizeof buf - 1)
				len = 0;
		}
		pthread_mutex_lock(&m->lock);
		m->client_fd = -1;
		free(m->pending_pair);
		m->pending_pair = NULL;
		pthread_mutex_unlock(&m->lock);
		close(fd);
		set_link(0, 0);
		push_event(m, EvClientDisconnected, NULL);
	}
}

liquid_result_t liquid_server_manager_new(liquid_appinfo_t *appinfo, liquid_server_manager_t **out)
{
	char path[4096];
	int version = 0;
	pthread_mutex_lock(&mu);
	state_sync_file(state_sync_path, "statesync.version", path, sizeof path);
	pthread_mutex_unlock(&mu);
	FILE *f = fopen(path, "r");
	if (f) {
		if (fscanf(f, "%d", &version) != 1)
			version = 0;
		fclose(f);
	}
	if (version > STATE_SYNC_VERSION)
		return err(LiquidResultStateSyncDowngradeError, "state sync version %d is newer than %d", version, STATE_SYNC_VERSION);
	pthread_mutex_lock(&mu);
	write_state_sync_version(state_sync_path);
	pthread_mutex_unlock(&mu);

	liquid_server_manager_t *m = calloc(1, sizeof *m);
	m->bundle = strdup(appinfo->bundle);
	pthread_mutex_init(&m->lock, NULL);
	m->listen_fd = m->client_fd = -1;
	*out = m;
	return ok();
}

liquid_result_t liquid_server_manager_start(liquid_server_manager_t *m)
{
	const char *port = getenv("LIQUID_CLIENT_PORT");
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(port ? atoi(port) : 0) };
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	socklen_t size = sizeof addr;
	int one = 1;
	m->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(m->listen_fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (bind(m->listen_fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(m->listen_fd, 4) != 0) {
		liquid_result_t r = err(LiquidResultExternalSocketError, "cannot listen: %s", strerror(errno));
		close(m->listen_fd);
		m->listen_fd = -1;
		return r;
	}
	getsockname(m->listen_fd, (struct sockaddr *)&addr, &size);
	m->port = ntohs(addr.sin_port);
	pthread_create(&m->thread, NULL, serve, m);
	m->started = 1;
	return ok();
}

static liquid_server_manager_qrinfo_t *make_qrinfo(int port)
{
	liquid_server_manager_qrinfo_t *qr = calloc(1, sizeof *qr);
	if (asprintf(&qr->string, "liquid://127.0.0.1:%d", port) < 0)
		return qr;
	QRcode *code = QRcode_encodeString(qr->string, 0, QR_ECLEVEL_M, QR_MODE_8, 1);
	if (code) {
		qr->len = (size_t)code->width * code->width;
		qr->code = malloc(qr->len);
		memcpy(qr->code, code->data, qr->len);
		QRcode_free(code);
	}
	return qr;
}

liquid_result_t liquid_server_manager_set_connectivity_enabled(liquid_server_manager_t *m, uint8_t enabled)
{
	pthread_mutex_lock(&m->lock);
	int toggled = !enabled != !m->connectivity;
	m->connectivity = enabled != 0;
	if (toggled && !enabled && m->client_fd >= 0)
		shutdown(m->client_fd, SHUT_RDWR);
	pthread_mutex_unlock(&m->lock);
	if (toggled)
		push_event(m, enabled ? EvQrCodeGenerated : EvServicesStopped, enabled ? make_qrinfo(m->port) : NULL);
	return ok();
}

liquid_result_t liquid_server_manager_try_recv_event(liquid_server_manager_t *m, liquid_server_manager_event_t **out)
{
	pthread_mutex_lock(&m->lock);
	event_node *n = m->head;
	if (n) {
		m->head = n->next;
		if (!m->head) m->tail = NULL;
	}
	pthread_mutex_unlock(&m->lock);
	if (!n)
		return (liquid_result_t){ LiquidResultEmptyChannel, NULL };
	*out = n->event;
	free(n);
	return ok();
}

/* The connection data of ClientConnected is freed on its own, by liquid_conn_data_free. */
void liquid_server_manager_event_free(liquid_server_manager_event_t *ev)
{
	if (ev->event_type == EvQrCodeGenerated) {
		liquid_server_manager_qrinfo_t *qr = ev->payload;
		free(qr->string);
		free(qr->code);
	}
	if (ev->event_type != EvClientConnected)
		free(ev->payload);
	free(ev);
}

liquid_result_t liquid_conn_data_free(liquid_conn_data_t *data) { free(data); return ok(); }

liquid_result_t liquid_server_event_get_quality(liquid_server_manager_event_t *ev, liquid_network_quality_t **quality)
{
	if (ev->event_type != EvQualityUpdate)
		return err(LiquidResultInvalidArgument, "not a quality update");
	*quality = ev->payload;
	return ok();
}

liquid_result_t liquid_server_manager_qrinfo_get_string(liquid_server_manager_qrinfo_t *qr, char **out) { *out = strdup(qr->string); return ok(); }

liquid_result_t liquid_server_manager_qrinfo_get_code(liquid_server_manager_qrinfo_t *qr, uint8_t **code, size_t *len)
{
	*code = qr->code;
	*len = qr->len;
	return qr->code ? ok() : err(LiquidResultUnexpectedError, "no QR code");
}

liquid_result_t liquid_server_manager_approve_pairing(liquid_server_manager_t *m, uint8_t approve)
{
	pthread_mutex_lock(&m->lock);
	char *name = m->pending_pair;
	m->pending_pair = NULL;
	if (name && approve) {
		reply(m, "OK\n");
		if (!is_known(m, name) && m->known_count < 16)
			snprintf(m->known[m->known_count++], sizeof m->known[0], "%s", name);
	}
	else if (name) {
		reply(m, "REJECTED\n");
		shutdown(m->client_fd, SHUT_RDWR);
	}
	pthread_mutex_unlock(&m->lock);
	if (!name)
		return err(LiquidResultInvalidSession, "no pairing request");
	if (approve)
		push_event(m, EvServicesStarted, name);
	else
		free(name);
	return ok();
}

liquid_result_t liquid_server_manager_disconnect(liquid_server_manager_t *m)
{
	pthread_mutex_lock(&m->lock);
	if (m->client_fd >= 0)
		shutdown(m->client_fd, SHUT_RDWR);
	pthread_mutex_unlock(&m->lock);
	return ok();
}

liquid_result_t liquid_server_test_client_crash(liquid_server_manager_t *m)
{
	pthread_mutex_lock(&m->lock);
	int connected = m->client_fd >= 0;
	reply(m, "CRASH\n");
	pthread_mutex_unlock(&m->lock);
	return connected ? ok() : err(LiquidResultInvalidSession, "no client connected");
}

liquid_result_t liquid_server_manager_set_display(liquid_server_manager_t *m, uint32_t monitor_id, void *reserved, liquid_rect_t *bounds)
{
	liquid_monitors_t monitors;
	liquid_monitors_get_all(&monitors);
	liquid_result_t r = err(LiquidResultInvalidArgument, "no monitor %u", monitor_id);
	for (size_t i = 0; i < monitors.len; i++) {
		liquid_monitor_t *mon = &monitors.data[i];
		if (mon->os_id == monitor_id) {
			*bounds = (liquid_rect_t){ { mon->upper_left_x, mon->upper_left_y },
				{ mon->lower_right_x - mon->upper_left_x, mon->lower_right_y - mon->upper_left_y } };
			set_num("screen.selected_screen_index", monitor_id);
			free(r.msg);
			r = ok();
		}
	}
	free(monitors.data);
	return r;
}

liquid_result_t liquid_server_manager_set_selection(liquid_server_manager_t *m, liquid_rect_t *selection)
{
	char *json;
	if (asprintf(&json, "{\"x\":%g,\"y\":%g,\"width\":%g,\"height\":%g}", selection->origin.x, selection->origin.y,
			selection->size.width, selection->size.height) < 0)
		return err(LiquidResultUnexpectedError, "out of memory");
	set_json("stargate.selected_frame", json);
	free(json);
	return ok();
}

liquid_result_t liquid_server_manager_set_setting(liquid_server_manager_t *m, liquid_server_manager_setting setting)
{
	static const int which[] = { SRetinaMode, SGpuDiff, SHidInput };
	if (setting.tag < 0 || setting.tag > 2)
		return err(LiquidResultInvalidArgument, "unknown setting %d", setting.tag);
	return set_setting(m->bundle, which[setting.tag], setting.value);
}

liquid_result_t liquid_server_manager_reset_network_prefs(liquid_server_manager_t *m)
{
	set_num("connectivity.allowed_data_link_type", 0);
	set_num("connectivity.office_mode", 0);
	return ok();
}

/* A new secret: the peers paired so far are no longer known and must ask again. */
liquid_result_t liquid_server_manager_reset_network_secret(liquid_server_manager_t *m)
{
	pthread_mutex_lock(&m->lock);
	m->known_count = 0;
	pthread_mutex_unlock(&m->lock);
	return ok();
}

liquid_result_t liquid_server_manager_reset_stargate_prefs(liquid_server_manager_t *m, uint8_t retina_enabled)
{
	return set_setting(m->bundle, SRetinaMode, retina_enabled);
}

liquid_result_t liquid_server_manager_send_report(liquid_server_manager_t *m)
{
	char line[256];
	pthread_mutex_lock(&m->lock);
	snprintf(line, sizeof line, "system report: port %d, connectivity %d, client %s", m->port, m->connectivity,
		m->client_fd >= 0 ? "connected" : "none");
	pthread_mutex_unlock(&m->lock);
	log_info(line);
	return ok();
}

liquid_result_t liquid_server_manager_luna_set_retina(liquid_server_manager_t *m, uint8_t enabled)
{
	set_num("luna.retina_enabled", enabled != 0);
	return ok();
}

liquid_result_t liquid_server_manager_luna_reset_retina(liquid_server_manager_t *m)
{
	set_num("luna.retina_requested", 0);
	set_num("luna.retina_enabled", 0);
	return ok();
}

liquid_result_t liquid_server_get_global_state(liquid_server_manager_t *m, liquid_runtime **rt)
{
	*rt = calloc(1, sizeof **rt);
	return ok();
}

void liquid_server_manager_free(liquid_server_manager_t *m)
{
	if (m->started) {
		shutdown(m->listen_fd, SHUT_RDWR);
		pthread_mutex_lock(&m->lock);
		if (m->client_fd >= 0)
			shutdown(m->client_fd, SHUT_RDWR);
		pthread_mutex_unlock(&m->lock);
		pthread_join(m->thread, NULL);
		close(m->listen_fd);
	}
	liquid_server_manager_event_t *ev;
	liquid_result_t r;
	while ((r = liquid_server_manager_try_recv_event(m, &ev)).code == LiquidResultSuccess) {
		if (ev->event_type == EvClientConnected)
			free(ev->payload);
		liquid_server_manager_event_free(ev);
	}
	free(m->pending_pair);
	free(m->bundle);
	pthread_mutex_destroy(&m->lock);
	free(m);
}

/* ---- Luna device setup ---- */

typedef struct setup_node { liquid_luna_device_setup_event_t event; struct setup_node *next; } setup_node;
typedef struct {
	pthread_mutex_t lock;
	pthread_cond_t cond;
	setup_node *head, *tail;
	pthread_t thread;
} liquid_luna_device_setup_event_receiver_t;

static void push_setup(liquid_luna_device_setup_event_receiver_t *r, int32_t type, float progress, const char *reason)
{
	setup_node *n = calloc(1, sizeof *n);
	n->event = (liquid_luna_device_setup_event_t){ type, progress, reason ? strdup(reason) : NULL };
	pthread_mutex_lock(&r->lock);
	if (r->tail) r->tail->next = n; else r->head = n;
	r->tail = n;
	pthread_cond_signal(&r->cond);
	pthread_mutex_unlock(&r->lock);
}

/* Brings Luna's firmware up to date in four steps; Luna must stay plugged in throughout. */
static void *run_setup(void *arg)
{
	liquid_luna_device_setup_event_receiver_t *r = arg;
	for (int step = 1; step <= 4; step++) {
		if (!get_num("luna.device_plugged")) {
			push_setup(r, SetupFailed, (step - 1) / 4.0f, "Luna is unplugged");
			return NULL;
		}
		usleep(50000);
		push_setup(r, SetupProgress, step / 4.0f, NULL);
	}
	push_setup(r, SetupComplete, 1, NULL);
	return NULL;
}

liquid_result_t liquid_server_manager_luna_device_setup(liquid_server_manager_t *m, liquid_luna_device_setup_event_receiver_t **out)
{
	liquid_luna_device_setup_event_receiver_t *r = calloc(1, sizeof *r);
	pthread_mutex_init(&r->lock, NULL);
	pthread_cond_init(&r->cond, NULL);
	pthread_create(&r->thread, NULL, run_setup, r);
	*out = r;
	return ok();
}

liquid_result_t liquid_luna_device_setup_event_recv(liquid_luna_device_setup_event_receiver_t *r, liquid_luna_device_setup_event_t *ev)
{
	pthread_mutex_lock(&r->lock);
	while (!r->head)
		pthread_cond_wait(&r->cond, &r->lock);
	setup_node *n = r->head;
	r->head = n->next;
	if (!r->head) r->tail = NULL;
	pthread_mutex_unlock(&r->lock);
	*ev = n->event;
	free(n);
	return ok();
}

liquid_result_t liquid_luna_device_setup_receiver_free(liquid_luna_device_setup_event_receiver_t *r)
{
	pthread_join(r->thread, NULL);
	while (r->head) {
		setup_node *n = r->head;
		r->head = n->next;
		free(n->event.failure_reason);
		free(n);
	}
	pthread_mutex_destroy(&r->lock);
	pthread_cond_destroy(&r->cond);
	free(r);
	return ok();
}
