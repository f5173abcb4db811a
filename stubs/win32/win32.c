/*
 * Stand-in for the Win32 functions that Telmetra imports from kernel32, advapi32 and msvcrt,
 * written over POSIX so that the programs run on Linux under Mono. Only the functions that the
 * code calls are here. Mono reaches them through the <dllmap> entries in the .config of each
 * assembly that declares such an import.
 *
 * A named file mapping is a POSIX shared memory object (shm_open + mmap); named mutexes and
 * events are named semaphores (sem_open), so all of them are shared across processes. The
 * process that creates a named object removes its name when it closes the handle. Security
 * descriptors are not kept: every object is made readable and writable by all users, as the
 * service's descriptor grants Everyone.
 */
#include <errno.h>
#include <fcntl.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0   0u
#define WAIT_TIMEOUT    258u
#define WAIT_FAILED     0xFFFFFFFFu
#define INFINITE        0xFFFFFFFFu

typedef struct
{
    int     fd;             /* a file mapping: its shared memory object; otherwise -1 */
    sem_t  *sem;            /* a mutex or an event */
    int     named;          /* sem came from sem_open */
    char    name[256];      /* set when this process created the named object */
} Handle;

static struct
{
    void   *addr;
    size_t  len;
} s_views[16];

/* "Global\Name" (UTF-16) becomes "/Global_Name". */
static void posix_name(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;

    out[i++] = '/';
    while (*w && i < size - 1)
    {
        out[i++] = (*w == '\\') ? '_' : (char)*w;
        w++;
    }
    out[i] = 0;
}

static Handle *new_handle(void)
{
    Handle *h = calloc(1, sizeof(Handle));

    h->fd = -1;
    return h;
}

static Handle *create_sem(const uint16_t *lpName, unsigned int value)
{
    Handle *h = new_handle();
    mode_t  mask;

    if (lpName == NULL)
    {
        h->sem = malloc(sizeof(sem_t));
        sem_init(h->sem, 0, value);
        return h;
    }

    posix_name(lpName, h->name, sizeof(h->name));
    mask = umask(0);
    h->sem = sem_open(h->name, O_CREAT, 0666, value);
    umask(mask);
    if (h->sem == SEM_FAILED)
    {
        free(h);
        return NULL;
    }
    h->named = 1;
    return h;
}

static Handle *open_sem(const uint16_t *lpName)
{
    Handle *h = new_handle();
    char    name[256];

    posix_name(lpName, name, sizeof(name));
    h->sem = sem_open(name, 0);
    if (h->sem == SEM_FAILED)
    {
        free(h);
        return NULL;
    }
    h->named = 1;
    return h;
}

/* kernel32 */

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}

/* Committed memory, zeroed as VirtualAlloc's is. Reserving without committing is not kept apart. */
void *VirtualAlloc(void *lpAddress, size_t dwSize, uint32_t flAllocationType, uint32_t flProtect)
{
    return calloc(1, dwSize);
}

void *CreateFileMappingW(void *hFile, void *lpAttributes, uint32_t flProtect,
                         uint32_t dwMaximumSizeHigh, uint32_t dwMaximumSizeLow, const uint16_t *lpName)
{
    Handle *h = new_handle();
    mode_t  mask;

    posix_name(lpName, h->name, sizeof(h->name));
    mask = umask(0);
    h->fd = shm_open(h->name, O_CREAT | O_RDWR, 0666);
    umask(mask);
    if (h->fd < 0 || ftruncate(h->fd, ((off_t)dwMaximumSizeHigh << 32) | dwMaximumSizeLow) != 0)
    {
        if (h->fd >= 0)
        {
            close(h->fd);
            shm_unlink(h->name);
        }
        free(h);
        return NULL;
    }
    return h;
}

void *OpenFileMappingW(uint32_t dwDesiredAccess, int bInheritHandle, const uint16_t *lpName)
{
    Handle *h = new_handle();
    char    name[256];

    posix_name(lpName, name, sizeof(name));
    h->fd = shm_open(name, O_RDWR, 0);
    if (h->fd < 0)
    {
        free(h);
        return NULL;
    }
    return h;
}

void *MapViewOfFile(void *hFileMappingObject, uint32_t dwDesiredAccess,
                    uint32_t dwFileOffsetHigh, uint32_t dwFileOffsetLow, size_t dwNumberOfBytesToMap)
{
    Handle     *h = hFileMappingObject;
    struct stat st;
    void       *p;
    size_t      i;

    if (dwNumberOfBytesToMap == 0)
    {
        fstat(h->fd, &st);
        dwNumberOfBytesToMap = st.st_size;
    }

    for (i = 0; i < sizeof(s_views) / sizeof(s_views[0]); i++)
    {
        if (s_views[i].addr == NULL)
        {
            p = mmap(NULL, dwNumberOfBytesToMap, PROT_READ | PROT_WRITE, MAP_SHARED, h->fd,
                     ((off_t)dwFileOffsetHigh << 32) | dwFileOffsetLow);
            if (p == MAP_FAILED)
                return NULL;
            s_views[i].addr = p;
            s_views[i].len  = dwNumberOfBytesToMap;
            return p;
        }
    }
    errno = ENOMEM;
    return NULL;
}

