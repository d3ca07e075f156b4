/*
 * Stand-in for the NDI runtime (Processing.NDI.Lib.x64.dll), which no registry serves for Linux.
 * It exports the nine functions src/NDIStudioClock/Ndi/NdiLib.cs declares, with the same struct
 * layouts. Nothing is sent on a network: there are no receivers and no tally. Where the
 * environment variable NDI_STANDIN_DIR names a folder, each video frame is written there as
 * "<source name>.pam" (PAM, TUPLTYPE RGB_ALPHA), replacing the last one.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { const char *p_ndi_name; const char *p_groups; bool clock_video; bool clock_audio; } NDIlib_send_create_t;
typedef struct { bool on_program; bool on_preview; } NDIlib_tally_t;
typedef struct {
    int xres, yres, FourCC, frame_rate_N, frame_rate_D;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    const uint8_t *p_data;
    int line_stride_in_bytes;
    const char *p_metadata;
    int64_t timestamp;
} NDIlib_video_frame_v2_t;

typedef struct { char *name; } sender;

bool NDIlib_initialize(void) { return true; }
void NDIlib_destroy(void) { }
bool NDIlib_is_supported_CPU(void) { return true; }
const char *NDIlib_version(void) { return "NDI runtime stand-in (no network) 6.0.0"; }

void *NDIlib_send_create(const NDIlib_send_create_t *settings)
{
    sender *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->name = strdup(settings && settings->p_ndi_name ? settings->p_ndi_name : "");
    return s;
}

void NDIlib_send_destroy(void *instance)
{
    sender *s = instance;
    if (!s) return;
    free(s->name);
    free(s);
}

void NDIlib_send_send_video_v2(void *instance, const NDIlib_video_frame_v2_t *frame)
{
    sender *s = instance;
    const char *dir = getenv("NDI_STANDIN_DIR");
    if (!s || !frame || !frame->p_data || !dir || !*dir) return;

    size_t len = strlen(dir) + strlen(s->name) + 16;
    char *path = malloc(len), *tmp = malloc(len);
    uint8_t *row = malloc((size_t)frame->xres * 4);
    FILE *f = NULL;
    if (!path || !tmp || !row) goto done;
    snprintf(path, len, "%s/%s.pam", dir, s->name);
    snprintf(tmp, len, "%s/%s.pam.tmp", dir, s->name);
    if (!(f = fopen(tmp, "wb"))) goto done;
    fprintf(f, "P7\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n", frame->xres, frame->yres);
    for (int y = 0; y < frame->yres; y++) {
        const uint8_t *src = frame->p_data + (size_t)y * frame->line_stride_in_bytes;
        for (int x = 0; x < frame->xres; x++) {
            row[x * 4 + 0] = src[x * 4 + 2];
            row[x * 4 + 1] = src[x * 4 + 1];
            row[x * 4 + 2] = src[x * 4 + 0];
            row[x * 4 + 3] = src[x * 4 + 3];
        }
        fwrite(row, 4, (size_t)frame->xres, f);
    }
    fclose(f);
    f = NULL;
    /* Replaced in one step, so a reader never sees half a frame. */
    rename(tmp, path);
done:
    if (f) fclose(f);
    free(path);
    free(tmp);
    free(row);
}

int NDIlib_send_get_no_connections(void *instance, uint32_t timeout_ms)
{
    (void)instance; (void)timeout_ms;
    return 0;
}

bool NDIlib_send_get_tally(void *instance, NDIlib_tally_t *tally, uint32_t timeout_ms)
{
    (void)instance; (void)timeout_ms;
    if (tally) { tally->on_program = false; tally->on_preview = false; }
    return false;
}
