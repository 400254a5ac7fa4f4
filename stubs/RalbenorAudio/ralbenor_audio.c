/*
 * Stand-in for the RalbenorAudio native library (audio capture + FFT analysis) that
 * RALBENOR.Audio.Interop.RalbenorAudioInterop calls. Audio capture is a device: this stand-in
 * offers one input, "Stand-in metronome", that plays a 60 Hz kick at 100 BPM in real time (reads
 * are paced by the clock), and a silent loopback. The FFT exports do the real analysis the
 * program expects: Hann-windowed power spectrum, complex spectral difference, band energies.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define OK 0
#define ERR_FAILED -1
#define ERR_NO_MEMORY -2
#define ERR_INVALID_ARG -3
#define ERR_NO_DEVICE -4

typedef struct {
    char name[256];
    char id[256];
    uint32_t sample_rate;
    uint16_t channels;
    uint8_t is_loopback;
} ralbenor_device_info;

typedef struct {
    uint32_t rate;
    int loopback;
    int running;
    double start;
    uint64_t produced;
} audio_ctx;

typedef struct {
    int n;
    float *window;
    double *re, *im;
    double *prev_mag, *prev_phase, *prev_phase2;
} fft_ctx;

static const char *DEVICE_ID = "standin-metronome";
static const char *DEVICE_NAME = "Stand-in metronome";

static double now_seconds(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

int ralbenor_audio_get_device_count(void) { return 1; }

int ralbenor_audio_get_devices(ralbenor_device_info *devices, int max_devices) {
    if (!devices || max_devices < 1) return ERR_INVALID_ARG;
    memset(devices, 0, sizeof(*devices));
    strncpy(devices[0].name, DEVICE_NAME, sizeof(devices[0].name) - 1);
    strncpy(devices[0].id, DEVICE_ID, sizeof(devices[0].id) - 1);
    devices[0].sample_rate = 48000;
    devices[0].channels = 1;
    devices[0].is_loopback = 0;
    return 1;
}

static int open_ctx(uint32_t rate, int loopback, void **out) {
    if (!out) return ERR_INVALID_ARG;
    audio_ctx *c = calloc(1, sizeof(audio_ctx));
    if (!c) return ERR_NO_MEMORY;
    c->rate = rate ? rate : 48000;
    c->loopback = loopback;
    c->running = 1;
    c->start = now_seconds();
    *out = c;
    return OK;
}

int ralbenor_audio_open(const char *device_id, uint32_t sample_rate, void **ctx) {
    if (device_id && strcmp(device_id, DEVICE_ID) != 0 && strcmp(device_id, DEVICE_NAME) != 0)
        return ERR_NO_DEVICE;
    return open_ctx(sample_rate, 0, ctx);
}

int ralbenor_audio_open_loopback(uint32_t sample_rate, void **ctx) { return open_ctx(sample_rate, 1, ctx); }

uint8_t ralbenor_audio_is_loopback(void *ctx) { return ctx && ((audio_ctx *)ctx)->loopback; }

void ralbenor_audio_close(void *ctx) { free(ctx); }

uint32_t ralbenor_audio_get_sample_rate(void *ctx) { return ctx ? ((audio_ctx *)ctx)->rate : 0; }

uint16_t ralbenor_audio_get_channels(void *ctx) { return ctx ? 1 : 0; }

int ralbenor_audio_start(void *ctx) {
    if (!ctx) return ERR_INVALID_ARG;
    audio_ctx *c = ctx;
    if (!c->running) { c->running = 1; c->start = now_seconds() - (double)c->produced / c->rate; }
    return OK;
}

int ralbenor_audio_stop(void *ctx) {
    if (!ctx) return ERR_INVALID_ARG;
    ((audio_ctx *)ctx)->running = 0;
    return OK;
}

int ralbenor_audio_read(void *ctx, float *buffer, int max_frames) {
    if (!ctx || !buffer || max_frames < 0) return ERR_INVALID_ARG;
    audio_ctx *c = ctx;
    if (!c->running) return 0;
    uint64_t due = (uint64_t)((now_seconds() - c->start) * c->rate);
    int n = due > c->produced ? (int)(due - c->produced) : 0;
    if (n > max_frames) n = max_frames;
    uint64_t beat = (uint64_t)c->rate * 3 / 5; /* 100 BPM */
    for (int i = 0; i < n; i++) {
        uint64_t s = c->produced + i;
        double t = (double)(s % beat) / c->rate;
        buffer[i] = c->loopback ? 0.0f : (float)(0.5 * exp(-t / 0.03) * sin(2.0 * M_PI * 60.0 * t));
    }
    c->produced += n;
    return n;
}

int ralbenor_fft_create(int fft_size, void **out) {
    if (!out || fft_size < 2 || (fft_size & (fft_size - 1))) return ERR_INVALID_ARG;
    fft_ctx *f = calloc(1, sizeof(fft_ctx));
    if (!f) return ERR_NO_MEMORY;
    int bins = fft_size / 2 + 1;
    f->n = fft_size;
    f->window = malloc(sizeof(float) * fft_size);
    f->re = malloc(sizeof(double) * fft_size);
    f->im = malloc(sizeof(double) * fft_size);
    f->prev_mag = calloc(bins, sizeof(double));
    f->prev_phase = calloc(bins, sizeof(double));
    f->prev_phase2 = calloc(bins, sizeof(double));
    if (!f->window || !f->re || !f->im || !f->prev_mag || !f->prev_phase || !f->prev_phase2) return ERR_NO_MEMORY;
    for (int i = 0; i < fft_size; i++)
        f->window[i] = (float)(0.5 - 0.5 * cos(2.0 * M_PI * i / (fft_size - 1)));
    *out = f;
    return OK;
}

