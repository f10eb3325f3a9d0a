/*
 * Stand-in for the game's IL2CPP module (libGameAssembly): the game half. It holds the
 * MoonCleaners classes of Assembly-CSharp that the plugin looks up (steam glue, session, lobby,
 * crew, world, dust chunks, save slots, main menu and the per-frame behaviours) with the plainest
 * bodies that let the plugin run, and the host-facing engine frame (moon_game_frame, moon_game_choose).
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "game.h"

#define API __attribute__((visibility("default")))

typedef struct { Obj o; uint64_t id; Str *name, *look; uint8_t ready, host, local; } Member;
typedef struct { Obj o; Obj *bound; List *pendingStrokes, *outbox; } Crew;
typedef struct { Obj o; uint64_t lobbyId; } Join;
typedef struct { Obj o; Arr *coarse, *refined; List *pages; } Chunk;
typedef struct { Obj o; Arr *data, *raw; } Page;
typedef struct { Obj o; int32_t progress, saves; List *regions; Chunk *dustChunk; } World;
typedef struct { Obj o; List *homeRows; uint8_t homeVisible; } Menu;
typedef struct { Obj o; Str *label; Action *action; uint8_t enabled; } Choice;
typedef struct { Obj o; Obj *bound; } Mask;
typedef struct { Obj o; float v[19]; } Stroke;

typedef struct {
    uint64_t lobby, hostId;
    uint8_t isHost, shiftStarted, busy, statusIsError;
    int32_t privacy;
    Str *crewName, *status;
    List *members;
    Action *lobbyChanged;
} LobbyStatics;
typedef struct { Str *gameScene; } SessionStatics;
typedef struct { int32_t steps; } JoonasStatics;
static LobbyStatics lobby_s;
static SessionStatics session_s;
static JoonasStatics joonas_s;

static Class *k_steam, *k_member, *k_crew, *k_world, *k_chunk, *k_page, *k_menu, *k_choice,
    *k_walker, *k_joonas, *k_mask, *k_prints, *k_canister, *k_stroke, *k_plain;

enum { ST_MENU, ST_LOADING, ST_WORLD };
int frame_no;
static struct {
    int started, done, quit, state, load_left, load_new, load_client, selected, sent;
    uint8_t steam_ok, newhire;
    uint64_t steam_id;
    Str *persona;
    Obj *steam, *walker, *joonas, *mask, *prints, *canister, *texarr;
    Menu *menu;
    World *world;
    Crew *crew;
    Task *tasks[64];
    int ntasks;
    struct timespec last;
} G;

static Arr *bytes_copy(Arr *src) {
    size_t n = src ? src->max : 0;
    Arr *a = rt_arr(c_byte, n);
    if (n) memcpy(rt_adata(a), rt_adata(src), n);
    return a;
}

/* persistentDataPath/MoonSessions/slot-N[/file], read through the (hookable) getter entry */
static char *slot_path(int slot, const char *file) {
    char *root = rt_utf8(Application_get_persistentDataPath(NULL));
    size_t n = strlen(root) + 64 + (file ? strlen(file) : 0);
    char *p = malloc(n);
    snprintf(p, n, "%s/MoonSessions/slot-%d%s%s", root, slot, file ? "/" : "", file ? file : "");
    free(root);
    return p;
}
static int exists(const char *p) { struct stat st; return stat(p, &st) == 0; }

/* ---------- MoonSteam ---------- */
HOOKABLE(uint8_t, MoonSteam_get_Initialized, (void *mi), (mi)) { return G.steam_ok; }
HOOKABLE(void, MoonSteam_set_Initialized, (uint8_t v, void *mi), (v, mi)) { G.steam_ok = v; }
HOOKABLE(uint64_t, MoonSteam_get_SteamId, (void *mi), (mi)) { return G.steam_id; }
HOOKABLE(void, MoonSteam_set_SteamId, (uint64_t v, void *mi), (v, mi)) { G.steam_id = v; }
HOOKABLE(void *, MoonSteam_get_PersonaName, (void *mi), (mi)) { return G.persona; }
HOOKABLE(void, MoonSteam_set_PersonaName, (void *v, void *mi), (v, mi)) { G.persona = v; }
HOOKABLE(void, MoonSteam_Start, (void *self, void *mi), (self, mi)) {
    STEAM(init, "SteamAPI_Init"); STEAM(user, "SteamAPI_SteamUser_v023"); STEAM(id, "SteamAPI_ISteamUser_GetSteamID");
    STEAM(friends, "SteamAPI_SteamFriends_v017"); STEAM(name, "SteamAPI_ISteamFriends_GetPersonaName");
    if (!init || !((int (*)(void))init)()) { fprintf(stderr, "GameAssembly stand-in: SteamAPI_Init failed\n"); return; }
    MoonSteam_set_Initialized(1, NULL);
    if (user && id) MoonSteam_set_SteamId(((uint64_t (*)(void *))id)(((void *(*)(void))user)()), NULL);
    if (friends && name) MoonSteam_set_PersonaName(rt_str(((const char *(*)(void *))name)(((void *(*)(void))friends)())), NULL);
}
HOOKABLE(void, MoonSteam_Update, (void *self, void *mi), (self, mi)) {
    STEAM(run, "SteamAPI_ManualDispatch_RunFrame"); STEAM(next, "SteamAPI_ManualDispatch_GetNextCallback");
    STEAM(fre, "SteamAPI_ManualDispatch_FreeLastCallback");
    if (!G.steam_ok || !run || !next || !fre) return;
    ((void (*)(int))run)(1);
    uint64_t msg[8];
    while (((uint8_t (*)(int, void *))next)(1, msg)) ((void (*)(int))fre)(1);
}
HOOKABLE(void, MoonSteam_OnDestroy, (void *self, void *mi), (self, mi)) {
    STEAM(shut, "SteamAPI_Shutdown");
    if (G.steam_ok && shut) ((void (*)(void))shut)();
    G.steam_ok = 0;
}

