/* Stands in for the BASS sound library (libbass.so), which no package registry serves. It has the calls
   the engine makes: FFmpeg's libraries decode each file whole to float samples when it's opened, and with
   no sound device a playing stream's position is kept by the monotonic clock. */
#include <iconv.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libavutil/channel_layout.h>
#include <libswresample/swresample.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;
typedef void SYNCPROC(DWORD handle, DWORD channel, DWORD data, void *user);

enum { BASS_OK = 0, ERROR_FILEOPEN = 2, ERROR_HANDLE = 5, ERROR_FORMAT = 6, ERROR_POSITION = 7, ERROR_INIT = 8,
       ERROR_ALREADY = 14, ERROR_NOTAUDIO = 17, ERROR_ILLTYPE = 19, ERROR_ILLPARAM = 20, ERROR_DEVICE = 23,
       ERROR_NOPLAY = 24, ERROR_NOTAVAIL = 37, ERROR_DECODE = 38, ERROR_FILEFORM = 41, ERROR_CODEC = 44,
       ERROR_ENDED = 45 };
enum { STOPPED = 0, PLAYING = 1, PAUSED = 3 };
#define SAMPLE_FLOAT 0x100
#define STREAM_DECODE 0x200000
#define UNICODE_PATH 0x80000000u
#define FX_FREESOURCE 0x10000
#define ATTRIB_VOL 2
#define ATTRIB_VOLDSP 19
#define ATTRIB_TEMPO 0x10000
#define ATTRIB_TEMPO_PITCH 0x10001
#define LEVEL_MONO 1
#define LEVEL_STEREO 2
#define LEVEL_RMS 4
#define LEVEL_VOLPAN 8
#define SYNC_END 2
#define FX_BFX_PEAKEQ 0x10004

typedef struct { const char *name, *driver; DWORD flags; } BASS_DEVICEINFO;
typedef struct { DWORD freq, chans, flags, ctype, origres, plugin, sample; const char *filename; } BASS_CHANNELINFO;
typedef struct { int lBand; float fBandwidth, fQ, fCenter, fGain; int lChannel; } BASS_BFX_PEAKEQ;

/* A file's decoded sound, shared by its decoding stream and the tempo stream that plays it. */
typedef struct { float *data; int64_t frames; int freq, chans, refs; } Pcm;

/* A sync or an effect set on a stream. */
typedef struct Link { DWORD handle; SYNCPROC *proc; void *user; BASS_BFX_PEAKEQ eq; struct Link *next; } Link;

typedef struct Stream {
    DWORD handle, flags, source; /* source: the decoding stream a tempo stream plays */
    int freesource, state, ended; /* ended: reached its end, its syncs not fired yet */
    Pcm *pcm;
    double pos, at;               /* the position in frames, as of the clock time `at` while playing */
    float vol, voldsp, tempo, pitch, slide_from, slide_to;
    double slide_start, slide_time;
    Link *syncs, *fx;
    struct Stream *next;
} Stream;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Stream *streams;
static DWORD last_handle; /* handles only count up, so a freed one is never mistaken for a new one */
static int inited[2], last_init = -1, ticking; /* device 0 is "No sound", device 1 the stand-in output */
static __thread int error, current = -1;

static int fail(int code) { error = code; return 0; }
static int ok(int value) { error = BASS_OK; return value; }

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static Stream *find(DWORD handle)
{
    for (Stream *s = streams; s; s = s->next)
        if (s->handle == handle) return s;
    return NULL;
}

/* Locks and finds a stream; with none, unlocks again and sets the error. */
static Stream *get(DWORD handle)
{
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    if (!s) { pthread_mutex_unlock(&lock); fail(ERROR_HANDLE); }
    return s;
}

static int unlock(int value) { pthread_mutex_unlock(&lock); return value; }

static int frame_bytes(Stream *s) { return s->pcm->chans * (int)sizeof(float); }

/* Brings a playing stream's position up to the clock, faster or slower with its tempo; at the end it
   stops, with its syncs due. */
