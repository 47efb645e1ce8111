/* Stand-in for the Windows user32 library on X11: FindWindow searches the X window tree
 * for a window of that name (a Windows Forms title is its X window's name);
 * GetWindowLong / SetWindowLong keep the value set for each window and index. */
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

static Window find_named(Display *display, Window window, const char *name)
{
	Window root, parent, *children = NULL, found = 0;
	unsigned int count, i;
	char *windowName = NULL;

	if (XFetchName(display, window, &windowName) && windowName != NULL)
	{
		int same = strcmp(windowName, name) == 0;
		XFree(windowName);
		if (same)
			return window;
	}
	if (!XQueryTree(display, window, &root, &parent, &children, &count))
		return 0;
	for (i = 0; i < count && found == 0; i++)
		found = find_named(display, children[i], name);
	if (children != NULL)
		XFree(children);
	return found;
}

int FindWindow(const char *className, const char *windowName)
{
	Display *display;
	Window found;

	if (windowName == NULL || (display = XOpenDisplay(NULL)) == NULL)
		return 0;
	found = find_named(display, DefaultRootWindow(display), windowName);
	XCloseDisplay(display);
	return (int)found;
}

struct window_long { void *window; int index; int value; struct window_long *next; };
static struct window_long *window_longs = NULL;

static struct window_long *lookup(void *window, int index, int create)
{
	struct window_long *entry;
	for (entry = window_longs; entry != NULL; entry = entry->next)
		if (entry->window == window && entry->index == index)
			return entry;
	if (!create)
		return NULL;
	entry = calloc(1, sizeof(*entry));
	entry->window = window;
	entry->index = index;
	entry->next = window_longs;
	window_longs = entry;
	return entry;
}

int GetWindowLong(void *window, int index)
{
	struct window_long *entry = lookup(window, index, 0);
	return entry != NULL ? entry->value : 0;
}

int SetWindowLong(void *window, int index, int value)
{
	struct window_long *entry = lookup(window, index, 1);
	int previous = entry->value;
	entry->value = value;
	return previous;
}
