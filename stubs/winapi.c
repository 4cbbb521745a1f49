/*
 * Stand-in for the Windows API entries that src/Program.cs imports, for running under Mono off
 * Windows (stubs/App.config maps kernel32.dll and shell32.dll here). GetEnvironmentStringsW,
 * FreeEnvironmentStringsW and SetEnvironmentStringsW read and replace the process environment as
 * a UTF-16 block; SHGetKnownFolderPath answers FOLDERID_Downloads with the Downloads folder under
 * the home folder. Every block handed out is allocated with malloc, which Mono's
 * Marshal.FreeCoTaskMem releases with free.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

extern char **environ;

/* Converts size bytes between encodings into a zero-filled buffer that ends in at least one null
 * UTF-16 unit; returns NULL when the text cannot be converted. */
static char *convert(const char *to, const char *from, const char *text, size_t size) {
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return NULL;
    size_t left = size * 4 + 4;
    char *result = calloc(left, 1), *out = result, *in = (char *)text;
    if (result && iconv(cd, &in, &size, &out, &left) == (size_t)-1) { free(result); result = NULL; }
    iconv_close(cd);
    return result;
}

/* Entries joined with nulls, ending in an empty entry, as Windows hands the block out. */
uint16_t *GetEnvironmentStringsW(void) {
    size_t size = 1;
    for (char **entry = environ; entry && *entry; ++entry) size += strlen(*entry) + 1;
    char *block = calloc(size, 1), *cursor = block;
    if (!block) return NULL;
    for (char **entry = environ; entry && *entry; ++entry) cursor = stpcpy(cursor, *entry) + 1;
    uint16_t *wide = (uint16_t *)convert("UTF-16LE", "UTF-8", block, size);
    free(block);
    return wide;
}

int FreeEnvironmentStringsW(uint16_t *block) {
    free(block);
    return 1;
}

/* Replaces the whole environment with the block's entries; a name may begin with '='. */
int SetEnvironmentStringsW(const uint16_t *block) {
    size_t units = 0;
    while (block[units] != 0 || block[units + 1] != 0) ++units;
    char *text = convert("UTF-8", "UTF-16LE", (const char *)block, (units + 2) * 2);
    if (!text) return 0;
    clearenv();
    for (char *entry = text; *entry; entry += strlen(entry) + 1) {
        char *equals = strchr(entry + 1, '=');
        if (!equals) continue;
        *equals = 0;
        setenv(entry, equals + 1, 1);
    }
    free(text);
    return 1;
}

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } Guid;

static const Guid downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

int32_t SHGetKnownFolderPath(const Guid *id, uint32_t flags, void *token, uint16_t **path) {
    const char *home = getenv("HOME");
    *path = NULL;
    if (memcmp(id, &downloads, sizeof downloads) != 0 || !home || !*home) return (int32_t)0x80070057;
    size_t size = strlen(home) + sizeof "/Downloads";
    char *text = malloc(size);
    if (!text) return (int32_t)0x8007000E;
    strcat(strcpy(text, home), "/Downloads");
    *path = (uint16_t *)convert("UTF-16LE", "UTF-8", text, size);
    free(text);
    return *path ? 0 : (int32_t)0x80004005;
}