static void advance(Stream *s, double t)
{
    if (s->state != PLAYING) return;
    s->pos += (t - s->at) * s->pcm->freq * (1 + s->tempo / 100);
    s->at = t;
    if (s->pos >= s->pcm->frames) { s->pos = (double)s->pcm->frames; s->state = STOPPED; s->ended = 1; }
}

static float volume(Stream *s, double t)
{
    if (s->slide_time > 0) {
        double done = (t - s->slide_start) / s->slide_time;
        if (done < 1) return s->slide_from + (s->slide_to - s->slide_from) * (float)done;
        s->vol = s->slide_to;
        s->slide_time = 0;
    }
    return s->vol;
}

/* The syncs are called from this thread of their own, outside the lock, as BASS calls them from its
   update thread. */
static void *tick(void *unused)
{
    typedef struct { SYNCPROC *proc; DWORD sync, channel; void *user; } Call;
    Call *calls = NULL;
    size_t count = 0, room = 0;
    for (;;) {
        usleep(5000);
        pthread_mutex_lock(&lock);
        double t = now();
        for (Stream *s = streams; s; s = s->next) {
            advance(s, t);
            if (!s->ended) continue;
            s->ended = 0;
            for (Link *l = s->syncs; l; l = l->next) {
                if (count == room) calls = realloc(calls, (room = room * 2 + 8) * sizeof *calls);
                calls[count++] = (Call){ l->proc, l->handle, s->handle, l->user };
            }
        }
        pthread_mutex_unlock(&lock);
        for (size_t i = 0; i < count; i++) calls[i].proc(calls[i].sync, calls[i].channel, 0, calls[i].user);
        count = 0;
    }
    return unused;
}

typedef struct { const uint8_t *data; int64_t size, at; } Memory;

static int memory_read(void *opaque, uint8_t *buffer, int size)
{
    Memory *m = opaque;
    if (m->at >= m->size) return AVERROR_EOF;
    if (size > m->size - m->at) size = (int)(m->size - m->at);
    memcpy(buffer, m->data + m->at, size);
    m->at += size;
    return size;
}

static int64_t memory_seek(void *opaque, int64_t offset, int whence)
{
    Memory *m = opaque;
    if (whence == AVSEEK_SIZE) return m->size;
    whence &= ~AVSEEK_FORCE;
    int64_t at = whence == SEEK_SET ? offset : whence == SEEK_CUR ? m->at + offset : m->size + offset;
    if (at < 0 || at > m->size) return AVERROR(EINVAL);
    return m->at = at;
}

/* Decodes the best sound track of a file (a path, or bytes in memory) whole, to interleaved floats at
   its own rate and channels. */