/* ---------- MoonSession / MoonLoading ---------- */
static void begin_load(int client) {
    char *p = slot_path(G.selected, "world.json");
    G.load_new = !client && !exists(p);
    free(p);
    G.load_client = client;
    G.state = ST_LOADING;
    G.load_left = env_int("MOON_STUB_LOAD_FRAMES", 5);
}
HOOKABLE(uint8_t, MoonSession_get_InMenu, (void *mi), (mi)) { return G.state == ST_MENU; }
HOOKABLE(uint8_t, MoonSession_get_InGame, (void *mi), (mi)) { return G.state == ST_WORLD; }
HOOKABLE(uint8_t, MoonLoading_get_IsLoading, (void *mi), (mi)) { return G.state == ST_LOADING; }
HOOKABLE(uint8_t, MoonSaveSlots_IsSigned, (int32_t slot, void *mi), (slot, mi)) {
    char *p = slot_path(slot, "signed");
    int r = exists(p);
    free(p);
    return (uint8_t)r;
}
HOOKABLE(int32_t, MoonSaveSlots_get_Selected, (void *mi), (mi)) { return G.selected; }
HOOKABLE(void, MoonSaveSlots_set_Selected, (int32_t v, void *mi), (v, mi)) { G.selected = v; }
HOOKABLE(void, MoonSession_StartShift, (void *mi), (mi)) {
    lobby_s.shiftStarted = 1;
    if (G.state == ST_MENU) begin_load(0);
}
HOOKABLE(void, MoonSession_LoadSelectedSlot, (void *mi), (mi)) {
    if (G.state != ST_MENU) return;
    if (!MoonSaveSlots_IsSigned(G.selected, NULL)) { rt_throw(c_exception, "The selected save slot is not signed"); return; }
    begin_load(0);
}
void MoonLobby_Leave(void *mi);
/* Both exits leave the lobby first, through its entry. */
HOOKABLE(void, MoonSession_QuitGame, (void *mi), (mi)) { MoonLobby_Leave(NULL); G.quit = 1; }
void MoonMainMenu_OnEnable(void *self, void *mi);
static void menu_create(void) {
    G.menu = (Menu *)rt_new(k_menu);
    G.menu->homeRows = rt_list();
    G.menu->homeVisible = 1;
    MoonMainMenu_OnEnable(G.menu, NULL);
}
HOOKABLE(void, MoonSession_ReturnToMenu, (void *mi), (mi)) {
    if (G.state == ST_MENU) return;
    MoonLobby_Leave(NULL);
    G.world = NULL; G.crew = NULL; G.walker = G.joonas = G.mask = G.prints = G.canister = G.texarr = NULL;
    G.newhire = 0;
    G.state = ST_MENU;
    session_s.gameScene = rt_str("MainMenu");
    if (!G.menu) menu_create();
}

