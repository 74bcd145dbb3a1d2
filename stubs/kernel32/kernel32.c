/* Stand-in for the kernel32 process calls of Renvolia.Diagnostics.Win32.UnsafeNativeMethods, under
 * Mono on Linux (Renvolia.dll.config maps kernel32.dll to this library). It lists the processes and
 * reads their times from /proc, as the Windows snapshot and GetProcessTimes give them; it also gives
 * the host's names and memory (GetComputerNameEx, GlobalMemoryStatusEx) that HardwareInfo reads. */
#include <ctype.h>
#include <dirent.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <unistd.h>

/* PROCESSENTRY32 as Mono marshals it (CharSet.Auto is ANSI here) */
typedef struct {
	uint32_t dwSize, cntUsage, th32ProcessID;
	void *th32DefaultHeapID;
	uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
	int32_t pcPriClassBase;
	uint32_t dwFlags;
	char szExeFile[260];
} PROCESSENTRY32;

/* a handle is either a snapshot (dir != NULL) or an open process */
typedef struct { DIR *dir; int pid; } HANDLE_DATA;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define EPOCH_1601 11644473600LL /* seconds from 1601 to 1970 */

int GetCurrentProcessId(void) { return (int)getpid(); }

/* fields of /proc/PID/stat after the command name, from the state (field 3) on */
static int read_stat(int pid, char *comm, size_t size, long long *fields, int count)
{
	char path[64], line[1024];
	snprintf(path, sizeof path, "/proc/%d/stat", pid);
	FILE *f = fopen(path, "r");
	if (!f) return 0;
	char *ok = fgets(line, sizeof line, f);
	fclose(f);
	if (!ok) return 0;
	char *open = strchr(line, '('), *close = strrchr(line, ')');
	if (!open || !close) return 0;
	if (comm) { size_t n = (size_t)(close - open - 1); if (n >= size) n = size - 1; memcpy(comm, open + 1, n); comm[n] = 0; }
	char *p = close + 2;
	for (int i = 0; i < count && *p; i++) {
		fields[i] = (i == 0) ? 0 : strtoll(p, NULL, 10); /* the state is a letter */
		p = strchr(p, ' ');
		if (!p) break;
		p++;
	}
	return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
	(void)flags; (void)pid;
	DIR *dir = opendir("/proc");
	if (!dir) return INVALID_HANDLE;
	HANDLE_DATA *h = calloc(1, sizeof *h);
	h->dir = dir;
	return h;
}

static int next_process(HANDLE_DATA *h, PROCESSENTRY32 *pe)
{
	struct dirent *e;
	while ((e = readdir(h->dir)) != NULL) {
		char *end;
		long pid = strtol(e->d_name, &end, 10);
		if (*end || pid <= 0) continue;
		long long f[18] = {0};
		char comm[260] = "";
		if (!read_stat((int)pid, comm, sizeof comm, f, 18)) continue;
		uint32_t size = pe->dwSize;
		memset(pe, 0, sizeof *pe);
		pe->dwSize = size;
		pe->th32ProcessID = (uint32_t)pid;
		pe->th32ParentProcessID = (uint32_t)f[1];
		pe->pcPriClassBase = (int32_t)f[15];
		pe->cntThreads = (uint32_t)f[17];
		memcpy(pe->szExeFile, comm, strlen(comm) + 1);
		return 1;
	}
	return 0;
}

int Process32First(HANDLE_DATA *h, PROCESSENTRY32 *pe)
{
	if (!h || !h->dir) return 0;
	rewinddir(h->dir);
	return next_process(h, pe);
}

int Process32Next(HANDLE_DATA *h, PROCESSENTRY32 *pe)
{
	return h && h->dir ? next_process(h, pe) : 0;
}

