/* Stand-in for Windows' kernel32 profile-string functions, WritePrivateProfileString and
   GetPrivateProfileString, which INIFileReadWrite calls through DllImport("kernel32").
   Only these two, doing the real work on the INI file at filePath; section and key names
   are compared ignoring case, as Windows does. Built into libkernel32.so by the test project. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *ReadWholeFile(const char *filePath)
{
    FILE *file = fopen(filePath, "rb");
    long length = 0;
    char *text;
    if (file != NULL)
    {
        fseek(file, 0, SEEK_END);
        length = ftell(file);
        fseek(file, 0, SEEK_SET);
    }
    text = calloc(length + 1, 1);
    if (file != NULL)
    {
        length = (long)fread(text, 1, length, file);
        text[length] = '\0';
        fclose(file);
    }
    return text;
}

/* Trims the blanks around [*start, *end) and tells whether it equals name, ignoring case. */
static int TrimmedEquals(const char **start, const char **end, const char *name)
{
    while (*start < *end && isspace((unsigned char)**start))
    {
        (*start)++;
    }
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
    {
        (*end)--;
    }
    return name != NULL && (size_t)(*end - *start) == strlen(name) && strncasecmp(*start, name, *end - *start) == 0;
}

/* Finds [section] and key= in it: the key line's bounds (start -1 when missing) and where the section ends.
   Returns 1 when the section is there. */
static int Locate(const char *text, const char *section, const char *key,
                  long *keyStart, long *keyEnd, long *sectionEnd)
{
    const char *line = text;
    int inSection = 0;
    int sectionFound = 0;
    *keyStart = -1;
    *sectionEnd = (long)strlen(text);
    while (*line != '\0')
    {
        const char *next = strchr(line, '\n');
        const char *lineEnd = next != NULL ? next : line + strlen(line);
        const char *start = line;
        const char *end = lineEnd;
        next = next != NULL ? next + 1 : lineEnd;
        TrimmedEquals(&start, &end, NULL);
        if (start < end && *start == '[')
        {
            const char *close = memchr(start, ']', end - start);
            if (inSection)
            {
                *sectionEnd = (long)(line - text);
                return 1;
            }
            start++;
            inSection = close != NULL && TrimmedEquals(&start, &close, section);
            sectionFound |= inSection;
        }
        else if (inSection && *keyStart < 0 && start < end && *start != ';')
        {
            const char *equals = memchr(start, '=', end - start);
            if (equals != NULL && TrimmedEquals(&start, &equals, key))
            {
                *keyStart = (long)(line - text);
                *keyEnd = (long)(next - text);
            }
        }
        line = next;
    }
    return sectionFound;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *text = ReadWholeFile(filePath);
    long keyStart, keyEnd, sectionEnd;
    size_t length = strlen(text);
    const char *separator = (length > 0 && text[length - 1] != '\n') ? "\n" : "";
    FILE *file;
    int sectionFound = Locate(text, section, key, &keyStart, &keyEnd, &sectionEnd);
    file = fopen(filePath, "wb");
    if (file == NULL)
    {
        free(text);
        return 0;
    }
    if (keyStart >= 0)
    {
        fprintf(file, "%.*s%s=%s\n%s", (int)keyStart, text, key, val, text + keyEnd);
    }
    else if (sectionFound)
    {
        fprintf(file, "%.*s%s%s=%s\n%s", (int)sectionEnd, text,
                (size_t)sectionEnd == length ? separator : "", key, val, text + sectionEnd);
    }
    else
    {
        fprintf(file, "%s%s[%s]\n%s=%s\n", text, separator, section, key, val);
    }
    fclose(file);
    free(text);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char *text = ReadWholeFile(filePath);
    long keyStart, keyEnd, sectionEnd;
    const char *start = def != NULL ? def : "";
    const char *end = start + strlen(start);
    int copied;
    if (Locate(text, section, key, &keyStart, &keyEnd, &sectionEnd) && keyStart >= 0)
    {
        start = strchr(text + keyStart, '=') + 1;
        end = text + keyEnd;
        TrimmedEquals(&start, &end, NULL);
    }
    copied = (int)(end - start) < size - 1 ? (int)(end - start) : size - 1;
    if (size > 0)
    {
        memcpy(retVal, start, copied);
        retVal[copied] = '\0';
    }
    free(text);
    return size > 0 ? copied : 0;
}
