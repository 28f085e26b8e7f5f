/*
 * A stand-in for the TXml connector library (tests and development on Linux), built by gcc:
 *   gcc -shared -fPIC -pthread -o bin/Connectors/Transaq/txmlstub.so stubs/TXmlStub/txmlstub.c
 * It has the exports qsc.Transaq's RawConnector resolves. The server behind it is TXmlServer
 * (TXmlServer.cs beside this file): its entry point is a function pointer whose address is in
 * the environment variable TXMLSTUB_SERVE (hex), so every copy of this library that
 * RawConnector loads reaches the same server. SendCommand hands the command to the server and
 * returns its reply; messages the server posts are queued and given to the callback from this
 * library's own thread, never while a SendCommand is running, each one no earlier than the
 * rqdelay (ms) of the last connect command after it was posted, as the real library gathers
 * what the server sends for that long.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int (*callback_t)(char *data);
typedef void (*post_t)(const char *msg);
/* post: this library's Post; cmd: command or NULL (the library is being uninitialized);
   returns the reply's length in buf, or -1 for none */
typedef int (*serve_t)(post_t post, const char *cmd, char *buf, int size);

struct msg { struct msg *next; char *text; long long due; };

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static callback_t callback;
static struct msg *head, *tail;
static int running, busy, rqdelay = 100;
static pthread_t worker;

static long long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_REALTIME, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static serve_t server(void)
{
	const char *s = getenv("TXMLSTUB_SERVE");
	return s ? (serve_t)(size_t)strtoull(s, NULL, 16) : NULL;
}

static void Post(const char *text)
{
	struct msg *m = malloc(sizeof *m);
	m->next = NULL;
	m->text = strdup(text);
	pthread_mutex_lock(&mu);
	m->due = now_ms() + rqdelay;
	if (tail) tail->next = m; else head = m;
	tail = m;
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&mu);
}

static void *Run(void *arg)
{
	(void)arg;
	pthread_mutex_lock(&mu);
	while (running) {
		if (!head || busy) {
			pthread_cond_wait(&cv, &mu);
			continue;
		}
		if (head->due > now_ms()) {
			struct timespec t = { head->due / 1000, head->due % 1000 * 1000000 };
			pthread_cond_timedwait(&cv, &mu, &t);
			continue;
		}
		struct msg *m = head;
		head = m->next;
		if (!head) tail = NULL;
		callback_t cb = callback;
		pthread_mutex_unlock(&mu);
		/* the callback frees the text with FreeMemory */
		if (cb) cb(m->text); else free(m->text);
		free(m);
		pthread_mutex_lock(&mu);
	}
	pthread_mutex_unlock(&mu);
	return NULL;
}

int SetCallback(callback_t cb)
{
	pthread_mutex_lock(&mu);
	callback = cb;
	pthread_mutex_unlock(&mu);
	return 1;
}

char *Initialize(const char *logPath, int logLevel)
{
	(void)logPath; (void)logLevel;
	pthread_mutex_lock(&mu);
	if (running) { pthread_mutex_unlock(&mu); return strdup("<error>Already initialized</error>"); }
	running = 1;
	pthread_mutex_unlock(&mu);
	pthread_create(&worker, NULL, Run, NULL);
	return NULL;
}

char *UnInitialize(void)
{
	serve_t s = server();
	pthread_mutex_lock(&mu);
	if (!running) { pthread_mutex_unlock(&mu); return strdup("<error>Not initialized</error>"); }
	pthread_mutex_unlock(&mu);
	/* the server forgets this library before it goes away */
	if (s) s(Post, NULL, NULL, 0);
	pthread_mutex_lock(&mu);
	running = 0;
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&mu);
	pthread_join(worker, NULL);
	while (head) {
		struct msg *m = head;
		head = m->next;
		free(m->text);
		free(m);
	}
	tail = NULL;
	return NULL;
}

char *SetLogLevel(int logLevel)
{
	(void)logLevel;
	return NULL;
}

char *SendCommand(const char *cmd)
{
	char buf[4096];
	serve_t s = server();
	if (!s) return strdup("<result success=\"false\"><message>No server</message></result>");
	const char *r = strstr(cmd, "<rqdelay>");
	pthread_mutex_lock(&mu);
	if (r && strstr(cmd, "id=\"connect\"")) rqdelay = atoi(r + 9);
	busy++;
	pthread_mutex_unlock(&mu);
	int n = s(Post, cmd, buf, sizeof buf);
	char *reply = n < 0 ? NULL : strndup(buf, n);
	pthread_mutex_lock(&mu);
	busy--;
	pthread_cond_broadcast(&cv);
	pthread_mutex_unlock(&mu);
	return reply;
}

int FreeMemory(char *data)
{
	free(data);
	return 1;
}
