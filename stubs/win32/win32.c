/* Stand-in for the Windows and C-runtime functions that Module1 declares (operator new and
   delete, AllocateNative/FreeNative, memset, 16-bit wcscpy, OutputDebugStringW, the critical
   sections and WinINet's InternetSetOption). Built by the project with gcc as libwin32.so. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

_Static_assert(sizeof(pthread_mutex_t) <= 64, "_RTL_CRITICAL_SECTION holds 64 bytes");

void *fk_new(unsigned size) { return malloc(size); }
void fk_delete(void *p) { free(p); }
void *AllocateNative(unsigned size) { return malloc(size); }
void FreeNative(void *p) { free(p); }
void *fk_memset(void *p, int c, unsigned n) { return memset(p, c, n); }

uint16_t *fk_wcscpy(uint16_t *dst, const uint16_t *src)
{
  uint16_t *d = dst;
  while ((*d++ = *src++) != 0)
    ;
  return dst;
}

/* Writes the UTF-16 text to standard error as UTF-8. */
void OutputDebugStringW(const uint16_t *s)
{
  for (; s && *s; s++) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c < 0x80)
      fputc((int) c, stderr);
    else if (c < 0x800)
      fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
    else if (c < 0x10000)
      fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    else
      fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F),
              0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
  }
  fputc('\n', stderr);
}

/* A critical section is recursive for the thread that holds it, as on Windows. */
void InitializeCriticalSection(pthread_mutex_t *cs)
{
  pthread_mutexattr_t attr;
  pthread_mutexattr_init(&attr);
  pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
  pthread_mutex_init(cs, &attr);
  pthread_mutexattr_destroy(&attr);
}
void EnterCriticalSection(pthread_mutex_t *cs) { pthread_mutex_lock(cs); }
void LeaveCriticalSection(pthread_mutex_t *cs) { pthread_mutex_unlock(cs); }
void DeleteCriticalSection(pthread_mutex_t *cs) { pthread_mutex_destroy(cs); }

/* The browser holds no sign-in session here, so ending it succeeds with nothing to clear. */
int InternetSetOptionW(void *hInternet, unsigned option, void *buffer, unsigned length)
{
  (void) hInternet; (void) option; (void) buffer; (void) length;
  return 1;
}