/* ---------- MoonLobby ---------- */
HOOKABLE(uint8_t, MoonLobby_get_InLobby, (void *mi), (mi)) { return lobby_s.lobby != 0; }
HOOKABLE(uint8_t, MoonLobby_get_IsHost, (void *mi), (mi)) { return lobby_s.isHost; }
HOOKABLE(uint8_t, MoonLobby_get_ShiftStarted, (void *mi), (mi)) { return lobby_s.shiftStarted; }
HOOKABLE(uint8_t, MoonLobby_get_Busy, (void *mi), (mi)) { return lobby_s.busy; }
HOOKABLE(uint64_t, MoonLobby_get_LobbyId, (void *mi), (mi)) { return lobby_s.lobby; }
HOOKABLE(uint64_t, MoonLobby_get_HostId, (void *mi), (mi)) { return lobby_s.hostId; }
HOOKABLE(uint8_t, MoonLobby_IsMember, (uint64_t id, void *mi), (id, mi)) {
    List *l = lobby_s.members;
    for (int i = 0; l && i < l->count; i++)
        if (l->items[i] && ((Member *)l->items[i])->id == id) return 1;
    return 0;
}
HOOKABLE(uint8_t, MoonLobby_InSteamLobby, (uint64_t id, void *mi), (id, mi)) { return lobby_s.lobby && MoonLobby_IsMember(id, NULL); }
HOOKABLE(uint8_t, MoonLobby_CanExchangeWith, (uint64_t id, void *mi), (id, mi)) { return MoonLobby_IsMember(id, NULL); }
NOP0(MoonLobby_RefreshMembers) NOP0(MoonLobby_RefreshMembersNow) NOP0(MoonLobby_RefreshLobby) NOP0(MoonLobby_UpdatePresence) NOP0(MoonLobby_ShareLook) NOP0(MoonLobby_InviteFriends) NOP0(MoonLobby_PublishRemovals)
HOOKABLE(void, MoonLobby_Leave, (void *mi), (mi)) {
    if (lobby_s.members) lobby_s.members->count = 0;
    lobby_s.lobby = lobby_s.hostId = 0;
    lobby_s.isHost = lobby_s.shiftStarted = lobby_s.busy = 0;
    if (lobby_s.lobbyChanged) System_Action_Invoke(lobby_s.lobbyChanged, NULL);
}
HOOKABLE(void, MoonLobby_CreateLobby, (int32_t type, int32_t max, void *mi), (type, max, mi)) {
    lobby_s.lobby = lobby_s.hostId = G.steam_id;
    lobby_s.isHost = 1;
    lobby_s.privacy = type;
}
HOOKABLE(void, MoonLobby_SetPrivacy, (int32_t v, void *mi), (v, mi)) { lobby_s.privacy = v; }
HOOKABLE(void, MoonLobby_SetJoinable, (uint8_t v, void *mi), (v, mi)) {}
HOOKABLE(void, MoonLobby_StartShift, (void *mi), (mi)) { MoonSession_StartShift(NULL); }
HOOKABLE(void *, MoonLobby_GetAvatar, (uint64_t id, void *mi), (id, mi)) { return Texture2D_get_whiteTexture(NULL); }

/* ---------- MoonCrew / MoonJoin / MoonNewHire ---------- */
HOOKABLE(void *, MoonCrew_get_Instance, (void *mi), (mi)) { return G.crew; }
NOP1(MoonCrew_SendPose)
HOOKABLE(void, MoonCrew_FlushStroke, (void *self, void *mi), (self, mi)) {
    Crew *c = self;
    for (int i = 0; i < c->pendingStrokes->count; i++) rt_list_add(c->outbox, c->pendingStrokes->items[i]);
    c->pendingStrokes->count = 0;
    G.sent += c->outbox->count; /* "sent" */
    c->outbox->count = 0;
}
HOOKABLE(void, MoonCrew_OnStroke, (void *self, void *stroke, void *mi), (self, stroke, mi)) {
    if (!stroke) { rt_throw(c_nre, "stroke is null"); return; }
    Stroke *s = (Stroke *)rt_new(k_stroke);
    memcpy(s->v, stroke, sizeof s->v);
    rt_list_add(((Crew *)self)->pendingStrokes, s);
}
NOP1(MoonCrew_DropMissing)
HOOKABLE(void, MoonJoin_ctor, (void *self, uint64_t id, void *mi), (self, id, mi)) { ((Join *)self)->lobbyId = id; }
HOOKABLE(void, MoonJoin_Begin, (void *self, void *mi), (self, mi)) { if (G.state == ST_MENU) begin_load(1); }
HOOKABLE(uint8_t, MoonNewHire_get_Active, (void *mi), (mi)) { return G.newhire; }
HOOKABLE(void, MoonNewHire_Dismiss, (void *mi), (mi)) { G.newhire = 0; }
HOOKABLE(uint8_t, MoonNewHire_Show, (void *scene, void *prelude, void *mi), (scene, prelude, mi)) {
    if (!prelude) return 0;
    G.newhire = 1;
    return 1;
}

