/* Stand-in for the Windows audio device (winmm.dll) that NAudio's WaveOutEvent plays through: a
 * device that plays silently. It takes each buffer and marks it done at once, prints when a device
 * is opened and closed, and refuses to open each device id listed in the environment variable
 * WINMM_FAIL (for example WINMM_FAIL=-1 makes the default device fail). Built as libwinmm.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

typedef struct
{
    char *data;
    uint32_t bufferLength;
    uint32_t bytesRecorded;
    uintptr_t user;
    uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
} WAVEHDR;

static intptr_t opened;

static int refused(intptr_t device)
{
    const char *list = getenv("WINMM_FAIL");
    char *end;
    while (list != NULL && *list != '\0')
    {
        long id = strtol(list, &end, 10);
        if (end == list)
            list++;
        else if (id == device)
            return 1;
        else
            list = end;
    }
    return 0;
}

uint32_t waveOutOpen(intptr_t *handle, intptr_t device, void *format, intptr_t callback, intptr_t instance, uint32_t flags)
{
    if (refused(device))
        return MMSYSERR_BADDEVICEID;
    *handle = ++opened;
    printf("[audio] device %ld opened\n", (long)device);
    fflush(stdout);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    header->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(intptr_t handle, WAVEHDR *header, uint32_t size)
{
    header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(intptr_t handle)
{
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(intptr_t handle)
{
    printf("[audio] device closed\n");
    fflush(stdout);
    return MMSYSERR_NOERROR;
}