void ralbenor_fft_destroy(void *ctx) {
    fft_ctx *f = ctx;
    if (!f) return;
    free(f->window); free(f->re); free(f->im);
    free(f->prev_mag); free(f->prev_phase); free(f->prev_phase2);
    free(f);
}

int ralbenor_fft_get_size(void *ctx) { return ctx ? ((fft_ctx *)ctx)->n : 0; }

/* Windowed in-place iterative radix-2 FFT of the samples into f->re / f->im. */
static void transform(fft_ctx *f, const float *samples) {
    int n = f->n;
    for (int i = 0; i < n; i++) { f->re[i] = samples[i] * f->window[i]; f->im[i] = 0.0; }
    for (int i = 1, j = 0; i < n; i++) {
        int bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j ^= bit;
        if (i < j) { double t = f->re[i]; f->re[i] = f->re[j]; f->re[j] = t; }
    }
    for (int len = 2; len <= n; len <<= 1) {
        double ang = -2.0 * M_PI / len;
        double wr = cos(ang), wi = sin(ang);
        for (int i = 0; i < n; i += len) {
            double cr = 1.0, ci = 0.0;
            for (int k = 0; k < len / 2; k++) {
                int a = i + k, b = i + k + len / 2;
                double xr = f->re[b] * cr - f->im[b] * ci;
                double xi = f->re[b] * ci + f->im[b] * cr;
                f->re[b] = f->re[a] - xr; f->im[b] = f->im[a] - xi;
                f->re[a] += xr; f->im[a] += xi;
                double ncr = cr * wr - ci * wi;
                ci = cr * wi + ci * wr; cr = ncr;
            }
        }
    }
}

int ralbenor_fft_power_spectrum(void *ctx, const float *samples, float *spectrum_out) {
    fft_ctx *f = ctx;
    if (!f || !samples || !spectrum_out) return ERR_INVALID_ARG;
    transform(f, samples);
    for (int k = 0; k <= f->n / 2; k++)
        spectrum_out[k] = (float)((f->re[k] * f->re[k] + f->im[k] * f->im[k]) / f->n);
    return OK;
}

/* Distance of each bin from its prediction (previous magnitude, phase advanced at the previous rate). */
int ralbenor_fft_complex_spectral_diff(void *ctx, const float *samples, float *csd_out) {
    fft_ctx *f = ctx;
    if (!f || !samples || !csd_out) return ERR_INVALID_ARG;
    transform(f, samples);
    for (int k = 0; k <= f->n / 2; k++) {
        double mag = sqrt(f->re[k] * f->re[k] + f->im[k] * f->im[k]);
        double phase = atan2(f->im[k], f->re[k]);
        double predicted = 2.0 * f->prev_phase[k] - f->prev_phase2[k];
        double d = mag * mag + f->prev_mag[k] * f->prev_mag[k] - 2.0 * mag * f->prev_mag[k] * cos(phase - predicted);
        csd_out[k] = (float)sqrt(d > 0 ? d : 0);
        f->prev_phase2[k] = f->prev_phase[k];
        f->prev_phase[k] = phase;
        f->prev_mag[k] = mag;
    }
    return OK;
}

static float band(const float *s, int size, uint32_t rate, float lo, float hi) {
    double hz_per_bin = (double)rate / (2.0 * (size - 1));
    int a = (int)floor(lo / hz_per_bin), b = (int)ceil(hi / hz_per_bin);
    if (a < 0) a = 0;
    if (b > size) b = size;
    if (b <= a) return 0.0f;
    double sum = 0;
    for (int k = a; k < b; k++) sum += s[k];
    return (float)(sum / (b - a));
}

int ralbenor_fft_extract_bands(const float *spectrum, int spectrum_size, uint32_t sample_rate,
                               float sub_lo, float sub_hi, float low_lo, float low_hi,
                               float mid_lo, float mid_hi, float hi_lo, float hi_hi,
                               float *out_sub, float *out_low, float *out_mid, float *out_hi) {
    if (!spectrum || spectrum_size < 2 || !sample_rate || !out_sub || !out_low || !out_mid || !out_hi)
        return ERR_INVALID_ARG;
    *out_sub = band(spectrum, spectrum_size, sample_rate, sub_lo, sub_hi);
    *out_low = band(spectrum, spectrum_size, sample_rate, low_lo, low_hi);
    *out_mid = band(spectrum, spectrum_size, sample_rate, mid_lo, mid_hi);
    *out_hi = band(spectrum, spectrum_size, sample_rate, hi_lo, hi_hi);
    return OK;
}

float ralbenor_linear_to_db(float linear) { return 20.0f * log10f(linear > 1e-10f ? linear : 1e-10f); }

/* The stand-in's device list never changes, so a listener is accepted and never called. */
int ralbenor_audio_set_device_change_listener(void *callback, void *user_data) { return callback ? OK : ERR_INVALID_ARG; }

void ralbenor_audio_remove_device_change_listener(void) {}

const char *ralbenor_audio_version(void) { return "stand-in 1.0"; }
