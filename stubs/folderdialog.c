/*
 * Stand-in for the Windows shell folder dialog, which this machine lacks: the two exports that
 * FolderPicker calls, ole32.dll!CoCreateInstance (the FileOpenDialog class only) and
 * shell32.dll!SHCreateItemFromParsingName, with COM objects laid out as the IFileDialog and
 * IShellItem declarations in src/GameLocator.cs expect. Show() asks for the folder on the
 * terminal; an empty line or the end of input cancels. stubs/build compiles it into
 * stubs/generated/lib as libole32.dll.so and libshell32.dll.so.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define HRESULT_CANCELLED ((HRESULT)0x800704C7)
#define HRESULT_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IFileDialog = {0x42f85136, 0xdb7e, 0x439c, {0x85, 0xf1, 0xe4, 0x07, 0x5d, 0x13, 0x5f, 0xc8}};
static const GUID IID_IShellItem = {0x43826d1e, 0xe718, 0x42ee, {0xbc, 0x55, 0xa1, 0xe2, 0x61, 0xc3, 0x7b, 0xfe}};
static const GUID CLSID_FileOpenDialog = {0xdc1c5a9c, 0xe88a, 0x4dde, {0xa5, 0xa1, 0x60, 0xf8, 0x2a, 0x20, 0xae, 0xf7}};

/* Every object starts with its vtable, as COM requires. */
typedef struct Object {
    void **vtable;
    long refs;
    const GUID *iid;
    void (*destroy)(struct Object *);
} Object;

typedef struct { Object base; char *path; } Item;
typedef struct { Object base; uint32_t options; char *title; Object *folder; char *result; } Dialog;

typedef uint32_t (*RefFunction)(Object *);
typedef HRESULT (*DisplayNameFunction)(Object *, uint32_t, WCHAR **);

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self) { return (uint32_t)__atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Object *self)
{
    long refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        self->destroy(self);
        free(self);
    }
    return (uint32_t)refs;
}

/* Slots the program never calls. */
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static char *Convert(const char *to, const char *from, const char *input, size_t bytes, size_t *written)
{
    iconv_t converter = iconv_open(to, from);
    if (converter == (iconv_t)-1) return NULL;
    size_t room = bytes * 4 + 4, left = room;
    char *output = calloc(1, room), *cursor = output, *source = (char *)input;
    if (output && iconv(converter, &source, &bytes, &cursor, &left) == (size_t)-1) {
        free(output);
        output = NULL;
    }
    iconv_close(converter);
    if (written) *written = room - left;
    return output;
}

static char *FromWide(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    return Convert("UTF-8", "UTF-16LE", (const char *)text, length * sizeof(WCHAR), NULL);
}

/* IShellItem */
static void DestroyItem(Object *self) { free(((Item *)self)->path); }

static HRESULT GetDisplayName(Item *self, uint32_t kind, WCHAR **name)
{
    (void)kind;
    if (!name) return E_POINTER;
    size_t written;
    WCHAR *wide = (WCHAR *)Convert("UTF-16LE", "UTF-8", self->path, strlen(self->path), &written);
    if (!wide) return E_OUTOFMEMORY;
    /* The caller frees it with CoTaskMemFree, which is free() here. */
    wide[written / sizeof(WCHAR)] = 0;
    *name = wide;
    return S_OK;
}

static void *ItemVtable[] = {
    QueryInterface, AddRef, Release, NotImplemented, NotImplemented, GetDisplayName, NotImplemented,
    NotImplemented,
};

static Item *NewItem(const char *path)
{
    Item *item = calloc(1, sizeof(Item));
    if (!item) return NULL;
    item->base = (Object){ItemVtable, 1, &IID_IShellItem, DestroyItem};
    item->path = strdup(path);
    return item;
}

static char *ItemPath(Object *item)
{
    WCHAR *wide = NULL;
    if (((DisplayNameFunction)item->vtable[5])(item, 0x80058000u, &wide) < 0 || !wide) return NULL;
    char *path = FromWide(wide);
    free(wide);
    return path;
}

/* IFileDialog */
static void DestroyDialog(Object *self)
{
    Dialog *dialog = (Dialog *)self;
    if (dialog->folder) ((RefFunction)dialog->folder->vtable[2])(dialog->folder);
    free(dialog->title);
    free(dialog->result);
}

static int ReadLine(char *line, size_t size)
{
    size_t length = 0;
    char character;
    ssize_t count;
    while ((count = read(STDIN_FILENO, &character, 1)) == 1 && character != '\n')
        if (length + 1 < size) line[length++] = character;
    line[length] = 0;
    if (length && line[length - 1] == '\r') line[--length] = 0;
    return count == 1 || length > 0;
}

