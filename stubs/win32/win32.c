/*
 * Replacement for the few user32/gdi32 calls that DskCapSk makes through P/Invoke, for Mono
 * on X11 where there is no Win32. It works against the X server with Xlib (and XTest for the
 * mouse); the DC that BitBlt draws into is libgdiplus's, as Mono's Graphics.GetHdc() hands it
 * out. A window handle is an X window ID and the desktop window's DC is the root window.
 * Only the functions the program declares are here, with its signatures.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct {
	int length, flags, showCmd;
	POINT ptMinPosition, ptMaxPosition;
	RECT rcNormalPosition;
} WINDOWPLACEMENT;

/* libgdiplus */
int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0,
	void **bitmap);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipGetCompositingMode(void *graphics, int *mode);
int GdipSetCompositingMode(void *graphics, int mode);
int GdipDisposeImage(void *image);

#define PixelFormat32bppARGB 0x0026200A
#define CompositingModeSourceCopy 1
#define R2_COPYPEN 13
#define R2_XORPEN 7
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010

static Display *display;
static int rop2 = R2_COPYPEN;
static int x_error;

static Display *get_display(void)
{
	if (!display)
		display = XOpenDisplay(NULL);
	return display;
}

/* Xlib's default handler ends the process on an error about a window that is gone. */
static int trap_error(Display *d, XErrorEvent *e)
{
	x_error = e->error_code;
	return 0;
}

static void trap_begin(void)
{
	XSync(get_display(), False);
	x_error = 0;
	XSetErrorHandler(trap_error);
}

static int trap_end(void)
{
	XSync(display, False);
	XSetErrorHandler(NULL);
	return x_error == 0;
}

static int channel(unsigned long pixel, unsigned long mask)
{
	if (!mask)
		return 0;
	while (!(mask & 1)) {
		mask >>= 1;
		pixel >>= 1;
	}
	return (int)((pixel & mask) * 255 / mask);
}

void *GetDesktopWindow(void)
{
	return (void *)DefaultRootWindow(get_display());
}

void *GetWindowDC(void *hwnd)
{
	return hwnd;
}

/* The desktop window's DC is the root window itself: there is nothing to free. */
int ReleaseDC(void *hwnd, void *hdc)
{
	return 1;
}

/* Copies the screen area at (xs, ys) of the window hsrc into the libgdiplus graphics hdest. */
unsigned long BitBlt(void *hdest, int x, int y, int w, int h, void *hsrc, int xs, int ys,
	int rop)
{
	Display *d = get_display();
	Window src = (Window)hsrc;
	XWindowAttributes attr;
	XImage *image = NULL;
	uint32_t *pixels;
	void *bitmap = NULL, *hdc;
	int mode, i, j;

	trap_begin();
	if (XGetWindowAttributes(d, src, &attr)) {
		if (xs < 0) { x -= xs; w += xs; xs = 0; }
		if (ys < 0) { y -= ys; h += ys; ys = 0; }
		if (xs + w > attr.width) w = attr.width - xs;
		if (ys + h > attr.height) h = attr.height - ys;
		if (w > 0 && h > 0)
			image = XGetImage(d, src, xs, ys, w, h, AllPlanes, ZPixmap);
	}
	if (!trap_end() || !image)
		return 0;

	pixels = malloc((size_t)w * h * 4);
	for (j = 0; j < h; j++)
		for (i = 0; i < w; i++) {
			unsigned long p = XGetPixel(image, i, j);
			pixels[j * w + i] = 0xFF000000u | channel(p, image->red_mask) << 16
				| channel(p, image->green_mask) << 8 | channel(p, image->blue_mask);
		}
	XDestroyImage(image);

	/* The graphics is busy while its DC is out: release it to draw, then take it again. */
	GdipReleaseDC(hdest, hdest);
	GdipCreateBitmapFromScan0(w, h, w * 4, PixelFormat32bppARGB, pixels, &bitmap);
	GdipGetCompositingMode(hdest, &mode);
	GdipSetCompositingMode(hdest, CompositingModeSourceCopy);
	GdipDrawImageRectI(hdest, bitmap, x, y, w, h);
	GdipSetCompositingMode(hdest, mode);
	GdipDisposeImage(bitmap);
	GdipGetDC(hdest, &hdc);
	free(pixels);
	return 1;
}

