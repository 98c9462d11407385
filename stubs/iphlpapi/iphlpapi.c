/* Stand-in for Windows' iphlpapi.dll under Mono: GetExtendedTcpTable for AF_INET and
 * TCP_TABLE_OWNER_PID_ALL only. Rows come from /proc/net/tcp; each row's owner is found through the
 * socket inodes under /proc/<pid>/fd, and a connection not yet accepted belongs to the process that
 * listens on its local port. Built by S5A9Server.csproj as libiphlpapi.dll.so. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define WINDOWS_AF_INET 2
#define TCP_TABLE_OWNER_PID_ALL 5
#define MIB_TCP_STATE_LISTEN 2

typedef struct { uint32_t state, local_addr, local_port, remote_addr, remote_port, pid; } tcp_row;

/* Linux tcp_states (1..11) to MIB_TCP_STATE. */
static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static uint32_t network_port(unsigned port) { return ((port & 0xff) << 8) | ((port >> 8) & 0xff); }

static size_t read_rows(tcp_row **rows, unsigned long **inodes)
{
    FILE *file = fopen("/proc/net/tcp", "r");
    size_t count = 0, capacity = 0;
    char line[512];
    *rows = NULL;
    *inodes = NULL;
    if (!file) return 0;
    if (!fgets(line, sizeof line, file)) { fclose(file); return 0; }
    while (fgets(line, sizeof line, file)) {
        unsigned local_addr, local_port, remote_addr, remote_port, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   &local_addr, &local_port, &remote_addr, &remote_port, &state, &inode) != 6) continue;
        if (count == capacity) {
            capacity = capacity ? capacity * 2 : 64;
            *rows = realloc(*rows, capacity * sizeof **rows);
            *inodes = realloc(*inodes, capacity * sizeof **inodes);
        }
        (*rows)[count] = (tcp_row){ state < 12 ? states[state] : 0, local_addr, network_port(local_port),
                                    remote_addr, network_port(remote_port), 0 };
        (*inodes)[count++] = inode;
    }
    fclose(file);
    return count;
}

static void find_owners(tcp_row *rows, const unsigned long *inodes, size_t count)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc) return;
    while ((entry = readdir(proc))) {
        char path[300], target[64];
        int pid = atoi(entry->d_name);
        DIR *fds;
        struct dirent *fd;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/fd", pid);
        if (!(fds = opendir(path))) continue;
        while ((fd = readdir(fds))) {
            char link[300];
            ssize_t length;
            unsigned long inode;
            snprintf(link, sizeof link, "/proc/%d/fd/%s", pid, fd->d_name);
            if ((length = readlink(link, target, sizeof target - 1)) <= 0) continue;
            target[length] = 0;
            if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
            for (size_t i = 0; i < count; i++)
                if (inodes[i] == inode) rows[i].pid = (uint32_t)pid;
        }
        closedir(fds);
    }
    closedir(proc);
    for (size_t i = 0; i < count; i++) {
        if (inodes[i] != 0) continue;
        for (size_t j = 0; j < count; j++)
            if (rows[j].state == MIB_TCP_STATE_LISTEN && rows[j].local_port == rows[i].local_port
                && (rows[j].local_addr == 0 || rows[j].local_addr == rows[i].local_addr)) { rows[i].pid = rows[j].pid; break; }
    }
}

uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t family, int table_class, uint32_t reserved)
{
    tcp_row *rows;
    unsigned long *inodes;
    size_t count, needed;
    (void)order;
    (void)reserved;
    if (!size) return ERROR_INVALID_PARAMETER;
    if (family != WINDOWS_AF_INET || table_class != TCP_TABLE_OWNER_PID_ALL) return ERROR_NOT_SUPPORTED;
    count = read_rows(&rows, &inodes);
    needed = sizeof(uint32_t) + count * sizeof(tcp_row);
    if (!table || *size < needed) {
        *size = (uint32_t)needed;
        free(rows);
        free(inodes);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(rows, inodes, count);
    *(uint32_t *)table = (uint32_t)count;
    if (count) memcpy((char *)table + sizeof(uint32_t), rows, count * sizeof(tcp_row));
    free(rows);
    free(inodes);
    return NO_ERROR;
}