static Pcm *decode(const char *path, Memory *memory, int *code)
{
    AVFormatContext *format = avformat_alloc_context();
    AVCodecContext *decoder = NULL;
    SwrContext *convert = NULL;
    AVPacket *packet = av_packet_alloc();
    AVFrame *frame = av_frame_alloc();
    const AVCodec *codec = NULL;
    Pcm *pcm = calloc(1, sizeof *pcm);
    int64_t room = 0;
    if (memory) {
        format->pb = avio_alloc_context(av_malloc(65536), 65536, 0, memory, memory_read, NULL, memory_seek);
        format->flags |= AVFMT_FLAG_CUSTOM_IO;
    }
    AVIOContext *io = format->pb;
    *code = ERROR_FILEOPEN;
    if (avformat_open_input(&format, memory ? "" : path, NULL, NULL) < 0) goto done;
    *code = ERROR_FILEFORM;
    if (avformat_find_stream_info(format, NULL) < 0) goto done;
    int track = av_find_best_stream(format, AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
    *code = track == AVERROR_STREAM_NOT_FOUND ? ERROR_NOTAUDIO : ERROR_CODEC;
    if (track < 0 || !(decoder = avcodec_alloc_context3(codec))
        || avcodec_parameters_to_context(decoder, format->streams[track]->codecpar) < 0
        || avcodec_open2(decoder, codec, NULL) < 0) goto done;
    *code = ERROR_FORMAT;
    for (int end = 0; !end;) {
        if (av_read_frame(format, packet) < 0) {
            end = 1;
            avcodec_send_packet(decoder, NULL);
        } else {
            if (packet->stream_index == track) avcodec_send_packet(decoder, packet);
            av_packet_unref(packet);
        }
        while (avcodec_receive_frame(decoder, frame) == 0) {
            /* Set up from the first frame, since some decoders only know the layout once they've
               decoded one. */
            if (!convert) {
                AVChannelLayout layout;
                av_channel_layout_copy(&layout, &frame->ch_layout);
                if (layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&layout, layout.nb_channels);
                pcm->freq = frame->sample_rate;
                pcm->chans = layout.nb_channels;
                int failed = swr_alloc_set_opts2(&convert, &layout, AV_SAMPLE_FMT_FLT, pcm->freq, &layout,
                                                 frame->format, pcm->freq, 0, NULL) < 0 || swr_init(convert) < 0;
                av_channel_layout_uninit(&layout);
                if (failed) goto done;
            }
            int wanted = swr_get_out_samples(convert, frame->nb_samples);
            if (pcm->frames + wanted > room) {
                room = (pcm->frames + wanted) * 2;
                pcm->data = realloc(pcm->data, room * pcm->chans * sizeof(float));
            }
            uint8_t *out = (uint8_t *)(pcm->data + pcm->frames * pcm->chans);
            int got = swr_convert(convert, &out, wanted, (const uint8_t **)frame->extended_data, frame->nb_samples);
            if (got > 0) pcm->frames += got;
        }
    }
    *code = convert ? BASS_OK : ERROR_FILEFORM;
done:
    if (*code != BASS_OK) { free(pcm->data); free(pcm); pcm = NULL; }
    swr_free(&convert);
    avcodec_free_context(&decoder);
    avformat_close_input(&format);
    if (io) { av_freep(&io->buffer); avio_context_free(&io); }
    av_packet_free(&packet);
    av_frame_free(&frame);
    return pcm;
}

/* Adds a stream to the table; the lock is held. */
static DWORD add(Pcm *pcm, DWORD flags, DWORD source, int freesource)
{
    Stream *s = calloc(1, sizeof *s);
    *s = (Stream){ .handle = ++last_handle, .flags = flags, .source = source, .freesource = freesource,
                   .pcm = pcm, .vol = 1, .voldsp = 1, .next = streams };
    pcm->refs++;
    streams = s;
    return ok(s->handle);
}

static void drop(Stream *s)
{
    for (Stream **p = &streams; *p; p = &(*p)->next)
        if (*p == s) { *p = s->next; break; }
    for (Link *l = s->syncs, *n; l; l = n) { n = l->next; free(l); }
    for (Link *l = s->fx, *n; l; l = n) { n = l->next; free(l); }
    if (--s->pcm->refs == 0) { free(s->pcm->data); free(s->pcm); }
    Stream *source = s->freesource ? find(s->source) : NULL;
    free(s);
    if (source) drop(source);
}

DWORD BASS_GetVersion(void) { return ok(0x02041100); }

int BASS_ErrorGetCode(void) { return error; }

BOOL BASS_Init(int device, DWORD freq, DWORD flags, void *win, const void *dsguid)
{
    if (device == -1) device = 1;
    if (device < 0 || device > 1) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    if (inited[device]) return unlock(fail(ERROR_ALREADY));
    inited[device] = 1;
    last_init = current = device;
    if (!ticking) {
        /* Failures come back as error codes; FFmpeg's own notes would only clutter the program's output. */
        av_log_set_level(AV_LOG_QUIET);
        pthread_t thread;
        ticking = pthread_create(&thread, NULL, tick, NULL) == 0;
        if (ticking) pthread_detach(thread);
    }
    return unlock(ok(1));
}

BOOL BASS_GetDeviceInfo(DWORD device, BASS_DEVICEINFO *info)
{
    if (device > 1) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    *info = device == 0 ? (BASS_DEVICEINFO){ "No sound", NULL, 1 } : (BASS_DEVICEINFO){ "Stand-in output", "standin", 1 | 2 };
    if (inited[device]) info->flags |= 4;
    return unlock(ok(1));
}

BOOL BASS_SetDevice(DWORD device)
{
    if (device > 1) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    if (!inited[device]) return unlock(fail(ERROR_INIT));
    current = (int)device;
    return unlock(ok(1));
}

DWORD BASS_StreamCreateFile(BOOL mem, const void *file, QWORD offset, QWORD length, DWORD flags)
{
    /* The engine only opens float streams, so only float streams are made. */
    if (!(flags & SAMPLE_FLOAT)) return fail(ERROR_FORMAT);
    if (!mem && (offset || length)) return fail(ERROR_ILLPARAM);
    pthread_mutex_lock(&lock);
    int device = current >= 0 ? current : last_init, ready = device >= 0 && inited[device];
    pthread_mutex_unlock(&lock);
    if (!ready) return fail(ERROR_INIT);

    Memory memory = { (const uint8_t *)file + offset, (int64_t)length, 0 };
    char *path = NULL;
    if (!mem) {
        /* BASS_UNICODE paths are UTF-16 (on every platform); the rest, UTF-8. "file:" keeps a colon
           in a name from being read as a protocol. */
        size_t units = 0;
        if (flags & UNICODE_PATH) while (((const uint16_t *)file)[units]) units++;
        size_t size = (flags & UNICODE_PATH ? units * 3 : strlen(file)) + 6;
        char *to = path = calloc(size, 1);
        to = stpcpy(to, "file:");
        if (flags & UNICODE_PATH) {
            iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
            char *from = (char *)file;
            size_t left = units * 2, room = size - 6;
            iconv(utf8, &from, &left, &to, &room);
            iconv_close(utf8);
        } else strcpy(to, file);
    }
    int code;
    Pcm *pcm = decode(path, mem ? &memory : NULL, &code);
    free(path);
    if (!pcm) return fail(code);
    pthread_mutex_lock(&lock);
    return unlock(add(pcm, flags, 0, 0));
}

/* BASS_FX_TempoCreate's work, done here where the handles are kept. */
DWORD standin_tempo_create(DWORD chan, DWORD flags)
{
    Stream *s = get(chan);
    if (!s) return 0;
    if (!(s->flags & STREAM_DECODE)) return unlock(fail(ERROR_DECODE));
    return unlock(add(s->pcm, SAMPLE_FLOAT, chan, (flags & FX_FREESOURCE) != 0));
}

BOOL BASS_StreamFree(DWORD handle)
{
    Stream *s = get(handle);
    if (!s) return 0;
    drop(s);
    return unlock(ok(1));
}

BOOL BASS_ChannelPlay(DWORD handle, BOOL restart)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (s->flags & STREAM_DECODE) return unlock(fail(ERROR_DECODE));
    double t = now();
    advance(s, t);
    if (restart || s->pos >= s->pcm->frames) s->pos = 0;
    if (s->state != PLAYING) { s->state = PLAYING; s->at = t; }
    return unlock(ok(1));
}

