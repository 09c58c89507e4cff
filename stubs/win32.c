/* Stand-in for the Windows User32.dll and Kernel32.dll functions that the bootstrapper
 * calls, for Mono on Linux, which has neither. stubs/build makes it libUser32.so and
 * libuser32.so; stubs/start also puts it in LD_PRELOAD, where Mono finds "kernel32.dll". */
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef void *(*image_loaded_fn)(const char *);
typedef void *(*class_from_name_fn)(void *, const char *, const char *);
typedef void *(*method_from_name_fn)(void *, const char *, int);
typedef void *(*runtime_invoke_fn)(void *, void *, void **, void **);

/* Queues the message for the window, as Windows does: Mono's Windows Forms keeps the
 * queue, reached through System.Windows.Forms.XplatUI.PostMessage. */
int32_t PostMessage(void *hWnd, uint32_t msg, void *wParam, void *lParam)
{
    static void *method;
    if (!method) {
        image_loaded_fn image_loaded = (image_loaded_fn)dlsym(RTLD_DEFAULT, "mono_image_loaded");
        class_from_name_fn class_from_name = (class_from_name_fn)dlsym(RTLD_DEFAULT, "mono_class_from_name");
        method_from_name_fn method_from_name = (method_from_name_fn)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        void *image = image_loaded ? image_loaded("System.Windows.Forms") : NULL;
        void *klass = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
        method = klass ? method_from_name(klass, "PostMessage", 4) : NULL;
        if (!method) return 0;
    }
    runtime_invoke_fn invoke = (runtime_invoke_fn)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *args[4] = { &hWnd, &msg, &wParam, &lParam };
    void *exc = NULL;
    invoke(method, NULL, args, &exc);
    return exc == NULL;
}

int32_t DestroyIcon(void *handle)
{
    return 1; /* the icon's memory is Mono's */
}

/* The global atom table, shared by all processes: a file a string atom in the state
 * folder, named by the atom's id, holding its name (case-insensitive, as on Windows). */
static char *atom_path(char *path, int32_t id)
{
    const char *state = getenv("STUBS_STATE");
    if (!state || !*state) state = "/tmp/stubs-state";
    snprintf(path, 4096, "%s", state);
    mkdir(path, 0777);
    snprintf(path, 4096, "%s/atoms", state);
    mkdir(path, 0777);
    if (id) snprintf(path + strlen(path), 64, "/%04X", (unsigned)id);
    return path;
}

static void atom_name(const uint16_t *s, char *name)
{
    int n = 0;
    for (; *s && n < 255 * 3; s++) {
        uint16_t c = *s < 128 ? (uint16_t)(*s >= 'A' && *s <= 'Z' ? *s + 32 : *s) : *s;
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 0x3F); }
        else { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
    }
    name[n] = 0;
}

int32_t GlobalFindAtom(const uint16_t *lpString)
{
    char path[4096], name[1024], text[1024];
    struct dirent *entry;
    int32_t found = 0;
    atom_name(lpString, name);
    DIR *dir = opendir(atom_path(path, 0));
    while (dir && !found && (entry = readdir(dir))) {
        if (entry->d_name[0] == '.') continue;
        FILE *f = fopen(atom_path(path, (int32_t)strtol(entry->d_name, NULL, 16)), "r");
        if (!f) continue;
        size_t n = fread(text, 1, sizeof text - 1, f);
        fclose(f);
        text[n] = 0;
        if (strcmp(text, name) == 0) found = (int32_t)strtol(entry->d_name, NULL, 16);
    }
    if (dir) closedir(dir);
    return found;
}

int32_t GlobalAddAtom(const uint16_t *lpString)
{
    char path[4096], name[1024];
    int32_t id = GlobalFindAtom(lpString);
    atom_name(lpString, name);
    for (int32_t next = 0xC000; !id && next <= 0xFFFF; next++) {
        int fd = open(atom_path(path, next), O_CREAT | O_EXCL | O_WRONLY, 0666);
        if (fd < 0) continue;
        if (write(fd, name, strlen(name)) >= 0) id = next;
        close(fd);
    }
    return id;
}

int32_t GlobalDeleteAtom(int32_t nAtom)
{
    char path[4096];
    return unlink(atom_path(path, nAtom)) == 0 ? 0 : nAtom;
}
