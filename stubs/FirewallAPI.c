/*
 * Stand-in for FirewallAPI.dll's network isolation calls, advapi32's SID conversions and kernel32's
 * GetLastError, as EnableLoopback declares them (64-bit layout), for Mono on Linux.
 * The app containers are the package folders of $XDG_DATA_HOME/Packages (else ~/.local/share/Packages);
 * the loopback-exempt list is kept, one SID a line, in LoopbackExempt.txt beside that Packages folder.
 * Built by the program's build as libFirewallAPI.so; the program's .config maps advapi32 and kernel32.dll to it.
 */
#include <dirent.h>
#include <iconv.h>
#include <inttypes.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_SID 1337
#define SID_MAX_SUB_AUTHORITIES 15

typedef struct { void *Sid; uint32_t Attributes; } SID_AND_ATTRIBUTES;
typedef struct { uint32_t count; void *binaries; } INET_FIREWALL_AC_BINARIES;
typedef struct { uint32_t count; void *capabilities; } INET_FIREWALL_AC_CAPABILITIES;
typedef struct {
    void *appContainerSid;
    void *userSid;
    char16_t *appContainerName;
    char16_t *displayName;
    char16_t *description;
    INET_FIREWALL_AC_CAPABILITIES capabilities;
    INET_FIREWALL_AC_BINARIES binaries;
    char16_t *workingDirectory;
    char16_t *packageFullName;
} INET_FIREWALL_APP_CONTAINER;

typedef struct {
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[SID_MAX_SUB_AUTHORITIES];
} SID;

/* The header before the array that NetworkIsolationEnumAppContainers returns: its count, for the free. */
typedef struct { size_t count; size_t unused; } ENUM_HEADER;

static __thread uint32_t last_error;

uint32_t GetLastError(void)
{
    return last_error;
}

static void data_path(char *path, size_t size, const char *name)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    if (xdg && *xdg)
        snprintf(path, size, "%s/%s", xdg, name);
    else
        snprintf(path, size, "%s/.local/share/%s", getenv("HOME") ? getenv("HOME") : "", name);
}

static char16_t *to_utf16(const char *text)
{
    size_t in_left = strlen(text), out_left = (in_left + 1) * sizeof(char16_t) * 2;
    char16_t *result = calloc(1, out_left + sizeof(char16_t));
    char *in = (char *)text, *out = (char *)result;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (result && cd != (iconv_t)-1)
        iconv(cd, &in, &in_left, &out, &out_left);
    if (cd != (iconv_t)-1)
        iconv_close(cd);
    return result;
}

static SID *new_sid(uint64_t authority, const uint32_t *sub_authorities, int count)
{
    SID *sid = calloc(1, sizeof(SID));
    if (!sid)
        return NULL;
    sid->Revision = 1;
    sid->SubAuthorityCount = (uint8_t)count;
    for (int i = 0; i < 6; i++)
        sid->IdentifierAuthority[i] = (uint8_t)(authority >> (8 * (5 - i)));
    memcpy(sid->SubAuthority, sub_authorities, count * sizeof(uint32_t));
    return sid;
}

/* An app container SID, S-1-15-2- and seven numbers, derived from the lower-case name (FNV-1a). */
static SID *app_container_sid(const char *lower_name)
{
    uint32_t parts[2 + 7] = { 2 };
    for (int i = 0; i < 7; i++) {
        uint64_t hash = 14695981039346656037ULL ^ (uint64_t)i;
        for (const char *c = lower_name; *c; c++)
            hash = (hash ^ (uint8_t)*c) * 1099511628211ULL;
        parts[1 + i] = (uint32_t)(hash ^ (hash >> 32));
    }
    return new_sid(15, parts, 8);
}

