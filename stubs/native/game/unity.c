/*
 * Stand-in for the game's IL2CPP module (libGameAssembly): the engine half. It holds the few
 * UnityEngine classes the plugin looks up (Application, QualitySettings, Object, Texture,
 * Texture2D, Texture2DArray, Screen, GUI, GUISkin, GUIStyle, Event, GUIUtility) with plain bodies,
 * plus the Steamworks.NET NativeMethods / SteamNetworkingMessages forwarders to the Steam stand-in.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "rt.h"
#include "game.h"

#define API __attribute__((visibility("default")))

int env_int(const char *n, int def) {
    const char *s = getenv(n);
    char *e;
    if (!s || !*s) return def;
    long v = strtol(s, &e, 10);
    return *e ? def : (int)v;
}

void mkdirs(const char *path) {
    char *p = strdup(path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
    mkdir(p, 0777);
    free(p);
}

/* ---------- UnityEngine (CoreModule) ---------- */
typedef struct { Obj o; Str *name; } UObject;
typedef struct { UObject u; int32_t filter, wrap; } Texture;
typedef struct { Texture t; int32_t w, h, d, format; uint8_t mip, linear, applied; Arr *pixels; } TexArray;
typedef struct { Obj o; int32_t type; float x, y; int32_t key; uint16_t ch; uint8_t control, used; } Event;
typedef struct { Obj o; int32_t fontSize; uint8_t wordWrap; } Style;
typedef struct { Obj o; Style *label; } Skin;

Class *k_texarr, *k_tex2d;
static Class *k_style, *k_skin, *k_event;
int target_fps = -1, quit_requested;
int vsync = 1; /* as in the engine: with vsync on (a 60 Hz display) targetFrameRate is ignored */
static Obj *white;
static Skin *skin;
static Event *event;
static int event_present;
static char *clipboard;
static Color gui_color = {1, 1, 1, 1};

HOOKABLE(void *, Application_get_version, (void *mi), (mi)) {
    const char *v = getenv("MOON_STUB_GAME_VERSION");
    return rt_str(v ? v : "1.0.7");
}
HOOKABLE(void *, Application_get_persistentDataPath, (void *mi), (mi)) {
    static char *path;
    if (!path) {
        const char *v = getenv("MOON_STUB_PERSISTENT_DATA");
        if (v && *v) path = strdup(v);
        else {
            char cwd[4096];
            if (!getcwd(cwd, sizeof cwd - 16)) strcpy(cwd, ".");
            path = malloc(strlen(cwd) + 16);
            sprintf(path, "%s/persistent", cwd);
        }
        mkdirs(path);
    }
    return rt_str(path);
}
HOOKABLE(void, Application_set_targetFrameRate, (int32_t v, void *mi), (v, mi)) { target_fps = v; }
HOOKABLE(int32_t, Application_get_targetFrameRate, (void *mi), (mi)) { return target_fps; }
HOOKABLE(void, Application_Quit, (void *mi), (mi)) { quit_requested = 1; }
HOOKABLE(void, QualitySettings_set_vSyncCount, (int32_t v, void *mi), (v, mi)) { vsync = v; }
HOOKABLE(int32_t, QualitySettings_get_vSyncCount, (void *mi), (mi)) { return vsync; }
HOOKABLE(void, UObject_set_name, (void *self, void *v, void *mi), (self, v, mi)) { ((UObject *)self)->name = v; }
HOOKABLE(void *, UObject_get_name, (void *self, void *mi), (self, mi)) { return ((UObject *)self)->name; }
HOOKABLE(void, Texture_set_filterMode, (void *self, int32_t v, void *mi), (self, v, mi)) { ((Texture *)self)->filter = v; }
HOOKABLE(void, Texture_set_wrapMode, (void *self, int32_t v, void *mi), (self, v, mi)) { ((Texture *)self)->wrap = v; }
HOOKABLE(void *, Texture2D_get_whiteTexture, (void *mi), (mi)) { return white; }
HOOKABLE(void, Texture2DArray_ctor6, (void *self, int32_t w, int32_t h, int32_t d, int32_t f, uint8_t mip, uint8_t lin, void *mi),
         (self, w, h, d, f, mip, lin, mi)) {
    TexArray *t = self;
    t->w = w; t->h = h; t->d = d; t->format = f; t->mip = mip; t->linear = lin;
}
HOOKABLE(void, Texture2DArray_ctor5, (void *self, int32_t w, int32_t h, int32_t d, int32_t f, uint8_t mip, void *mi),
         (self, w, h, d, f, mip, mi)) {
    Texture2DArray_ctor6(self, w, h, d, f, mip, 0, mi);
}
HOOKABLE(void, Texture2DArray_SetPixelData_Single, (void *self, void *data, int32_t mip, int32_t el, int32_t start, void *mi),
         (self, data, mip, el, start, mi)) {
    if (!data) { rt_throw(c_nre, "SetPixelData: data is null"); return; }
    ((TexArray *)self)->pixels = data;
}
HOOKABLE(void, Texture2DArray_Apply, (void *self, uint8_t mips, uint8_t unreadable, void *mi), (self, mips, unreadable, mi)) {
    ((TexArray *)self)->applied = 1;
}
static void screen_size(int *w, int *h) {
    const char *s = getenv("MOON_STUB_SCREEN");
    *w = 1280; *h = 720;
    if (s && sscanf(s, "%dx%d", w, h) != 2) { *w = 1280; *h = 720; }
}
HOOKABLE(int32_t, Screen_get_width, (void *mi), (mi)) { int w, h; screen_size(&w, &h); return w; }
HOOKABLE(int32_t, Screen_get_height, (void *mi), (mi)) { int w, h; screen_size(&w, &h); return h; }

