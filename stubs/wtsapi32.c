/*
 * Stand-in for wtsapi32.dll, the Remote Desktop Services session API, so that Rds.Sessions runs
 * on Linux. It is not the real host: it serves the sessions of a plain text table, read from the
 * file that WTSAPI32_SESSIONS names, else sessions.txt in the working directory.
 *
 * One session a line, fields separated by '|':
 *   id|state|station|user|domain|initial program|application name|working directory|
 *   client name|client build|client directory
 * state is a WtsConnect name (Active, Disconnected, Listen, ...). Empty lines and lines starting
 * with '#' are skipped. WTSLogoffSession ends a session for the rest of the process; the file is
 * never written.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { FIELD_ID, FIELD_STATE, FIELD_STATION, FIELD_USER, FIELD_DOMAIN, FIELD_INITIAL_PROGRAM,
       FIELD_APPLICATION, FIELD_WORKING_DIRECTORY, FIELD_CLIENT_NAME, FIELD_CLIENT_BUILD,
       FIELD_CLIENT_DIRECTORY, FIELD_COUNT };

/* In the order of WTS_CONNECTSTATE_CLASS, so a name's index is the number handed out. */
static const char *connect_states[] = { "Active", "Connected", "ConnectQuery", "Shadow",
    "Disconnected", "Idle", "Listen", "Reset", "Down", "Init" };

/* The table field of each WTS_INFO_CLASS up to WTSClientDirectory; -1 where the table has none. */
static const int info_class_fields[] = { FIELD_INITIAL_PROGRAM, FIELD_APPLICATION,
    FIELD_WORKING_DIRECTORY, -1, FIELD_ID, FIELD_USER, FIELD_STATION, FIELD_DOMAIN, FIELD_STATE,
    FIELD_CLIENT_BUILD, FIELD_CLIENT_NAME, FIELD_CLIENT_DIRECTORY };

#define MAX_LOGGED_OFF 256
static int logged_off[MAX_LOGGED_OFF];
static int logged_off_count;

typedef struct
{
    int SessionId;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFO;

static FILE *open_table(void)
{
    const char *path = getenv("WTSAPI32_SESSIONS");
    return fopen(path && *path ? path : "sessions.txt", "r");
}

static int is_logged_off(int id)
{
    for (int i = 0; i < logged_off_count; i++)
        if (logged_off[i] == id)
            return 1;
    return 0;
}

static int connect_state(const char *name)
{
    for (int i = 0; i < (int)(sizeof connect_states / sizeof *connect_states); i++)
        if (strcmp(connect_states[i], name) == 0)
            return i;
    return atoi(name);
}

/* Reads the next session that is still there into line, and points fields into it. */
static int next_session(FILE *table, char *line, int size, char **fields)
{
    while (fgets(line, size, table))
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#')
            continue;
        char *rest = line;
        for (int i = 0; i < FIELD_COUNT; i++)
        {
            fields[i] = rest;
            rest += strcspn(rest, "|");
            if (*rest)
                *rest++ = '\0';
        }
        if (!is_logged_off(atoi(fields[FIELD_ID])))
            return 1;
    }
    return 0;
}

static int find_session(int id, char *line, int size, char **fields)
{
    FILE *table = open_table();
    int found = 0;
    if (!table)
        return 0;
    while (!found && next_session(table, line, size, fields))
        found = atoi(fields[FIELD_ID]) == id;
    fclose(table);
    return found;
}

void *WTSOpenServer(const char *pServerName)
{
    static int server;
    (void)pServerName;
    return &server;
}

void WTSCloseServer(void *hServer)
{
    (void)hServer;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

/* One block: the session array, then the station names it points to. */
int WTSEnumerateSessions(void *hServer, unsigned reserved, unsigned version,
                         WTS_SESSION_INFO **ppSessionInfo, unsigned *pCount)
{
    char line[4096], *fields[FIELD_COUNT];
    size_t count = 0, names = 0;
    FILE *table = open_table();
    (void)hServer; (void)reserved; (void)version;
    if (!table)
        return 0;
    while (next_session(table, line, sizeof line, fields))
    {
        count++;
        names += strlen(fields[FIELD_STATION]) + 1;
    }
    WTS_SESSION_INFO *sessions = malloc(count * sizeof *sessions + names + 1);
    char *name = (char *)(sessions + count);
    rewind(table);
    for (size_t i = 0; i < count && next_session(table, line, sizeof line, fields); i++)
    {
        sessions[i].SessionId = atoi(fields[FIELD_ID]);
        sessions[i].State = connect_state(fields[FIELD_STATE]);
        sessions[i].pWinStationName = strcpy(name, fields[FIELD_STATION]);
        name += strlen(name) + 1;
    }
    fclose(table);
    *ppSessionInfo = sessions;
    *pCount = (unsigned)count;
    return 1;
}

int WTSQuerySessionInformation(void *hServer, int sessionId, int infoClass, void **ppBuffer,
                               unsigned *pBytesReturned)
{
    char line[4096], *fields[FIELD_COUNT];
    (void)hServer;
    if (infoClass < 0 || infoClass >= (int)(sizeof info_class_fields / sizeof *info_class_fields)
        || info_class_fields[infoClass] < 0 || !find_session(sessionId, line, sizeof line, fields))
        return 0;
    int field = info_class_fields[infoClass];
    if (field == FIELD_ID || field == FIELD_STATE || field == FIELD_CLIENT_BUILD)
    {
        int *value = malloc(sizeof *value);
        *value = field == FIELD_STATE ? connect_state(fields[field]) : atoi(fields[field]);
        *ppBuffer = value;
        *pBytesReturned = sizeof *value;
    }
    else
    {
        *ppBuffer = strdup(fields[field]);
        *pBytesReturned = (unsigned)strlen(fields[field]) + 1;
    }
    return 1;
}

int WTSLogoffSession(void *hServer, int sessionId, int wait)
{
    char line[4096], *fields[FIELD_COUNT];
    (void)hServer; (void)wait;
    if (logged_off_count == MAX_LOGGED_OFF || !find_session(sessionId, line, sizeof line, fields))
        return 0;
    logged_off[logged_off_count++] = sessionId;
    return 1;
}