uint32_t NetworkIsolationEnumAppContainers(uint32_t flags, uint32_t *count, INET_FIREWALL_APP_CONTAINER **containers)
{
    char packages[4096], folder[8192];
    struct stat st;
    struct dirent *entry;
    size_t used = 0;
    ENUM_HEADER *header = calloc(1, sizeof(ENUM_HEADER));
    (void)flags;
    *count = 0;
    *containers = NULL;
    data_path(packages, sizeof packages, "Packages");
    DIR *dir = opendir(packages);
    if (!dir || !header) {
        free(header);
        if (dir)
            closedir(dir);
        last_error = dir ? ERROR_NOT_ENOUGH_MEMORY : ERROR_FILE_NOT_FOUND;
        return last_error;
    }
    while ((entry = readdir(dir)) != NULL) {
        snprintf(folder, sizeof folder, "%s/%s", packages, entry->d_name);
        if (entry->d_name[0] == '.' || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
            continue;
        ENUM_HEADER *grown = realloc(header, sizeof(ENUM_HEADER) + (used + 1) * sizeof(INET_FIREWALL_APP_CONTAINER));
        if (!grown)
            break;
        header = grown;
        INET_FIREWALL_APP_CONTAINER *container = (INET_FIREWALL_APP_CONTAINER *)(header + 1) + used++;
        char *lower = strdup(entry->d_name);
        for (char *c = lower; *c; c++)
            if (*c >= 'A' && *c <= 'Z')
                *c += 'a' - 'A';
        memset(container, 0, sizeof *container);
        container->appContainerSid = app_container_sid(lower);
        container->appContainerName = to_utf16(lower);
        container->displayName = to_utf16(entry->d_name);
        free(lower);
    }
    closedir(dir);
    header->count = used;
    *count = (uint32_t)used;
    *containers = (INET_FIREWALL_APP_CONTAINER *)(header + 1);
    last_error = ERROR_SUCCESS;
    return ERROR_SUCCESS;
}

void NetworkIsolationFreeAppContainers(INET_FIREWALL_APP_CONTAINER *containers)
{
    if (!containers)
        return;
    ENUM_HEADER *header = (ENUM_HEADER *)containers - 1;
    for (size_t i = 0; i < header->count; i++) {
        free(containers[i].appContainerSid);
        free(containers[i].appContainerName);
        free(containers[i].displayName);
    }
    free(header);
}

int ConvertStringSidToSid(const char *text, void **sid)
{
    uint32_t parts[SID_MAX_SUB_AUTHORITIES];
    uint64_t authority;
    int count = 0, read = 0;
    *sid = NULL;
    if (!text || sscanf(text, "%*1[Ss]-1-%" SCNu64 "%n", &authority, &read) != 1 || read == 0) {
        last_error = ERROR_INVALID_SID;
        return 0;
    }
    for (text += read; *text == '-' && count < SID_MAX_SUB_AUTHORITIES; text += read) {
        if (sscanf(text, "-%" SCNu32 "%n", &parts[count++], &read) != 1) {
            last_error = ERROR_INVALID_SID;
            return 0;
        }
    }
    if (*text != '\0' || authority >> 48) {
        last_error = ERROR_INVALID_SID;
        return 0;
    }
    *sid = new_sid(authority, parts, count);
    last_error = *sid ? ERROR_SUCCESS : ERROR_NOT_ENOUGH_MEMORY;
    return *sid != NULL;
}

int ConvertSidToStringSid(const SID *sid, char **text)
{
    uint64_t authority = 0;
    *text = NULL;
    if (!sid || sid->Revision != 1 || sid->SubAuthorityCount > SID_MAX_SUB_AUTHORITIES) {
        last_error = ERROR_INVALID_SID;
        return 0;
    }
    for (int i = 0; i < 6; i++)
        authority = (authority << 8) | sid->IdentifierAuthority[i];
    char *result = malloc(32 + 11 * SID_MAX_SUB_AUTHORITIES);
    if (!result) {
        last_error = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    int length = sprintf(result, authority >> 32 ? "S-1-0x%012" PRIX64 : "S-1-%" PRIu64, authority);
    for (int i = 0; i < sid->SubAuthorityCount; i++)
        length += sprintf(result + length, "-%" PRIu32, sid->SubAuthority[i]);
    *text = result;
    last_error = ERROR_SUCCESS;
    return 1;
}

uint32_t NetworkIsolationGetAppContainerConfig(uint32_t *count, SID_AND_ATTRIBUTES **sids)
{
    char path[4096], line[512];
    size_t used = 0;
    *count = 0;
    *sids = NULL;
    data_path(path, sizeof path, "LoopbackExempt.txt");
    FILE *file = fopen(path, "r");
    if (!file) {
        last_error = ERROR_SUCCESS;
        return ERROR_SUCCESS;
    }
    while (fgets(line, sizeof line, file)) {
        void *sid;
        line[strcspn(line, "\r\n")] = '\0';
        if (!ConvertStringSidToSid(line, &sid))
            continue;
        SID_AND_ATTRIBUTES *grown = realloc(*sids, (used + 1) * sizeof(SID_AND_ATTRIBUTES));
        if (!grown) {
            free(sid);
            break;
        }
        *sids = grown;
        (*sids)[used].Sid = sid;
        (*sids)[used++].Attributes = 0;
    }
    fclose(file);
    *count = (uint32_t)used;
    last_error = ERROR_SUCCESS;
    return ERROR_SUCCESS;
}

uint32_t NetworkIsolationSetAppContainerConfig(uint32_t count, const SID_AND_ATTRIBUTES *sids)
{
    char path[4096];
    data_path(path, sizeof path, "LoopbackExempt.txt");
    FILE *file = fopen(path, "w");
    if (!file) {
        last_error = ERROR_ACCESS_DENIED;
        return last_error;
    }
    for (uint32_t i = 0; i < count; i++) {
        char *text;
        if (ConvertSidToStringSid(sids[i].Sid, &text)) {
            fprintf(file, "%s\n", text);
            free(text);
        }
    }
    fclose(file);
    last_error = ERROR_SUCCESS;
    return ERROR_SUCCESS;
}
