/* Stand-in for winspool.Drv, the Windows print spooler, because Linux has none: the raw-printing
 * calls that RawPrinterHelper P/Invokes (mapped by Mono's dllmap in PelleVo.UI.dll.config). Each
 * raw job's bytes are appended to a file named after the printer in $WINSPOOL_DIR (default
 * /tmp/winspool). Build: gcc -shared -fPIC -o libwinspool.so winspool.c */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

typedef struct { char path[4096]; FILE *job; } printer;

int OpenPrinterA(const char *name, printer **handle, void *defaults)
{
    const char *dir = getenv("WINSPOOL_DIR");
    if (!dir || !*dir) dir = "/tmp/winspool";
    mkdir(dir, 0777);
    *handle = calloc(1, sizeof(printer));
    snprintf((*handle)->path, sizeof (*handle)->path, "%s/%s", dir, name);
    return 1;
}

int StartDocPrinterA(printer *p, int level, void *docInfo)
{
    static int jobs;
    p->job = fopen(p->path, "ab");
    return p->job ? ++jobs : 0;
}

int StartPagePrinter(printer *p) { return 1; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    *written = (int)fwrite(bytes, 1, count, p->job);
    return *written == count;
}

int EndPagePrinter(printer *p) { return 1; }

int EndDocPrinter(printer *p) { return fclose(p->job) == 0; }

int ClosePrinter(printer *p) { free(p); return 1; }