/* ---------- UnityEngine (IMGUIModule) ---------- */
static FILE *label_file(void) {
    static FILE *f;
    static int tried;
    if (!tried) {
        tried = 1;
        const char *p = getenv("MOON_STUB_LABEL_LOG");
        if (p && *p && (f = fopen(p, "a"))) setvbuf(f, NULL, _IOLBF, 0);
    }
    return f;
}
void label_log(const char *what, const char *text) {
    FILE *f = label_file();
    if (!f) return;
    fprintf(f, "%d\t%s\t", frame_no, what);
    for (const char *t = text; *t; t++) fputc(*t == '\n' || *t == '\r' || *t == '\t' ? ' ' : *t, f);
    fputc('\n', f);
    fflush(f);
}
HOOKABLE(void, GUI_Label, (Rect r, void *text, void *style, void *mi), (r, text, style, mi)) {
    char where[128], *t = rt_utf8(text);
    snprintf(where, sizeof where, "%g %g %g %g", r.x, r.y, r.w, r.h);
    label_log(where, t);
    free(t);
}
HOOKABLE(void, GUI_DrawTexture, (Rect r, void *tex, void *mi), (r, tex, mi)) {}
HOOKABLE(void, GUI_set_color, (Color c, void *mi), (c, mi)) { gui_color = c; }
HOOKABLE(void *, GUI_get_skin, (void *mi), (mi)) { return skin; }
HOOKABLE(void *, GUISkin_get_label, (void *self, void *mi), (self, mi)) { return ((Skin *)self)->label; }
HOOKABLE(void, GUIStyle_ctor, (void *self, void *other, void *mi), (self, other, mi)) {
    if (other) { ((Style *)self)->fontSize = ((Style *)other)->fontSize; ((Style *)self)->wordWrap = ((Style *)other)->wordWrap; }
}
HOOKABLE(void, GUIStyle_set_fontSize, (void *self, int32_t v, void *mi), (self, v, mi)) { ((Style *)self)->fontSize = v; }
HOOKABLE(void, GUIStyle_set_wordWrap, (void *self, uint8_t v, void *mi), (self, v, mi)) { ((Style *)self)->wordWrap = v; }
HOOKABLE(void *, Event_get_current, (void *mi), (mi)) { return event_present ? event : NULL; }
HOOKABLE(int32_t, Event_get_type, (void *self, void *mi), (self, mi)) { return ((Event *)self)->type; }
HOOKABLE(Vec2, Event_get_mousePosition, (void *self, void *mi), (self, mi)) { return (Vec2){((Event *)self)->x, ((Event *)self)->y}; }
HOOKABLE(int32_t, Event_get_keyCode, (void *self, void *mi), (self, mi)) { return ((Event *)self)->key; }
HOOKABLE(uint16_t, Event_get_character, (void *self, void *mi), (self, mi)) { return ((Event *)self)->ch; }
HOOKABLE(uint8_t, Event_get_control, (void *self, void *mi), (self, mi)) { return ((Event *)self)->control; }
HOOKABLE(void, Event_Use, (void *self, void *mi), (self, mi)) { ((Event *)self)->used = 1; ((Event *)self)->type = 12; }
HOOKABLE(void *, GUIUtility_get_systemCopyBuffer, (void *mi), (mi)) { return rt_str(clipboard ? clipboard : ""); }

