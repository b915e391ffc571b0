/*
 * Stand-in for the one Windows call the installer makes through kernel32.dll,
 * WritePrivateProfileStringW, so that its ini setting runs under Mono. It is not
 * part of Windows: the installer's App.config maps kernel32.dll to this library,
 * and the build compiles it with gcc.
 *
 * Mono passes CharSet.Unicode strings as UTF-16 (two bytes a character); they are
 * turned into UTF-8. The file is read as plain text lines: the key is set in its
 * section (names compared without regard to ASCII case), the key or the section is
 * added when missing, the file is created when missing, and every other line stays.
 * Returns nonzero on success, as the Windows call does.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* Trims spaces and tabs from [*start, *end) in place. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && (**start == ' ' || **start == '\t')) (*start)++;
    while (*end > *start && ((*end)[-1] == ' ' || (*end)[-1] == '\t' || (*end)[-1] == '\r')) (*end)--;
}

static int same_name(const char *start, const char *end, const char *name)
{
    trim(&start, &end);
    return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

static int write_setting(const char *section, const char *key, const char *value, const char *path)
{
    char *text = NULL;
    long size = 0;
    FILE *file = fopen(path, "rb");
    if (file) {
        fseek(file, 0, SEEK_END);
        size = ftell(file);
        fseek(file, 0, SEEK_SET);
        text = malloc(size + 1);
        if (!text || fread(text, 1, size, file) != (size_t)size) { fclose(file); free(text); return 0; }
        fclose(file);
    } else {
        text = malloc(1);
        if (!text) return 0;
    }
    text[size] = 0;

    /* Finds the key's line in the section, or the end of the section's last non-empty line. */
    const char *replace_start = NULL, *replace_end = NULL, *insert_at = NULL;
    int in_section = 0;
    for (const char *line = text; line < text + size;) {
        const char *end = memchr(line, '\n', text + size - line);
        const char *next = end ? end + 1 : text + size;
        if (!end) end = text + size;
        const char *start = line, *stop = end;
        trim(&start, &stop);
        if (start < stop && *start == '[') {
            const char *close = memchr(start, ']', stop - start);
            in_section = close && same_name(start + 1, close, section);
        } else if (in_section && start < stop) {
            const char *equals = memchr(start, '=', stop - start);
            if (equals && same_name(start, equals, key)) { replace_start = line; replace_end = end; break; }
        }
        if (in_section && start < stop) insert_at = next;
        line = next;
    }

    file = fopen(path, "wb");
    if (!file) { free(text); return 0; }
    if (replace_start) {
        fwrite(text, 1, replace_start - text, file);
        fprintf(file, "%s=%s%s", key, value, replace_end > text && replace_end[-1] == '\r' ? "\r" : "");
        fwrite(replace_end, 1, text + size - replace_end, file);
    } else if (insert_at) {
        fwrite(text, 1, insert_at - text, file);
        if (insert_at[-1] != '\n') fputs("\r\n", file);
        fprintf(file, "%s=%s\r\n", key, value);
        fwrite(insert_at, 1, text + size - insert_at, file);
    } else {
        fwrite(text, 1, size, file);
        if (size > 0 && text[size - 1] != '\n') fputs("\r\n", file);
        fprintf(file, "[%s]\r\n%s=%s\r\n", section, key, value);
    }
    int ok = fclose(file) == 0;
    free(text);
    return ok;
}

int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *path)
{
    if (!section || !key || !value || !path) return 0;
    char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value), *p = to_utf8(path);
    int ok = s && k && v && p && write_setting(s, k, v, p);
    free(s); free(k); free(v); free(p);
    return ok;
}