/* ---------- MoonWorld / MoonDustChunk ---------- */
HOOKABLE(void *, MoonWorld_get_Current, (void *mi), (mi)) { return G.world; }
HOOKABLE(void, MoonWorld_Update, (void *self, void *mi), (self, mi)) { ((World *)self)->progress++; }
HOOKABLE(uint8_t, MoonWorld_RestoreRenderingBindings, (void *self, void *mi), (self, mi)) { return 1; }
HOOKABLE(void *, MoonWorld_SaveProgress, (void *self, void *mi), (self, mi)) {
    World *w = self;
    Task *t = (Task *)rt_new(c_task);
    t->frames = env_int("MOON_STUB_SAVE_FRAMES", 3);
    char *dir = slot_path(G.selected, NULL), *file = slot_path(G.selected, "world.json"), *tmp = slot_path(G.selected, "world.json.tmp");
    mkdirs(dir);
    FILE *f = fopen(tmp, "w");
    w->saves++;
    if (!f || fprintf(f, "{\"progress\": %d, \"saves\": %d}\n", w->progress, w->saves) < 0 || fclose(f) || rename(tmp, file)) t->faulted = 1;
    free(dir); free(file); free(tmp);
    if (G.ntasks < 64) G.tasks[G.ntasks++] = t;
    else t->frames = 0;
    return t;
}
HOOKABLE(uint8_t, MoonWorld_Joins, (void *self, void *run, void *stroke, void *mi), (self, run, stroke, mi)) { return run && stroke; }
HOOKABLE(uint8_t, MoonWorld_JoinsStraight, (void *q, void *from, void *right, float w, float d, void *mi), (q, from, right, w, d, mi)) {
    return q && from;
}
static Page *first_page(Chunk *c) { return c && c->pages && c->pages->count ? (Page *)c->pages->items[0] : NULL; }
HOOKABLE(int32_t, MoonWorld_PolishDust, (void *self, void *chunk, void *bounds, float radius, void *mi), (self, chunk, bounds, radius, mi)) {
    Page *p = first_page(chunk);
    if (!p || !p->data) return 0;
    uint8_t *d = rt_adata(p->data);
    for (uintptr_t i = 0; i < p->data->max; i++) if (d[i] < 255) d[i]++;
    return 1;
}
HOOKABLE(int32_t, MoonWorld_CleanDownTo, (void *self, void *chunk, int32_t key, void *bytes, void *mi), (self, chunk, key, bytes, mi)) {
    Page *p = first_page(chunk);
    Arr *b = bytes;
    if (!p || !b) { rt_throw(c_exception, "CleanDownTo: no page or no bytes"); return 0; }
    if (!p->data || p->data->max != b->max) p->data = rt_arr(c_byte, b->max);
    memcpy(rt_adata(p->data), rt_adata(b), b->max);
    MoonWorld_PolishDust(self, chunk, NULL, 1.0f, NULL);
    return (int32_t)b->max;
}
HOOKABLE(void, MoonWorld_CompletePendingToolStrokes, (void *self, void *mi), (self, mi)) {
    if (G.crew && G.crew->bound == self) MoonCrew_FlushStroke(G.crew, NULL);
}
HOOKABLE(void, MoonDustChunk_ctor, (void *self, void *mi), (self, mi)) { ((Chunk *)self)->pages = rt_list(); }
static Page *page_new(Arr *data, Arr *raw) {
    Page *p = (Page *)rt_new(k_page);
    p->data = data; p->raw = raw;
    return p;
}
HOOKABLE(void, MoonDustChunk_BuildPages, (void *self, void *mi), (self, mi)) {
    Chunk *c = self;
    if (!c->pages) c->pages = rt_list();
    c->pages->count = 0;
    rt_list_add(c->pages, page_new(bytes_copy(c->coarse), bytes_copy(c->coarse)));
}
/* state: int32 page count, then per page int32 length + data bytes, int32 length + raw bytes */
HOOKABLE(void *, MoonDustChunk_SaveState, (void *self, void *mi), (self, mi)) {
    Chunk *c = self;
    int n = c->pages ? c->pages->count : 0;
    size_t total = 4;
    for (int i = 0; i < n; i++) {
        Page *p = (Page *)c->pages->items[i];
        total += 8 + (p->data ? p->data->max : 0) + (p->raw ? p->raw->max : 0);
    }
    Arr *out = rt_arr(c_byte, total);
    uint8_t *o = rt_adata(out);
    int32_t v = n;
    memcpy(o, &v, 4); o += 4;
    for (int i = 0; i < n; i++) {
        Page *p = (Page *)c->pages->items[i];
        Arr *parts[2] = {p->data, p->raw};
        for (int j = 0; j < 2; j++) {
            v = parts[j] ? (int32_t)parts[j]->max : 0;
            memcpy(o, &v, 4); o += 4;
            if (v) { memcpy(o, rt_adata(parts[j]), (size_t)v); o += v; }
        }
    }
    return out;
}
HOOKABLE(void, MoonDustChunk_RestoreState, (void *self, void *state, void *mi), (self, state, mi)) {
    Chunk *c = self;
    Arr *s = state;
    if (!s || s->max < 4) { rt_throw(c_exception, "RestoreState: state too short"); return; }
    uint8_t *d = rt_adata(s), *end = d + s->max;
    int32_t n;
    memcpy(&n, d, 4); d += 4;
    List *pages = rt_list();
    for (int i = 0; i < n; i++) {
        Arr *parts[2];
        for (int j = 0; j < 2; j++) {
            int32_t len;
            if (end - d < 4) goto bad;
            memcpy(&len, d, 4); d += 4;
            if (len < 0 || end - d < len) goto bad;
            parts[j] = rt_arr(c_byte, (size_t)len);
            memcpy(rt_adata(parts[j]), d, (size_t)len); d += len;
        }
        rt_list_add(pages, page_new(parts[0], parts[1]));
    }
    c->pages = pages;
    return;
bad:
    rt_throw(c_exception, "RestoreState: malformed state");
}

