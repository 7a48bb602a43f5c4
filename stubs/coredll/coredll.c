/*
 * coredll stand-in: the Windows CE coredll.dll functions that lastfmcore's CWin32 declares,
 * for running the programs under Mono on Linux. Mono resolves [DllImport("coredll.dll")]
 * to libcoredll.so in the install folder.
 *
 * Built with:
 *   gcc -shared -fPIC -O2 -o libcoredll.so coredll.c -lX11 -ldl -lpthread
 *
 * - Named mutexes shared across processes: within a process a table of mutex objects tracks
 *   the owning thread and its recursion count; across processes a flock() on a file per name
 *   under /tmp is held while a thread of this process owns the mutex.
 * - Thread message queues keyed by managed thread id; GetMessage pumps Windows Forms
 *   (Application.DoEvents through Mono's embedding API) while it waits.
 * - WaitForSingleObject on those mutexes.
 * - FindWindow/ShowWindow/SetForegroundWindow on the X display.
 * - The platform type from the environment variable COREDLL_PLATFORM ("PocketPC" when unset).
 * - Free disk space, and plain answers for LoadIcon/GetModuleHandle/Shell_NotifyIcon.
 *
 * Strings arrive as UTF-8; BOOL is int. For imports with SetLastError, Mono takes errno after
 * the call as the last Win32 error, so failures set errno to a Win32 error code.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_OWNER 288

#define WM_QUIT 0x0012
#define SPI_GETPLATFORMTYPE 257

#define SW_HIDE 0
#define SW_SHOWMINIMIZED 2
#define SW_MINIMIZE 6
#define SW_SHOWMINNOACTIVE 7
#define SW_FORCEMINIMIZE 11

/* Mutex handles are MUTEX_HANDLE_BASE + index into the handle table, so no small number or
 * null passes for one. */
#define MUTEX_HANDLE_BASE 0x40000000u
#define MUTEX_FILE_PREFIX "/tmp/coredll-mutex-"

/* ---------------------------------------------------------------- time */

static uint64_t now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint64_t)ts.tv_sec * 1000 + (uint64_t)ts.tv_nsec / 1000000;
}

static struct timespec monotonic_deadline(uint64_t deadline_ms)
{
	struct timespec ts;
	ts.tv_sec = deadline_ms / 1000;
	ts.tv_nsec = (long)(deadline_ms % 1000) * 1000000;
	return ts;
}

static void sleep_ms(unsigned ms)
{
	struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000 };
	nanosleep(&ts, NULL);
}

/* A condition variable whose timed waits use the monotonic clock. */
static void init_monotonic_cond(pthread_cond_t *cond)
{
	pthread_condattr_t attr;
	pthread_condattr_init(&attr);
	pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
	pthread_cond_init(cond, &attr);
	pthread_condattr_destroy(&attr);
}

static pid_t current_thread_id(void)
{
	return (pid_t)syscall(SYS_gettid);
}

/* ---------------------------------------------------------------- named mutexes */

struct mutex_object {
	char *name;          /* NULL for an unnamed mutex */
	int lock_fd;         /* the file locked with flock() across processes; -1 when unnamed */
	pid_t owner;         /* kernel thread id of the owning thread; 0 when not owned here */
	unsigned count;      /* how often the owner has acquired it */
	int taking;          /* a thread of this process is waiting for the file lock */
	struct mutex_object *next;
};

static pthread_mutex_t mutex_table_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t mutex_changed;
static pthread_once_t mutex_once = PTHREAD_ONCE_INIT;
static struct mutex_object *mutex_objects;   /* kept for the life of the process */
static struct mutex_object **mutex_handles;  /* handle table; NULL marks a free slot */
static size_t mutex_handle_count;

static void init_mutexes(void)
{
	init_monotonic_cond(&mutex_changed);
}

/* The lock file for a mutex name: bytes other than letters, digits, '.', '-', '_' are written
 * as %XX, so different names never share a file. */
