/*
 * Stand-in for the Credential Manager calls of advapi32 (CredWrite, CredRead, CredFree,
 * CredDelete), so that WindowsCredentialStore runs on Linux. It is not the real host: each
 * credential's blob is kept as a file, named after its target, in the folder that
 * ADVAPI32_CREDENTIALS names, else /tmp/advapi32-credentials, so it outlives the process as a
 * machine-wide credential does. Every string is UTF-16; a missing target sets errno to 1168,
 * ERROR_NOT_FOUND, which the caller reads as the last Win32 error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_NOT_FOUND 1168

typedef struct
{
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

typedef struct
{
    int Flags;
    int Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    int CredentialBlobSize;
    unsigned char *CredentialBlob;
    int Persist;
    int AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIAL;

static size_t target_length(const uint16_t *target)
{
    size_t length = 0;
    while (target[length])
        length++;
    return length;
}

static const char *credential_folder(void)
{
    const char *folder = getenv("ADVAPI32_CREDENTIALS");
    return folder && *folder ? folder : "/tmp/advapi32-credentials";
}

/* The file of a target: letters, digits, '-', '_' and '@' stay, every other unit is %XXXX. */
static char *credential_path(const uint16_t *target)
{
    const char *folder = credential_folder();
    char *path = malloc(strlen(folder) + 2 + 5 * target_length(target));
    char *end = path + sprintf(path, "%s/", folder);
    for (; *target; target++)
    {
        uint16_t unit = *target;
        if ((unit >= 'a' && unit <= 'z') || (unit >= 'A' && unit <= 'Z') || (unit >= '0' && unit <= '9')
            || unit == '-' || unit == '_' || unit == '@')
            *end++ = (char)unit;
        else
            end += sprintf(end, "%%%04x", unit);
    }
    *end = '\0';
    return path;
}

int CredWrite(const CREDENTIAL *credential, uint32_t flags)
{
    (void)flags;
    mkdir(credential_folder(), 0700);
    char *path = credential_path(credential->TargetName);
    FILE *file = fopen(path, "wb");
    free(path);
    if (!file)
        return 0;
    size_t written = fwrite(credential->CredentialBlob, 1, (size_t)credential->CredentialBlobSize, file);
    int error = errno;
    if (fclose(file) != 0 || written != (size_t)credential->CredentialBlobSize)
    {
        errno = error;
        return 0;
    }
    return 1;
}

/* One block that CredFree frees: the CREDENTIAL, then its target name, then its blob. */
int CredRead(const uint16_t *target, int type, int reservedFlag, CREDENTIAL **credentialPtr)
{
    (void)reservedFlag;
    char *path = credential_path(target);
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file)
    {
        errno = ERROR_NOT_FOUND;
        return 0;
    }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    size_t name_bytes = (target_length(target) + 1) * sizeof *target;
    CREDENTIAL *credential = calloc(1, sizeof *credential + name_bytes + (size_t)size);
    credential->Type = type;
    credential->TargetName = memcpy(credential + 1, target, name_bytes);
    credential->CredentialBlob = (unsigned char *)(credential + 1) + name_bytes;
    credential->CredentialBlobSize = (int)fread(credential->CredentialBlob, 1, (size_t)size, file);
    fclose(file);
    *credentialPtr = credential;
    return 1;
}

void CredFree(void *credential)
{
    free(credential);
}

int CredDelete(const uint16_t *target, int type, int flags)
{
    (void)type; (void)flags;
    char *path = credential_path(target);
    int deleted = unlink(path) == 0;
    free(path);
    if (!deleted)
        errno = ERROR_NOT_FOUND;
    return deleted;
}
