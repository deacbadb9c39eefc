/* Stand-in for the few user32.dll functions the launcher calls, for Linux under Mono, which has no
 * user32.dll. Built as libuser32.so beside the exe. Windows' own user32.dll is used on Windows. */
#include <stdint.h>
#include <string.h>

#define MAX_MESSAGES 64

static uint16_t names[MAX_MESSAGES][128];
static int count;

/* Same name, same id, as Windows does: ids start at 0xC000. Returns 0 when the table is full. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    int len = 0;
    while (name[len] && len < 127) len++;
    for (int i = 0; i < count; i++)
        if (memcmp(names[i], name, len * 2) == 0 && names[i][len] == 0) return 0xC000 + i;
    if (count == MAX_MESSAGES) return 0;
    memcpy(names[count], name, len * 2);
    names[count][len] = 0;
    return 0xC000 + count++;
}

/* Mono's windows take care of capture and dragging themselves; nothing to release or send here. */
int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