/* ---------- MoonMainMenu ---------- */
static void act_play(void) { MoonSession_LoadSelectedSlot(NULL); }
static void act_settings(void) {}
static void act_quit(void) { MoonSession_QuitGame(NULL); }
static Action *action_new(void (*f)(void)) {
    Action *a = (Action *)rt_new(c_action);
    a->method_ptr = (void *)f;
    return a;
}
HOOKABLE(void *, MoonMainMenu_HomeRow, (void *self, void *label, void *action, uint8_t enabled, void *mi), (self, label, action, enabled, mi)) {
    Menu *m = self;
    Choice *c = (Choice *)rt_new(k_choice);
    c->label = label; c->action = action; c->enabled = enabled;
    if (!m->homeRows) m->homeRows = rt_list();
    rt_list_add(m->homeRows, c);
    return c;
}
HOOKABLE(void, MoonMainMenu_LayoutHome, (void *self, void *mi), (self, mi)) {
    Menu *m = self;
    if (!m->homeVisible || !m->homeRows) return;
    for (int i = 0; i < m->homeRows->count; i++) {
        Choice *c = (Choice *)m->homeRows->items[i];
        char *l = rt_utf8(c ? c->label : NULL), *t = malloc(strlen(l) + 8);
        sprintf(t, "row %s", l);
        label_log("menu", t);
        free(l); free(t);
    }
}
HOOKABLE(void, MoonMainMenu_BuildHome, (void *self, void *mi), (self, mi)) {
    Menu *m = self;
    if (!m->homeRows) m->homeRows = rt_list();
    m->homeRows->count = 0;
    MoonMainMenu_HomeRow(m, rt_str("Play"), action_new(act_play), 1, NULL);
    MoonMainMenu_HomeRow(m, rt_str("Settings"), action_new(act_settings), 1, NULL);
    MoonMainMenu_HomeRow(m, rt_str("Quit"), action_new(act_quit), 1, NULL);
    MoonMainMenu_LayoutHome(m, NULL);
}
HOOKABLE(void, MoonMainMenu_OnEnable, (void *self, void *mi), (self, mi)) { MoonMainMenu_BuildHome(self, NULL); }
NOP1(MoonMainMenu_Update) NOP1(MoonMainMenu_OnDestroy)

/* ---------- small behaviours ---------- */
NOP0(MoonIntro_Launch) NOP1(MoonWalker_Update) NOP1(MoonWalker_FixedUpdate) NOP1(MoonWalker_LateUpdate)
HOOKABLE(void, MoonJoonas_Update, (void *self, void *mi), (self, mi)) { joonas_s.steps++; }
HOOKABLE(void, MoonCleanMask_Bind, (void *self, void *w, void *mi), (self, w, mi)) { ((Mask *)self)->bound = w; }
HOOKABLE(void, MoonCleanMask_Upload3, (void *self, void *pages, float t, float d, void *mi), (self, pages, t, d, mi)) {}
HOOKABLE(void, MoonCleanMask_Upload4, (void *self, void *pages, float t, float d, int32_t b, void *mi), (self, pages, t, d, b, mi)) {}
NOP1(MoonDustPrints_LateUpdate) NOP1(MoonCanisterStreaming_LateUpdate)

/* ---------- engine frame ---------- */
static void arrive(void) {
    World *w = (World *)rt_new(k_world);
    w->regions = rt_list();
    rt_list_add(w->regions, rt_str("Landing"));
    rt_list_add(w->regions, rt_str("Crater"));
    Chunk *c = (Chunk *)rt_new(k_chunk);
    MoonDustChunk_ctor(c, NULL);
    c->coarse = rt_arr(c_byte, 17 * 17);
    memset(rt_adata(c->coarse), 128, 17 * 17);
    c->refined = rt_arr(c_int32, 0);
    MoonDustChunk_BuildPages(c, NULL);
    w->dustChunk = c;
    char *p = slot_path(G.selected, "world.json");
    FILE *f = G.load_client ? NULL : fopen(p, "r");
    if (f) { if (fscanf(f, "{\"progress\": %d, \"saves\": %d", &w->progress, &w->saves) < 2) w->saves = 0; fclose(f); }
    free(p);
    Crew *cr = (Crew *)rt_new(k_crew);
    cr->bound = &w->o; cr->pendingStrokes = rt_list(); cr->outbox = rt_list();
    G.world = w; G.crew = cr;
    G.walker = rt_new(k_walker); G.joonas = rt_new(k_joonas); G.mask = rt_new(k_mask);
    G.prints = rt_new(k_prints); G.canister = rt_new(k_canister);
    MoonCleanMask_Bind(G.mask, w, NULL);
    G.texarr = rt_new(k_texarr);
    Texture2DArray_ctor6(G.texarr, 64, 64, 2, 18 /* RFloat */, 0, 1, NULL);
    UObject_set_name(G.texarr, rt_str("MoonProgress"), NULL);
    Texture_set_filterMode(G.texarr, 0, NULL);
    Texture_set_wrapMode(G.texarr, 1, NULL);
    Texture2DArray_SetPixelData_Single(G.texarr, rt_arr(c_single, 64 * 64), 0, 0, 0, NULL);
    Texture2DArray_Apply(G.texarr, 0, 0, NULL);
    session_s.gameScene = rt_str("Moon");
    G.state = ST_WORLD;
    if (!G.load_client) MoonNewHire_Show(w, G.load_new ? rt_new(k_plain) : NULL, NULL);
}

