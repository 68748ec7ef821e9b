/* Stand-in for Windows' Core Audio (ole32.dll) on Linux: COM apartments, the MMDevice enumerator,
   its collection, devices and property stores, and the IAudioClient/IAudioRenderClient a shared
   stream plays through. Endpoints come from LVR_AUDIO_ENDPOINTS ("id=Name;id2=Name 2"), the
   defaults from LVR_AUDIO_DEFAULT / LVR_AUDIO_COMMUNICATIONS, all read on every call so a host
   can unplug a device; what a stream plays is appended to LVR_AUDIO_DIR/<id>.f32 (float stereo). */
#include "windows_audio.h"
#include <pthread.h>
#include <time.h>

#define RPC_E_CHANGED_MODE ((HRESULT)0x80010106)
#define CO_E_NOTINITIALIZED ((HRESULT)0x800401F0)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_E_NOT_STOPPED ((HRESULT)0x88890005)
#define AUDCLNT_E_BUFFER_TOO_LARGE ((HRESULT)0x88890006)
#define AUDCLNT_E_OUT_OF_ORDER ((HRESULT)0x88890007)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_E_INVALID_SIZE ((HRESULT)0x88890009)
#define AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED ((HRESULT)0x8889000E)
#define DEVICE_STATE_ACTIVE 1u
#define DEVICE_STATE_UNPLUGGED 8u
#define VT_LPWSTR 31
#define BUFFERFLAGS_SILENT 2u

static const GUID CLSID_MMDeviceEnumerator = {0xbcde0395, 0xe52f, 0x467c, {0x8e, 0x3d, 0xc4, 0x57, 0x92, 0x91, 0x69, 0x2e}};
static const GUID IID_IMMDeviceEnumerator = {0xa95664d2, 0x9614, 0x4f35, {0xa7, 0x46, 0xde, 0x8d, 0xb6, 0x36, 0x17, 0xe6}};
static const GUID IID_IMMDeviceCollection = {0x0bd7a1be, 0x7a1a, 0x44db, {0x83, 0x97, 0xcc, 0x53, 0x92, 0x38, 0x7b, 0x5e}};
static const GUID IID_IMMDevice = {0xd666063f, 0x1587, 0x4e43, {0x81, 0xf1, 0xb9, 0x48, 0xe8, 0x07, 0x36, 0x3f}};
static const GUID IID_IPropertyStore = {0x886d8eeb, 0x8cf2, 0x4446, {0x8d, 0x02, 0xcd, 0xba, 0x1d, 0xbd, 0xcf, 0x99}};
static const GUID IID_IAudioClient = {0x1cb9ad4c, 0xdbfa, 0x4c32, {0xb1, 0x78, 0xc2, 0xf5, 0x68, 0xa7, 0x03, 0xb2}};
static const GUID IID_IAudioRenderClient = {0xf294acfc, 0x3146, 0x4483, {0xa7, 0xbf, 0xad, 0xdc, 0xa7, 0xc2, 0x60, 0xe2}};
static const GUID PKEY_Device_FriendlyName = {0xa45c254e, 0xdf1c, 0x4efd, {0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0}};

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *p, *p2; } PROPVARIANT;
typedef struct __attribute__((packed)) {
  uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t block_align, bits, extra;
} WAVEFORMATEX;

/* ---- COM apartments: a per-thread join count, as CoInitializeEx/CoUninitialize keep it. ---- */
static __thread int com_joins, com_mode;

HRESULT CoInitializeEx(void *reserved, uint32_t coinit) {
  (void)reserved;
  int mode = coinit & 2; /* COINIT_APARTMENTTHREADED, else multithreaded */
  if (com_joins && mode != com_mode) return RPC_E_CHANGED_MODE;
  com_mode = mode;
  return com_joins++ ? S_FALSE : S_OK;
}
void CoUninitialize(void) { if (com_joins) com_joins--; }
void *CoTaskMemAlloc(size_t size) { return malloc(size); }
void CoTaskMemFree(void *p) { free(p); }

HRESULT PropVariantClear(PROPVARIANT *v) {
  if (!v) return E_POINTER;
  if (v->vt == VT_LPWSTR) free(v->p);
  memset(v, 0, sizeof *v);
  return S_OK;
}

/* ---- The host's endpoint list, parsed anew on each call. ---- */
#define MAX_ENDPOINTS 64
typedef struct { int count; char *ids[MAX_ENDPOINTS], *names[MAX_ENDPOINTS]; char *text; } Endpoints;

