/* Stand-in for the NDI runtime (the NDI SDK's Processing.NDI.Lib.x64.dll), with no network
 * discovery: a finder reports the sources listed in the file that NDI_SOURCES_FILE names, one a
 * line, as a name, then a tab and an address that may be left out. Build it as a shared object
 * under that exact name, which the program's DllImport looks for. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct
{
    bool show_local_sources;
    const char *p_groups;
    const char *p_extra_ips;
} NDIlib_find_create_t;

typedef struct
{
    const char *p_ndi_name;
    const char *p_url_address;
} NDIlib_source_t;

typedef struct
{
    char *raw;    /* the file as last read, to tell whether it changed */
    size_t size;
    char *text;   /* a copy cut into lines, which the sources point into */
    NDIlib_source_t *sources;
    uint32_t count;
} finder;

/* Set by NDIlib_initialize; without it the runtime counts as not set up. */
static const char *sources_file;

bool NDIlib_initialize(void)
{
    sources_file = getenv("NDI_SOURCES_FILE");
    return sources_file != NULL;
}

void NDIlib_destroy(void)
{
    sources_file = NULL;
}

/* Reads the file again; returns whether its sources changed, and false when it can't be read. */
static bool load(finder *f)
{
    FILE *file = sources_file ? fopen(sources_file, "rb") : NULL;
    if (!file)
        return false;
    char *raw = NULL;
    size_t size = 0;
    FILE *copy = open_memstream(&raw, &size);
    for (int c; (c = fgetc(file)) != EOF;)
        fputc(c, copy);
    fclose(copy);
    fclose(file);
    if (f->raw && size == f->size && memcmp(raw, f->raw, size) == 0)
    {
        free(raw);
        return false;
    }

    free(f->raw);
    free(f->text);
    free(f->sources);
    f->raw = raw;
    f->size = size;
    f->text = malloc(size + 1);
    memcpy(f->text, raw, size + 1);
    f->count = 0;
    for (size_t i = 0; i < size; i++)
        if (raw[i] == '\n' || i == size - 1)
            f->count++;
    f->sources = calloc(f->count, sizeof(NDIlib_source_t));

    char *line = f->text;
    for (uint32_t n = 0; n < f->count; n++)
    {
        char *end = strchr(line, '\n');
        if (end)
            *end = '\0';
        char *tab = strchr(line, '\t');
        if (tab)
            *tab = '\0';
        f->sources[n].p_ndi_name = line;
        f->sources[n].p_url_address = tab ? tab + 1 : NULL;
        line = end ? end + 1 : line + strlen(line);
    }
    return true;
}

void *NDIlib_find_create_v2(const NDIlib_find_create_t *p_create_settings)
{
    (void)p_create_settings;
    finder *f = calloc(1, sizeof(finder));
    if (!load(f))
    {
        free(f);
        return NULL;
    }
    return f;
}

void NDIlib_find_destroy(void *p_instance)
{
    finder *f = p_instance;
    if (!f)
        return;
    free(f->raw);
    free(f->text);
    free(f->sources);
    free(f);
}

bool NDIlib_find_wait_for_sources(void *p_instance, uint32_t timeout_in_ms)
{
    struct timespec wait = { timeout_in_ms / 1000, (long)(timeout_in_ms % 1000) * 1000000 };
    nanosleep(&wait, NULL);
    return load(p_instance);
}

const NDIlib_source_t *NDIlib_find_get_current_sources(void *p_instance, uint32_t *p_no_sources)
{
    finder *f = p_instance;
    *p_no_sources = f->count;
    return f->sources;
}