static void pace(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    extern int vsync;
    int fps = vsync > 0 ? 60 / vsync : target_fps;
    if (fps > 0 && G.last.tv_sec) {
        long long period = 1000000000LL / fps;
        long long next = G.last.tv_sec * 1000000000LL + G.last.tv_nsec + period;
        long long cur = now.tv_sec * 1000000000LL + now.tv_nsec;
        if (cur < next) {
            struct timespec t = {(time_t)(next / 1000000000LL), (long)(next % 1000000000LL)};
            while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL) != 0) {}
            now = t;
        }
    }
    G.last = now;
}

API int moon_game_frame(void) {
    if (G.done) return 0;
    pace();
    frame_no++;
    rt_clear_pending();
    if (!G.started) {
        G.started = 1;
        G.steam = rt_new(k_steam);
        MoonSteam_Start(G.steam, NULL);
        MoonIntro_Launch(NULL);
        session_s.gameScene = rt_str("MainMenu");
        if (!G.menu) menu_create();
    }
    if (G.state == ST_MENU && G.menu) MoonMainMenu_Update(G.menu, NULL);
    MoonSteam_Update(G.steam, NULL);
    if (G.state != ST_MENU && G.menu) { Menu *m = G.menu; G.menu = NULL; MoonMainMenu_OnDestroy(m, NULL); }
    if (G.state == ST_LOADING && --G.load_left <= 0) arrive();
    if (G.state == ST_WORLD) {
        if (G.world) MoonWorld_Update(G.world, NULL);
        if (G.walker) { MoonWalker_Update(G.walker, NULL); MoonWalker_FixedUpdate(G.walker, NULL); MoonWalker_LateUpdate(G.walker, NULL); }
        if (G.joonas) MoonJoonas_Update(G.joonas, NULL);
        if (G.prints) MoonDustPrints_LateUpdate(G.prints, NULL);
        if (G.canister) MoonCanisterStreaming_LateUpdate(G.canister, NULL);
        if (G.crew) MoonCrew_SendPose(G.crew, NULL);
    }
    int k = 0;
    for (int i = 0; i < G.ntasks; i++) if (--G.tasks[i]->frames > 0) G.tasks[k++] = G.tasks[i];
    G.ntasks = k;
    rt_clear_pending();
    if (G.quit || quit_requested) {
        MoonSteam_OnDestroy(G.steam, NULL);
        G.done = 1;
        return 0;
    }
    return 1;
}

API int moon_game_choose(const char *label) {
    Menu *m = G.menu;
    if (!m || !m->homeVisible || !m->homeRows || !label) return 0;
    for (int i = 0; i < m->homeRows->count; i++) {
        Choice *c = (Choice *)m->homeRows->items[i];
        if (!c || !c->enabled || !c->action) continue;
        char *l = rt_utf8(c->label);
        int same = !strcmp(l, label);
        free(l);
        if (!same) continue;
        Obj *exc = NULL;
        il2cpp_runtime_invoke(m_action_invoke, c->action, NULL, &exc);
        if (exc) {
            char buf[512];
            extern void il2cpp_format_exception(Obj *, char *, int);
            il2cpp_format_exception(exc, buf, sizeof buf);
            fprintf(stderr, "GameAssembly stand-in: row '%s' threw %s\n", label, buf);
        }
        return 1;
    }
    return 0;
}

/* ---------- registration ---------- */
static Class *gk(const char *name, int size) { return rt_class(img_game, "MoonCleaners", name, c_object, size); }

