/*
 * Stand-in for Windows' audio device (Core Audio), as NAudio's MMDeviceEnumerator, MMDevice,
 * AudioClient, WasapiLoopbackCapture and WasapiOut call it for the host's AudioStreamer and the
 * viewer's AudioPlayer. ole32's CoCreateInstance makes the device enumerator: Mono's runtime looks
 * ole32.dll up by that bare name, which finds this library by its soname (the gcc line links it as
 * ole32.dll) once the program has loaded it for its first Windows call.
 * There is one device, the default output, the computer's speakers, running on the clock in its mix
 * format (48 kHz, stereo, 32-bit float). Every stream runs in that format: under Mono the format given
 * to Initialize arrives as a COM wrapper of NAudio's WaveFormat object, which cannot be read here.
 *  - What a render client is given is appended to the file named by BRINOREN_AUDIO_LOG (default
 *    $HOME/brinoren-audio.raw), raw.
 *  - A loopback capture delivers the file named by BRINOREN_AUDIO_SOURCE, raw 48 kHz stereo 32-bit
 *    float: the sound other programs play here, looped; silence when it is unset.
 * The stream's event handle is Mono's and cannot be signalled from here, so a stream's buffer holds at
 * least 300 ms: a client that waits for the event times out and still finds room.
 * The enumerator and the device live as long as the process; an audio client is freed at its last
 * Release. Memory the caller frees with CoTaskMemFree comes from malloc.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WEAK __attribute__((weak))

FILE *open_named_file(const char *variable, const char *home_name, const char *mode); /* winstub.c */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* mmreg.h */
typedef struct __attribute__((packed)) {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_second;
    uint16_t block_align, bits, extra_size;
} WAVEFORMATEX;

enum {
    S_OK = 0, S_FALSE = 1, E_NOTIMPL = (int32_t)0x80004001, E_NOINTERFACE = (int32_t)0x80004002,
    E_POINTER = (int32_t)0x80004003, E_OUTOFMEMORY = (int32_t)0x8007000E, E_NOTFOUND = (int32_t)0x80070490,
    REGDB_E_CLASSNOTREG = (int32_t)0x80040154, AUDCLNT_E_NOT_INITIALIZED = (int32_t)0x88890001,
    AUDCLNT_E_ALREADY_INITIALIZED = (int32_t)0x88890002, AUDCLNT_E_NOT_STOPPED = (int32_t)0x88890005,
    AUDCLNT_E_BUFFER_TOO_LARGE = (int32_t)0x88890006, AUDCLNT_S_BUFFER_EMPTY = 0x08890001,
};
enum { LOOPBACK = 0x00020000, BUFFER_SILENT = 0x2, BUFFER_DISCONTINUITY = 0x1, DEVICE_STATE_ACTIVE = 1 };
enum { MIX_RATE = 48000, MIX_CHANNELS = 2, FRAME_BYTES = MIX_CHANNELS * 4, MIN_BUFFER_MS = 300, PACKET_FRAMES = MIX_RATE / 100 };

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IAudioClient = { 0x1CB9AD4C, 0xDBFA, 0x4C32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const GUID IID_IAudioCaptureClient = { 0xC8ADBD64, 0xE71E, 0x48A0, { 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17 } };
static const GUID IID_IAudioRenderClient = { 0xF294ACFC, 0x3146, 0x4483, { 0xA7, 0xBF, 0xAD, 0xDC, 0xA7, 0xC2, 0x60, 0xE2 } };

static int same(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof *a) == 0; }

/* A COM object: its vtable first, then the interface it answers and, for the services of an audio
 * client, the client whose count they share (the enumerator and the device have none: never freed). */
typedef struct client client;
typedef struct { void *const *vtbl; const GUID *iid; client *owner; } object;

