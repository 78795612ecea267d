/* Stand-in for winmm.dll's multimedia timer functions on Linux, used by src/MmTimer.cs. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <time.h>

typedef struct { unsigned wType; union { unsigned ms; unsigned char b[8]; } u; } MMTIME;
typedef struct { unsigned wPeriodMin; unsigned wPeriodMax; } TIMECAPS;
typedef void (*timecb)(int, int, int, int, int);

static struct slot { int used, stop, id, delay, flags; timecb cb; intptr_t user; pthread_t th; } slots[64];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int last_id;

unsigned timeGetTime(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (unsigned)(t.tv_sec * 1000ULL + t.tv_nsec / 1000000);
}

int timeGetSystemTime(MMTIME *p, int size)
{
    p->wType = 1;
    p->u.ms = timeGetTime();
    return 0;
}

/* Shared condition variable on CLOCK_MONOTONIC; timeKillEvent broadcasts it. */
static void init_cv(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
}

/* Timer thread: waits to each absolute deadline, calls back, repeats while periodic. */
static void *run(void *arg)
{
    struct slot *s = arg;
    struct timespec dl;
    clock_gettime(CLOCK_MONOTONIC, &dl);
    pthread_mutex_lock(&mu);
    for (;;)
    {
        dl.tv_sec += s->delay / 1000;
        dl.tv_nsec += (s->delay % 1000) * 1000000L;
        if (dl.tv_nsec >= 1000000000L)
        {
            dl.tv_sec++;
            dl.tv_nsec -= 1000000000L;
        }
        while (!s->stop && pthread_cond_timedwait(&cv, &mu, &dl) != ETIMEDOUT);
        if (s->stop)
            break;
        pthread_mutex_unlock(&mu);
        s->cb(s->id, 0, (int)s->user, 0, 0);
        pthread_mutex_lock(&mu);
        if (!(s->flags & 1))
            break;
    }
    pthread_mutex_unlock(&mu);
    return 0;
}

int timeSetEvent(int delay, int resolution, timecb cb, intptr_t dwUser, int flags)
{
    int i, id = 0;
    pthread_once(&once, init_cv);
    pthread_mutex_lock(&mu);
    for (i = 0; i < 64 && slots[i].used; i++);
    if (i < 64)
    {
        struct slot *s = &slots[i];
        s->used = 1;
        s->stop = 0;
        s->id = id = ++last_id;
        s->delay = delay;
        s->flags = flags;
        s->cb = cb;
        s->user = dwUser;
        if (pthread_create(&s->th, 0, run, s))
            s->used = id = 0;
    }
    pthread_mutex_unlock(&mu);
    return id;
}

int timeKillEvent(int id)
{
    int i;
    pthread_mutex_lock(&mu);
    for (i = 0; i < 64 && !(slots[i].used && !slots[i].stop && slots[i].id == id); i++);
    if (i == 64)
    {
        pthread_mutex_unlock(&mu);
        return 11;
    }
    slots[i].stop = 1;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    pthread_join(slots[i].th, 0);
    pthread_mutex_lock(&mu);
    slots[i].used = 0;
    pthread_mutex_unlock(&mu);
    return 0;
}

int timeGetDevCaps(TIMECAPS *p, int size)
{
    p->wPeriodMin = 1;
    p->wPeriodMax = 1000000;
    return 0;
}

int timeBeginPeriod(int p)
{
    return 0;
}

int timeEndPeriod(int p)
{
    return 0;
}