static void endpoints_load(Endpoints *e) {
  memset(e, 0, sizeof *e);
  const char *v = setting("LVR_AUDIO_ENDPOINTS");
  if (!v || !(e->text = strdup(v))) return;
  char *save = NULL;
  for (char *item = strtok_r(e->text, ";", &save); item && e->count < MAX_ENDPOINTS; item = strtok_r(NULL, ";", &save)) {
    char *eq = strchr(item, '=');
    if (eq) *eq = 0;
    if (!*item) continue;
    e->ids[e->count] = item;
    e->names[e->count++] = eq && eq[1] ? eq + 1 : item;
  }
}
static int endpoints_find(const Endpoints *e, const char *id) {
  for (int i = 0; id && i < e->count; i++) if (!strcmp(e->ids[i], id)) return i;
  return -1;
}
static int listed(const char *id) {
  Endpoints e;
  endpoints_load(&e);
  int found = endpoints_find(&e, id) >= 0;
  free(e.text);
  return found;
}

/* ---- IPropertyStore: only the friendly name. ---- */
typedef struct { Object o; char *name; } Store;
static void store_destroy(Object *o) { free(((Store *)o)->name); }
static HRESULT store_get_value(Store *s, const PROPERTYKEY *key, PROPVARIANT *v) {
  if (!key || !v) return E_POINTER;
  memset(v, 0, sizeof *v);
  /* Unknown keys give VT_EMPTY, as a store without that property does. */
  if (guid_eq(&key->fmtid, &PKEY_Device_FriendlyName) && key->pid == 14) {
    if (!(v->p = utf16_from(s->name, NULL))) return E_OUTOFMEMORY;
    v->vt = VT_LPWSTR;
  }
  return S_OK;
}
static void *store_vtbl[] = {UNKNOWN_SLOTS, not_impl, not_impl, store_get_value, not_impl, not_impl};

/* ---- IAudioClient: a shared stream whose queue drains at the sample rate once started. ---- */
static pthread_mutex_t stream_lock = PTHREAD_MUTEX_INITIALIZER;
typedef struct {
  Object o; char *id; int initialized, started;
  uint32_t rate, block_align, frames; double queued; struct timespec last;
} Client;

static void client_drain(Client *c) {
  struct timespec now;
  clock_gettime(CLOCK_MONOTONIC, &now);
  if (c->started) {
    c->queued -= ((now.tv_sec - c->last.tv_sec) + (now.tv_nsec - c->last.tv_nsec) / 1e9) * c->rate;
    if (c->queued < 0) c->queued = 0; /* an underrun: the device played silence meanwhile */
  }
  c->last = now;
}
static uint32_t client_padding(Client *c) {
  client_drain(c);
  uint32_t padding = (uint32_t)c->queued;
  return padding < c->queued ? padding + 1 : padding; /* a partly played frame still occupies room */
}
static void client_destroy(Object *o) { free(((Client *)o)->id); }

static HRESULT client_initialize(Client *c, int mode, uint32_t flags, int64_t duration, int64_t period,
                                 const WAVEFORMATEX *f, const GUID *session) {
  (void)flags; (void)period; (void)session;
  if (!f) return E_POINTER;
  if (mode != 0) return AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED;
  pthread_mutex_lock(&stream_lock);
  HRESULT hr = S_OK;
  if (c->initialized) hr = AUDCLNT_E_ALREADY_INITIALIZED;
  else if (!listed(c->id)) hr = AUDCLNT_E_DEVICE_INVALIDATED;
  /* The endpoint file holds float stereo, so that is the one format this mixer takes. */
  else if (f->tag != 3 || f->channels != 2 || f->bits != 32 || f->block_align != 8 || f->rate < 8000 || f->rate > 384000)
    hr = AUDCLNT_E_UNSUPPORTED_FORMAT;
  else {
    if (duration < 100000) duration = 100000; /* at least one 10 ms device period */
    c->rate = f->rate;
    c->block_align = f->block_align;
    c->frames = (uint32_t)(f->rate * duration / 10000000);
    c->initialized = 1;
  }
  pthread_mutex_unlock(&stream_lock);
  return hr;
}
static HRESULT client_buffer_size(Client *c, uint32_t *out) {
  if (!out) return E_POINTER;
  if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
  *out = c->frames;
  return S_OK;
}
static HRESULT client_padding_slot(Client *c, uint32_t *out) {
  if (!out) return E_POINTER;
  if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
  if (!listed(c->id)) return AUDCLNT_E_DEVICE_INVALIDATED;
  pthread_mutex_lock(&stream_lock);
  *out = client_padding(c);
  pthread_mutex_unlock(&stream_lock);
  return S_OK;
}
static HRESULT client_start(Client *c) {
  if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
  if (!listed(c->id)) return AUDCLNT_E_DEVICE_INVALIDATED;
  pthread_mutex_lock(&stream_lock);
  HRESULT hr = c->started ? AUDCLNT_E_NOT_STOPPED : S_OK;
  client_drain(c);
  c->started = 1;
  pthread_mutex_unlock(&stream_lock);
  return hr;
}
static HRESULT client_stop(Client *c) {
  if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
  pthread_mutex_lock(&stream_lock);
  HRESULT hr = c->started ? S_OK : S_FALSE;
  client_drain(c);
  c->started = 0;
  pthread_mutex_unlock(&stream_lock);
  return hr;
}