static char *lock_file_path(const char *name)
{
	static const char hex[] = "0123456789ABCDEF";
	size_t prefix = strlen(MUTEX_FILE_PREFIX);
	char *path = malloc(prefix + 3 * strlen(name) + 1);
	char *p;
	if (!path)
		return NULL;
	strcpy(path, MUTEX_FILE_PREFIX);
	p = path + prefix;
	for (const unsigned char *c = (const unsigned char *)name; *c; c++) {
		if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') ||
		    *c == '.' || *c == '-' || *c == '_') {
			*p++ = (char)*c;
		} else {
			*p++ = '%';
			*p++ = hex[*c >> 4];
			*p++ = hex[*c & 15];
		}
	}
	*p = '\0';
	return path;
}

/* Finds or creates the object for a name. Called with mutex_table_lock held. */
static struct mutex_object *mutex_object_for(const char *name)
{
	struct mutex_object *m;
	if (name && *name) {
		for (m = mutex_objects; m; m = m->next)
			if (m->name && strcmp(m->name, name) == 0)
				return m;
	}
	m = calloc(1, sizeof *m);
	if (!m)
		return NULL;
	m->lock_fd = -1;
	if (name && *name) {
		char *path = lock_file_path(name);
		m->name = strdup(name);
		if (path) {
			m->lock_fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
			if (m->lock_fd < 0)
				m->lock_fd = open(path, O_RDONLY | O_CLOEXEC);
			if (m->lock_fd >= 0)
				fchmod(m->lock_fd, 0666); /* other users' processes may lock it too */
		}
		if (!m->name || m->lock_fd < 0) {
			if (m->lock_fd >= 0)
				close(m->lock_fd);
			free(m->name);
			free(path);
			free(m);
			return NULL;
		}
		free(path);
	}
	m->next = mutex_objects;
	mutex_objects = m;
	return m;
}

/* Called with mutex_table_lock held; NULL when the value is no open mutex handle. */
static struct mutex_object *mutex_from_handle(uintptr_t handle)
{
	if (handle < MUTEX_HANDLE_BASE || handle - MUTEX_HANDLE_BASE >= mutex_handle_count)
		return NULL;
	return mutex_handles[handle - MUTEX_HANDLE_BASE];
}

/* Takes the cross-process file lock; 1 when taken, 0 on timeout or error. Called without
 * mutex_table_lock held. */
static int take_file_lock(int fd, uint32_t timeout, uint64_t deadline)
{
	for (;;) {
		if (flock(fd, timeout == INFINITE ? LOCK_EX : LOCK_EX | LOCK_NB) == 0)
			return 1;
		if (errno != EWOULDBLOCK && errno != EINTR)
			return 0;
		if (timeout != INFINITE) {
			uint64_t now = now_ms();
			if (now >= deadline)
				return 0;
			sleep_ms(deadline - now < 5 ? (unsigned)(deadline - now) : 5);
		}
	}
}

/* Acquires the mutex for the calling thread: WAIT_OBJECT_0, WAIT_TIMEOUT or WAIT_FAILED. */
static uint32_t wait_for_mutex(uintptr_t handle, uint32_t timeout)
{
	uint64_t deadline = now_ms() + (timeout == INFINITE ? 0 : timeout);
	struct timespec until = monotonic_deadline(deadline);
	pid_t self = current_thread_id();
	struct mutex_object *m;

	pthread_mutex_lock(&mutex_table_lock);
	m = mutex_from_handle(handle);
	if (!m) {
		pthread_mutex_unlock(&mutex_table_lock);
		errno = ERROR_INVALID_HANDLE;
		return WAIT_FAILED;
	}
	if (m->owner == self) {
		m->count++;
		pthread_mutex_unlock(&mutex_table_lock);
		return WAIT_OBJECT_0;
	}
	/* First wait for the other threads of this process. */
	while (m->owner != 0 || m->taking) {
		if (timeout == INFINITE) {
			pthread_cond_wait(&mutex_changed, &mutex_table_lock);
		} else if (pthread_cond_timedwait(&mutex_changed, &mutex_table_lock, &until) == ETIMEDOUT) {
			pthread_mutex_unlock(&mutex_table_lock);
			return WAIT_TIMEOUT;
		}
	}
	/* Then for the other processes. */
	if (m->lock_fd >= 0) {
		int taken;
		m->taking = 1;
		pthread_mutex_unlock(&mutex_table_lock);
		taken = take_file_lock(m->lock_fd, timeout, deadline);
		pthread_mutex_lock(&mutex_table_lock);
		m->taking = 0;
		if (!taken) {
			pthread_cond_broadcast(&mutex_changed);
			pthread_mutex_unlock(&mutex_table_lock);
			return WAIT_TIMEOUT;
		}
	}
	m->owner = self;
	m->count = 1;
	pthread_mutex_unlock(&mutex_table_lock);
	return WAIT_OBJECT_0;
}

