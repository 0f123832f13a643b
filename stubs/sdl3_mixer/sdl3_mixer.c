/*
 * Stand-in for SDL3_mixer's native library (libSDL3_mixer, SDL_mixer 3.x), which is in neither
 * Debian's packages nor NuGet. It does, for real, the MIX_* functions the binding in
 * 004_SDL3mixerCS declares: raw audio and WAV, MP3 and Ogg Vorbis files are converted to the mixer's
 * format on load (MP3 decoded by Debian's libmpg123, Ogg Vorbis by its libvorbisfile),
 * tracks play them with gain, frequency ratio, stereo gains, loops and fades, and MIX_Generate
 * mixes every playing track into the caller's buffer. MIX_CreateMixerDevice opens the playback
 * device as an SDL audio stream whose callback pulls the same mix on SDL's audio thread; the
 * stream's lock keeps the caller's changes out of a mix in progress.
 * It uses a few functions of SDL3 itself (errors, WAV loading, sample conversion, properties,
 * audio streams) from the libSDL3 that ppy.SDL3-CS ships and the binding has already loaded.
 * Built by SDL3_mixer-CS.csproj with the machine's C compiler, linked against libmpg123 and libvorbisfile.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <mpg123.h>
#include <vorbis/vorbisfile.h>

typedef uint32_t SDL_AudioFormat;
typedef uint32_t SDL_AudioDeviceID;
typedef uint32_t SDL_PropertiesID;
typedef struct SDL_AudioSpec { SDL_AudioFormat format; int channels; int freq; } SDL_AudioSpec;
typedef struct SDL_AudioStream SDL_AudioStream;
typedef void (*SDL_AudioStreamCallback)(void *userdata, SDL_AudioStream *stream, int additional_amount, int total_amount);

#define SDL_AUDIO_F32 0x8120u /* SDL_AUDIO_F32LE; both targets are little-endian */

/* SDL3's own functions (SDL_error.h, SDL_audio.h, SDL_properties.h, SDL_stdinc.h). */
extern bool SDL_SetError(const char *fmt, ...);
extern bool SDL_LoadWAV(const char *path, SDL_AudioSpec *spec, uint8_t **audio_buf, uint32_t *audio_len);
extern bool SDL_ConvertAudioSamples(const SDL_AudioSpec *src_spec, const uint8_t *src_data, int src_len,
                                    const SDL_AudioSpec *dst_spec, uint8_t **dst_data, int *dst_len);
extern int64_t SDL_GetNumberProperty(SDL_PropertiesID props, const char *name, int64_t default_value);
extern void SDL_free(void *mem);
extern SDL_AudioStream *SDL_OpenAudioDeviceStream(SDL_AudioDeviceID devid, const SDL_AudioSpec *spec,
                                                  SDL_AudioStreamCallback callback, void *userdata);
extern bool SDL_ResumeAudioStreamDevice(SDL_AudioStream *stream);
extern bool SDL_PutAudioStreamData(SDL_AudioStream *stream, const void *buf, int len);
extern bool SDL_LockAudioStream(SDL_AudioStream *stream);
extern bool SDL_UnlockAudioStream(SDL_AudioStream *stream);
extern void SDL_DestroyAudioStream(SDL_AudioStream *stream);

#define MIX_PROP_PLAY_LOOPS_NUMBER "SDL_mixer.play.loops"
#define MIX_PROP_PLAY_FADE_IN_FRAMES_NUMBER "SDL_mixer.play.fade_in_frames"

typedef struct MIX_StereoGains { float left; float right; } MIX_StereoGains;

typedef struct MIX_Audio {
    float *pcm;      /* interleaved, in the format of the mixer it was loaded for */
    int channels;
    int freq;
    int64_t frames;
    _Atomic int refs; /* the caller's reference plus one per track holding it */
} MIX_Audio;

typedef struct MIX_Track MIX_Track;

typedef struct MIX_Mixer {
    SDL_AudioSpec spec;
    float gain;
    MIX_Track *tracks;
    SDL_AudioStream *stream; /* the device's; NULL for a mixer the caller drains */
} MIX_Mixer;