/* ---- IAudioRenderClient: hands out the buffer and appends what is released to the endpoint file. ---- */
typedef struct { Object o; Client *client; float *data; uint32_t held; int holding; } Render;
static void render_destroy(Object *o) {
  Render *r = (Render *)o;
  free(r->data);
  obj_release(&r->client->o);
}
static HRESULT render_get_buffer(Render *r, uint32_t frames, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  Client *c = r->client;
  if (r->holding) return AUDCLNT_E_OUT_OF_ORDER;
  if (!listed(c->id)) return AUDCLNT_E_DEVICE_INVALIDATED;
  pthread_mutex_lock(&stream_lock);
  HRESULT hr = frames > c->frames - client_padding(c) ? AUDCLNT_E_BUFFER_TOO_LARGE : S_OK;
  pthread_mutex_unlock(&stream_lock);
  if (hr < 0) return hr;
  r->holding = 1;
  r->held = frames;
  *out = frames ? r->data : NULL;
  return S_OK;
}
static HRESULT render_release_buffer(Render *r, uint32_t frames, uint32_t flags) {
  Client *c = r->client;
  if (!r->holding) return AUDCLNT_E_OUT_OF_ORDER;
  if (frames > r->held) return AUDCLNT_E_INVALID_SIZE;
  r->holding = 0;
  if (!listed(c->id)) return AUDCLNT_E_DEVICE_INVALIDATED;
  if (flags & BUFFERFLAGS_SILENT) memset(r->data, 0, (size_t)frames * c->block_align);
  const char *dir = setting("LVR_AUDIO_DIR");
  if (dir && frames) {
    char *path = malloc(strlen(dir) + strlen(c->id) + 6);
    if (!path) return E_OUTOFMEMORY;
    sprintf(path, "%s/%s.f32", dir, c->id);
    for (char *p = path + strlen(dir) + 1; *p; p++) if (*p == '/') *p = '_';
    FILE *file = fopen(path, "ab");
    free(path);
    if (!file) return E_FAIL;
    size_t written = fwrite(r->data, c->block_align, frames, file);
    fclose(file);
    if (written != frames) return E_FAIL;
  }
  pthread_mutex_lock(&stream_lock);
  client_drain(c);
  c->queued += frames;
  pthread_mutex_unlock(&stream_lock);
  return S_OK;
}
static void *render_vtbl[] = {UNKNOWN_SLOTS, render_get_buffer, render_release_buffer};

static HRESULT client_get_service(Client *c, const GUID *iid, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
  if (!guid_eq(iid, &IID_IAudioRenderClient)) return E_NOINTERFACE;
  Render *r = obj_new(sizeof(Render), render_vtbl, &IID_IAudioRenderClient, render_destroy);
  if (!r || !(r->data = malloc((size_t)c->frames * c->block_align + 1))) { free(r); return E_OUTOFMEMORY; }
  obj_addref(&c->o);
  r->client = c;
  *out = r;
  return S_OK;
}
static void *client_vtbl[] = {UNKNOWN_SLOTS, client_initialize, client_buffer_size, not_impl, client_padding_slot,
                              not_impl, not_impl, not_impl, client_start, client_stop, not_impl, not_impl, client_get_service};

