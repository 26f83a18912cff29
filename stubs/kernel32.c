/* Stand-in for the three kernel32 console functions that InstallDriver.DisableQuickEdit calls
 * (GetStdHandle, GetConsoleMode, SetConsoleMode), so that the program starts off Windows.
 * Linux has no Windows console: a handle is the file descriptor of the standard stream, and a
 * terminal keeps the mode it was last given. Loaded into Mono with LD_PRELOAD (see start.sh). */
#include <stdint.h>
#include <unistd.h>

static uint32_t console_mode = 0x0040; /* quick edit on */

intptr_t GetStdHandle(int32_t std_handle)
{
    return -10 - std_handle; /* STD_INPUT_HANDLE -10, OUTPUT -11, ERROR -12: fds 0, 1, 2 */
}

int32_t GetConsoleMode(intptr_t handle, uint32_t *mode)
{
    if (!isatty((int)handle))
        return 0;
    *mode = console_mode;
    return 1;
}

int32_t SetConsoleMode(intptr_t handle, uint32_t mode)
{
    if (!isatty((int)handle))
        return 0;
    console_mode = mode;
    return 1;
}
