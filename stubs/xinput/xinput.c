/* Stand-in for the XInput calls that the shell makes (VPlusNative), built as libxinput1_4.so beside
 * CyneRen.exe on machines that aren't Windows, where there is no game pad. The pads are read from the
 * file that XINPUT_STUB_PADS names, anew on each call: one line a connected pad, holding its index
 * (0 to 3), its XINPUT_GAMEPAD button bits, its battery type and its battery level. A pad that the
 * file doesn't list, or no file, is not connected. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t packet_number;
    uint16_t buttons;
    uint8_t left_trigger, right_trigger;
    int16_t thumb_lx, thumb_ly, thumb_rx, thumb_ry;
} XINPUT_STATE;
typedef struct { uint8_t battery_type, battery_level; } XINPUT_BATTERY_INFORMATION;

enum { ERROR_SUCCESS = 0, ERROR_DEVICE_NOT_CONNECTED = 1167 };

/* The pad's line of the file as its buttons, battery type and level; 0 when it isn't listed. */
static int find_pad(int index, unsigned *buttons, unsigned *type, unsigned *level)
{
    const char *path = getenv("XINPUT_STUB_PADS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[128];
    int pad, found = 0;
    while (f && !found && fgets(line, sizeof line, f))
        found = sscanf(line, "%d %u %u %u", &pad, buttons, type, level) == 4 && pad == index;
    if (f) fclose(f);
    return found;
}

uint32_t XInputGetState(uint32_t index, XINPUT_STATE *state)
{
    unsigned buttons, type, level;
    if (!find_pad((int)index, &buttons, &type, &level)) return ERROR_DEVICE_NOT_CONNECTED;
    memset(state, 0, sizeof *state);
    state->buttons = (uint16_t)buttons;
    return ERROR_SUCCESS;
}

uint32_t XInputGetBatteryInformation(uint32_t index, uint8_t dev_type, XINPUT_BATTERY_INFORMATION *info)
{
    unsigned buttons, type, level;
    if (!find_pad((int)index, &buttons, &type, &level)) return ERROR_DEVICE_NOT_CONNECTED;
    info->battery_type = (uint8_t)type;
    info->battery_level = (uint8_t)level;
    return ERROR_SUCCESS;
}
