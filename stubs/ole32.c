/* Stand-in for the COM library's CLSIDFromProgID, built as libole32.so beside AceLoader.dll: looks
   the ProgID up in Mono's registry files ($MONO_REGISTRY_PATH, else /etc/mono/registry), where its
   key ClassesRoot/<progid lower-cased>/clsid holds the CLSID as its default value. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define CO_E_CLASSSTRING ((int32_t)0x800401F3)

int32_t CLSIDFromProgID(const uint16_t *progid, GUID *clsid)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char name[256], path[4096], text[4096];
    size_t n;
    for (n = 0; progid[n]; n++) {
        if (progid[n] > 127 || n + 1 >= sizeof name)
            return CO_E_CLASSSTRING;
        name[n] = (char)tolower(progid[n]);
    }
    name[n] = '\0';
    snprintf(path, sizeof path, "%s/ClassesRoot/%s/clsid/values.xml", root ? root : "/etc/mono/registry", name);
    FILE *f = fopen(path, "r");
    if (!f)
        return CO_E_CLASSSTRING;
    n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = '\0';
    /* The default value: <value name="" type="string">{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}</value> */
    char *value = strstr(text, "name=\"\"");
    value = value ? strchr(value, '>') : NULL;
    unsigned int d[11];
    if (!value || sscanf(value, ">{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d[0], &d[1], &d[2],
                         &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return CO_E_CLASSSTRING;
    clsid->data1 = d[0];
    clsid->data2 = (uint16_t)d[1];
    clsid->data3 = (uint16_t)d[2];
    for (n = 0; n < 8; n++)
        clsid->data4[n] = (uint8_t)d[3 + n];
    return 0;
}