BOOL BASS_ChannelPause(DWORD handle)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (s->flags & STREAM_DECODE) return unlock(fail(ERROR_DECODE));
    advance(s, now());
    if (s->state != PLAYING) return unlock(fail(s->state == PAUSED ? ERROR_ALREADY : ERROR_NOPLAY));
    s->state = PAUSED;
    return unlock(ok(1));
}

DWORD BASS_ChannelIsActive(DWORD handle)
{
    Stream *s = get(handle);
    if (!s) return STOPPED;
    advance(s, now());
    if (s->flags & STREAM_DECODE) return unlock(ok(s->pos < s->pcm->frames ? PLAYING : STOPPED));
    return unlock(ok(s->state));
}

QWORD BASS_ChannelGetLength(DWORD handle, DWORD mode)
{
    Stream *s = get(handle);
    if (!s) return (QWORD)-1;
    if (mode != 0) { unlock(fail(ERROR_NOTAVAIL)); return (QWORD)-1; }
    QWORD bytes = (QWORD)s->pcm->frames * frame_bytes(s);
    unlock(ok(0));
    return bytes;
}

QWORD BASS_ChannelGetPosition(DWORD handle, DWORD mode)
{
    Stream *s = get(handle);
    if (!s) return (QWORD)-1;
    if (mode != 0) { unlock(fail(ERROR_NOTAVAIL)); return (QWORD)-1; }
    advance(s, now());
    QWORD bytes = (QWORD)s->pos * frame_bytes(s);
    unlock(ok(0));
    return bytes;
}