int UnmapViewOfFile(void *lpBaseAddress)
{
    size_t i;

    for (i = 0; i < sizeof(s_views) / sizeof(s_views[0]); i++)
    {
        if (s_views[i].addr == lpBaseAddress)
        {
            munmap(s_views[i].addr, s_views[i].len);
            s_views[i].addr = NULL;
            return 1;
        }
    }
    return 0;
}

void *CreateMutexW(void *lpMutexAttributes, int bInitialOwner, const uint16_t *lpName)
{
    return create_sem(lpName, bInitialOwner ? 0 : 1);
}

void *OpenMutexW(uint32_t dwDesiredAccess, int bInheritHandle, const uint16_t *lpName)
{
    return open_sem(lpName);
}

int ReleaseMutex(void *hMutex)
{
    return sem_post(((Handle *)hMutex)->sem) == 0;
}

void *CreateEventW(void *lpEventAttributes, int bManualReset, int bInitialState, const uint16_t *lpName)
{
    return create_sem(lpName, bInitialState ? 1 : 0);
}

void *OpenEventW(uint32_t dwDesiredAccess, int bInheritHandle, const uint16_t *lpName)
{
    return open_sem(lpName);
}

/* A set event holds one count: setting it again adds none. A wait takes the count (auto-reset). */
int SetEvent(void *hEvent)
{
    sem_t  *sem = ((Handle *)hEvent)->sem;
    int     value;

    if (sem_getvalue(sem, &value) == 0 && value > 0)
        return 1;
    return sem_post(sem) == 0;
}

uint32_t WaitForSingleObject(void *hHandle, uint32_t dwMilliseconds)
{
    Handle          *h = hHandle;
    struct timespec  ts;
    int              r;

    clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec  += dwMilliseconds / 1000;
    ts.tv_nsec += (long)(dwMilliseconds % 1000) * 1000000;
    if (ts.tv_nsec >= 1000000000)
    {
        ts.tv_sec++;
        ts.tv_nsec -= 1000000000;
    }

    /* Mono's signals interrupt the wait, so it is started again. */
    do
    {
        r = (dwMilliseconds == INFINITE) ? sem_wait(h->sem) : sem_timedwait(h->sem, &ts);
    } while (r != 0 && errno == EINTR);

    if (r == 0)
        return WAIT_OBJECT_0;
    return (errno == ETIMEDOUT) ? WAIT_TIMEOUT : WAIT_FAILED;
}

int CloseHandle(void *hObject)
{
    Handle *h = hObject;

    if (h->fd >= 0)
    {
        close(h->fd);
        if (h->name[0])
            shm_unlink(h->name);
    }
    else if (h->named)
    {
        sem_close(h->sem);
        if (h->name[0])
            sem_unlink(h->name);
    }
    else
    {
        sem_destroy(h->sem);
        free(h->sem);
    }
    free(h);
    return 1;
}

/* advapi32 */

/* Knows only the world SID, S-1-1-0, the one the code asks for. */
int ConvertStringSidToSidW(const uint16_t *StringSid, void **Sid)
{
    static const uint16_t   world[] = { 'S', '-', '1', '-', '1', '-', '0', 0 };
    static const uint8_t    worldSid[12] = { 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
    size_t                  i;

    for (i = 0; world[i] && StringSid[i] == world[i]; i++)
        ;
    if (world[i] || StringSid[i])
    {
        errno = EINVAL;
        return 0;
    }

    *Sid = malloc(sizeof(worldSid));
    memcpy(*Sid, worldSid, sizeof(worldSid));
    return 1;
}

int InitializeSecurityDescriptor(void *pSecurityDescriptor, uint32_t dwRevision)
{
    return 1;
}

int SetSecurityDescriptorDacl(void *pSecurityDescriptor, int bDaclPresent, void *pDacl, int bDaclDefaulted)
{
    return 1;
}

int InitializeAcl(void *pAcl, uint32_t nAclLength, uint32_t dwAclRevision)
{
    return 1;
}

int AddAccessAllowedAce(void *pAcl, uint32_t dwAceRevision, uint32_t AccessMask, void *pSid)
{
    return 1;
}

/* msvcrt */

int64_t _time64(int64_t *timer)
{
    time_t now = time(NULL);

    if (timer)
        *timer = now;
    return now;
}