int SetROP2(void *hdc, int mode)
{
	int previous = rop2;
	rop2 = mode;
	return previous;
}

/*
 * With R2_XORPEN the area is inverted over all windows, so drawing it twice restores it.
 * As in Win32, a right or bottom edge before the left or top one draws the same rectangle.
 */
int Rectangle(void *hdc, int left, int top, int right, int bottom)
{
	Display *d = get_display();
	XGCValues values;
	GC gc;
	int swap;

	if (right < left) { swap = left; left = right; right = swap; }
	if (bottom < top) { swap = top; top = bottom; bottom = swap; }

	values.function = rop2 == R2_XORPEN ? GXxor : GXcopy;
	values.foreground = WhitePixel(d, DefaultScreen(d)) | BlackPixel(d, DefaultScreen(d));
	values.subwindow_mode = IncludeInferiors;
	gc = XCreateGC(d, (Window)hdc, GCFunction | GCForeground | GCSubwindowMode, &values);
	XFillRectangle(d, (Window)hdc, gc, left, top, right - left, bottom - top);
	XFreeGC(d, gc);
	XFlush(d);
	return 1;
}

/* The deepest mapped window under the point; the root window over bare desktop. */
int WindowFromPoint(POINT point)
{
	Display *d = get_display();
	Window root = DefaultRootWindow(d), window = root, child;
	int x, y;

	trap_begin();
	while (XTranslateCoordinates(d, root, window, point.x, point.y, &x, &y, &child)
		&& child != None)
		window = child;
	trap_end();
	return (int)window;
}

int GetWindowRect(int hwnd, RECT *rect)
{
	Display *d = get_display();
	XWindowAttributes attr;
	Window child;
	int ok;

	trap_begin();
	ok = XGetWindowAttributes(d, (Window)hwnd, &attr)
		&& XTranslateCoordinates(d, (Window)hwnd, attr.root, 0, 0, &rect->left, &rect->top,
			&child);
	if (!trap_end() || !ok)
		return 0;
	rect->right = rect->left + attr.width;
	rect->bottom = rect->top + attr.height;
	return 1;
}

/* The normal position is that of the top-level window that holds hwnd. */
int GetWindowPlacement(int hwnd, WINDOWPLACEMENT *placement)
{
	Display *d = get_display();
	Window window = (Window)hwnd, root, parent, *children;
	unsigned int count;
	XWindowAttributes attr;
	int ok = 1;

	trap_begin();
	while (ok && (ok = XQueryTree(d, window, &root, &parent, &children, &count))) {
		if (children)
			XFree(children);
		if (parent == root)
			break;
		window = parent;
	}
	ok = ok && XGetWindowAttributes(d, window, &attr);
	if (!trap_end() || !ok)
		return 0;
	placement->rcNormalPosition.left = attr.x;
	placement->rcNormalPosition.top = attr.y;
	placement->rcNormalPosition.right = attr.x + attr.width;
	placement->rcNormalPosition.bottom = attr.y + attr.height;
	return 1;
}

/*
 * Windows needs the right button held for the capture to take clicks outside the program's
 * windows; under X the pointer grab that Capture = true takes already does that, and Mono
 * would count a held right button into the MouseDown of the drag. So a press is sent only
 * while nothing grabs the pointer, and a release only after a press that was sent.
 */
void mouse_event(int flags, int dx, int dy, int data, int extra)
{
	static int pressed;
	Display *d = get_display();
	Window root = DefaultRootWindow(d);

	if ((flags & MOUSEEVENTF_RIGHTDOWN) && !pressed && XGrabPointer(d, root, False, 0,
		GrabModeAsync, GrabModeAsync, None, None, CurrentTime) == GrabSuccess) {
		XUngrabPointer(d, CurrentTime);
		XTestFakeButtonEvent(d, 3, True, CurrentTime);
		pressed = 1;
	}
	if ((flags & MOUSEEVENTF_RIGHTUP) && pressed) {
		XTestFakeButtonEvent(d, 3, False, CurrentTime);
		pressed = 0;
	}
	XFlush(d);
}

int GetMessageExtraInfo(void)
{
	return 0;
}
