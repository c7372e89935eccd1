/* Stand-in for the Steam client library (built as steam_api64.dll): the flat SteamAPI_ calls that
   SteamWorkshop and SteamFriendsBridge make, with their Pack=8 struct layouts. The signed-in account,
   friends and workshop items come from the file named by CALTETIX_STEAM_DATA, one per line:
     account <steamId>
     friend <steamId> <personaState> <name>
     item <id> <app> <banned 0|1> <fileType> <updated unix time> <source folder> <title>
   Subscriptions and installed items live in the folder "workshop" beside that file: a download
   really copies the item's source folder to workshop/content/<id>, a chunk per RunFrame. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int user, id; void *data; int size; } Callback;
typedef struct { uint64_t handle; int id; uint32_t size; } Completed;
typedef struct { uint32_t app; uint64_t item; int result; } Downloaded;
typedef struct { int result; uint64_t item; } Subscribed;
typedef struct { uint64_t handle; int result; uint32_t count, total; uint8_t cached; uint8_t cursor[256]; } QueryCompleted;
typedef struct {
	uint64_t item; int result, fileType; uint32_t creator, consumer;
	char title[129], description[8000]; uint64_t owner; uint32_t created, updated, added; int visibility;
	uint8_t banned, accepted, tagsTruncated; char tags[1025]; uint64_t file, preview; char fileName[260];
	int fileSize, previewSize; char url[256]; uint32_t votesUp, votesDown; float score; uint32_t children;
} ItemDetails;

typedef struct { uint64_t id; uint32_t app; int banned, fileType; uint32_t updated; char source[1024], title[129]; } Item;
typedef struct { uint64_t id; int state; char name[129]; } Friend;

static uint64_t account;
static Item items[256];
static int itemCount;
static Friend friends[256];
static int friendCount;
static char workshop[1024];
static int ugc, user, utils, friendsInterface;

/* API call results wait here until RunFrame posts their 703 completion. */
typedef struct { uint64_t call; int id, size, posted; unsigned char data[sizeof(QueryCompleted)]; } Pending;
static Pending pending[64];
static int pendingCount;
static uint64_t nextCall = 1;

typedef struct { Callback message; unsigned char data[sizeof(Downloaded)]; } Message;
static Message queue[64];
static int queueCount;

typedef struct { uint64_t *ids; uint32_t count; } QueryRequest;
static QueryRequest queries[16];

/* One download at a time: the files of the source folder and how far the copy has got. */
static struct { uint64_t item; uint32_t app; int active, files, current; char source[1024], target[1100]; char paths[512][512]; uint64_t sizes[512], offset, done, total; } download;

static Item *find(uint64_t id) {
	for (int i = 0; i < itemCount; i++) if (items[i].id == id) return &items[i];
	return NULL;
}

static void path(char *out, size_t size, uint64_t id, const char *suffix) {
	snprintf(out, size, "%s/%s%llu%s", workshop, suffix[0] == '.' ? "" : "content/", (unsigned long long)id, suffix[0] == '.' ? suffix : "");
}

static int exists(const char *name) { struct stat s; return stat(name, &s) == 0; }

int SteamAPI_InitFlat(char *error) {
	const char *data = getenv("CALTETIX_STEAM_DATA");
	FILE *file = data ? fopen(data, "r") : NULL;
	/* 2 is "no Steam client": the data file stands for the running client. */
	if (!file) { snprintf(error, 1024, "Steam is not running"); return 2; }
	char line[2048], copy[1024];
	account = 0; itemCount = friendCount = 0;
	while (fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = 0;
		unsigned long long id; int offset = 0;
		if (sscanf(line, "account %llu", &id) == 1) account = id;
		else if (friendCount < 256 && sscanf(line, "friend %llu %d %n", &id, &friends[friendCount].state, &offset) == 2 && offset) {
			friends[friendCount].id = id;
			snprintf(friends[friendCount++].name, 129, "%s", line + offset);
		} else if (itemCount < 256) {
			Item *item = &items[itemCount];
			if (sscanf(line, "item %llu %u %d %d %u %1023s %n", &id, &item->app, &item->banned, &item->fileType, &item->updated, item->source, &offset) == 6 && offset) {
				item->id = id;
				snprintf(item->title, 129, "%s", line + offset);
				itemCount++;
			}
		}
	}
	fclose(file);
	if (!account) { snprintf(error, 1024, "No account is signed in"); return 1; }
	snprintf(copy, sizeof copy, "%s", data);
	snprintf(workshop, sizeof workshop, "%s/workshop", dirname(copy));
	char content[1100];
	snprintf(content, sizeof content, "%s/content", workshop);
	mkdir(workshop, 0755);
	mkdir(content, 0755);
	return 0;
}

