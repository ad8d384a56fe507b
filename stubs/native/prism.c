/* Stand-in for the prism screen-reader library: each spoken line goes to the file named by PRISM_SPEECH_LOG, else stdout. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <stdbool.h>

typedef struct { uint8_t version; } prism_config;
typedef struct { int initialized; } prism_backend;
static int context;

enum { OK = 0, NOT_INITIALIZED = 1, INVALID_PARAM = 2, ALREADY_INITIALIZED = 15 };

static void emit(const char *kind, const char *text)
{
    const char *path = getenv("PRISM_SPEECH_LOG");
    FILE *f = path && *path ? fopen(path, "a") : stdout;
    if (!f) f = stdout;
    fputs("[prism] ", f);
    fputs(kind, f);
    if (text) { fputs(": ", f); for (const char *p = text; *p; p++) fputc(*p == '\n' || *p == '\r' ? ' ' : *p, f); }
    fputc('\n', f);
    fflush(f);
    if (f != stdout) fclose(f);
}

prism_config prism_config_init(void) { prism_config c = { 1 }; return c; }
void *prism_init(prism_config *cfg) { return cfg ? &context : NULL; }
void prism_shutdown(void *ctx) { (void)ctx; }
void *prism_registry_create_best(void *ctx) { return ctx == &context ? calloc(1, sizeof(prism_backend)) : NULL; }
void prism_backend_free(prism_backend *b) { free(b); }
const char *prism_backend_name(prism_backend *b) { return b ? "Speech log" : NULL; }
/* SupportedAtRuntime | Speak | Output | Stop | SetVolume | SetRate */
uint64_t prism_backend_get_features(prism_backend *b) { return b ? 0x1 | 0x4 | 0x20 | 0x80 | 0x400 | 0x1000 : 0; }

int prism_backend_initialize(prism_backend *b)
{
    if (!b) return INVALID_PARAM;
    if (b->initialized) return ALREADY_INITIALIZED;
    b->initialized = 1;
    return OK;
}

static int say(prism_backend *b, const char *text, bool interrupt)
{
    if (!b || !text) return INVALID_PARAM;
    if (!b->initialized) return NOT_INITIALIZED;
    emit(interrupt ? "speak" : "queue", text);
    return OK;
}

int prism_backend_speak(prism_backend *b, const char *text, bool interrupt) { return say(b, text, interrupt); }
int prism_backend_output(prism_backend *b, const char *text, bool interrupt) { return say(b, text, interrupt); }

int prism_backend_stop(prism_backend *b)
{
    if (!b) return INVALID_PARAM;
    if (!b->initialized) return NOT_INITIALIZED;
    emit("stop", NULL);
    return OK;
}

int prism_backend_set_rate(prism_backend *b, float rate) { return !b || rate < 0 ? INVALID_PARAM : OK; }
int prism_backend_set_volume(prism_backend *b, float volume) { return !b || volume < 0 ? INVALID_PARAM : OK; }

const char *prism_error_string(int error)
{
    switch (error)
    {
    case OK: return "ok";
    case NOT_INITIALIZED: return "not initialized";
    case INVALID_PARAM: return "invalid parameter";
    case ALREADY_INITIALIZED: return "already initialized";
    default: return "error";
    }
}
