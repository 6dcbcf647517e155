/*
 * Stand-in for Win32's GetPrivateProfileString (kernel32), which Mono does not have.
 * Built by src/FileUpdate.csproj into libkernel32.so beside FileUpdate.exe when not on Windows;
 * Mono's [DllImport("kernel32")] finds it there. Strings arrive as UTF-8.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* 去掉首尾空白 */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* 复制结果，截断到缓冲区大小，返回复制的长度 */
static int copy_out(const char *value, char *ret, int size)
{
    int len;
    if (ret == NULL || size <= 0)
        return 0;
    len = (int)strlen(value);
    if (len > size - 1)
        len = size - 1;
    memcpy(ret, value, len);
    ret[len] = '\0';
    return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char file[4096], line[4096], *p, *eq;
    int in_section = 0;
    FILE *f;

    if (def == NULL)
        def = "";
    if (path == NULL || section == NULL || key == NULL || strlen(path) >= sizeof(file))
        return copy_out(def, ret, size);
    strcpy(file, path);
    for (p = file; *p; p++)
        if (*p == '\\')
            *p = '/';
    f = fopen(file, "r");
    if (f == NULL)
        return copy_out(def, ret, size);
    while (fgets(line, sizeof(line), f) != NULL)
    {
        p = trim(line);
        if (*p == '[')
        {
            char *close = strchr(p, ']');
            if (close != NULL)
                *close = '\0';
            in_section = strcasecmp(trim(p + 1), section) == 0;
        }
        else if (in_section && (eq = strchr(p, '=')) != NULL)
        {
            *eq = '\0';
            if (strcasecmp(trim(p), key) == 0)
            {
                int len = copy_out(trim(eq + 1), ret, size);
                fclose(f);
                return len;
            }
        }
    }
    fclose(f);
    return copy_out(def, ret, size);
}
