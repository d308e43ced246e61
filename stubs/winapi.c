/*
 * Stand-in for the Windows DLLs that SAGM calls (user32.dll, gdi32.dll, winmm.dll), for running
 * under Mono on X11. SAGM.exe.config maps the three DLL names to the library built from this file.
 * Only the functions the program declares are here:
 * - GetKeyboardState reads the keys that VK names from the X server;
 * - ChangeDisplaySettings has no display mode to switch and answers success;
 * - the gdi32 text calls draw through libgdiplus, since under Mono Graphics.GetHdc() hands out the
 *   GpGraphics and Font.ToHfont() the GpFont;
 * - PlaySound has no audio device: it reports on standard error what it was asked to play.
 */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

typedef struct { float X, Y, Width, Height; } RectF;
extern int GdipCreateSolidFill(uint32_t argb, void **brush);
extern int GdipDeleteBrush(void *brush);
extern int GdipDrawString(void *graphics, const uint16_t *text, int length, void *font,
	const RectF *layout, void *format, void *brush);

/* user32.dll */

static const struct { int vk; KeySym sym; } keys[] = {
	{ 0x0D, XK_Return }, { 0x12, XK_Alt_L }, { 0x12, XK_Alt_R },
	{ 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down },
	{ 0x41, XK_a }, { 0x53, XK_s }, { 0x58, XK_x }, { 0x5A, XK_z },
};

int GetKeyboardState(unsigned char *state)
{
	static Display *display;
	char map[32];
	size_t i;
	memset(state, 0, 256);
	if (!display && !(display = XOpenDisplay(NULL)))
		return 0;
	XQueryKeymap(display, map);
	for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
	{
		KeyCode code = XKeysymToKeycode(display, keys[i].sym);
		if (code && (map[code / 8] & (1 << (code % 8))))
			state[keys[i].vk] = 0x80;
	}
	return 1;
}

int ChangeDisplaySettings(void *devMode, int flags)
{
	return 0; /* DISP_CHANGE.Successful */
}

/* gdi32.dll */

static int textColor, bkColor, bkMode = 2;
static void *selected;

int SetTextColor(void *hdc, int color) { int old = textColor; textColor = color; return old; }
int SetBkColor(void *hdc, int color) { int old = bkColor; bkColor = color; return old; }
int SetBkMode(void *hdc, int mode) { int old = bkMode; bkMode = mode; return old; }
void *SelectObject(void *hdc, void *object) { void *old = selected; selected = object; return old; }
int DeleteObject(void *object) { return 1; }

int TextOut(void *hdc, int x, int y, const char *utf8, int count)
{
	uint16_t *text = malloc((strlen(utf8) + 1) * sizeof(uint16_t));
	const unsigned char *s = (const unsigned char *)utf8;
	int length = 0, ok;
	uint32_t argb = 0xFF000000u | ((textColor & 0xFF) << 16) | (textColor & 0xFF00) | ((textColor >> 16) & 0xFF);
	RectF layout = { (float)x, (float)y, 0, 0 };
	void *brush = NULL;
	while (*s)
	{
		uint32_t c = *s++;
		if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
		else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
		else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *s++ & 0x3F; }
		if (c >= 0x10000)
		{
			c -= 0x10000;
			text[length++] = 0xD800 | (c >> 10);
			c = 0xDC00 | (c & 0x3FF);
		}
		text[length++] = (uint16_t)c;
	}
	ok = GdipCreateSolidFill(argb, &brush) == 0
		&& GdipDrawString(hdc, text, length, selected, &layout, NULL, brush) == 0;
	if (brush)
		GdipDeleteBrush(brush);
	free(text);
	return ok;
}

/* winmm.dll */

#define SND_LOOP 0x0008
#define SND_PURGE 0x0040

int PlaySound(const char *name, void *module, int flags)
{
	FILE *file;
	if ((flags & SND_PURGE) || !name)
	{
		fprintf(stderr, "PlaySound: stop\n");
		return 1;
	}
	fprintf(stderr, "PlaySound: play %s%s\n", name, (flags & SND_LOOP) ? " (loop)" : "");
	if (!(file = fopen(name, "rb")))
		return 0;
	fclose(file);
	return 1;
}