static HRESULT Show(Dialog *self, void *parent)
{
    (void)parent;
    /* .NET leaves the terminal without echo and line mode after its own reads. */
    struct termios saved, reading;
    int terminal = tcgetattr(STDIN_FILENO, &saved) == 0;
    if (terminal) {
        reading = saved;
        reading.c_lflag |= ECHO | ICANON;
        reading.c_iflag |= ICRNL;
        tcsetattr(STDIN_FILENO, TCSANOW, &reading);
    }
    printf("\n%s\n", self->title ? self->title : "Select a folder");
    char *current = self->folder ? ItemPath(self->folder) : NULL;
    if (current) printf("Current folder: %s\n", current);
    free(current);
    HRESULT result = HRESULT_CANCELLED;
    char line[4096];
    struct stat info;
    for (;;) {
        printf("Folder (empty to cancel): ");
        fflush(stdout);
        if (!ReadLine(line, sizeof line) || !line[0]) break;
        if (stat(line, &info) == 0 && S_ISDIR(info.st_mode)) {
            free(self->result);
            self->result = strdup(line);
            result = S_OK;
            break;
        }
        printf("Not a folder: %s\n", line);
    }
    if (terminal) tcsetattr(STDIN_FILENO, TCSANOW, &saved);
    return result;
}

static HRESULT SetOptions(Dialog *self, uint32_t options) { self->options = options; return S_OK; }

static HRESULT GetOptions(Dialog *self, uint32_t *options)
{
    if (!options) return E_POINTER;
    *options = self->options;
    return S_OK;
}

static HRESULT SetFolder(Dialog *self, Object *item)
{
    if (item) ((RefFunction)item->vtable[1])(item);
    if (self->folder) ((RefFunction)self->folder->vtable[2])(self->folder);
    self->folder = item;
    return S_OK;
}

static HRESULT GetFolder(Dialog *self, Object **item)
{
    if (!item) return E_POINTER;
    *item = self->folder;
    if (!self->folder) return E_FAIL;
    ((RefFunction)self->folder->vtable[1])(self->folder);
    return S_OK;
}

static HRESULT SetTitle(Dialog *self, const WCHAR *title)
{
    free(self->title);
    self->title = title ? FromWide(title) : NULL;
    return S_OK;
}

static HRESULT GetResult(Dialog *self, Item **item)
{
    if (!item) return E_POINTER;
    *item = self->result ? NewItem(self->result) : NULL;
    return *item ? S_OK : E_FAIL;
}

static void *DialogVtable[] = {
    QueryInterface, AddRef, Release, Show,
    NotImplemented /* SetFileTypes */, NotImplemented /* SetFileTypeIndex */,
    NotImplemented /* GetFileTypeIndex */, NotImplemented /* Advise */, NotImplemented /* Unadvise */,
    SetOptions, GetOptions, NotImplemented /* SetDefaultFolder */, SetFolder, GetFolder,
    NotImplemented /* GetCurrentSelection */, NotImplemented /* SetFileName */,
    NotImplemented /* GetFileName */, SetTitle, NotImplemented /* SetOkButtonLabel */,
    NotImplemented /* SetFileNameLabel */, GetResult, NotImplemented /* AddPlace */,
    NotImplemented /* SetDefaultExtension */, NotImplemented /* Close */,
    NotImplemented /* SetClientGuid */, NotImplemented /* ClearClientData */, NotImplemented /* SetFilter */,
};

/* Hands out an interface of a new object, whose own reference is then dropped. */
static HRESULT Hand(Object *object, const GUID *iid, void **out)
{
    HRESULT result = QueryInterface(object, iid, out);
    Release(object);
    return result;
}

__attribute__((visibility("default")))
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer;
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &CLSID_FileOpenDialog, sizeof(GUID)) != 0) return REGDB_E_CLASSNOTREG;
    Dialog *dialog = calloc(1, sizeof(Dialog));
    if (!dialog) return E_OUTOFMEMORY;
    dialog->base = (Object){DialogVtable, 1, &IID_IFileDialog, DestroyDialog};
    return Hand(&dialog->base, iid, out);
}

__attribute__((visibility("default")))
HRESULT SHCreateItemFromParsingName(const WCHAR *path, void *context, const GUID *iid, void **out)
{
    (void)context;
    if (!out || !path) return E_POINTER;
    *out = NULL;
    char *name = FromWide(path);
    struct stat info;
    if (!name || stat(name, &info) != 0) {
        free(name);
        return HRESULT_FILE_NOT_FOUND;
    }
    Item *item = NewItem(name);
    free(name);
    return item ? Hand(&item->base, iid, out) : E_OUTOFMEMORY;
}