struct client {
    object com, capture, render;
    int refs, initialized, loopback, running;
    uint32_t buffer_frames;
    uint64_t base_frames, done_frames; /* clock position when last stopped; frames rendered or captured */
    struct timespec started;
    uint8_t *buffer, *source;
    size_t source_size;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int32_t not_implemented(void) { return E_NOTIMPL; }

static uint32_t add_ref(object *self)
{
    if (!self->owner) return 1;
    return (uint32_t)__atomic_add_fetch(&self->owner->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t release(object *self)
{
    client *c = self->owner;
    if (!c) return 1;
    int refs = __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        free(c->buffer);
        free(c->source);
        free(c);
    }
    return (uint32_t)refs;
}

static int32_t query_interface(object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!same(iid, &IID_IUnknown) && !same(iid, self->iid)) {
        *out = 0;
        return E_NOINTERFACE;
    }
    add_ref(self);
    *out = self;
    return S_OK;
}

/* The clock: frames the device has played (or captured) since the stream was reset. */
static uint64_t position(const client *c)
{
    if (!c->running) return c->base_frames;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    int64_t ns = (int64_t)(now.tv_sec - c->started.tv_sec) * 1000000000 + (now.tv_nsec - c->started.tv_nsec);
    return c->base_frames + (uint64_t)ns * MIX_RATE / 1000000000;
}

/* Render: frames written and not yet played. After an underrun the device has played silence, and
 * what is written next follows the clock. */
static uint32_t padding(client *c)
{
    uint64_t now = position(c);
    if (c->done_frames < now) c->done_frames = now;
    return (uint32_t)(c->done_frames - now);
}

/* Loopback: frames played and not yet captured; what the buffer cannot hold is lost. */
static uint32_t captured_pending(client *c, uint32_t *flags)
{
    uint64_t now = position(c);
    if (now - c->done_frames > c->buffer_frames) {
        c->done_frames = now - c->buffer_frames;
        if (flags) *flags |= BUFFER_DISCONTINUITY;
    }
    return (uint32_t)(now - c->done_frames);
}

static void load_source(client *c)
{
    FILE *file = open_named_file("BRINOREN_AUDIO_SOURCE", 0, "rb");
    if (!file) return;
    if (fseek(file, 0, SEEK_END) == 0) {
        long size = ftell(file);
        c->source = size > 0 ? malloc((size_t)size) : 0;
        rewind(file);
        if (c->source && fread(c->source, 1, (size_t)size, file) == (size_t)size) c->source_size = (size_t)size;
    }
    fclose(file);
}

/* IAudioClient. The stream's format is not read: Mono hands NAudio's WaveFormat object over as a COM
 * wrapper of the object, not as a WAVEFORMATEX, so every stream runs in the mix format. */
static int32_t client_initialize(object *self, int32_t share_mode, uint32_t flags, int64_t duration,
                                 int64_t periodicity, const void *format, const GUID *session)
{
    (void)share_mode; (void)periodicity; (void)format; (void)session;
    client *c = self->owner;
    pthread_mutex_lock(&lock);
    int32_t hr = S_OK;
    if (c->initialized) hr = AUDCLNT_E_ALREADY_INITIALIZED;
    else {
        int64_t ms = duration / 10000 > MIN_BUFFER_MS ? duration / 10000 : MIN_BUFFER_MS;
        c->buffer_frames = (uint32_t)(ms * MIX_RATE / 1000);
        c->buffer = calloc(c->buffer_frames, FRAME_BYTES);
        c->loopback = (flags & LOOPBACK) != 0;
        if (!c->buffer) hr = E_OUTOFMEMORY;
        else {
            if (c->loopback) load_source(c);
            c->initialized = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

static int32_t client_get_buffer_size(object *self, uint32_t *frames)
{
    if (!self->owner->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *frames = self->owner->buffer_frames;
    return S_OK;
}

static int32_t client_get_stream_latency(object *self, int64_t *latency)
{
    (void)self;
    *latency = 0;
    return S_OK;
}

static int32_t client_get_current_padding(object *self, uint32_t *frames)
{
    client *c = self->owner;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    pthread_mutex_lock(&lock);
    *frames = c->loopback ? captured_pending(c, 0) : padding(c);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static int32_t client_get_mix_format(object *self, WAVEFORMATEX **format)
{
    (void)self;
    WAVEFORMATEX *mix = malloc(sizeof *mix);
    if (!mix) return E_OUTOFMEMORY;
    *mix = (WAVEFORMATEX){ 3 /* IEEE float */, MIX_CHANNELS, MIX_RATE, MIX_RATE * FRAME_BYTES, FRAME_BYTES, 32, 0 };
    *format = mix;
    return S_OK;
}

static int32_t client_start(object *self)
{
    client *c = self->owner;
    int32_t hr = S_OK;
    pthread_mutex_lock(&lock);
    if (!c->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (c->running) hr = AUDCLNT_E_NOT_STOPPED;
    else {
        clock_gettime(CLOCK_MONOTONIC, &c->started);
        c->running = 1;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

static int32_t client_stop(object *self)
{
    client *c = self->owner;
    int32_t hr = S_FALSE;
    pthread_mutex_lock(&lock);
    if (!c->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (c->running) {
        c->base_frames = position(c);
        c->running = 0;
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

static int32_t client_reset(object *self)
{
    client *c = self->owner;
    int32_t hr = S_OK;
    pthread_mutex_lock(&lock);
    if (!c->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (c->running) hr = AUDCLNT_E_NOT_STOPPED;
    else c->base_frames = c->done_frames = 0;
    pthread_mutex_unlock(&lock);
    return hr;
}

static int32_t client_set_event_handle(object *self, void *event)
{
    (void)event;
    return self->owner->initialized ? S_OK : AUDCLNT_E_NOT_INITIALIZED;
}

static int32_t client_get_service(object *self, const GUID *iid, void **out)
{
    client *c = self->owner;
    if (!out) return E_POINTER;
    *out = 0;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    object *service = same(iid, &IID_IAudioCaptureClient) && c->loopback ? &c->capture
                    : same(iid, &IID_IAudioRenderClient) && !c->loopback ? &c->render : 0;
    if (!service) return E_NOINTERFACE;
    add_ref(service);
    *out = service;
    return S_OK;
}

static void *const client_vtbl[] = {
    query_interface, add_ref, release, client_initialize, client_get_buffer_size, client_get_stream_latency,
    client_get_current_padding, not_implemented /* IsFormatSupported */, client_get_mix_format,
    not_implemented /* GetDevicePeriod */, client_start, client_stop, client_reset, client_set_event_handle,
    client_get_service,
};

/* IAudioCaptureClient: one 10 ms packet at a time of what the speakers played. */
static int32_t capture_get_buffer(object *self, uint8_t **data, uint32_t *frames, uint32_t *flags,
                                  uint64_t *device_position, uint64_t *qpc_position)
{
    client *c = self->owner;
    pthread_mutex_lock(&lock);
    *flags = 0;
    if (captured_pending(c, flags) < PACKET_FRAMES) {
        pthread_mutex_unlock(&lock);
        *frames = 0;
        return AUDCLNT_S_BUFFER_EMPTY;
    }
    size_t bytes = (size_t)PACKET_FRAMES * FRAME_BYTES;
    if (c->source_size) {
        size_t at = (size_t)(c->done_frames * FRAME_BYTES % c->source_size);
        for (size_t n = 0; n < bytes;) {
            size_t part = c->source_size - at < bytes - n ? c->source_size - at : bytes - n;
            memcpy(c->buffer + n, c->source + at, part);
            n += part;
            at = 0;
        }
    } else {
        memset(c->buffer, 0, bytes);
    }
    *data = c->buffer;
    *frames = PACKET_FRAMES;
    if (device_position) *device_position = c->done_frames;
    if (qpc_position) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        *qpc_position = (uint64_t)now.tv_sec * 10000000 + (uint64_t)now.tv_nsec / 100;
    }
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static int32_t capture_release_buffer(object *self, uint32_t frames)
{
    pthread_mutex_lock(&lock);
    self->owner->done_frames += frames;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static int32_t capture_get_next_packet_size(object *self, uint32_t *frames)
{
    client *c = self->owner;
    pthread_mutex_lock(&lock);
    *frames = captured_pending(c, 0) >= PACKET_FRAMES ? PACKET_FRAMES : 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static void *const capture_vtbl[] = {
    query_interface, add_ref, release, capture_get_buffer, capture_release_buffer, capture_get_next_packet_size,
};

/* IAudioRenderClient: what is released is played, that is, appended to the audio log. */
static int32_t render_get_buffer(object *self, uint32_t frames, uint8_t **data)
{
    client *c = self->owner;
    pthread_mutex_lock(&lock);
    int32_t hr = frames > c->buffer_frames - padding(c) ? AUDCLNT_E_BUFFER_TOO_LARGE : S_OK;
    pthread_mutex_unlock(&lock);
    *data = hr == S_OK ? c->buffer : 0;
    return hr;
}

static int32_t render_release_buffer(object *self, uint32_t frames, uint32_t flags)
{
    client *c = self->owner;
    if (frames > c->buffer_frames) return (int32_t)0x80070057;
    if (flags & BUFFER_SILENT) memset(c->buffer, 0, (size_t)frames * FRAME_BYTES);
    FILE *log = open_named_file("BRINOREN_AUDIO_LOG", "brinoren-audio.raw", "ab");
    if (log) {
        fwrite(c->buffer, FRAME_BYTES, frames, log);
        fclose(log);
    }
    pthread_mutex_lock(&lock);
    padding(c);
    c->done_frames += frames;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static void *const render_vtbl[] = { query_interface, add_ref, release, render_get_buffer, render_release_buffer };

/* IMMDevice: the speakers. */
static int32_t device_activate(object *self, const GUID *iid, uint32_t context, void *parameters, void **out)
{
    (void)self; (void)context; (void)parameters;
    if (!out) return E_POINTER;
    *out = 0;
    if (!same(iid, &IID_IAudioClient)) return E_NOINTERFACE;
    client *c = calloc(1, sizeof *c);
    if (!c) return E_OUTOFMEMORY;
    c->com = (object){ client_vtbl, &IID_IAudioClient, c };
    c->capture = (object){ capture_vtbl, &IID_IAudioCaptureClient, c };
    c->render = (object){ render_vtbl, &IID_IAudioRenderClient, c };
    c->refs = 1;
    *out = &c->com;
    return S_OK;
}

static int32_t device_get_id(object *self, uint16_t **id)
{
    (void)self;
    static const char speakers[] = "{0.0.0.00000000}.{speakers}";
    uint16_t *text = malloc(sizeof speakers * sizeof(uint16_t));
    if (!text) return E_OUTOFMEMORY;
    for (size_t i = 0; i < sizeof speakers; i++) text[i] = (uint16_t)speakers[i];
    *id = text;
    return S_OK;
}

static int32_t device_get_state(object *self, uint32_t *state)
{
    (void)self;
    *state = DEVICE_STATE_ACTIVE;
    return S_OK;
}

static void *const device_vtbl[] = {
    query_interface, add_ref, release, device_activate, not_implemented /* OpenPropertyStore */,
    device_get_id, device_get_state,
};
static object speakers = { device_vtbl, &IID_IMMDevice, 0 };

/* IMMDeviceEnumerator: the speakers are the default output; there is no input device. */
static int32_t enumerator_get_default(object *self, int32_t flow, int32_t role, object **device)
{
    (void)self; (void)role;
    if (!device) return E_POINTER;
    *device = flow == 0 /* eRender */ ? &speakers : 0;
    return *device ? S_OK : E_NOTFOUND;
}

static void *const enumerator_vtbl[] = {
    query_interface, add_ref, release, not_implemented /* EnumAudioEndpoints */, enumerator_get_default,
    not_implemented /* GetDevice */, not_implemented /* RegisterEndpointNotificationCallback */,
    not_implemented /* UnregisterEndpointNotificationCallback */,
};
static object enumerator = { enumerator_vtbl, &IID_IMMDeviceEnumerator, 0 };

/* ole32 */
WEAK int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_POINTER;
    *out = 0;
    if (!same(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    if (outer) return (int32_t)0x80040110; /* CLASS_E_NOAGGREGATION */
    return query_interface(&enumerator, iid, out);
}
