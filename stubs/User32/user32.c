/* Stand-in for Windows' user32.dll, the mouse and keyboard device: the cursor position and key states that a
   host or test sets (SetCursorPos, StandInSetKeyState) are what GetCursorPos and GetAsyncKeyState report. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

static POINT cursor;
static int keys[256];

int GetCursorPos(POINT *point)
{
    *point = cursor;
    return 1;
}

int SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
    return 1;
}

/* The high bit is set while the key is down. */
int16_t GetAsyncKeyState(int virtualKey)
{
    return virtualKey >= 0 && virtualKey < 256 && keys[virtualKey] ? (int16_t)0x8000 : 0;
}

void StandInSetKeyState(int virtualKey, int down)
{
    if (virtualKey >= 0 && virtualKey < 256)
        keys[virtualKey] = down != 0;
}
