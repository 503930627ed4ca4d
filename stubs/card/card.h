/*
 * The virtual card the C stand-ins share (a device: a plain stand-in). It is the folder named by
 * the environment variable DALNEVO_CARD: `reader`, `number`, `atr` (hex), `issuer.icf` once
 * stored, and one folder per key container holding `<spec>.key` per key pair and `<spec>.cer`,
 * `<spec>.req`, `<spec>.proof` per key spec (spec 0 for container-wide values). No variable or no
 * `reader` file: no card.
 */
#ifndef DALNEVO_CARD_H
#define DALNEVO_CARD_H

#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* The name the card database gives cards of this ATR. */
#define CARD_NAME "DORTELOR SecureStore Virtual Card"

static inline const char *card_folder(void) { return getenv("DALNEVO_CARD"); }

/* Path of a file on the card; container NULL for the card's own files. */
static inline void card_path(char *out, size_t size, const char *container, const char *file)
{
    if (container) snprintf(out, size, "%s/%s/%s", card_folder(), container, file);
    else snprintf(out, size, "%s/%s", card_folder(), file);
}

/* The whole file in a new buffer, or NULL when it is not there. */
static inline unsigned char *card_read(const char *container, const char *file, size_t *len)
{
    char path[4096];
    card_path(path, sizeof path, container, file);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = malloc(n + 1);
    *len = fread(data, 1, n, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

static inline int card_write(const char *container, const char *file, const void *data, size_t len)
{
    char path[4096];
    card_path(path, sizeof path, container, file);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    int ok = fwrite(data, 1, len, f) == len;
    return fclose(f) == 0 && ok;
}

static inline int card_has(const char *container, const char *file)
{
    char path[4096];
    struct stat s;
    card_path(path, sizeof path, container, file);
    return stat(path, &s) == 0;
}

/* A one-line text file (reader, number) without its line end, or "" when missing. */
static inline void card_text(const char *file, char *out, size_t size)
{
    size_t len = 0;
    unsigned char *data = card_read(NULL, file, &len);
    out[0] = 0;
    if (!data) return;
    snprintf(out, size, "%s", (char *)data);
    out[strcspn(out, "\r\n")] = 0;
    free(data);
}

static inline int card_present(void) { return card_folder() && card_has(NULL, "reader"); }

/* The card's ATR from its hex text; returns the byte count. */
static inline size_t card_atr(unsigned char *atr, size_t size)
{
    char hex[256];
    size_t n = 0;
    unsigned int b;
    card_text("atr", hex, sizeof hex);
    for (const char *p = hex; n < size && sscanf(p, "%2x", &b) == 1; p += 2) {
        atr[n++] = (unsigned char)b;
        while (p[2] == ' ') p++;
    }
    return n;
}

static inline int by_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Container names in name order; free each and the list. */
static inline char **card_containers(int *count)
{
    char **names = NULL;
    *count = 0;
    DIR *d = opendir(card_folder());
    if (!d) return NULL;
    for (struct dirent *e; (e = readdir(d));) {
        char path[4096];
        struct stat s;
        if (e->d_name[0] == '.') continue;
        card_path(path, sizeof path, e->d_name, "");
        if (stat(path, &s) != 0 || !S_ISDIR(s.st_mode)) continue;
        names = realloc(names, sizeof *names * (*count + 1));
        names[(*count)++] = strdup(e->d_name);
    }
    closedir(d);
    qsort(names, *count, sizeof *names, by_name);
    return names;
}

static inline void card_free_list(char **names, int count)
{
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
}

/* Splits "\\.\reader\container" (or a bare container); returns 0 when it names another reader. */
static inline int card_in_reader(const char *name, const char **container)
{
    char reader[512];
    *container = name ? name : "";
    if (!name || strncmp(name, "\\\\.\\", 4) != 0) return 1;
    const char *end = strchr(name + 4, '\\');
    size_t n = end ? (size_t)(end - name - 4) : strlen(name + 4);
    *container = end ? end + 1 : "";
    card_text("reader", reader, sizeof reader);
    return strlen(reader) == n && strncmp(reader, name + 4, n) == 0;
}

/* Whether a card file holds a value for the container, in any key spec. */
static inline int card_has_any(const char *container, const char *kind)
{
    char file[32];
    for (int spec = 0; spec <= 2; spec++) {
        snprintf(file, sizeof file, "%d.%s", spec, kind);
        if (card_has(container, file)) return 1;
    }
    return 0;
}

#endif