API void moon_game_event(int type, float x, float y, int keyCode, int character, int control) {
    event->type = type; event->x = x; event->y = y; event->key = keyCode;
    event->ch = (uint16_t)character; event->control = control != 0; event->used = 0;
    event_present = type != -1;
}
API int moon_game_event_used(void) { return event->used; }
API void moon_game_set_clipboard(const char *s) { free(clipboard); clipboard = strdup(s ? s : ""); }

/* ---------- Steamworks.NET forwarders to the Steam stand-in ---------- */
void *steam_sym(const char *n) {
    static void *h;
    void *p = dlsym(RTLD_DEFAULT, n);
    if (p) return p;
    if (!h) h = dlopen("steam_api64", RTLD_NOLOAD | RTLD_LAZY);
    return h ? dlsym(h, n) : NULL;
}
#define ACC(N) HOOKABLE(void *, NM_##N, (void *mi), (mi)) { STEAM(f, #N); return f ? ((void *(*)(void))f)() : NULL; }
ACC(SteamAPI_SteamGameServer_v015)
ACC(SteamAPI_SteamGameServerNetworkingMessages_SteamAPI_v002)
ACC(SteamAPI_SteamGameServerNetworkingSockets_SteamAPI_v012)
ACC(SteamAPI_SteamNetworkingUtils_SteamAPI_v004)
ACC(SteamAPI_SteamUser_v023)
ACC(SteamAPI_SteamNetworkingMessages_SteamAPI_v002)
#define NMF(N) "SteamAPI_ISteamNetworkingMessages_" #N
HOOKABLE(int32_t, NM_Send, (void *i, void *id, void *data, int32_t size, int32_t flags, int32_t ch, void *mi), (i, id, data, size, flags, ch, mi)) {
    STEAM(f, NMF(SendMessageToUser));
    return f ? ((int (*)(void *, const void *, const void *, uint32_t, int, int))f)(i, id, data, (uint32_t)size, flags, ch) : 3;
}
HOOKABLE(int32_t, NM_Receive, (void *i, int32_t ch, void *arr, int32_t max, void *mi), (i, ch, arr, max, mi)) {
    STEAM(f, NMF(ReceiveMessagesOnChannel));
    Arr *a = arr;
    if (!f || !a) return 0;
    if ((uintptr_t)max > a->max) max = (int32_t)a->max;
    return ((int (*)(void *, int, void **, int))f)(i, ch, rt_adata(a), max);
}
HOOKABLE(uint8_t, NM_Accept, (void *i, void *id, void *mi), (i, id, mi)) {
    STEAM(f, NMF(AcceptSessionWithUser));
    return f ? ((uint8_t (*)(void *, const void *))f)(i, id) : 0;
}
HOOKABLE(uint8_t, NM_Close, (void *i, void *id, void *mi), (i, id, mi)) {
    STEAM(f, NMF(CloseSessionWithUser));
    return f ? ((uint8_t (*)(void *, const void *))f)(i, id) : 0;
}
HOOKABLE(uint8_t, NM_CloseChannel, (void *i, void *id, int32_t ch, void *mi), (i, id, ch, mi)) {
    STEAM(f, NMF(CloseChannelWithUser));
    return f ? ((uint8_t (*)(void *, const void *, int))f)(i, id, ch) : 0;
}
HOOKABLE(int32_t, NM_Info, (void *i, void *id, void *info, void *st, void *mi), (i, id, info, st, mi)) {
    STEAM(f, NMF(GetSessionConnectionInfo));
    return f ? ((int (*)(void *, const void *, void *, void *))f)(i, id, info, st) : 0;
}
#define CLIENT NM_SteamAPI_SteamNetworkingMessages_SteamAPI_v002(NULL)
HOOKABLE(int32_t, SNM_Send, (void *id, void *data, int32_t size, int32_t flags, int32_t ch, void *mi), (id, data, size, flags, ch, mi)) {
    return NM_Send(CLIENT, id, data, size, flags, ch, NULL);
}
HOOKABLE(int32_t, SNM_Receive, (int32_t ch, void *arr, int32_t max, void *mi), (ch, arr, max, mi)) { return NM_Receive(CLIENT, ch, arr, max, NULL); }
HOOKABLE(uint8_t, SNM_Accept, (void *id, void *mi), (id, mi)) { return NM_Accept(CLIENT, id, NULL); }
HOOKABLE(uint8_t, SNM_Close, (void *id, void *mi), (id, mi)) { return NM_Close(CLIENT, id, NULL); }
HOOKABLE(uint8_t, SNM_CloseChannel, (void *id, int32_t ch, void *mi), (id, ch, mi)) { return NM_CloseChannel(CLIENT, id, ch, NULL); }
HOOKABLE(int32_t, SNM_Info, (void *id, void *info, void *st, void *mi), (id, info, st, mi)) { return NM_Info(CLIENT, id, info, st, NULL); }

