/* Stand-in for Windows' wininet.dll, built as libwininet.so beside the library so that Mono finds
   it for DllImport("wininet.dll"). It holds InternetGetCookieEx alone and answers from the cookie
   file that the browser stand-in (stubs/WebBrowser.cs) writes, as Internet Explorer and wininet
   share one cookie store: one line a site, "https://host/", a tab, and its cookies. The strings
   are UTF-8, as Mono marshals CharSet.Auto; the cookie name and the flags are not looked at. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

int InternetGetCookieEx(const char *url, const char *name, char *data, unsigned int *size,
                        unsigned int flags, void *reserved)
{
    char ruta[4096], linea[8192], *cookies = NULL;
    const char *tmp = getenv("TMPDIR");
    snprintf(ruta, sizeof ruta, "%s/wininet-cookies.txt", tmp && *tmp ? tmp : "/tmp");
    FILE *archivo = fopen(ruta, "r");
    while (archivo && !cookies && fgets(linea, sizeof linea, archivo)) {
        char *tab = strchr(linea, '\t');
        if (!tab)
            continue;
        *tab = '\0';
        tab[1 + strcspn(tab + 1, "\r\n")] = '\0';
        if (strncmp(url, linea, strlen(linea)) == 0 && tab[1])
            cookies = tab + 1;
    }
    if (archivo)
        fclose(archivo);
    if (!cookies) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    unsigned int necesario = strlen(cookies) + 1;
    if (data && *size < necesario) {
        *size = necesario;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    if (data)
        memcpy(data, cookies, necesario);
    *size = necesario;
    return 1;
}