struct MIX_Track {
    MIX_Mixer *mixer;
    MIX_Track *next;
    MIX_Audio *audio;
    _Atomic bool playing; /* read without the lock by MIX_TrackPlaying and MIX_StopTrack */
    bool oneshot;    /* made by MIX_PlayAudio; freed when it ends */
    double pos;      /* in frames of the audio */
    int loops;       /* left to play after this pass; -1 forever */
    float gain;
    float ratio;
    bool stereo;
    MIX_StereoGains gains;
    int64_t fade_in, fade_in_left, fade_out, fade_out_left;
};

static void release_audio(MIX_Audio *audio)
{
    if (audio && --audio->refs == 0) {
        free(audio->pcm);
        free(audio);
    }
}

/* A device's audio thread mixes under its stream's lock (held around the callback, recursive). */
static void lock_mixer(MIX_Mixer *mixer)
{
    if (mixer->stream)
        SDL_LockAudioStream(mixer->stream);
}

static void unlock_mixer(MIX_Mixer *mixer)
{
    if (mixer->stream)
        SDL_UnlockAudioStream(mixer->stream);
}

bool MIX_Init(void)
{
    return true;
}

MIX_Mixer *MIX_CreateMixer(const SDL_AudioSpec *spec);
static void feed_device(void *userdata, SDL_AudioStream *stream, int additional_amount, int total_amount);

MIX_Mixer *MIX_CreateMixerDevice(SDL_AudioDeviceID devid, const SDL_AudioSpec *spec)
{
    MIX_Mixer *mixer = MIX_CreateMixer(spec);
    if (!mixer)
        return NULL;
    mixer->stream = SDL_OpenAudioDeviceStream(devid, &mixer->spec, feed_device, mixer);
    if (!mixer->stream) {
        free(mixer);
        return NULL;
    }
    SDL_ResumeAudioStreamDevice(mixer->stream); /* a device stream opens paused */
    return mixer;
}

MIX_Mixer *MIX_CreateMixer(const SDL_AudioSpec *spec)
{
    if (!spec || spec->format != SDL_AUDIO_F32 || spec->channels < 1 || spec->freq < 1) {
        SDL_SetError("The SDL3_mixer stand-in mixes to 32-bit float only");
        return NULL;
    }
    MIX_Mixer *mixer = calloc(1, sizeof *mixer);
    if (!mixer) {
        SDL_SetError("Out of memory");
        return NULL;
    }
    mixer->spec = *spec;
    mixer->gain = 1.0f;
    return mixer;
}

void MIX_DestroyTrack(MIX_Track *track)
{
    if (!track)
        return;
    lock_mixer(track->mixer);
    for (MIX_Track **t = &track->mixer->tracks; *t; t = &(*t)->next)
        if (*t == track) {
            *t = track->next;
            break;
        }
    unlock_mixer(track->mixer);
    release_audio(track->audio);
    free(track);
}

void MIX_DestroyMixer(MIX_Mixer *mixer)
{
    if (!mixer)
        return;
    SDL_DestroyAudioStream(mixer->stream); /* closes the device; no callback runs after it */
    mixer->stream = NULL;
    while (mixer->tracks)
        MIX_DestroyTrack(mixer->tracks);
    free(mixer);
}

bool MIX_SetMixerGain(MIX_Mixer *mixer, float gain)
{
    if (!mixer)
        return SDL_SetError("Parameter 'mixer' is invalid");
    lock_mixer(mixer);
    mixer->gain = gain < 0 ? 0 : gain;
    unlock_mixer(mixer);
    return true;
}

/* Converts any SDL audio into the mixer's format. */
static MIX_Audio *audio_from(MIX_Mixer *mixer, const void *data, size_t datalen, const SDL_AudioSpec *spec)
{
    uint8_t *out = NULL;
    int outlen = 0;
    if (!SDL_ConvertAudioSamples(spec, data, (int) datalen, &mixer->spec, &out, &outlen))
        return NULL;
    MIX_Audio *audio = calloc(1, sizeof *audio);
    float *pcm = malloc(outlen > 0 ? (size_t) outlen : 1);
    if (!audio || !pcm) {
        free(audio);
        free(pcm);
        SDL_free(out);
        SDL_SetError("Out of memory");
        return NULL;
    }
    memcpy(pcm, out, (size_t) outlen);
    SDL_free(out);
    audio->pcm = pcm;
    audio->channels = mixer->spec.channels;
    audio->freq = mixer->spec.freq;
    audio->frames = outlen / (int) (sizeof(float) * (size_t) audio->channels);
    audio->refs = 1;
    return audio;
}