void SteamAPI_Shutdown(void) { account = 0; }
void *SteamAPI_SteamUGC_v021(void) { return account ? &ugc : NULL; }
void *SteamAPI_SteamUser_v023(void) { return account ? &user : NULL; }
void *SteamAPI_SteamUtils_v010(void) { return account ? &utils : NULL; }
void *SteamAPI_SteamFriends_v017(void) { return account ? &friendsInterface : NULL; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { const char *app = getenv("SteamAppId"); return app ? (uint32_t)strtoul(app, NULL, 10) : 0; }
uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { return account; }
int8_t SteamAPI_ISteamUser_BLoggedOn(void *self) { return account != 0; }
int SteamAPI_GetHSteamPipe(void) { return 1; }
void SteamAPI_ManualDispatch_Init(void) {}

static uint64_t call(int id, const void *result, int size) {
	if (pendingCount == 64) return 0;
	Pending *p = &pending[pendingCount++];
	p->call = nextCall++; p->id = id; p->size = size; p->posted = 0;
	memcpy(p->data, result, size);
	return p->call;
}

static void post(int id, const void *data, int size) {
	if (queueCount == 64) return;
	Message *m = &queue[queueCount++];
	memcpy(m->data, data, size);
	m->message.user = 0; m->message.id = id; m->message.size = size;
}

static int list(const char *name, const struct stat *s, int type, struct FTW *walk) {
	if (download.files == 512) return 1;
	snprintf(download.paths[download.files], 512, "%s", name + strlen(download.source));
	download.sizes[download.files] = type == FTW_F ? (uint64_t)s->st_size : UINT64_MAX;
	if (type == FTW_F) download.total += s->st_size;
	download.files++;
	return 0;
}

static int removeEntry(const char *name, const struct stat *s, int type, struct FTW *walk) { return remove(name); }

/* Copies up to 64 KiB of the running download; the last chunk moves the copy into place. */
static void advance(void) {
	static char buffer[65536];
	size_t budget = sizeof buffer;
	while (download.active && budget && download.current < download.files) {
		char from[1600], to[1700];
		snprintf(from, sizeof from, "%s%s", download.source, download.paths[download.current]);
		snprintf(to, sizeof to, "%s%s", download.target, download.paths[download.current]);
		if (download.sizes[download.current] == UINT64_MAX) { mkdir(to, 0755); download.current++; continue; }
		int in = open(from, O_RDONLY), out = open(to, O_WRONLY | O_CREAT, 0644);
		ssize_t n = in < 0 || out < 0 ? -1 : pread(in, buffer, budget, download.offset);
		if (n > 0 && pwrite(out, buffer, n, download.offset) != n) n = -1;
		if (in >= 0) close(in);
		if (out >= 0) close(out);
		if (n < 0) { Downloaded failed = {download.app, download.item, 2}; download.active = 0; post(3406, &failed, sizeof failed); return; }
		download.offset += n; download.done += n; budget -= n;
		if (n == 0 || download.offset >= download.sizes[download.current]) { download.current++; download.offset = 0; }
	}
	if (download.active && download.current == download.files) {
		char installed[1100];
		path(installed, sizeof installed, download.item, "");
		if (exists(installed)) nftw(installed, removeEntry, 16, FTW_DEPTH | FTW_PHYS);
		Downloaded done = {download.app, download.item, rename(download.target, installed) == 0 ? 1 : 2};
		download.active = 0;
		post(3406, &done, sizeof done);
	}
}

void SteamAPI_ManualDispatch_RunFrame(int pipe) {
	for (int i = 0; i < pendingCount; i++) if (!pending[i].posted) {
		Completed completed = {pending[i].call, pending[i].id, (uint32_t)pending[i].size};
		pending[i].posted = 1;
		if (pending[i].id == 1313) {
			/* The subscription is kept on disk, so later runs see the item as subscribed. */
			Subscribed *s = (Subscribed *)pending[i].data;
			char marker[1100];
			path(marker, sizeof marker, s->item, ".subscribed");
			if (s->result == 1) close(open(marker, O_WRONLY | O_CREAT, 0644));
		}
		post(703, &completed, sizeof completed);
	}
	advance();
}

int8_t SteamAPI_ManualDispatch_GetNextCallback(int pipe, Callback *message) {
	if (!queueCount) return 0;
	*message = queue[0].message;
	message->data = queue[0].data;
	return 1;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int pipe) {
	if (queueCount) memmove(queue, queue + 1, --queueCount * sizeof queue[0]);
}

int8_t SteamAPI_ManualDispatch_GetAPICallResult(int pipe, uint64_t handle, void *result, int size, int expected, int8_t *failed) {
	for (int i = 0; i < pendingCount; i++) if (pending[i].call == handle && pending[i].posted) {
		int ok = pending[i].id == expected && pending[i].size == size;
		if (ok) memcpy(result, pending[i].data, size);
		*failed = !ok;
		pending[i] = pending[--pendingCount];
		return 1;
	}
	return 0;
}

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id) {
	char name[1100];
	uint32_t state = 0;
	path(name, sizeof name, id, ".subscribed");
	if (exists(name)) state |= 1;
	path(name, sizeof name, id, "");
	if (exists(name)) state |= 4;
	if (download.active && download.item == id) state |= 16;
	return state;
}

