/* Stand-in for Windows' Core Audio (combase.dll) on Linux: UTF-16 HSTRINGs and the activation
   factory of Windows.Media.Internal.AudioPolicyConfig, whose slots 25 (set) and 26 (get) keep a
   process's endpoint per flow and role in LVR_AUDIO_DIR/policy-<pid>.txt ("flow,role=endpoint"
   lines). LVR_AUDIO_SESSIONLESS=1 makes both answer E_INVALIDARG, as Windows does for a process
   that has no audio session yet. Settings are read on every call. */
#include "windows_audio.h"

/* IAudioPolicyConfigFactory as the caller asks for it first. */
static const GUID IID_AudioPolicyConfigFactory = {0xab3d4648, 0xe242, 0x459f, {0xb0, 0x2f, 0x54, 0x1c, 0x70, 0x30, 0x63, 0x24}};

typedef struct { uint32_t length; uint16_t text[]; } String; /* an HSTRING; NULL is the empty string */

HRESULT WindowsCreateString(const uint16_t *source, uint32_t length, String **out) {
  if (!out) return E_INVALIDARG;
  *out = NULL;
  if (!length) return S_OK;
  if (!source) return E_POINTER;
  String *s = malloc(sizeof *s + ((size_t)length + 1) * sizeof(uint16_t));
  if (!s) return E_OUTOFMEMORY;
  s->length = length;
  memcpy(s->text, source, (size_t)length * sizeof(uint16_t));
  s->text[length] = 0;
  *out = s;
  return S_OK;
}
HRESULT WindowsDeleteString(String *s) { free(s); return S_OK; }
const uint16_t *WindowsGetStringRawBuffer(String *s, uint32_t *length) {
  static const uint16_t empty[1];
  if (length) *length = s ? s->length : 0;
  return s ? s->text : empty;
}

static char *policy_path(uint32_t pid) {
  const char *dir = setting("LVR_AUDIO_DIR");
  char *path = dir ? malloc(strlen(dir) + 32) : NULL;
  if (path) sprintf(path, "%s/policy-%u.txt", dir, pid);
  return path;
}
static char *read_all(const char *path) {
  FILE *f = fopen(path, "rb");
  if (!f) return strdup("");
  fseek(f, 0, SEEK_END);
  long size = ftell(f);
  fseek(f, 0, SEEK_SET);
  char *text = malloc((size_t)(size > 0 ? size : 0) + 1);
  size_t got = text ? fread(text, 1, (size_t)(size > 0 ? size : 0), f) : 0;
  if (text) text[got] = 0;
  fclose(f);
  return text;
}
/* Checks the arguments both slots share and gives the file path and the line key. */
static HRESULT policy_begin(uint32_t pid, int flow, int role, char **path, char *key) {
  const char *sessionless = setting("LVR_AUDIO_SESSIONLESS");
  if (sessionless && !strcmp(sessionless, "1")) return E_INVALIDARG;
  if (flow < 0 || flow > 1 || role < 0 || role > 2) return E_INVALIDARG;
  if (!(*path = policy_path(pid))) return E_FAIL;
  sprintf(key, "%d,%d=", flow, role);
  return S_OK;
}

static HRESULT policy_set(Object *self, uint32_t pid, int flow, int role, String *endpoint) {
  (void)self;
  char *path, key[32], *save = NULL;
  HRESULT hr = policy_begin(pid, flow, role, &path, key);
  if (hr < 0) return hr;
  char *text = read_all(path), *value = endpoint ? utf8_from(endpoint->text, endpoint->length) : NULL;
  FILE *f = text && (value || !endpoint) ? fopen(path, "w") : NULL;
  if (f) {
    /* Other roles' lines stay; this role's line is replaced, or dropped when the endpoint is empty. */
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save))
      if (strncmp(line, key, strlen(key))) fprintf(f, "%s\n", line);
    if (value && *value) fprintf(f, "%s%s\n", key, value);
    hr = fclose(f) ? E_FAIL : S_OK;
  } else hr = E_FAIL;
  free(text); free(value); free(path);
  return hr;
}
static HRESULT policy_get(Object *self, uint32_t pid, int flow, int role, String **out) {
  (void)self;
  if (!out) return E_POINTER;
  *out = NULL;
  char *path, key[32], *save = NULL;
  HRESULT hr = policy_begin(pid, flow, role, &path, key);
  if (hr < 0) return hr;
  char *text = read_all(path);
  hr = text ? E_NOTFOUND : E_OUTOFMEMORY; /* no line: the role follows the system default */
  for (char *line = text ? strtok_r(text, "\n", &save) : NULL; line; line = strtok_r(NULL, "\n", &save)) {
    if (strncmp(line, key, strlen(key))) continue;
    uint32_t length;
    uint16_t *value = utf16_from(line + strlen(key), &length);
    hr = value ? WindowsCreateString(value, length, out) : E_OUTOFMEMORY;
    free(value);
    break;
  }
  free(text); free(path);
  return hr;
}
static void *factory_vtbl[28] = {UNKNOWN_SLOTS, [3 ... 24] = not_impl, policy_set, policy_get, not_impl};

HRESULT RoGetActivationFactory(String *name, const GUID *iid, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  char *text = name ? utf8_from(name->text, name->length) : NULL;
  int known = text && !strcmp(text, "Windows.Media.Internal.AudioPolicyConfig");
  free(text);
  if (!known) return REGDB_E_CLASSNOTREG;
  Object *factory = obj_new(sizeof(Object), factory_vtbl, &IID_AudioPolicyConfigFactory, NULL);
  if (!factory) return E_OUTOFMEMORY;
  HRESULT hr = obj_query(factory, iid, out);
  obj_release(factory);
  return hr;
}