BOOL BASS_ChannelSetPosition(DWORD handle, QWORD pos, DWORD mode)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (mode != 0) return unlock(fail(ERROR_NOTAVAIL));
    QWORD frame = pos / frame_bytes(s);
    if (frame > (QWORD)s->pcm->frames) return unlock(fail(ERROR_POSITION));
    double t = now();
    advance(s, t);
    s->pos = (double)frame;
    s->at = t;
    return unlock(ok(1));
}

QWORD BASS_ChannelSeconds2Bytes(DWORD handle, double pos)
{
    Stream *s = get(handle);
    if (!s) return (QWORD)-1;
    QWORD bytes = (QWORD)(int64_t)(pos * s->pcm->freq) * frame_bytes(s);
    unlock(ok(0));
    return bytes;
}

double BASS_ChannelBytes2Seconds(DWORD handle, QWORD pos)
{
    Stream *s = get(handle);
    if (!s) return -1;
    double seconds = (double)(pos / frame_bytes(s)) / s->pcm->freq;
    unlock(ok(0));
    return seconds;
}

BOOL BASS_ChannelSetAttribute(DWORD handle, DWORD attrib, float value)
{
    Stream *s = get(handle);
    if (!s) return 0;
    switch (attrib) {
    case ATTRIB_VOL: s->vol = value; s->slide_time = 0; break;
    case ATTRIB_VOLDSP: s->voldsp = value; break;
    /* The tempo changes how fast the clock moves the position; the pitch is only kept. The ranges are
       BASS_FX's. */
    case ATTRIB_TEMPO:
        if (!s->source) return unlock(fail(ERROR_ILLTYPE));
        if (value < -95 || value > 5000) return unlock(fail(ERROR_ILLPARAM));
        advance(s, now());
        s->tempo = value;
        break;
    case ATTRIB_TEMPO_PITCH:
        if (!s->source) return unlock(fail(ERROR_ILLTYPE));
        if (value < -60 || value > 60) return unlock(fail(ERROR_ILLPARAM));
        s->pitch = value;
        break;
    default: return unlock(fail(ERROR_ILLTYPE));
    }
    return unlock(ok(1));
}

BOOL BASS_ChannelSlideAttribute(DWORD handle, DWORD attrib, float value, DWORD time)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (attrib != ATTRIB_VOL) return unlock(fail(ERROR_ILLTYPE));
    double t = now();
    s->slide_from = volume(s, t);
    s->slide_to = s->vol = value;
    s->slide_start = t;
    s->slide_time = time / 1000.0;
    return unlock(ok(1));
}

/* The peak of the decoded samples in `length` seconds around the position, as a meter would show what's
   being heard. */