MIX_Audio *MIX_LoadRawAudio(MIX_Mixer *mixer, const void *data, size_t datalen, const SDL_AudioSpec *spec)
{
    if (!mixer || !spec || (!data && datalen)) {
        SDL_SetError("Invalid parameter");
        return NULL;
    }
    return audio_from(mixer, data, datalen, spec);
}

/* Grows a buffer of decoded float samples to hold more; false when out of memory. */
static bool grow(float **pcm, size_t *room, size_t want)
{
    if (want <= *room)
        return true;
    size_t larger = *room ? *room : 65536;
    while (larger < want)
        larger *= 2;
    float *more = realloc(*pcm, larger * sizeof(float));
    if (!more)
        return false;
    *pcm = more;
    *room = larger;
    return true;
}

/* An MP3 file decoded by libmpg123 to interleaved float at its own rate and channels. */
static MIX_Audio *load_mp3(MIX_Mixer *mixer, const char *path)
{
    int err = MPG123_OK;
    mpg123_handle *mh = mpg123_new(NULL, &err);
    if (!mh) {
        SDL_SetError("libmpg123: %s", mpg123_plain_strerror(err));
        return NULL;
    }
    const long *rates;
    size_t nrates;
    mpg123_rates(&rates, &nrates);
    mpg123_format_none(mh);
    for (size_t i = 0; i < nrates; i++)
        mpg123_format(mh, rates[i], MPG123_MONO | MPG123_STEREO, MPG123_ENC_FLOAT_32);
    long rate = 0;
    int channels = 0, encoding = 0;
    float *pcm = NULL;
    size_t room = 0, used = 0;
    MIX_Audio *audio = NULL;
    if (mpg123_open(mh, path) != MPG123_OK || mpg123_getformat(mh, &rate, &channels, &encoding) != MPG123_OK) {
        SDL_SetError("libmpg123 could not read %s: %s", path, mpg123_strerror(mh));
        goto done;
    }
    for (;;) {
        if (!grow(&pcm, &room, used + 16384)) {
            SDL_SetError("Out of memory");
            goto done;
        }
        size_t got = 0;
        err = mpg123_read(mh, (unsigned char *) (pcm + used), (room - used) * sizeof(float), &got);
        used += got / sizeof(float);
        if (err == MPG123_DONE)
            break;
        if (err != MPG123_OK && err != MPG123_NEW_FORMAT) {
            SDL_SetError("libmpg123 could not decode %s: %s", path, mpg123_strerror(mh));
            goto done;
        }
    }
    SDL_AudioSpec spec = { SDL_AUDIO_F32, channels, (int) rate };
    audio = audio_from(mixer, pcm, used * sizeof(float), &spec);
done:
    free(pcm);
    mpg123_close(mh);
    mpg123_delete(mh);
    return audio;
}

