/* Stand-in for the Windows advapi32.dll token calls: a process token is a descriptor of its
   /proc/<pid> folder, and a process counts as elevated when it runs as root (effective uid 0). */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

int OpenProcessToken(intptr_t process, uint32_t access, intptr_t *token) {
	int fd = openat((int)process, ".", O_RDONLY | O_DIRECTORY | O_CLOEXEC);
	if (fd < 0) return 0;
	*token = fd;
	return 1;
}

/* Only class 20, TokenElevation, a 4-byte flag, is asked for. */
int GetTokenInformation(intptr_t token, int type, uint32_t *value, int size, int *returned) {
	char line[256];
	int fd = openat((int)token, "status", O_RDONLY | O_CLOEXEC);
	if (type != 20 || size < 4 || fd < 0) return 0;
	FILE *status = fdopen(fd, "r");
	unsigned real, effective;
	int found = 0;
	while (!found && fgets(line, sizeof line, status)) found = sscanf(line, "Uid: %u %u", &real, &effective) == 2;
	fclose(status);
	if (!found) return 0;
	*value = effective == 0;
	*returned = 4;
	return 1;
}
