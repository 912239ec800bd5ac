/* Shared by the coredll.dll and BtMiniSdk.dll stand-ins: the folder that holds the device's state,
   as a reader can see it, is CE_ROOT, else the current folder. */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>

static void ce_path(char *out, const char *name)
{
    const char *root = getenv("CE_ROOT");
    snprintf(out, PATH_MAX, "%s/%s", root && *root ? root : ".", name);
}
