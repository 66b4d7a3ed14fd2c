/*
 * user32.c: a stand-in for the parts of Windows' user32.dll that ClickNavigator calls, for Mono on
 * Linux and X11. It is built as libuser32.so and reached through the dllmap in
 * ClickNavigator.exe.config beside the exe.
 *
 * The mouse of this stand-in is a device file. When USER32_INPUT names a file or a FIFO, the hook
 * that SetWindowsHookEx installs is fed from its lines "move X Y", "ldown X Y", "lup X Y",
 * "rdown X Y", "rup X Y" and "wait MS". Every event that goes through the hook, and every event
 * that mouse_event injects, is logged to the file that USER32_LOG names, else to stderr.
 * Windows and window classes are the X11 windows and their WM_CLASS on $DISPLAY. X11 cannot tell
 * which cursor shape another program shows, so GetCursorInfo gives no cursor handle.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint32_t size, flags; void *cursor; POINT pt; } CURSORINFO;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t message, MSLLHOOKSTRUCT *state);

#define LLMHF_INJECTED 1

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HOOKPROC hookProc;
static intptr_t hookHandle;
static int deviceWanted, deviceRunning;
static POINT cursor;
static FILE *logFile;
static Display *display;

static const struct { const char *name; uint32_t message, flag; } events[] = {
	{ "move", 0x200, 0x1 }, { "ldown", 0x201, 0x2 }, { "lup", 0x202, 0x4 },
	{ "rdown", 0x204, 0x8 }, { "rup", 0x205, 0x10 }, { "wheel", 0x20a, 0x800 },
};

static void logLine(const char *format, ...)
{
	va_list args;
	pthread_mutex_lock(&lock);
	if(!logFile) {
		const char *path = getenv("USER32_LOG");
		logFile = path && *path ? fopen(path, "a") : NULL;
		if(!logFile)
			logFile = stderr;
	}
	pthread_mutex_unlock(&lock);
	va_start(args, format);
	flockfile(logFile);
	vfprintf(logFile, format, args);
	fputc('\n', logFile);
	fflush(logFile);
	funlockfile(logFile);
	va_end(args);
}

/* Sets the cursor point and passes one event through the hook; nonzero when it was cancelled. */
static intptr_t hook(uint32_t message, POINT pt, int32_t data, uint32_t flags)
{
	MSLLHOOKSTRUCT state = { pt, (uint32_t)data << 16, flags, 0, 0 };
	HOOKPROC proc;
	pthread_mutex_lock(&lock);
	cursor = pt;
	proc = hookProc;
	pthread_mutex_unlock(&lock);
	return proc ? proc(0, message, &state) : 0;
}

static int deviceLine(const char *line)
{
	char verb[16];
	POINT pt = { 0, 0 };
	size_t i;
	int wanted;
	if(sscanf(line, "%15s %d %d", verb, &pt.x, &pt.y) < 2)
		return 1;
	if(strcmp(verb, "wait") == 0) {
		/* Mono's signals to this thread cut a sleep short: sleep out the rest */
		struct timespec delay = { pt.x / 1000, pt.x % 1000 * 1000000L };
		while(nanosleep(&delay, &delay) != 0 && errno == EINTR)
			;
		return 1;
	}
	for(i = 0; i < sizeof events / sizeof events[0]; i++)
		if(strcmp(verb, events[i].name) == 0) {
			intptr_t cancelled = hook(events[i].message, pt, 0, 0);
			logLine("hook %s %d %d %s", verb, pt.x, pt.y, cancelled ? "cancelled" : "passed");
		}
	pthread_mutex_lock(&lock);
	wanted = deviceWanted;
	pthread_mutex_unlock(&lock);
	return wanted;
}

/* Reads the device file. A FIFO is opened for writing too, so that it stays open from one writer
   to the next and nothing a writer sends is lost between them. */
static void *device(void *path)
{
	char line[128];
	struct stat st;
	FILE *file = fopen(path, stat(path, &st) == 0 && S_ISFIFO(st.st_mode) ? "r+" : "r");
	int again = file != NULL;
	while(again && fgets(line, sizeof line, file))
		again = deviceLine(line);
	if(file)
		fclose(file);
	pthread_mutex_lock(&lock);
	deviceRunning = 0;
	pthread_mutex_unlock(&lock);
	return NULL;
}

intptr_t SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread)
{
	const char *path = getenv("USER32_INPUT");
	pthread_t reader;
	intptr_t handle;
	(void)id; (void)module; (void)thread;
	pthread_mutex_lock(&lock);
	hookProc = proc;
	handle = ++hookHandle;
	deviceWanted = 1;
	if(path && *path && !deviceRunning && pthread_create(&reader, NULL, device, (void *)path) == 0) {
		pthread_detach(reader);
		deviceRunning = 1;
	}
	pthread_mutex_unlock(&lock);
	return handle;
}

intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t message, MSLLHOOKSTRUCT *state)
{
	(void)hook; (void)code; (void)message; (void)state;
	return 0;
}

int UnhookWindowsHookEx(intptr_t handle)
{
	pthread_mutex_lock(&lock);
	if(handle == hookHandle) {
		hookProc = NULL;
		deviceWanted = 0;
	}
	pthread_mutex_unlock(&lock);
	return 1;
}

/* As Windows does, each injected event goes through the hook first, flagged as injected. The
   events happen at the cursor point: ClickNavigator never passes MOVE, so dx and dy are unused. */
void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
	size_t i;
	POINT pt;
	(void)dx; (void)dy; (void)extra;
	for(i = 1; i < sizeof events / sizeof events[0]; i++)
		if(flags & events[i].flag) {
			pthread_mutex_lock(&lock);
			pt = cursor;
			pthread_mutex_unlock(&lock);
			if(hook(events[i].message, pt, data, LLMHF_INJECTED))
				continue;
			if(events[i].flag == 0x800)
				logLine("inject %s %d %d %d", events[i].name, pt.x, pt.y, data);
			else
				logLine("inject %s %d %d", events[i].name, pt.x, pt.y);
		}
}

int GetCursorInfo(CURSORINFO *info)
{
	pthread_mutex_lock(&lock);
	info->flags = 1;
	info->cursor = NULL;
	info->pt = cursor;
	pthread_mutex_unlock(&lock);
	return 1;
}

static Display *x11(void)
{
	if(!display)
		display = XOpenDisplay(NULL);
	return display;
}

/* The deepest mapped window under the point, from the root down. */
uintptr_t WindowFromPoint(POINT pt)
{
	Display *d = x11();
	Window root, window, child;
	int x, y;
	if(!d)
		return 0;
	root = window = DefaultRootWindow(d);
	while(XTranslateCoordinates(d, root, window, pt.x, pt.y, &x, &y, &child) && child != None)
		window = child;
	return window;
}

/* The class part of WM_CLASS of the window or of its nearest ancestor that has one, as UTF-16. */
int GetClassNameW(uintptr_t hwnd, uint16_t *buffer, int max)
{
	Display *d = x11();
	Window window = hwnd, root, parent, *children;
	unsigned int count;
	XClassHint hint;
	int n = 0;
	while(d && window && max > 0) {
		if(XGetClassHint(d, window, &hint)) {
			for(n = 0; hint.res_class && hint.res_class[n] && n < max - 1; n++)
				buffer[n] = (unsigned char)hint.res_class[n];
			buffer[n] = 0;
			XFree(hint.res_name);
			XFree(hint.res_class);
			break;
		}
		if(!XQueryTree(d, window, &root, &parent, &children, &count))
			break;
		if(children)
			XFree(children);
		window = window == root ? 0 : parent;
	}
	return n;
}