void *CreateMutex(void *attributes, int initial_owner, const char *name)
{
	struct mutex_object *m;
	uintptr_t handle = 0;
	size_t slot;
	(void)attributes;

	pthread_once(&mutex_once, init_mutexes);
	pthread_mutex_lock(&mutex_table_lock);
	m = mutex_object_for(name);
	if (m) {
		for (slot = 0; slot < mutex_handle_count && mutex_handles[slot]; slot++)
			;
		if (slot == mutex_handle_count) {
			size_t count = mutex_handle_count ? 2 * mutex_handle_count : 64;
			struct mutex_object **table = realloc(mutex_handles, count * sizeof *table);
			if (table) {
				memset(table + mutex_handle_count, 0,
				       (count - mutex_handle_count) * sizeof *table);
				mutex_handles = table;
				mutex_handle_count = count;
			}
		}
		if (slot < mutex_handle_count) {
			mutex_handles[slot] = m;
			handle = MUTEX_HANDLE_BASE + slot;
		}
	}
	pthread_mutex_unlock(&mutex_table_lock);

	if (!handle) {
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return NULL;
	}
	if (initial_owner)
		wait_for_mutex(handle, INFINITE);
	errno = 0;
	return (void *)handle;
}

int ReleaseMutex(void *handle)
{
	struct mutex_object *m;
	pthread_once(&mutex_once, init_mutexes);
	pthread_mutex_lock(&mutex_table_lock);
	m = mutex_from_handle((uintptr_t)handle);
	if (!m) {
		pthread_mutex_unlock(&mutex_table_lock);
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (m->owner != current_thread_id()) {
		pthread_mutex_unlock(&mutex_table_lock);
		errno = ERROR_NOT_OWNER;
		return 0;
	}
	if (--m->count == 0) {
		if (m->lock_fd >= 0)
			flock(m->lock_fd, LOCK_UN);
		m->owner = 0;
		pthread_cond_broadcast(&mutex_changed);
	}
	pthread_mutex_unlock(&mutex_table_lock);
	return 1;
}

/* Drops the handle. The mutex object itself stays: ownership belongs to the thread, and
 * another handle with the same name reaches the same object. */
int CloseHandle(void *handle)
{
	uintptr_t h = (uintptr_t)handle;
	int closed = 0;
	pthread_mutex_lock(&mutex_table_lock);
	if (mutex_from_handle(h)) {
		mutex_handles[h - MUTEX_HANDLE_BASE] = NULL;
		closed = 1;
	}
	pthread_mutex_unlock(&mutex_table_lock);
	if (!closed)
		errno = ERROR_INVALID_HANDLE;
	return closed;
}

/* A mutex handle; anything else fails with ERROR_INVALID_HANDLE. */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
	pthread_once(&mutex_once, init_mutexes);
	return wait_for_mutex((uintptr_t)handle, milliseconds);
}

/* ---------------------------------------------------------------- Mono embedding API */

