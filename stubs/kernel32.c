/* Stand-in for the three kernel32 console functions that InstallDriver.DisableQuickEdit calls
 * (GetStdHandle, GetConsoleMode, SetConsoleMode), so that the program starts off Windows.
 * Linux has no Windows console: a handle is the file descriptor of the standard stream, and a
 * terminal keeps the mode it was last given. Loaded into Mono with LD_PRELOAD (see start.sh). */
#include <stdint.h>
#include <unistd.h>

static uint32_t console_mode[3] = { 0x0040, 0, 0 }; /* input starts with quick edit on */

intptr_t GetStdHandle(int32_t std_handle)
{
    /* STD_INPUT_HANDLE -10, STD_OUTPUT_HANDLE -11, STD_ERROR_HANDLE -12 */
    return (std_handle <= -10 && std_handle >= -12) ? -10 - std_handle : -1;
}

int32_t GetConsoleMode(intptr_t handle, uint32_t *mode)
{
    if (handle < 0 || handle > 2 || !isatty((int)handle))
        return 0;
    *mode = console_mode[handle];
    return 1;
}

int32_t SetConsoleMode(intptr_t handle, uint32_t mode)
{
    if (handle < 0 || handle > 2 || !isatty((int)handle))
        return 0;
    console_mode[handle] = mode;
    return 1;
}
