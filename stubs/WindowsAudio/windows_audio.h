/* Stand-in for Windows' Core Audio (ole32.dll/combase.dll) on Linux: the COM basics shared by
   ole32.c and combase.c (HRESULTs, GUIDs, a refcounted object header, UTF-8/UTF-16 strings, and
   the host's settings from environment variables, read on every call). */
#ifndef WINDOWS_AUDIO_H
#define WINDOWS_AUDIO_H
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static inline int guid_eq(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof(GUID)) == 0; }

/* Every object starts with its vtable; the rest of the header is the stand-in's bookkeeping. */
typedef struct Object Object;
struct Object { void **vtbl; int refs; const GUID *iid; void (*destroy)(Object *); };

static inline void *obj_new(size_t size, void **vtbl, const GUID *iid, void (*destroy)(Object *)) {
  Object *o = calloc(1, size);
  if (o) { o->vtbl = vtbl; o->refs = 1; o->iid = iid; o->destroy = destroy; }
  return o;
}
static inline uint32_t obj_addref(Object *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static inline uint32_t obj_release(Object *o) {
  int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
  if (left == 0) { if (o->destroy) o->destroy(o); free(o); }
  return (uint32_t)left;
}
static inline HRESULT obj_query(Object *o, const GUID *iid, void **out) {
  if (!out) return E_POINTER;
  *out = NULL;
  if (!guid_eq(iid, &IID_IUnknown) && !guid_eq(iid, o->iid)) return E_NOINTERFACE;
  obj_addref(o);
  *out = o;
  return S_OK;
}
/* Fills the vtable slots nobody calls. */
static inline HRESULT not_impl(void) { return E_NOTIMPL; }
#define UNKNOWN_SLOTS (void *)obj_query, (void *)obj_addref, (void *)obj_release

/* UTF-16 (Windows' WCHAR) from UTF-8, NUL-terminated, malloc'd; *count gets the unit count. */
static inline uint16_t *utf16_from(const char *s, uint32_t *count) {
  size_t n = strlen(s), k = 0;
  uint16_t *w = malloc((n + 1) * sizeof(uint16_t));
  if (!w) return NULL;
  for (const unsigned char *p = (const unsigned char *)s; *p;) {
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
    if (c >= 0x10000) { c -= 0x10000; w[k++] = 0xD800 | (c >> 10); w[k++] = 0xDC00 | (c & 0x3FF); }
    else w[k++] = (uint16_t)c;
  }
  w[k] = 0;
  if (count) *count = (uint32_t)k;
  return w;
}

/* UTF-8 from n UTF-16 units (n < 0: up to the NUL), malloc'd. */
static inline char *utf8_from(const uint16_t *w, long n) {
  if (n < 0) for (n = 0; w && w[n]; n++) {}
  char *s = malloc((size_t)n * 3 + 1), *q = s;
  if (!s) return NULL;
  for (long i = 0; i < n; i++) {
    uint32_t c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    if (c < 0x80) *q++ = (char)c;
    else if (c < 0x800) { *q++ = (char)(0xC0 | c >> 6); *q++ = (char)(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { *q++ = (char)(0xE0 | c >> 12); *q++ = (char)(0x80 | (c >> 6 & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
    else { *q++ = (char)(0xF0 | c >> 18); *q++ = (char)(0x80 | (c >> 12 & 0x3F)); *q++ = (char)(0x80 | (c >> 6 & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
  }
  *q = 0;
  return s;
}

/* The host's settings (LVR_AUDIO_*); an unset or empty variable is NULL. */
static inline const char *setting(const char *name) {
  const char *v = getenv(name);
  return v && *v ? v : NULL;
}
#endif