/* An Ogg Vorbis file decoded by libvorbisfile, its channels interleaved. */
static MIX_Audio *load_ogg(MIX_Mixer *mixer, const char *path)
{
    OggVorbis_File vf;
    if (ov_fopen(path, &vf) != 0) {
        SDL_SetError("libvorbisfile could not read %s", path);
        return NULL;
    }
    vorbis_info *info = ov_info(&vf, -1);
    int channels = info->channels;
    float *pcm = NULL;
    size_t room = 0, used = 0;
    MIX_Audio *audio = NULL;
    for (;;) {
        float **planes;
        int section;
        long frames = ov_read_float(&vf, &planes, 4096, &section);
        if (frames == 0)
            break;
        if (frames < 0) {
            SDL_SetError("libvorbisfile could not decode %s", path);
            goto done;
        }
        if (!grow(&pcm, &room, used + (size_t) frames * (size_t) channels)) {
            SDL_SetError("Out of memory");
            goto done;
        }
        for (long i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                pcm[used++] = planes[c][i];
    }
    SDL_AudioSpec spec = { SDL_AUDIO_F32, channels, (int) info->rate };
    audio = audio_from(mixer, pcm, used * sizeof(float), &spec);
done:
    free(pcm);
    ov_clear(&vf);
    return audio;
}

/* WAV through SDL, MP3 and Ogg Vorbis as their first bytes say; everything is decoded up front,
   whatever predecode says. */
MIX_Audio *MIX_LoadAudio(MIX_Mixer *mixer, const char *path, bool predecode)
{
    (void) predecode;
    if (!mixer || !path) {
        SDL_SetError("Invalid parameter");
        return NULL;
    }
    unsigned char magic[4] = { 0 };
    FILE *file = fopen(path, "rb");
    if (file) {
        size_t got = fread(magic, 1, sizeof magic, file);
        (void) got;
        fclose(file);
    }
    if (memcmp(magic, "OggS", 4) == 0)
        return load_ogg(mixer, path);
    if (memcmp(magic, "ID3", 3) == 0 || (magic[0] == 0xFF && (magic[1] & 0xE0) == 0xE0))
        return load_mp3(mixer, path);
    SDL_AudioSpec spec;
    uint8_t *buf = NULL;
    uint32_t len = 0;
    if (!SDL_LoadWAV(path, &spec, &buf, &len))
        return NULL;
    MIX_Audio *audio = audio_from(mixer, buf, len, &spec);
    SDL_free(buf);
    return audio;
}

void MIX_DestroyAudio(MIX_Audio *audio)
{
    release_audio(audio);
}

MIX_Track *MIX_CreateTrack(MIX_Mixer *mixer)
{
    if (!mixer) {
        SDL_SetError("Parameter 'mixer' is invalid");
        return NULL;
    }
    MIX_Track *track = calloc(1, sizeof *track);
    if (!track) {
        SDL_SetError("Out of memory");
        return NULL;
    }
    track->mixer = mixer;
    track->gain = 1.0f;
    track->ratio = 1.0f;
    lock_mixer(mixer);
    track->next = mixer->tracks;
    mixer->tracks = track;
    unlock_mixer(mixer);
    return track;
}

bool MIX_SetTrackAudio(MIX_Track *track, MIX_Audio *audio)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    if (audio)
        audio->refs++;
    lock_mixer(track->mixer);
    release_audio(track->audio);
    track->audio = audio;
    track->playing = false;
    track->pos = 0;
    unlock_mixer(track->mixer);
    return true;
}

bool MIX_PlayTrack(MIX_Track *track, SDL_PropertiesID options)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    if (!track->audio)
        return SDL_SetError("Track has no audio");
    lock_mixer(track->mixer);
    track->pos = 0;
    track->loops = (int) SDL_GetNumberProperty(options, MIX_PROP_PLAY_LOOPS_NUMBER, 0);
    track->fade_in = track->fade_in_left = SDL_GetNumberProperty(options, MIX_PROP_PLAY_FADE_IN_FRAMES_NUMBER, 0);
    track->fade_out = track->fade_out_left = 0;
    track->playing = true;
    unlock_mixer(track->mixer);
    return true;
}

bool MIX_PlayAudio(MIX_Mixer *mixer, MIX_Audio *audio)
{
    if (!audio)
        return SDL_SetError("Parameter 'audio' is invalid");
    MIX_Track *track = MIX_CreateTrack(mixer);
    if (!track)
        return false;
    lock_mixer(mixer);
    track->oneshot = true;
    MIX_SetTrackAudio(track, audio);
    bool played = MIX_PlayTrack(track, 0);
    unlock_mixer(mixer);
    return played;
}

bool MIX_StopTrack(MIX_Track *track, int64_t fade_out_frames)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    if (!track->playing)
        return true;
    lock_mixer(track->mixer);
    if (fade_out_frames <= 0)
        track->playing = false;
    else
        track->fade_out = track->fade_out_left = fade_out_frames;
    unlock_mixer(track->mixer);
    return true;
}

bool MIX_TrackPlaying(MIX_Track *track)
{
    return track && track->playing;
}

int64_t MIX_GetTrackRemaining(MIX_Track *track)
{
    if (!track || !track->audio)
        return -1;
    lock_mixer(track->mixer);
    int64_t left = track->audio->frames - (int64_t) track->pos;
    unlock_mixer(track->mixer);
    return left < 0 ? 0 : left;
}

int64_t MIX_TrackFramesToMS(MIX_Track *track, int64_t frames)
{
    if (!track || !track->audio || frames < 0)
        return -1;
    return frames * 1000 / track->audio->freq;
}