/* Looked up in the running mono executable at first use; no link-time dependency. */
static struct {
	void *(*thread_current)(void);
	int32_t (*thread_get_managed_id)(void *thread);
	void (*assembly_foreach)(void (*func)(void *assembly, void *user_data), void *user_data);
	void *(*assembly_get_image)(void *assembly);
	const char *(*image_get_name)(void *image);
	void *(*class_from_name)(void *image, const char *name_space, const char *name);
	void *(*class_get_method_from_name)(void *klass, const char *name, int param_count);
	void *(*runtime_invoke)(void *method, void *obj, void **params, void **exc);
	void *(*enter_gc_unsafe)(void **stack_data);
	void (*exit_gc_unsafe)(void *cookie, void **stack_data);
	int found;
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;

static void find_mono_api(void)
{
	*(void **)&mono.thread_current = dlsym(RTLD_DEFAULT, "mono_thread_current");
	*(void **)&mono.thread_get_managed_id = dlsym(RTLD_DEFAULT, "mono_thread_get_managed_id");
	*(void **)&mono.assembly_foreach = dlsym(RTLD_DEFAULT, "mono_assembly_foreach");
	*(void **)&mono.assembly_get_image = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
	*(void **)&mono.image_get_name = dlsym(RTLD_DEFAULT, "mono_image_get_name");
	*(void **)&mono.class_from_name = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	*(void **)&mono.class_get_method_from_name = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	*(void **)&mono.runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	*(void **)&mono.enter_gc_unsafe = dlsym(RTLD_DEFAULT, "mono_threads_enter_gc_unsafe_region");
	*(void **)&mono.exit_gc_unsafe = dlsym(RTLD_DEFAULT, "mono_threads_exit_gc_unsafe_region");
	mono.found = mono.thread_current && mono.thread_get_managed_id && mono.assembly_foreach &&
		mono.assembly_get_image && mono.image_get_name && mono.class_from_name &&
		mono.class_get_method_from_name && mono.runtime_invoke &&
		mono.enter_gc_unsafe && mono.exit_gc_unsafe;
}

/* Thread.CurrentThread.ManagedThreadId of the calling thread; 0 when not known. The calling
 * thread is inside a P/Invoke (GC-safe); reading managed objects needs GC-unsafe mode. */
static int32_t current_managed_thread_id(void)
{
	void *stack_data, *cookie;
	int32_t id;
	pthread_once(&mono_once, find_mono_api);
	if (!mono.found)
		return 0;
	cookie = mono.enter_gc_unsafe(&stack_data);
	id = mono.thread_get_managed_id(mono.thread_current());
	mono.exit_gc_unsafe(cookie, &stack_data);
	return id;
}

static void find_windows_forms(void *assembly, void *user_data)
{
	void **image = user_data;
	void *candidate = mono.assembly_get_image(assembly);
	if (!*image && candidate && strcmp(mono.image_get_name(candidate), "System.Windows.Forms") == 0)
		*image = candidate;
}

/* System.Windows.Forms.Application.DoEvents(), once the process has loaded Windows Forms (a
 * process without it has no Windows Forms timers to run). Runs in GC-unsafe mode, as managed
 * code must. An exception thrown by the code it runs (a timer's Tick handler) is not caught
 * here: Mono carries it on to the managed caller of GetMessage, as an exception thrown while
 * dispatching a message would be; so nothing may be locked while it runs. */
static void pump_windows_forms(void)
{
	static void *do_events;
	void *stack_data, *cookie = mono.enter_gc_unsafe(&stack_data);
	if (!do_events) {
		void *image = NULL, *klass = NULL;
		mono.assembly_foreach(find_windows_forms, &image);
		if (image)
			klass = mono.class_from_name(image, "System.Windows.Forms", "Application");
		if (klass)
			do_events = mono.class_get_method_from_name(klass, "DoEvents", 0);
	}
	if (do_events)
		mono.runtime_invoke(do_events, NULL, NULL, NULL);
	mono.exit_gc_unsafe(cookie, &stack_data);
}

/* ---------------------------------------------------------------- thread message queues */

typedef struct {
	void *hwnd;
	int message;
	intptr_t wParam;
	intptr_t lParam;
	int time;
	int pt_x;
	int pt_y;
} MSG;

struct message {
	int message;
	intptr_t wParam, lParam;
	int time;
	struct message *next;
};

struct message_queue {
	int32_t thread_id; /* managed thread id */
	struct message *first, *last;
	struct message_queue *next;
};

static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queue_changed;
static pthread_once_t queue_once = PTHREAD_ONCE_INIT;
static struct message_queue *queues;

static void init_queues(void)
{
	init_monotonic_cond(&queue_changed);
}

/* Called with queue_lock held. */
static struct message_queue *queue_of(int32_t thread_id)
{
	struct message_queue *q;
	for (q = queues; q; q = q->next)
		if (q->thread_id == thread_id)
			return q;
	q = calloc(1, sizeof *q);
	if (q) {
		q->thread_id = thread_id;
		q->next = queues;
		queues = q;
	}
	return q;
}

/* Removes the first message in [min, max] (any message when both are 0). Called with
 * queue_lock held. */
static struct message *take_message(struct message_queue *q, unsigned min, unsigned max)
{
	struct message **link, *m;
	for (link = &q->first; (m = *link); link = &m->next) {
		if ((min == 0 && max == 0) || ((unsigned)m->message >= min && (unsigned)m->message <= max)) {
			*link = m->next;
			if (q->last == m) {
				struct message *p = q->first;
				while (p && p->next)
					p = p->next;
				q->last = p;
			}
			return m;
		}
	}
	return NULL;
}

int PostThreadMessage(int thread_id, int msg, intptr_t wParam, intptr_t lParam)
{
	struct message_queue *q;
	struct message *m = malloc(sizeof *m);
	if (!m) {
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return 0;
	}
	m->message = msg;
	m->wParam = wParam;
	m->lParam = lParam;
	m->time = (int)now_ms();
	m->next = NULL;

	pthread_once(&queue_once, init_queues);
	pthread_mutex_lock(&queue_lock);
	q = queue_of(thread_id);
	if (q) {
		if (q->last)
			q->last->next = m;
		else
			q->first = m;
		q->last = m;
		pthread_cond_broadcast(&queue_changed);
	}
	pthread_mutex_unlock(&queue_lock);
	if (!q) {
		free(m);
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return 0;
	}
	return 1;
}

/* Waits for a message to the calling thread; pumps Windows Forms every 20 ms meanwhile.
 * 0 for WM_QUIT, 1 for another message, -1 on error. */
int GetMessage(MSG *msg, void *hwnd, unsigned filter_min, unsigned filter_max)
{
	int32_t thread_id = current_managed_thread_id();
	struct message_queue *q;
	struct message *m;
	(void)hwnd;

	if (thread_id == 0) {
		errno = ERROR_NOT_SUPPORTED;
		return -1;
	}
	pthread_once(&queue_once, init_queues);
	pthread_mutex_lock(&queue_lock);
	q = queue_of(thread_id);
	pthread_mutex_unlock(&queue_lock);
	if (!q) {
		errno = ERROR_NOT_ENOUGH_MEMORY;
		return -1;
	}

	for (;;) {
		struct timespec until;
		pthread_mutex_lock(&queue_lock);
		m = take_message(q, filter_min, filter_max);
		pthread_mutex_unlock(&queue_lock);
		if (m)
			break;

		pump_windows_forms(); /* without queue_lock: the handlers may post messages */

		until = monotonic_deadline(now_ms() + 20);
		pthread_mutex_lock(&queue_lock);
		m = take_message(q, filter_min, filter_max);
		if (!m)
			pthread_cond_timedwait(&queue_changed, &queue_lock, &until);
		pthread_mutex_unlock(&queue_lock);
		if (m)
			break;
	}

	msg->hwnd = NULL;
	msg->message = m->message;
	msg->wParam = m->wParam;
	msg->lParam = m->lParam;
	msg->time = m->time;
	msg->pt_x = 0;
	msg->pt_y = 0;
	free(m);
	return msg->message == WM_QUIT ? 0 : 1;
}

/* There are no windows of this library's own: nothing to translate or dispatch. */
int TranslateMessage(MSG *msg)
{
	(void)msg;
	return 0;
}

intptr_t DispatchMessage(MSG *msg)
{
	(void)msg;
	return 0;
}

/* ---------------------------------------------------------------- plain answers */

void *GetModuleHandle(const char *module_name)
{
	(void)module_name;
	return (void *)0x10000;
}

void *LoadIcon(void *instance, const char *icon_name)
{
	(void)instance;
	(void)icon_name;
	return (void *)0x20000;
}

/* There is no tray on this machine. */
int Shell_NotifyIcon(int message, void *data)
{
	(void)message;
	(void)data;
	return 1;
}

/* ---------------------------------------------------------------- X windows */

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *x_display; /* this library's own connection, used under x_lock */
static int (*previous_error_handler)(Display *, XErrorEvent *);

/* Errors on this library's connection (a window that went away meanwhile) are ignored; errors
 * on other connections (Mono's) go to the handler that was there before. */
static int ignore_own_errors(Display *display, XErrorEvent *error)
{
	if (display == x_display)
		return 0;
	return previous_error_handler ? previous_error_handler(display, error) : 0;
}

/* Called with x_lock held; NULL when there is no display. */
static Display *open_display(void)
{
	if (!x_display) {
		const char *name = getenv("DISPLAY");
		if (!name || !*name)
			return NULL;
		x_display = XOpenDisplay(name);
		if (x_display)
			previous_error_handler = XSetErrorHandler(ignore_own_errors);
	}
	return x_display;
}

/* The 8-bit text of a window property, or NULL; free with XFree. */
static char *text_property(Display *d, Window w, Atom property)
{
	Atom type;
	int format;
	unsigned long count, remaining;
	unsigned char *data = NULL;
	if (XGetWindowProperty(d, w, property, 0, 4096, False, AnyPropertyType, &type, &format,
	                       &count, &remaining, &data) != Success || !data)
		return NULL;
	if (format != 8) {
		XFree(data);
		return NULL;
	}
	return (char *)data;
}

static int has_title(Display *d, Window w, const char *title)
{
	Atom names[2] = { XInternAtom(d, "_NET_WM_NAME", False), XA_WM_NAME };
	for (int i = 0; i < 2; i++) {
		char *text = text_property(d, w, names[i]);
		int same = text && strcmp(text, title) == 0;
		if (text)
			XFree(text);
		if (same)
			return 1;
	}
	return 0;
}

/* Depth first: the window itself, then its children. */
static Window find_titled_window(Display *d, Window w, const char *title, int is_root)
{
	Window root, parent, *children = NULL, found = 0;
	unsigned int count;
	if (!is_root && has_title(d, w, title))
		return w;
	if (!XQueryTree(d, w, &root, &parent, &children, &count))
		return 0;
	for (unsigned int i = 0; i < count && !found; i++)
		found = find_titled_window(d, children[i], title, 0);
	if (children)
		XFree(children);
	return found;
}

/* FindWindow(NULL class, title): the id of a window whose title equals the text, else 0. */
void *FindWindow(int class_name, const char *title)
{
	Window found = 0;
	Display *d;
	(void)class_name;
	if (!title)
		return NULL;
	pthread_mutex_lock(&x_lock);
	d = open_display();
	if (d)
		found = find_titled_window(d, DefaultRootWindow(d), title, 1);
	pthread_mutex_unlock(&x_lock);
	return (void *)(uintptr_t)found;
}

/* The top-level window holding w (the child of the root it lies in), or 0 when w does not
 * exist. Mono's Form.Handle may be an inner window of the form's top-level window. */
static Window top_level_of(Display *d, Window w)
{
	for (;;) {
		Window root, parent, *children = NULL;
		unsigned int count;
		if (!w || !XQueryTree(d, w, &root, &parent, &children, &count))
			return 0;
		if (children)
			XFree(children);
		if (w == root)
			return 0;
		if (parent == root)
			return w;
		w = parent;
	}
}

/* Sets or clears the iconic state in WM_STATE (ICCCM) and _NET_WM_STATE_HIDDEN; the latter is
 * what Mono's Windows Forms reads for Form.WindowState (Minimized). Returns whether the window
 * was iconic before. */
static int set_iconic(Display *d, Window w, int iconic)
{
	Atom wm_state = XInternAtom(d, "WM_STATE", False);
	Atom net_wm_state = XInternAtom(d, "_NET_WM_STATE", False);
	Atom hidden = XInternAtom(d, "_NET_WM_STATE_HIDDEN", False);
	long state[2] = { iconic ? IconicState : NormalState, None };
	Atom type, *atoms = NULL, kept[32];
	int format, n = 0, was_iconic = 0;
	unsigned long count = 0, remaining;

	XChangeProperty(d, w, wm_state, wm_state, 32, PropModeReplace, (unsigned char *)state, 2);

	/* Keep the other _NET_WM_STATE atoms (maximized and so on). */
	if (XGetWindowProperty(d, w, net_wm_state, 0, 32, False, XA_ATOM, &type, &format, &count,
	                       &remaining, (unsigned char **)&atoms) == Success && atoms) {
		for (unsigned long i = 0; i < count && n < 31; i++)
			if (atoms[i] == hidden)
				was_iconic = 1;
			else
				kept[n++] = atoms[i];
		XFree(atoms);
	}
	if (iconic)
		kept[n++] = hidden;
	XChangeProperty(d, w, net_wm_state, XA_ATOM, 32, PropModeReplace, (unsigned char *)kept, n);
	return was_iconic;
}

/* Nonzero when the window was visible before (a minimized window counts as visible). Without a
 * window manager (Xvfb) minimizing unmaps the window; a window manager is asked as well. */
int ShowWindow(void *hwnd, int command)
{
	int was_visible = 0;
	Display *d;
	Window w;
	XWindowAttributes attributes;

	pthread_mutex_lock(&x_lock);
	d = open_display();
	w = d ? top_level_of(d, (Window)(uintptr_t)hwnd) : 0;
	if (w) {
		if (XGetWindowAttributes(d, w, &attributes))
			was_visible = attributes.map_state == IsViewable;
		switch (command) {
		case SW_HIDE:
			XUnmapWindow(d, w);
			break;
		case SW_SHOWMINIMIZED:
		case SW_MINIMIZE:
		case SW_SHOWMINNOACTIVE:
		case SW_FORCEMINIMIZE:
			if (set_iconic(d, w, 1))
				was_visible = 1;
			XIconifyWindow(d, w, DefaultScreen(d));
			XUnmapWindow(d, w);
			break;
		default: /* SW_SHOW, SW_RESTORE, SW_SHOWNORMAL, ... */
			if (set_iconic(d, w, 0))
				was_visible = 1;
			XMapRaised(d, w);
			break;
		}
		XFlush(d);
	}
	pthread_mutex_unlock(&x_lock);
	return was_visible;
}

int SetForegroundWindow(void *hwnd)
{
	Display *d;
	Window w;

	pthread_mutex_lock(&x_lock);
	d = open_display();
	w = d ? top_level_of(d, (Window)(uintptr_t)hwnd) : 0;
	if (w) {
		set_iconic(d, w, 0);
		XMapRaised(d, w);
		XSync(d, False);
		XSetInputFocus(d, w, RevertToParent, CurrentTime);
		XFlush(d);
	}
	pthread_mutex_unlock(&x_lock);
	return w != 0;
}

/* ---------------------------------------------------------------- system information */

/* SPI_GETPLATFORMTYPE: "PocketPC" or "SmartPhone" from COREDLL_PLATFORM (default PocketPC). */
int SystemParametersInfo(unsigned action, unsigned size, char *buffer, unsigned win_ini)
{
	const char *platform = getenv("COREDLL_PLATFORM");
	(void)win_ini;
	if (action != SPI_GETPLATFORMTYPE || !buffer || size == 0)
		return 0;
	if (!platform || !*platform)
		platform = "PocketPC";
	snprintf(buffer, size, "%s", platform);
	return 1;
}

/* Free space of the file system holding the path; backslashes count as '/'. */
int GetDiskFreeSpaceEx(const char *path, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
	struct statvfs fs;
	char *unix_path = strdup(path && *path ? path : ".");
	int ok;
	if (!unix_path)
		return 0;
	for (char *p = unix_path; *p; p++)
		if (*p == '\\')
			*p = '/';
	ok = statvfs(unix_path, &fs) == 0;
	free(unix_path);
	if (!ok)
		return 0;
	if (available)
		*available = (uint64_t)fs.f_bavail * fs.f_frsize;
	if (total)
		*total = (uint64_t)fs.f_blocks * fs.f_frsize;
	if (free_bytes)
		*free_bytes = (uint64_t)fs.f_bfree * fs.f_frsize;
	return 1;
}
