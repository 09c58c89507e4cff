/* Stand-in for Windows Installer's msi.dll, which this machine lacks: it answers from the
 * record that stubs/msiexec.exe keeps in the state folder ($STUBS_STATE, else
 * /tmp/stubs-state): products/<ProductCode> holds the version, components/<ComponentId>
 * the full path of the component's key file. stubs/build makes it libmsi.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_LOCAL 3

static int read_record(const char *kind, const char *key, char *value)
{
    char path[4096];
    const char *state = getenv("STUBS_STATE");
    if (!key || strchr(key, '/')) return -1;
    snprintf(path, sizeof path, "%s/%s/%s", state && *state ? state : "/tmp/stubs-state", kind, key);
    FILE *f = fopen(path, "r");
    if (!f) return -1;
    size_t n = fread(value, 1, 4095, f);
    fclose(f);
    while (n > 0 && (value[n - 1] == '\n' || value[n - 1] == '\r')) n--;
    value[n] = 0;
    return (int)n;
}

static uint32_t copy_out(const char *value, char *buf, uint32_t *len)
{
    uint32_t n = (uint32_t)strlen(value);
    if (!buf || n >= *len) {
        *len = n;
        return buf ? ERROR_MORE_DATA : 0;
    }
    memcpy(buf, value, n + 1);
    *len = n;
    return 0;
}

uint32_t MsiGetProductInfo(const char *product, const char *property, char *buf, uint32_t *len)
{
    char value[4096];
    if (read_record("products", product, value) < 0) return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(property, "VersionString") != 0) return ERROR_UNKNOWN_PROPERTY;
    return copy_out(value, buf, len);
}

int32_t MsiLocateComponent(const char *component, char *buf, uint32_t *len)
{
    char value[4096];
    if (read_record("components", component, value) <= 0) return INSTALLSTATE_UNKNOWN;
    return copy_out(value, buf, len) == 0 ? INSTALLSTATE_LOCAL : INSTALLSTATE_UNKNOWN;
}

uint32_t MsiEnumProductsEx(const char *product, const char *sid, uint32_t context, uint32_t index,
                           char *installedProduct, uint32_t *installedContext, char *sidBuf, uint32_t *sidLen)
{
    char value[4096];
    if (index > 0 || read_record("products", product, value) < 0) return ERROR_NO_MORE_ITEMS;
    if (sidLen) *sidLen = 0;
    return 0;
}