uint64_t SteamAPI_ISteamUGC_SubscribeItem(void *self, uint64_t id) {
	Subscribed result = {find(id) ? 1 : 9, id};
	return call(1313, &result, sizeof result);
}

int8_t SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, int8_t priority) {
	Item *item = find(id);
	if (!item || download.active || !(SteamAPI_ISteamUGC_GetItemState(self, id) & 1)) return 0;
	memset(&download, 0, sizeof download);
	download.item = id; download.app = item->app;
	snprintf(download.source, sizeof download.source, "%s", item->source);
	path(download.target, sizeof download.target, id, ".download");
	if (exists(download.target)) nftw(download.target, removeEntry, 16, FTW_DEPTH | FTW_PHYS);
	if (nftw(download.source, list, 16, FTW_PHYS) != 0 || download.files == 0) return 0;
	download.active = 1;
	return 1;
}

int8_t SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *done, uint64_t *total) {
	if (download.item != id) return 0;
	*done = download.done; *total = download.total;
	return 1;
}

static uint64_t folderSize;
static int measure(const char *name, const struct stat *s, int type, struct FTW *walk) { if (type == FTW_F) folderSize += s->st_size; return 0; }

int8_t SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *folder, uint32_t capacity, uint32_t *stamp) {
	char name[1100];
	struct stat s;
	path(name, sizeof name, id, "");
	if (stat(name, &s) != 0 || strlen(name) >= capacity) return 0;
	folderSize = 0;
	nftw(name, measure, 16, FTW_PHYS);
	*size = folderSize; *stamp = (uint32_t)s.st_mtime;
	strcpy(folder, name);
	return 1;
}

uint64_t SteamAPI_ISteamUGC_CreateQueryUGCDetailsRequest(void *self, const uint64_t *ids, uint32_t count) {
	for (int i = 0; i < 16; i++) if (!queries[i].ids && count) {
		queries[i].ids = malloc(count * sizeof *ids);
		memcpy(queries[i].ids, ids, count * sizeof *ids);
		queries[i].count = count;
		return i;
	}
	return UINT64_MAX;
}

static QueryRequest *query(uint64_t handle) { return handle < 16 && queries[handle].ids ? &queries[handle] : NULL; }

int8_t SteamAPI_ISteamUGC_SetAllowCachedResponse(void *self, uint64_t handle, uint32_t age) { return query(handle) != NULL; }

uint64_t SteamAPI_ISteamUGC_SendQueryUGCRequest(void *self, uint64_t handle) {
	QueryRequest *q = query(handle);
	if (!q) return 0;
	QueryCompleted result = {0};
	result.handle = handle; result.result = 1; result.count = result.total = q->count;
	return call(3401, &result, sizeof result);
}

int8_t SteamAPI_ISteamUGC_GetQueryUGCResult(void *self, uint64_t handle, uint32_t index, ItemDetails *details) {
	QueryRequest *q = query(handle);
	if (!q || index >= q->count) return 0;
	Item *item = find(q->ids[index]);
	memset(details, 0, sizeof *details);
	details->item = q->ids[index];
	/* 9 is "file not found" for an id that the data does not hold. */
	details->result = item ? 1 : 9;
	if (item) {
		details->fileType = item->fileType; details->consumer = details->creator = item->app;
		details->banned = item->banned; details->updated = details->created = item->updated;
		snprintf(details->title, sizeof details->title, "%s", item->title);
	}
	return 1;
}

int8_t SteamAPI_ISteamUGC_ReleaseQueryUGCRequest(void *self, uint64_t handle) {
	QueryRequest *q = query(handle);
	if (!q) return 0;
	free(q->ids); q->ids = NULL;
	return 1;
}

int SteamAPI_ISteamFriends_GetFriendCount(void *self, int flags) { return flags & 4 ? friendCount : 0; }
uint64_t SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int index, int flags) { return flags & 4 && index >= 0 && index < friendCount ? friends[index].id : 0; }

static Friend *findFriend(uint64_t id) {
	for (int i = 0; i < friendCount; i++) if (friends[i].id == id) return &friends[i];
	return NULL;
}

const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, uint64_t id) { Friend *f = findFriend(id); return f ? f->name : ""; }
int SteamAPI_ISteamFriends_GetFriendPersonaState(void *self, uint64_t id) { Friend *f = findFriend(id); return f ? f->state : 0; }