void *OpenProcess(uint32_t desiredAccess, int inherit, uint32_t pid)
{
	(void)desiredAccess; (void)inherit;
	char path[64];
	snprintf(path, sizeof path, "/proc/%u", pid);
	if (access(path, F_OK) != 0) return NULL;
	HANDLE_DATA *h = calloc(1, sizeof *h);
	h->pid = (int)pid;
	return h;
}

/* FILETIME values: creation since 1601, kernel and user times, all in 100 ns ticks */
int GetProcessTimes(HANDLE_DATA *h, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
	long long f[20] = {0};
	if (!h || h->dir || !read_stat(h->pid, NULL, 0, f, 20)) return 0;
	long long hz = sysconf(_SC_CLK_TCK), boot = 0;
	FILE *s = fopen("/proc/stat", "r");
	if (s) {
		char line[256];
		while (fgets(line, sizeof line, s)) if (sscanf(line, "btime %lld", &boot) == 1) break;
		fclose(s);
	}
	/* utime, stime and starttime are the fields 14, 15 and 22 of the stat line */
	*user = f[11] * 10000000LL / hz;
	*kernel = f[12] * 10000000LL / hz;
	*creation = (boot + EPOCH_1601) * 10000000LL + f[19] * 10000000LL / hz;
	*exit = 0;
	return 1;
}

int CloseHandle(HANDLE_DATA *h)
{
	if (!h || h == INVALID_HANDLE) return 0;
	if (h->dir) closedir(h->dir);
	free(h);
	return 1;
}

/* COMPUTER_NAME_FORMAT: 0 NetBIOS, 1 DNS host name, 2 DNS domain, 3 DNS fully qualified; 4 to 7 the
 * same for the physical host. The name goes into buffer (size in characters, terminator included). */
int GetComputerNameEx(int format, char *buffer, uint32_t *size)
{
	char host[256] = "", fqdn[512] = "", name[512];
	gethostname(host, sizeof host - 1);
	strcpy(fqdn, host);
	struct addrinfo hints = { .ai_flags = AI_CANONNAME }, *info = NULL;
	if (getaddrinfo(host, NULL, &hints, &info) == 0) {
		if (info && info->ai_canonname) snprintf(fqdn, sizeof fqdn, "%s", info->ai_canonname);
		freeaddrinfo(info);
	}
	char *dot = strchr(fqdn, '.');
	switch (format % 4) {
	case 0: /* upper case, at most 15 characters */
		snprintf(name, 16, "%s", host);
		for (char *c = name; *c; c++) *c = (char)toupper((unsigned char)*c);
		break;
	case 1: snprintf(name, sizeof name, "%.*s", (int)strcspn(host, "."), host); break;
	case 2: snprintf(name, sizeof name, "%s", dot ? dot + 1 : ""); break;
	default: snprintf(name, sizeof name, "%s", fqdn); break;
	}
	uint32_t length = (uint32_t)strlen(name);
	if (!buffer || *size <= length) { *size = length + 1; return 0; }
	memcpy(buffer, name, length + 1);
	*size = length;
	return 1;
}

/* MEMORYSTATUSEX: length, load (%), then physical, page file and virtual totals and free bytes */
typedef struct {
	uint32_t dwLength, dwMemoryLoad;
	uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
	struct sysinfo i;
	if (!m || sysinfo(&i) != 0) return 0;
	uint64_t unit = i.mem_unit ? i.mem_unit : 1;
	m->ullTotalPhys = i.totalram * unit;
	m->ullAvailPhys = (i.freeram + i.bufferram) * unit;
	m->ullTotalPageFile = (i.totalram + i.totalswap) * unit;
	m->ullAvailPageFile = (i.freeram + i.bufferram + i.freeswap) * unit;
	m->ullTotalVirtual = m->ullTotalPageFile;
	m->ullAvailVirtual = m->ullAvailPageFile;
	m->ullAvailExtendedVirtual = 0;
	m->dwMemoryLoad = m->ullTotalPhys ? (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys) : 0;
	return 1;
}
