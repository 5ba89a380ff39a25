/*
 * Stand-in for the Windows sign-in calls of WindowUserRolesProvider under Mono on Linux, where
 * there is no advapi32 or netapi32: RaltaNo.Configuration.dll.config maps those DllImports to this
 * library (libwinstub.so, built by the RaltaNo.Configuration project with gcc).
 *
 * It answers from the users file that the environment variable RALTANO_WINDOWS_USERS names, one
 * user a line:  name:password:full name:group,group
 * The domain or server name is not used. Strings from and to the netapi32 calls are UTF-16, as
 * Windows has them; LogonUser's are UTF-8, as Mono passes ANSI strings.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NERR_Success 0
#define NERR_UserNotFound 2221

typedef uint16_t wchar16;

/* Reads the line of user name into line; fields gets its four parts. */
static int find_user(const char *name, char *line, size_t size, char *fields[4])
{
    const char *path = getenv("RALTANO_WINDOWS_USERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int found = 0;
    if (!file)
        return 0;
    while (!found && fgets(line, (int)size, file)) {
        char *rest = line;
        line[strcspn(line, "\r\n")] = 0;
        for (int i = 0; i < 4; i++)
            fields[i] = rest ? strsep(&rest, ":") : "";
        found = strcmp(fields[0], name) == 0;
    }
    fclose(file);
    return found;
}

/* UTF-16 (BMP) to UTF-8. */
static void to_utf8(const wchar16 *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        unsigned c = *text;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* UTF-8 (up to three bytes a character) to UTF-16 at out; gives the position after its end. */
static wchar16 *to_utf16(const char *text, wchar16 *out)
{
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        if (*s < 0x80) {
            *out++ = *s++;
        } else if (*s < 0xE0) {
            *out++ = (wchar16)((s[0] & 0x1F) << 6 | (s[1] & 0x3F));
            s += 2;
        } else {
            *out++ = (wchar16)((s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F));
            s += 3;
        }
    }
    *out++ = 0;
    return out;
}

/* One buffer: count string pointers, then the strings they point at. */
static void *string_table(char *strings[], int count)
{
    size_t size = count * sizeof(wchar16 *);
    for (int i = 0; i < count; i++)
        size += (strlen(strings[i]) + 1) * sizeof(wchar16);
    wchar16 **table = malloc(size);
    wchar16 *text = (wchar16 *)(table + count);
    for (int i = 0; i < count; i++) {
        table[i] = text;
        text = to_utf16(strings[i], text);
    }
    return table;
}

int LogonUser(const char *username, const char *domain, const char *password, int type, int provider, void **token)
{
    char line[1024], *fields[4];
    if (!find_user(username, line, sizeof line, fields) || strcmp(fields[1], password ? password : "") != 0)
        return 0;
    *token = (void *)1;
    return 1;
}

/* The token of LogonUser holds nothing to release. */
int CloseHandle(void *handle)
{
    return handle != NULL;
}

/* Level 10: name, comment, user comment, full name. */
int NetUserGetInfo(const wchar16 *servername, const wchar16 *username, int level, void **bufptr)
{
    char name[256], line[1024], *fields[4];
    to_utf8(username, name, sizeof name);
    *bufptr = NULL;
    if (!find_user(name, line, sizeof line, fields))
        return NERR_UserNotFound;
    char *info[4] = { fields[0], "", "", fields[2] };
    *bufptr = string_table(info, 4);
    return NERR_Success;
}

/* Level 0: one group name a record. */
int NetUserGetLocalGroups(const wchar16 *servername, const wchar16 *username, int level, int flags,
                          void **bufptr, int prefmaxlen, int *entriesread, int *totalentries)
{
    char name[256], line[1024], *fields[4], *groups[64];
    int count = 0;
    to_utf8(username, name, sizeof name);
    *bufptr = NULL;
    *entriesread = *totalentries = 0;
    if (!find_user(name, line, sizeof line, fields))
        return NERR_UserNotFound;
    for (char *rest = fields[3], *group; count < 64 && (group = strsep(&rest, ",")); )
        if (*group)
            groups[count++] = group;
    *bufptr = string_table(groups, count);
    *entriesread = *totalentries = count;
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
