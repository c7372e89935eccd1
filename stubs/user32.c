/* Stand-in for the Windows user32.dll window calls: there is no desktop here, so the
   enumeration finds no windows. */
#include <stdint.h>

int EnumWindows(int (*callback)(void *window, intptr_t context), intptr_t context) {
	return 1;
}