bool MIX_SetTrackGain(MIX_Track *track, float gain)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    lock_mixer(track->mixer);
    track->gain = gain < 0 ? 0 : gain;
    unlock_mixer(track->mixer);
    return true;
}

bool MIX_SetTrackFrequencyRatio(MIX_Track *track, float ratio)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    if (!(ratio >= 0.01f && ratio <= 100.0f))
        return SDL_SetError("Frequency ratio must be between 0.01 and 100");
    lock_mixer(track->mixer);
    track->ratio = ratio;
    unlock_mixer(track->mixer);
    return true;
}

bool MIX_SetTrackStereo(MIX_Track *track, const MIX_StereoGains *gains)
{
    if (!track)
        return SDL_SetError("Parameter 'track' is invalid");
    lock_mixer(track->mixer);
    track->stereo = gains != NULL;
    if (gains)
        track->gains = *gains;
    unlock_mixer(track->mixer);
    return true;
}

/* Adds up to frames of one track into out (interleaved, the mixer's channels). */
static void mix_track(MIX_Track *track, float *out, int frames, int channels)
{
    const MIX_Audio *a = track->audio;
    for (int i = 0; i < frames && track->playing; i++) {
        if (a->frames == 0) {
            track->playing = false;
            break;
        }
        int64_t i0 = (int64_t) track->pos;
        int64_t i1 = i0 + 1 < a->frames ? i0 + 1 : (track->loops != 0 ? 0 : i0);
        float t = (float) (track->pos - (double) i0);
        float g = track->gain;
        if (track->fade_in_left > 0)
            g *= 1.0f - (float) track->fade_in_left-- / (float) track->fade_in;
        if (track->fade_out > 0)
            g *= (float) track->fade_out_left / (float) track->fade_out;
        for (int c = 0; c < channels; c++) {
            float s = a->pcm[i0 * channels + c] * (1.0f - t) + a->pcm[i1 * channels + c] * t;
            if (track->stereo)
                s *= c == 0 ? track->gains.left : c == 1 ? track->gains.right : 0.0f;
            out[i * channels + c] += s * g;
        }
        if (track->fade_out > 0 && --track->fade_out_left <= 0) {
            track->playing = false;
            track->fade_out = 0;
        }
        track->pos += track->ratio;
        while (track->pos >= (double) a->frames && track->playing) {
            if (track->loops == 0) {
                track->playing = false;
                track->pos = (double) a->frames;
            } else {
                track->pos -= (double) a->frames;
                if (track->loops > 0)
                    track->loops--;
            }
        }
    }
}

int MIX_Generate(MIX_Mixer *mixer, void *buffer, int buflen)
{
    if (!mixer || !buffer || buflen < 0) {
        SDL_SetError("Invalid parameter");
        return -1;
    }
    int channels = mixer->spec.channels;
    int frames = buflen / (int) (sizeof(float) * (size_t) channels);
    float *out = buffer;
    memset(out, 0, (size_t) frames * (size_t) channels * sizeof(float));
    for (MIX_Track *t = mixer->tracks; t; t = t->next)
        if (t->playing && t->audio)
            mix_track(t, out, frames, channels);
    for (int i = 0; i < frames * channels; i++) {
        float s = out[i] * mixer->gain;
        out[i] = s > 1.0f ? 1.0f : s < -1.0f ? -1.0f : s;
    }
    for (MIX_Track *t = mixer->tracks, *next; t; t = next) {
        next = t->next;
        if (t->oneshot && !t->playing)
            MIX_DestroyTrack(t);
    }
    return frames * channels * (int) sizeof(float);
}

/* The device's stream asks for more of the mix: it is generated as MIX_Generate gives it to an
   offline caller, a bufferful at a time. */
static void feed_device(void *userdata, SDL_AudioStream *stream, int additional_amount, int total_amount)
{
    (void) total_amount;
    MIX_Mixer *mixer = userdata;
    float buf[1024];
    int frame = (int) sizeof(float) * mixer->spec.channels;
    int most = (int) sizeof buf / frame * frame;
    while (additional_amount > 0) {
        int len = additional_amount < most ? (additional_amount + frame - 1) / frame * frame : most;
        len = MIX_Generate(mixer, buf, len);
        if (len <= 0 || !SDL_PutAudioStreamData(stream, buf, len))
            break;
        additional_amount -= len;
    }
}