void unity_register(void) {
    Class *uobj = rt_class(img_core, "UnityEngine", "Object", c_object, sizeof(UObject)), *k;
    k = rt_class(img_core, "UnityEngine", "Application", c_object, 16);
    SS(k, Application, get_version, TS, "");
    SS(k, Application, get_persistentDataPath, TS, "");
    SS(k, Application, set_targetFrameRate, TV, TI);
    SS(k, Application, get_targetFrameRate, TI, "");
    SS(k, Application, Quit, TV, "");
    k = rt_class(img_core, "UnityEngine", "QualitySettings", c_object, 16);
    SS(k, QualitySettings, set_vSyncCount, TV, TI);
    SS(k, QualitySettings, get_vSyncCount, TI, "");
    II(uobj, UObject, set_name, TV, TS);
    II(uobj, UObject, get_name, TS, "");
    Class *tex = rt_class(img_core, "UnityEngine", "Texture", uobj, sizeof(Texture));
    II(tex, Texture, set_filterMode, TV, "UnityEngine.FilterMode");
    II(tex, Texture, set_wrapMode, TV, "UnityEngine.TextureWrapMode");
    k_tex2d = rt_class(img_core, "UnityEngine", "Texture2D", tex, sizeof(Texture));
    SS(k_tex2d, Texture2D, get_whiteTexture, "UnityEngine.Texture2D", "");
    white = rt_new(k_tex2d);
    k = k_texarr = rt_class(img_core, "UnityEngine", "Texture2DArray", tex, sizeof(TexArray));
    I(k, ".ctor", Texture2DArray_ctor6, TV, TI "," TI "," TI ",UnityEngine.TextureFormat," TB "," TB);
    I(k, ".ctor", Texture2DArray_ctor5, TV, TI "," TI "," TI ",UnityEngine.TextureFormat," TB);
    Method *def = I(k, "SetPixelData", NULL, TV, "T[]," TI "," TI "," TI);
    Method *inst = I(k, "SetPixelData", Texture2DArray_SetPixelData_Single, TV, "System.Single[]," TI "," TI "," TI);
    k->nm--; /* the instantiation is reachable only through MakeGenericMethod */
    def->garg = c_single->type; def->ginst = inst; inst->gdef = def;
    II(k, Texture2DArray, Apply, TV, TB "," TB);
    k = rt_class(img_core, "UnityEngine", "Screen", c_object, 16);
    SS(k, Screen, get_width, TI, "");
    SS(k, Screen, get_height, TI, "");

    k = rt_class(img_imgui, "UnityEngine", "GUI", c_object, 16);
    SS(k, GUI, Label, TV, "UnityEngine.Rect," TS ",UnityEngine.GUIStyle");
    SS(k, GUI, DrawTexture, TV, "UnityEngine.Rect,UnityEngine.Texture");
    SS(k, GUI, set_color, TV, "UnityEngine.Color");
    SS(k, GUI, get_skin, "UnityEngine.GUISkin", "");
    k_skin = rt_class(img_imgui, "UnityEngine", "GUISkin", c_object, sizeof(Skin));
    II(k_skin, GUISkin, get_label, "UnityEngine.GUIStyle", "");
    k_style = rt_class(img_imgui, "UnityEngine", "GUIStyle", c_object, sizeof(Style));
    I(k_style, ".ctor", GUIStyle_ctor, TV, "UnityEngine.GUIStyle");
    II(k_style, GUIStyle, set_fontSize, TV, TI);
    II(k_style, GUIStyle, set_wordWrap, TV, TB);
    skin = (Skin *)rt_new(k_skin);
    skin->label = (Style *)rt_new(k_style);
    skin->label->fontSize = 14;
    k = k_event = rt_class(img_imgui, "UnityEngine", "Event", c_object, sizeof(Event));
    SS(k, Event, get_current, "UnityEngine.Event", "");
    II(k, Event, get_type, "UnityEngine.EventType", "");
    II(k, Event, get_mousePosition, "UnityEngine.Vector2", "");
    II(k, Event, get_keyCode, "UnityEngine.KeyCode", "");
    II(k, Event, get_character, "System.Char", "");
    II(k, Event, get_control, TB, "");
    II(k, Event, Use, TV, "");
    event = (Event *)rt_new(k_event);
    event->type = -1;
    k = rt_class(img_imgui, "UnityEngine", "GUIUtility", c_object, 16);
    SS(k, GUIUtility, get_systemCopyBuffer, TS, "");

    k = rt_class(img_steam, "Steamworks", "NativeMethods", c_object, 16);
#define NMS(N, F, R, PS) S(k, "ISteamNetworkingMessages_" #N, F, R, PS)
    NMS(SendMessageToUser, NM_Send, TI, TP "," TP "," TP ",System.UInt32," TI "," TI);
    NMS(ReceiveMessagesOnChannel, NM_Receive, TI, TP "," TI ",System.IntPtr[]," TI);
    NMS(AcceptSessionWithUser, NM_Accept, TB, TP "," TP);
    NMS(CloseSessionWithUser, NM_Close, TB, TP "," TP);
    NMS(CloseChannelWithUser, NM_CloseChannel, TB, TP "," TP "," TI);
    NMS(GetSessionConnectionInfo, NM_Info, TI, TP "," TP "," TP "," TP);
#define NA(N) S(k, #N, NM_##N, TP, "")
    NA(SteamAPI_SteamGameServer_v015); NA(SteamAPI_SteamGameServerNetworkingMessages_SteamAPI_v002);
    NA(SteamAPI_SteamGameServerNetworkingSockets_SteamAPI_v012); NA(SteamAPI_SteamNetworkingUtils_SteamAPI_v004);
    NA(SteamAPI_SteamUser_v023); NA(SteamAPI_SteamNetworkingMessages_SteamAPI_v002);
    k = rt_class(img_steam, "Steamworks", "SteamNetworkingMessages", c_object, 16);
    S(k, "SendMessageToUser", SNM_Send, TI, TP "," TP ",System.UInt32," TI "," TI);
    S(k, "ReceiveMessagesOnChannel", SNM_Receive, TI, TI ",System.IntPtr[]," TI);
    S(k, "AcceptSessionWithUser", SNM_Accept, TB, TP);
    S(k, "CloseSessionWithUser", SNM_Close, TB, TP);
    S(k, "CloseChannelWithUser", SNM_CloseChannel, TB, TP "," TI);
    S(k, "GetSessionConnectionInfo", SNM_Info, TI, TP "," TP "," TP);
}
