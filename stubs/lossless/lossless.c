/*
 * Stand-in for Lossless.dll, the engine library of Lossless Scaling (a host program these machines
 * lack). Written from FrameLab's callers (LosslessEngine.Native in FrameLab.UI/Lossless.cs),
 * not from the product: it captures nothing and generates no frames. It keeps the status callback
 * given to Init and the values given to ApplySettings; Activate on a new window reports status 2
 * (enabled) for it through the callback, on the active window status 0 (the engine's toggle);
 * UnInit stops a live session. All exports are cdecl, booleans are one byte.
 *
 * Tests: gcc -shared -fPIC -o Lossless.dll lossless.c   Windows: cl /LD lossless.c /Fe:Lossless.dll
 */
#include <stdbool.h>
#include <stdint.h>
#include <stddef.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __cdecl
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

typedef void (CALL *status_listener)(int status, intptr_t hwnd, int input_width, int input_height,
                                     int output_width, int output_height, bool resized,
                                     float scale_factor, int error_code);

/* The size the stand-in pretends to capture; the output follows the scale factor. */
enum { CAPTURE_WIDTH = 1280, CAPTURE_HEIGHT = 720 };
/* The display the stand-in pretends to drive: its refresh rate and Windows build. */
static const float DISPLAY_RATE = 60.0f;
static const uint32_t WINDOWS_BUILD = 22631;

static status_listener listener;
static intptr_t active_window;
static int gpu_preference;

/* The last values given to ApplySettings. */
static struct
{
    int scaling_mode, scaling_fit_mode, scaling_type, scaling_subtype;
    float scale_factor;
    bool resize_before_scale;
    int sharpness;
    bool vrs;
    int frame_generation_type, frame_generation_size, frame_generation_mode;
    float frame_generation_multiplier, frame_generation_target;
    int frame_generation_flow_scale;
    bool clip_cursor, cursor_sensitivity, hide_cursor, scale_cursor;
    int sync_mode, max_frame_latency;
    bool gsync_support, hdr_support;
    int capture_api, queue_target;
    bool draw_fps;
    int gpu_id, display_id;
    int capture_offset_left, capture_offset_top, capture_offset_right, capture_offset_bottom;
    bool multi_display_mode;
    int setup_phase;
} settings = { .scale_factor = 1.0f };

static void report(int status, intptr_t hwnd)
{
    float scale = settings.scale_factor > 0 ? settings.scale_factor : 1.0f;
    if (listener)
        listener(status, hwnd, CAPTURE_WIDTH, CAPTURE_HEIGHT, (int)(CAPTURE_WIDTH * scale),
                 (int)(CAPTURE_HEIGHT * scale), false, scale, 0);
}

EXPORT bool CALL SetWindowsSettings(int preference)
{
    gpu_preference = preference;
    return true;
}

EXPORT bool CALL Init(status_listener callback)
{
    listener = callback;
    return callback != NULL;
}

EXPORT void CALL UnInit(void)
{
    if (active_window)
    {
        intptr_t window = active_window;
        active_window = 0;
        report(0, window);
    }
    listener = NULL;
}

EXPORT bool CALL Activate(intptr_t hwnd)
{
    if (!listener || !hwnd)
        return false;
    if (hwnd == active_window)
    {
        active_window = 0;
        report(0, hwnd);
    }
    else
    {
        active_window = hwnd;
        report(2, hwnd);
    }
    return true;
}

EXPORT bool CALL IsWindowsBuildAtLeast(uint32_t build)
{
    return build <= WINDOWS_BUILD;
}

EXPORT intptr_t CALL GetForegroundWindowEx(void)
{
    return active_window;
}

EXPORT float CALL GetDwmRefreshRate(void)
{
    return DISPLAY_RATE;
}

EXPORT void CALL ApplySettings(
    int scaling_mode, int scaling_fit_mode, int scaling_type, int scaling_subtype, float scale_factor,
    bool resize_before_scale, int sharpness, bool vrs, int frame_generation_type,
    int frame_generation_size, int frame_generation_mode, float frame_generation_multiplier,
    float frame_generation_target, int frame_generation_flow_scale, bool clip_cursor,
    bool cursor_sensitivity, bool hide_cursor, bool scale_cursor, int sync_mode, int max_frame_latency,
    bool gsync_support, bool hdr_support, int capture_api, int queue_target, bool draw_fps, int gpu_id,
    int display_id, int capture_offset_left, int capture_offset_top, int capture_offset_right,
    int capture_offset_bottom, bool multi_display_mode, int setup_phase)
{
    settings.scaling_mode = scaling_mode;
    settings.scaling_fit_mode = scaling_fit_mode;
    settings.scaling_type = scaling_type;
    settings.scaling_subtype = scaling_subtype;
    settings.scale_factor = scale_factor;
    settings.resize_before_scale = resize_before_scale;
    settings.sharpness = sharpness;
    settings.vrs = vrs;
    settings.frame_generation_type = frame_generation_type;
    settings.frame_generation_size = frame_generation_size;
    settings.frame_generation_mode = frame_generation_mode;
    settings.frame_generation_multiplier = frame_generation_multiplier;
    settings.frame_generation_target = frame_generation_target;
    settings.frame_generation_flow_scale = frame_generation_flow_scale;
    settings.clip_cursor = clip_cursor;
    settings.cursor_sensitivity = cursor_sensitivity;
    settings.hide_cursor = hide_cursor;
    settings.scale_cursor = scale_cursor;
    settings.sync_mode = sync_mode;
    settings.max_frame_latency = max_frame_latency;
    settings.gsync_support = gsync_support;
    settings.hdr_support = hdr_support;
    settings.capture_api = capture_api;
    settings.queue_target = queue_target;
    settings.draw_fps = draw_fps;
    settings.gpu_id = gpu_id;
    settings.display_id = display_id;
    settings.capture_offset_left = capture_offset_left;
    settings.capture_offset_top = capture_offset_top;
    settings.capture_offset_right = capture_offset_right;
    settings.capture_offset_bottom = capture_offset_bottom;
    settings.multi_display_mode = multi_display_mode;
    settings.setup_phase = setup_phase;
}
