/*
 * Stand-in for the Windows API (user32.dll) under Mono on Linux, built into libuser32.so beside
 * the executables (and installed by stubs/service/setup.sh for the updated library's copies). It exports the one SendMessage that LibraryStatusText and LibrarySearchInput
 * call: EM_GETSCROLLPOS (1245) fills the point with the control's horizontal offset, which is 0
 * here; EM_SETSCROLLPOS (1246) and EM_SETCUEBANNER (5377) are accepted.
 */
#include <stdint.h>

typedef struct { int32_t x, y; } point;

intptr_t SendMessage(void *handle, int32_t message, intptr_t parameter, void *data) {
	(void)handle; (void)parameter;
	if (message == 1245 && data) { ((point *)data)->x = 0; ((point *)data)->y = 0; return 1; }
	return message == 1246 || message == 5377;
}
