/*
 * Stand-in for the Windows DLLs that the client calls directly and that Mono on Linux lacks:
 * imm32 (the input method), xinput1_4 (XInputGetState) and the two user32 entries that Mono's
 * own user32 lacks (GetForegroundWindow, AdjustWindowRectExForDpi). The client's App.config sends
 * them here with <dllmap>; stubs/native/native.targets builds this file with gcc.
 *
 * imm32: there is no input method, so no window has an input context and there is never a
 * composition. The window handed to any imm32 call is remembered as the window in front.
 *
 * user32: GetForegroundWindow answers the window that the client last handed to imm32;
 * AdjustWindowRectExForDpi leaves the rectangle as it is (there is no frame to add).
 *
 * xinput1_4: one pad, player 0, whose state is read on every XInputGetState call from the text
 * file named by the environment variable PRIVORA_CONTROLLER_FILE. While that variable is unset or
 * empty, or the file cannot be opened, the pad is not connected (ERROR_DEVICE_NOT_CONNECTED);
 * players 1 to 3 are never connected. File format: one setting per line, a word and its values
 * separated by spaces; '#' starts a comment; unknown words are ignored; numbers may be decimal or
 * 0x hexadecimal; anything not named is 0 (released, centred).
 *   buttons NAME...   held buttons: Up Down Left Right Start Back LeftStick RightStick
 *                     LeftShoulder RightShoulder A B X Y (any case), or XInput button bits
 *   lt N / rt N       left / right trigger, 0 to 255
 *   lx N / ly N       left stick, -32768 to 32767 (positive y is up)
 *   rx N / ry N       right stick, the same
 * Example, A held and the left stick pushed fully right:
 *   buttons A
 *   lx 32767
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

static intptr_t front_window;

intptr_t ImmGetContext(intptr_t window)
{
    front_window = window;
    return 0;
}

intptr_t ImmCreateContext(void)
{
    return 0;
}

int ImmDestroyContext(intptr_t context)
{
    (void)context;
    return 0;
}

intptr_t ImmAssociateContext(intptr_t window, intptr_t context)
{
    (void)context;
    front_window = window;
    return 0;
}

int ImmReleaseContext(intptr_t window, intptr_t context)
{
    (void)context;
    front_window = window;
    return 1;
}

int ImmGetCompositionStringW(intptr_t context, int index, void *buffer, int length)
{
    (void)context; (void)index; (void)buffer; (void)length;
    return 0;
}

int ImmSetCandidateWindow(intptr_t context, const void *form)
{
    (void)context; (void)form;
    return 0;
}

int ImmNotifyIME(intptr_t context, int action, int index, int value)
{
    (void)context; (void)action; (void)index; (void)value;
    return 0;
}

intptr_t GetForegroundWindow(void)
{
    return front_window;
}

typedef struct
{
    int32_t left, top, right, bottom;
} Rectangle;

int AdjustWindowRectExForDpi(Rectangle *rectangle, uint32_t style, int menu, uint32_t extended_style, uint32_t dpi)
{
    (void)rectangle; (void)style; (void)menu; (void)extended_style; (void)dpi;
    return 1;
}

typedef struct
{
    uint16_t buttons;
    uint8_t left_trigger;
    uint8_t right_trigger;
    int16_t left_x, left_y, right_x, right_y;
} Gamepad;

typedef struct
{
    uint32_t packet_number;
    Gamepad gamepad;
} PadState;

static const struct
{
    const char *name;
    uint16_t bit;
} button_names[] = {
    { "Up", 0x0001 }, { "Down", 0x0002 }, { "Left", 0x0004 }, { "Right", 0x0008 },
    { "Start", 0x0010 }, { "Back", 0x0020 }, { "LeftStick", 0x0040 }, { "RightStick", 0x0080 },
    { "LeftShoulder", 0x0100 }, { "RightShoulder", 0x0200 },
    { "A", 0x1000 }, { "B", 0x2000 }, { "X", 0x4000 }, { "Y", 0x8000 },
};

static long clamp(long value, long low, long high)
{
    return value < low ? low : value > high ? high : value;
}

static uint16_t parse_button(const char *word)
{
    char *end;
    long bits = strtol(word, &end, 0);
    if (*end == '\0')
        return (uint16_t)bits;
    for (size_t index = 0; index < sizeof button_names / sizeof button_names[0]; index++)
    {
        if (strcasecmp(word, button_names[index].name) == 0)
            return button_names[index].bit;
    }
    return 0;
}

static long parse_number(long low, long high)
{
    const char *word = strtok(NULL, " \t\r\n");
    return word ? clamp(strtol(word, NULL, 0), low, high) : 0;
}

uint32_t XInputGetState(uint32_t player, PadState *state)
{
    static Gamepad previous;
    static uint32_t packet_number;
    const char *path = getenv("PRIVORA_CONTROLLER_FILE");
    if (player != 0 || path == NULL || *path == '\0')
        return ERROR_DEVICE_NOT_CONNECTED;
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return ERROR_DEVICE_NOT_CONNECTED;

    Gamepad pad = { 0 };
    char line[512];
    while (fgets(line, sizeof line, file))
    {
        char *comment = strchr(line, '#');
        if (comment)
            *comment = '\0';
        const char *key = strtok(line, " \t\r\n");
        if (key == NULL)
            continue;
        if (strcasecmp(key, "buttons") == 0)
        {
            for (const char *word; (word = strtok(NULL, " \t\r\n")) != NULL;)
                pad.buttons |= parse_button(word);
        }
        else if (strcasecmp(key, "lt") == 0)
            pad.left_trigger = (uint8_t)parse_number(0, 255);
        else if (strcasecmp(key, "rt") == 0)
            pad.right_trigger = (uint8_t)parse_number(0, 255);
        else if (strcasecmp(key, "lx") == 0)
            pad.left_x = (int16_t)parse_number(-32768, 32767);
        else if (strcasecmp(key, "ly") == 0)
            pad.left_y = (int16_t)parse_number(-32768, 32767);
        else if (strcasecmp(key, "rx") == 0)
            pad.right_x = (int16_t)parse_number(-32768, 32767);
        else if (strcasecmp(key, "ry") == 0)
            pad.right_y = (int16_t)parse_number(-32768, 32767);
    }
    fclose(file);

    /* As in XInput, the packet number changes only when the state does. */
    if (memcmp(&pad, &previous, sizeof pad) != 0)
        packet_number++;
    previous = pad;
    state->packet_number = packet_number;
    state->gamepad = pad;
    return ERROR_SUCCESS;
}
