/* Stand-in for the Windows user32.dll calls that the camera panel makes, built into libuser32.so so
 * that Mono finds it for DllImport("user32.dll"). A cursor handle is a number for each cursor file
 * that could be read; the real cursor shape and pointer position belong to the window system. */
#include <stdio.h>
#include <stdint.h>

static intptr_t current_cursor;
static int cursors_loaded;

intptr_t LoadCursorFromFile(const char *filename)
{
	FILE *f = fopen(filename, "rb");
	unsigned char header[4];
	int ok;
	if (!f)
		return 0;
	/* a cursor file begins with a reserved 0 and the type 2 */
	ok = fread(header, 1, 4, f) == 4 && header[0] == 0 && header[1] == 0 && header[2] == 2 && header[3] == 0;
	fclose(f);
	return ok ? ++cursors_loaded : 0;
}

intptr_t SetCursor(intptr_t cursor)
{
	intptr_t previous = current_cursor;
	current_cursor = cursor;
	return previous;
}

int SetCursorPos(int x, int y)
{
	return 1;
}