BOOL BASS_ChannelGetLevelEx(DWORD handle, float *levels, float length, DWORD flags)
{
    Stream *s = get(handle);
    if (!s) return 0;
    double t = now();
    advance(s, t);
    if (!(s->flags & STREAM_DECODE) && s->state != PLAYING) return unlock(fail(ERROR_NOPLAY));
    if (length <= 0 || length > 1 || (flags & LEVEL_RMS)) return unlock(fail(ERROR_ILLPARAM));
    int chans = s->pcm->chans, count = flags & LEVEL_MONO ? 1 : flags & LEVEL_STEREO ? 2 : chans;
    int64_t span = (int64_t)(length * s->pcm->freq), from = (int64_t)s->pos - span / 2;
    if (from < 0) from = 0;
    int64_t to = from + span < s->pcm->frames ? from + span : s->pcm->frames;
    memset(levels, 0, count * sizeof(float));
    for (int64_t f = from; f < to; f++)
        for (int c = 0; c < chans; c++) {
            float v = fabsf(s->pcm->data[f * chans + c]);
            int at = count == 1 ? 0 : count == 2 ? c & 1 : c;
            if (v > levels[at]) levels[at] = v;
        }
    if (count == 2 && chans == 1) levels[1] = levels[0];
    float gain = s->voldsp * (flags & LEVEL_VOLPAN ? volume(s, t) : 1);
    for (int i = 0; i < count; i++) levels[i] *= gain;
    return unlock(ok(1));
}

static DWORD attach(Link **list, Link value)
{
    Link *l = malloc(sizeof *l);
    *l = value;
    l->handle = ++last_handle;
    l->next = *list;
    *list = l;
    return ok(l->handle);
}

DWORD BASS_ChannelSetSync(DWORD handle, DWORD type, QWORD param, SYNCPROC *proc, void *user)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (type != SYNC_END) return unlock(fail(ERROR_ILLTYPE));
    return unlock(attach(&s->syncs, (Link){ .proc = proc, .user = user }));
}

/* The equalizer's effects are kept with their settings, not applied. */
DWORD BASS_ChannelSetFX(DWORD handle, DWORD type, int priority)
{
    Stream *s = get(handle);
    if (!s) return 0;
    if (type != FX_BFX_PEAKEQ) return unlock(fail(ERROR_ILLTYPE));
    return unlock(attach(&s->fx, (Link){ .eq = { 0, 1, 0, 1000, 0, -1 } }));
}

BOOL BASS_ChannelRemoveFX(DWORD handle, DWORD fx)
{
    Stream *s = get(handle);
    if (!s) return 0;
    for (Link **p = &s->fx; *p; p = &(*p)->next)
        if ((*p)->handle == fx) {
            Link *l = *p;
            *p = l->next;
            free(l);
            return unlock(ok(1));
        }
    return unlock(fail(ERROR_HANDLE));
}

BOOL BASS_FXSetParameters(DWORD handle, const void *params)
{
    pthread_mutex_lock(&lock);
    for (Stream *s = streams; s; s = s->next)
        for (Link *l = s->fx; l; l = l->next)
            if (l->handle == handle) {
                memcpy(&l->eq, params, sizeof l->eq);
                return unlock(ok(1));
            }
    return unlock(fail(ERROR_HANDLE));
}

BOOL BASS_ChannelGetInfo(DWORD handle, BASS_CHANNELINFO *info)
{
    Stream *s = get(handle);
    if (!s) return 0;
    *info = (BASS_CHANNELINFO){ .freq = s->pcm->freq, .chans = s->pcm->chans, .flags = s->flags,
                                .ctype = s->source ? 0x1f200 : 0x10000 };
    return unlock(ok(1));
}

/* A decoding stream's samples, from its position on. */
DWORD BASS_ChannelGetData(DWORD handle, void *buffer, DWORD length)
{
    Stream *s = get(handle);
    if (!s) return (DWORD)-1;
    if (!(s->flags & STREAM_DECODE) || (length & 0xF0000000)) { unlock(fail(ERROR_NOTAVAIL)); return (DWORD)-1; }
    int64_t at = (int64_t)s->pos, frames = length / frame_bytes(s);
    if (at >= s->pcm->frames) { unlock(fail(ERROR_ENDED)); return (DWORD)-1; }
    if (frames > s->pcm->frames - at) frames = s->pcm->frames - at;
    memcpy(buffer, s->pcm->data + at * s->pcm->chans, frames * frame_bytes(s));
    s->pos = (double)(at + frames);
    unlock(ok(0));
    return (DWORD)(frames * frame_bytes(s));
}