void rt_game_register(void) {
    unity_register();
    Class *k;
    k = k_steam = gk("MoonSteam", 16);
    II(k, MoonSteam, Start, TV, ""); II(k, MoonSteam, Update, TV, ""); II(k, MoonSteam, OnDestroy, TV, "");
    SS(k, MoonSteam, get_Initialized, TB, ""); SS(k, MoonSteam, set_Initialized, TV, TB);
    SS(k, MoonSteam, get_SteamId, TU, ""); SS(k, MoonSteam, set_SteamId, TV, TU);
    SS(k, MoonSteam, get_PersonaName, TS, ""); SS(k, MoonSteam, set_PersonaName, TV, TS);

    k = gk("MoonSession", 16);
    k->statics = &session_s;
    SS(k, MoonSession, get_InMenu, TB, ""); SS(k, MoonSession, get_InGame, TB, "");
    SS(k, MoonSession, StartShift, TV, ""); SS(k, MoonSession, LoadSelectedSlot, TV, "");
    SS(k, MoonSession, QuitGame, TV, ""); SS(k, MoonSession, ReturnToMenu, TV, "");
    rt_f(k, "gameScene", TS, offsetof(SessionStatics, gameScene), 1);
    k = gk("MoonLoading", 16);
    SS(k, MoonLoading, get_IsLoading, TB, "");

    k = gk("MoonLobby", 16);
    k->statics = &lobby_s;
    SS(k, MoonLobby, get_InLobby, TB, ""); SS(k, MoonLobby, get_IsHost, TB, "");
    SS(k, MoonLobby, get_ShiftStarted, TB, ""); SS(k, MoonLobby, get_Busy, TB, "");
    SS(k, MoonLobby, get_LobbyId, TU, ""); SS(k, MoonLobby, get_HostId, TU, "");
    SS(k, MoonLobby, IsMember, TB, TU); SS(k, MoonLobby, InSteamLobby, TB, TU);
    SS(k, MoonLobby, CanExchangeWith, TB, TU);
    SS(k, MoonLobby, RefreshMembers, TV, ""); SS(k, MoonLobby, RefreshMembersNow, TV, "");
    SS(k, MoonLobby, RefreshLobby, TV, ""); SS(k, MoonLobby, UpdatePresence, TV, "");
    SS(k, MoonLobby, ShareLook, TV, ""); SS(k, MoonLobby, InviteFriends, TV, "");
    SS(k, MoonLobby, PublishRemovals, TV, ""); SS(k, MoonLobby, Leave, TV, "");
    SS(k, MoonLobby, CreateLobby, TV, TI "," TI); SS(k, MoonLobby, SetPrivacy, TV, TI);
    SS(k, MoonLobby, SetJoinable, TV, TB); SS(k, MoonLobby, StartShift, TV, "");
    SS(k, MoonLobby, GetAvatar, "UnityEngine.Texture2D", TU);
#define LF(n, t, m) rt_f(k, n, t, offsetof(LobbyStatics, m), 1)
    LF("lobby", TU, lobby); LF("<HostId>k__BackingField", TU, hostId); LF("<IsHost>k__BackingField", TB, isHost);
    LF("<ShiftStarted>k__BackingField", TB, shiftStarted); LF("<Busy>k__BackingField", TB, busy);
    LF("<StatusIsError>k__BackingField", TB, statusIsError); LF("<CurrentPrivacy>k__BackingField", TI, privacy);
    LF("<CrewName>k__BackingField", TS, crewName); LF("<Status>k__BackingField", TS, status);
    LF("members", "System.Collections.Generic.List`1", members); LF("LobbyChanged", "System.Action", lobbyChanged);
    lobby_s.members = rt_list();
    k = k_member = rt_nested(k, "Member", sizeof(Member));
    rt_f(k, "id", TU, offsetof(Member, id), 0); rt_f(k, "name", TS, offsetof(Member, name), 0);
    rt_f(k, "look", TS, offsetof(Member, look), 0); rt_f(k, "ready", TB, offsetof(Member, ready), 0);
    rt_f(k, "host", TB, offsetof(Member, host), 0); rt_f(k, "local", TB, offsetof(Member, local), 0);

    k = k_crew = gk("MoonCrew", sizeof(Crew));
    SS(k, MoonCrew, get_Instance, "MoonCleaners.MoonCrew", "");
    II(k, MoonCrew, SendPose, TV, ""); II(k, MoonCrew, FlushStroke, TV, "");
    II(k, MoonCrew, OnStroke, TV, TP); II(k, MoonCrew, DropMissing, TV, "");
    rt_f(k, "bound", "MoonCleaners.MoonWorld", offsetof(Crew, bound), 0);
    rt_f(k, "pendingStrokes", "System.Collections.Generic.List`1", offsetof(Crew, pendingStrokes), 0);
    rt_f(k, "outbox", "System.Collections.Generic.List`1", offsetof(Crew, outbox), 0);
    k = gk("MoonJoin", sizeof(Join));
    I(k, ".ctor", MoonJoin_ctor, TV, TU); II(k, MoonJoin, Begin, TV, "");
    k = gk("MoonNewHire", 16);
    SS(k, MoonNewHire, get_Active, TB, ""); SS(k, MoonNewHire, Dismiss, TV, "");
    SS(k, MoonNewHire, Show, TB, TO "," TO);

    k = k_world = gk("MoonWorld", sizeof(World));
    SS(k, MoonWorld, get_Current, "MoonCleaners.MoonWorld", "");
    II(k, MoonWorld, Update, TV, "");
    II(k, MoonWorld, RestoreRenderingBindings, TB, "");
    II(k, MoonWorld, SaveProgress, "System.Threading.Tasks.Task", "");
    II(k, MoonWorld, Joins, TB, TO "," TO);
    SS(k, MoonWorld, JoinsStraight, TB, TO "," TO "," TO "," TF "," TF);
    II(k, MoonWorld, CleanDownTo, TI, "MoonCleaners.MoonDustChunk," TI ",System.Byte[]");
    II(k, MoonWorld, PolishDust, TI, "MoonCleaners.MoonDustChunk," TO "," TF);
    II(k, MoonWorld, CompletePendingToolStrokes, TV, "");
    rt_f(k, "progress", TI, offsetof(World, progress), 0);
    rt_f(k, "regions", "System.Collections.Generic.List`1", offsetof(World, regions), 0);
    rt_f(k, "dustChunk", "MoonCleaners.MoonDustChunk", offsetof(World, dustChunk), 0);
    k = k_chunk = gk("MoonDustChunk", sizeof(Chunk));
    I(k, ".ctor", MoonDustChunk_ctor, TV, ""); II(k, MoonDustChunk, BuildPages, TV, "");
    II(k, MoonDustChunk, SaveState, "System.Byte[]", ""); II(k, MoonDustChunk, RestoreState, TV, "System.Byte[]");
    rt_f(k, "coarse", "System.Byte[]", offsetof(Chunk, coarse), 0);
    rt_f(k, "refined", "System.Int32[]", offsetof(Chunk, refined), 0);
    rt_f(k, "pages", "System.Collections.Generic.List`1", offsetof(Chunk, pages), 0);
    k = k_page = gk("MoonDustPage", sizeof(Page));
    rt_f(k, "data", "System.Byte[]", offsetof(Page, data), 0); rt_f(k, "raw", "System.Byte[]", offsetof(Page, raw), 0);
    k = gk("MoonSaveSlots", 16);
    SS(k, MoonSaveSlots, IsSigned, TB, TI);
    SS(k, MoonSaveSlots, get_Selected, TI, ""); SS(k, MoonSaveSlots, set_Selected, TV, TI);

    Class *kit = gk("MoonSimpleKit", 16);
    k = k_choice = rt_nested(kit, "Choice", sizeof(Choice));
    rt_f(k, "label", TS, offsetof(Choice, label), 0); rt_f(k, "action", "System.Action", offsetof(Choice, action), 0);
    rt_f(k, "enabled", TB, offsetof(Choice, enabled), 0);
    k = k_menu = gk("MoonMainMenu", sizeof(Menu));
    II(k, MoonMainMenu, OnEnable, TV, ""); II(k, MoonMainMenu, Update, TV, "");
    II(k, MoonMainMenu, BuildHome, TV, ""); II(k, MoonMainMenu, LayoutHome, TV, "");
    II(k, MoonMainMenu, OnDestroy, TV, "");
    II(k, MoonMainMenu, HomeRow, "MoonCleaners.MoonSimpleKit.Choice", TS ",System.Action," TB);
    rt_f(k, "homeRows", "System.Collections.Generic.List`1", offsetof(Menu, homeRows), 0);
    rt_f(k, "homeVisible", TB, offsetof(Menu, homeVisible), 0);

    k = gk("MoonIntro", 16);
    SS(k, MoonIntro, Launch, TV, "");
    k = k_walker = gk("MoonWalker", 16);
    II(k, MoonWalker, Update, TV, ""); II(k, MoonWalker, FixedUpdate, TV, "");
    II(k, MoonWalker, LateUpdate, TV, "");
    k = k_joonas = gk("MoonJoonas", 16);
    k->statics = &joonas_s;
    II(k, MoonJoonas, Update, TV, "");
    rt_f(k, "steps", TI, offsetof(JoonasStatics, steps), 1);
    k = k_mask = gk("MoonCleanMask", sizeof(Mask));
    II(k, MoonCleanMask, Bind, TV, TO);
    I(k, "UploadVisualSnapshot", MoonCleanMask_Upload3, TV, TO "," TF "," TF);
    I(k, "UploadVisualSnapshot", MoonCleanMask_Upload4, TV, TO "," TF "," TF "," TI);
    k = k_prints = gk("MoonDustPrints", 16);
    II(k, MoonDustPrints, LateUpdate, TV, "");
    k = k_canister = gk("MoonCanisterStreaming", 16);
    II(k, MoonCanisterStreaming, LateUpdate, TV, "");
    k_stroke = rt_class(NULL, "MoonCleaners", "ToolStroke", c_object, sizeof(Stroke));
    k_plain = c_object;
}
