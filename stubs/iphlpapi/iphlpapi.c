/* Stand-in for Windows' IP Helper (iphlpapi.dll): GetExtendedTcpTable for AF_INET and TCP_TABLE_OWNER_PID_ALL,
   read from /proc/net/tcp, with the owning process found through the socket's inode under /proc/<pid>/fd. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct
{
    uint32_t state, localAddr, localPort, remoteAddr, remotePort, owningPid;
} MIB_TCPROW_OWNER_PID;

/* Linux's TCP states (1 ESTABLISHED .. 11 CLOSING) in Windows' MIB_TCP_STATE numbering. */
static const uint32_t windows_states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static uint32_t owner_of(unsigned long inode)
{
    char target[64], link[600], path[600];
    struct dirent *process, *fd;
    DIR *processes = opendir("/proc"), *fds;
    uint32_t pid = 0;

    snprintf(target, sizeof target, "socket:[%lu]", inode);
    while (pid == 0 && processes != NULL && (process = readdir(processes)) != NULL)
    {
        snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
        if (process->d_name[0] < '0' || process->d_name[0] > '9' || (fds = opendir(path)) == NULL)
            continue;

        while (pid == 0 && (fd = readdir(fds)) != NULL)
        {
            ssize_t length;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
            length = readlink(path, link, sizeof link - 1);
            if (length > 0 && (link[length] = 0, strcmp(link, target) == 0))
                pid = (uint32_t)atol(process->d_name);
        }

        closedir(fds);
    }

    if (processes != NULL)
        closedir(processes);
    return pid;
}

uint32_t GetExtendedTcpTable(void *table, int *size, int sort, int af, int table_class, uint32_t reserved)
{
    MIB_TCPROW_OWNER_PID *rows = NULL;
    uint32_t count = 0, needed;
    char line[512];
    FILE *tcp;

    (void)sort;
    (void)reserved;
    if (size == NULL)
        return ERROR_INVALID_PARAMETER;
    if (af != 2 || table_class != TCP_TABLE_OWNER_PID_ALL || (tcp = fopen("/proc/net/tcp", "r")) == NULL)
        return ERROR_NOT_SUPPORTED;

    while (fgets(line, sizeof line, tcp) != NULL)
    {
        unsigned int localAddr, localPort, remoteAddr, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu",
                   &localAddr, &localPort, &remoteAddr, &remotePort, &state, &inode) != 6 || state > 11)
            continue;

        rows = realloc(rows, (count + 1) * sizeof *rows);
        rows[count].state = windows_states[state];
        rows[count].localAddr = localAddr;
        rows[count].localPort = htons((uint16_t)localPort);
        rows[count].remoteAddr = remoteAddr;
        rows[count].remotePort = htons((uint16_t)remotePort);
        rows[count].owningPid = owner_of(inode);
        count++;
    }
    fclose(tcp);

    needed = sizeof count + count * sizeof *rows;
    if (table == NULL || (uint32_t)*size < needed)
    {
        *size = (int)needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }

    memcpy(table, &count, sizeof count);
    memcpy((char *)table + sizeof count, rows, count * sizeof *rows);
    free(rows);
    return 0;
}
