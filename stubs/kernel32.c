/* Stand-in for the Windows kernel32.dll calls that the programs make, doing the real work on
   Linux: processes are read from /proc, libraries go through dlopen/dlsym, ticks come from the
   monotonic clock. A process handle is an open descriptor of /proc/<pid>. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;

/* Strings marked CharSet.Unicode arrive as UTF-16; these convert to and from UTF-8. */
static void narrow(const wchar *in, char *out, size_t size) {
	size_t n = 0;
	for (; *in && n + 4 < size; in++) {
		uint32_t c = *in;
		if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
	}
	out[n] = 0;
}

static int widen(const unsigned char *in, wchar *out, int size) {
	int n = 0;
	while (*in) {
		uint32_t c = *in++;
		if (c >= 0xF0) { c = (c & 7) << 18 | (in[0] & 63) << 12 | (in[1] & 63) << 6 | (in[2] & 63); in += 3; }
		else if (c >= 0xE0) { c = (c & 15) << 12 | (in[0] & 63) << 6 | (in[1] & 63); in += 2; }
		else if (c >= 0xC0) { c = (c & 31) << 6 | (in[0] & 63); in += 1; }
		if (n + (c >= 0x10000 ? 2 : 1) >= size) return -1;
		if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | c >> 10; out[n++] = 0xDC00 | (c & 1023); }
		else out[n++] = c;
	}
	out[n] = 0;
	return n;
}

intptr_t OpenProcess(uint32_t access, int inherit, int pid) {
	char path[64];
	snprintf(path, sizeof path, "/proc/%d", pid);
	int fd = open(path, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
	return fd < 0 ? 0 : fd;
}

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, wchar *image, int *length) {
	char path[4096];
	ssize_t n = readlinkat((int)process, "exe", path, sizeof path - 1);
	if (n < 0) return 0;
	path[n] = 0;
	int count = widen((unsigned char *)path, image, *length);
	if (count < 0) return 0;
	*length = count;
	return 1;
}

/* 100 ns intervals between 1601-01-01 and 1970-01-01. */
#define EPOCH 116444736000000000LL

int GetProcessTimes(intptr_t process, int64_t *created, int64_t *exited, int64_t *kernel, int64_t *user) {
	char line[4096];
	int fd = openat((int)process, "stat", O_RDONLY | O_CLOEXEC);
	if (fd < 0) return 0;
	ssize_t n = read(fd, line, sizeof line - 1);
	close(fd);
	if (n <= 0) return 0;
	line[n] = 0;
	/* Fields after the command name: state is field 3, utime 14, stime 15, starttime 22. */
	char *rest = strrchr(line, ')');
	unsigned long long utime, stime, start;
	if (!rest || sscanf(rest + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu", &utime, &stime, &start) != 3) return 0;
	long long boot = 0;
	FILE *stat = fopen("/proc/stat", "r");
	if (!stat) return 0;
	while (fgets(line, sizeof line, stat)) if (sscanf(line, "btime %lld", &boot) == 1) break;
	fclose(stat);
	long hz = sysconf(_SC_CLK_TCK);
	*created = EPOCH + boot * 10000000LL + (int64_t)(start * 10000000ULL / hz);
	*exited = 0;
	*kernel = stime * 10000000LL / hz;
	*user = utime * 10000000LL / hz;
	return 1;
}

void *LoadLibraryExW(const wchar *file, void *reserved, uint32_t flags) {
	char path[4096];
	narrow(file, path, sizeof path);
	return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name) {
	return module ? dlsym(module, name) : NULL;
}

uint64_t GetTickCount64(void) {
	struct timespec now;
	clock_gettime(CLOCK_MONOTONIC, &now);
	return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}