/* ---- IMMDevice ---- */
typedef struct { Object o; char *id, *name; } Device;
static void device_destroy(Object *o) { free(((Device *)o)->id); free(((Device *)o)->name); }
static HRESULT device_activate(Device *d, const GUID *iid, uint32_t context, void *params, void **out) {
  (void)context; (void)params;
  if (!out) return E_POINTER;
  *out = NULL;
  if (!guid_eq(iid, &IID_IAudioClient)) return E_NOINTERFACE;
  if (!listed(d->id)) return AUDCLNT_E_DEVICE_INVALIDATED;
  Client *c = obj_new(sizeof(Client), client_vtbl, &IID_IAudioClient, client_destroy);
  if (!c || !(c->id = strdup(d->id))) { free(c); return E_OUTOFMEMORY; }
  *out = c;
  return S_OK;
}
static HRESULT device_open_store(Device *d, uint32_t access, void **out) {
  (void)access;
  if (!out) return E_POINTER;
  Store *s = obj_new(sizeof(Store), store_vtbl, &IID_IPropertyStore, store_destroy);
  if (!s || !(s->name = strdup(d->name))) { free(s); return E_OUTOFMEMORY; }
  *out = s;
  return S_OK;
}
/* The caller frees the id with CoTaskMemFree, which .NET does with free(). */
static HRESULT device_get_id(Device *d, uint16_t **out) {
  if (!out) return E_POINTER;
  return (*out = utf16_from(d->id, NULL)) ? S_OK : E_OUTOFMEMORY;
}
static HRESULT device_get_state(Device *d, uint32_t *out) {
  if (!out) return E_POINTER;
  *out = listed(d->id) ? DEVICE_STATE_ACTIVE : DEVICE_STATE_UNPLUGGED;
  return S_OK;
}
static void *device_vtbl[] = {UNKNOWN_SLOTS, device_activate, device_open_store, device_get_id, device_get_state};

static HRESULT device_new(const char *id, const char *name, void **out) {
  Device *d = obj_new(sizeof(Device), device_vtbl, &IID_IMMDevice, device_destroy);
  if (d) { d->id = strdup(id); d->name = strdup(name); }
  if (!d || !d->id || !d->name) { if (d) { device_destroy(&d->o); free(d); } return E_OUTOFMEMORY; }
  *out = d;
  return S_OK;
}

/* ---- IMMDeviceCollection: a snapshot of the endpoint list. ---- */
typedef struct { Object o; Endpoints e; } Collection;
static void collection_destroy(Object *o) { free(((Collection *)o)->e.text); }
static HRESULT collection_count(Collection *c, uint32_t *out) {
  if (!out) return E_POINTER;
  *out = (uint32_t)c->e.count;
  return S_OK;
}
static HRESULT collection_item(Collection *c, uint32_t index, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  if (index >= (uint32_t)c->e.count) return E_INVALIDARG;
  return device_new(c->e.ids[index], c->e.names[index], out);
}
static void *collection_vtbl[] = {UNKNOWN_SLOTS, collection_count, collection_item};

/* ---- IMMDeviceEnumerator (render endpoints only; the host names no capture endpoints). ---- */
static HRESULT enum_endpoints(Object *self, int flow, uint32_t mask, void **out) {
  (void)self;
  if (!out) return E_POINTER;
  *out = NULL;
  if (flow < 0 || flow > 2) return E_INVALIDARG;
  Collection *c = obj_new(sizeof(Collection), collection_vtbl, &IID_IMMDeviceCollection, collection_destroy);
  if (!c) return E_OUTOFMEMORY;
  if (flow != 1 && (mask & DEVICE_STATE_ACTIVE)) endpoints_load(&c->e);
  *out = c;
  return S_OK;
}
static HRESULT enum_find(const char *id, void **out) {
  Endpoints e;
  endpoints_load(&e);
  int i = endpoints_find(&e, id);
  HRESULT hr = i < 0 ? E_NOTFOUND : device_new(e.ids[i], e.names[i], out);
  free(e.text);
  return hr;
}
static HRESULT enum_default(Object *self, int flow, int role, void **out) {
  (void)self;
  if (!out) return E_POINTER;
  *out = NULL;
  if (role < 0 || role > 2) return E_INVALIDARG;
  if (flow != 0) return E_NOTFOUND;
  return enum_find(setting(role == 2 ? "LVR_AUDIO_COMMUNICATIONS" : "LVR_AUDIO_DEFAULT"), out);
}
static HRESULT enum_device(Object *self, const uint16_t *id, void **out) {
  (void)self;
  if (!id || !out) return E_POINTER;
  *out = NULL;
  char *text = utf8_from(id, -1);
  if (!text) return E_OUTOFMEMORY;
  HRESULT hr = enum_find(text, out);
  free(text);
  return hr;
}
static void *enumerator_vtbl[] = {UNKNOWN_SLOTS, enum_endpoints, enum_default, enum_device, not_impl, not_impl};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
  (void)context;
  if (!out) return E_POINTER;
  *out = NULL;
  if (!com_joins) return CO_E_NOTINITIALIZED;
  if (outer) return CLASS_E_NOAGGREGATION;
  if (!guid_eq(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
  Object *e = obj_new(sizeof(Object), enumerator_vtbl, &IID_IMMDeviceEnumerator, NULL);
  if (!e) return E_OUTOFMEMORY;
  HRESULT hr = obj_query(e, iid, out);
  obj_release(e);
  return hr;
}
