/*
 * Stand-in for the Steam API library (libsteam_api64). It is used because the real Steam can't be
 * had here; it implements only what the project calls, over UDP on 127.0.0.1.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define MOON_HOOK_IMPL
#include "hook.h"

#define API __attribute__((visibility("default")))

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&mu)
#define UNLOCK() pthread_mutex_unlock(&mu)

/* ---------- settings ---------- */
static uint64_t env_u64(const char *n, uint64_t def) {
    const char *s = getenv(n);
    if (!s || !*s) return def;
    char *e; errno = 0;
    unsigned long long v = strtoull(s, &e, 10);
    return (errno || *e) ? def : (uint64_t)v;
}
static uint64_t client_id(void) { return env_u64("MOON_STUB_STEAM_ID", 76561198000000001ULL); }

/* ---------- small helpers ---------- */
static void rnd(void *p, size_t n) {
    int fd = open("/dev/urandom", O_RDONLY | O_CLOEXEC);
    size_t got = 0;
    if (fd >= 0) {
        while (got < n) { ssize_t r = read(fd, (uint8_t *)p + got, n - got); if (r <= 0) break; got += (size_t)r; }
        close(fd);
    }
    if (got < n) {
        struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
        unsigned s = (unsigned)(ts.tv_nsec ^ ts.tv_sec ^ getpid());
        for (; got < n; got++) ((uint8_t *)p)[got] = (uint8_t)(rand_r(&s) >> 7);
    }
}
static int64_t now_us(void) {
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000 + ts.tv_nsec / 1000;
}
static struct sockaddr_in lo_addr(uint16_t port) {
    struct sockaddr_in a; memset(&a, 0, sizeof a);
    a.sin_family = AF_INET; a.sin_port = htons(port); a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    return a;
}
static int udp_bind(uint16_t port) {
    int fd = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return -1;
    struct sockaddr_in a = lo_addr(port);
    if (bind(fd, (struct sockaddr *)&a, sizeof a) < 0) { close(fd); return -1; }
    return fd;
}
static void set_str(char **dst, const char *s) { free(*dst); *dst = strdup(s ? s : ""); }
static const char *S(const char *s) { return s ? s : ""; }
static uint32_t rd32(const void *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static uint64_t rd64(const void *p) { uint64_t v; memcpy(&v, p, 8); return v; }

/* growable little-endian byte buffer */
typedef struct { uint8_t *p; size_t n, cap; } buf_t;
static void b_raw(buf_t *b, const void *d, size_t n) {
    if (b->n + n > b->cap) {
        size_t c = b->cap ? b->cap : 256;
        while (c < b->n + n) c *= 2;
        uint8_t *q = realloc(b->p, c);
        if (!q) return;
        b->p = q; b->cap = c;
    }
    memcpy(b->p + b->n, d, n); b->n += n;
}
static void b_u8(buf_t *b, uint8_t v) { b_raw(b, &v, 1); }
static void b_le(buf_t *b, uint64_t v, int n) { for (int i = 0; i < n; i++) b_u8(b, (uint8_t)(v >> (8 * i))); }
static void b_str(buf_t *b, const char *s) { s = S(s); b_raw(b, s, strlen(s) + 1); }

/* ---------- interfaces ---------- */
enum { IF_USER, IF_FRIENDS, IF_CMSG, IF_GS, IF_SMSG, IF_GSOCK, IF_UTILS, IF_COUNT };
static struct { uint64_t pad[4]; } ifs[IF_COUNT];

/* ---------- callbacks (manual dispatch) ---------- */
typedef struct cb { struct cb *next; int id, size; uint8_t *param; } cb_t;
#define NPIPES 16
static struct { cb_t *head, *tail; int current; } cbq[NPIPES];

API void moon_steam_queue_callback(int pipe, int id, const void *param, int size) {
    if (pipe < 0 || pipe >= NPIPES || size < 0) return;
    cb_t *c = calloc(1, sizeof *c);
    if (!c) return;
    c->param = calloc(1, size > 0 ? (size_t)size : 1);
    if (!c->param) { free(c); return; }
    if (size > 0 && param) memcpy(c->param, param, (size_t)size);
    c->id = id; c->size = size;
    LOCK();
    if (cbq[pipe].tail) cbq[pipe].tail->next = c; else cbq[pipe].head = c;
    cbq[pipe].tail = c;
    UNLOCK();
}

API void SteamAPI_ManualDispatch_Init(void) {}
API void SteamAPI_ManualDispatch_RunFrame(int pipe) { (void)pipe; }

HOOKABLE(uint8_t, SteamAPI_ManualDispatch_GetNextCallback, (int pipe, void *msg), (pipe, msg)) {
    if (!msg || pipe < 0 || pipe >= NPIPES) return 0;
    LOCK();
    cb_t *c = cbq[pipe].head;
    if (c) {
        uint8_t *m = msg;
        int32_t user = pipe, id = c->id, size = c->size;
        void *p = c->param;
        memcpy(m, &user, 4); memcpy(m + 4, &id, 4); memcpy(m + 8, &p, sizeof p); memcpy(m + 16, &size, 4);
        cbq[pipe].current = 1;
    }
    UNLOCK();
    return c ? 1 : 0;
}

API void SteamAPI_ManualDispatch_FreeLastCallback(int pipe) {
    if (pipe < 0 || pipe >= NPIPES) return;
    LOCK();
    cb_t *c = cbq[pipe].current ? cbq[pipe].head : NULL;
    if (c) {
        cbq[pipe].head = c->next;
        if (!c->next) cbq[pipe].tail = NULL;
    }
    cbq[pipe].current = 0;
    UNLOCK();
    if (c) { free(c->param); free(c); }
}

static void cb_clear(int pipe) {
    LOCK();
    cb_t *c = cbq[pipe].head;
    cbq[pipe].head = cbq[pipe].tail = NULL; cbq[pipe].current = 0;
    UNLOCK();
    while (c) { cb_t *n = c->next; free(c->param); free(c); c = n; }
}

/* ---------- networking-message sides (client / server) ---------- */
#define MSG_MAGIC 0x4D4F4F4EU
#define MAX_PEERS 256
#define MAX_QUEUED 8192
typedef struct mq { struct mq *next; uint64_t from; int chan; uint32_t len; uint8_t *data; } mq_t;
typedef struct { uint64_t id; struct sockaddr_in a; } peer_t;
typedef struct { int fd; mq_t *head, *tail; int n; peer_t peers[MAX_PEERS]; int npeers, next; int64_t seq; } side_t;
static side_t cside = {.fd = -1}, sside = {.fd = -1};

static peer_t *peer_find(side_t *s, uint64_t id) {
    for (int i = 0; i < s->npeers; i++) if (s->peers[i].id == id) return &s->peers[i];
    return NULL;
}
static void peer_set(side_t *s, uint64_t id, const struct sockaddr_in *a) {
    peer_t *p = peer_find(s, id);
    if (!p) {
        if (s->npeers < MAX_PEERS) p = &s->peers[s->npeers++];
        else { p = &s->peers[s->next]; s->next = (s->next + 1) % MAX_PEERS; }
        p->id = id;
    }
    p->a = *a;
}
static void peer_del(side_t *s, uint64_t id) {
    peer_t *p = peer_find(s, id);
    if (p) { *p = s->peers[--s->npeers]; if (s->next >= s->npeers) s->next = 0; }
}
static void side_reset(side_t *s) { /* caller holds the lock; does not close fd */
    mq_t *m = s->head;
    while (m) { mq_t *n = m->next; free(m->data); free(m); m = n; }
    s->head = s->tail = NULL; s->n = 0; s->npeers = 0; s->next = 0;
}
static side_t *side_of(void *iface) { return iface == (void *)&ifs[IF_SMSG] ? &sside : &cside; }
static int ident_id(const void *identity, uint64_t *id) {
    if (!identity) return 0;
    int32_t type; memcpy(&type, identity, 4);
    if (type != 16) return 0;
    *id = rd64((const uint8_t *)identity + 8);
    return 1;
}

/* ---------- game server state ---------- */
typedef struct { uint64_t id; int open; char name[128]; } user_t;
typedef struct { char *k, *v; } kv_t;
#define MAX_USERS 512
static struct {
    int inited, logged, query_fd, thread_ok;
    uint16_t game_port;
    pthread_t thr;
    atomic_int run;
    char *product, *desc, *moddir, *name, *map, *tags, *gamedata, *version;
    int dedicated, advertise, password, maxp, bots;
    kv_t *kv; int nkv;
    user_t users[MAX_USERS]; int nusers;
    uint64_t sid;
    uint8_t chal[4];
    uint32_t split_id;
    int init_calls;
} gs = {.query_fd = -1};

static user_t *user_get(uint64_t id, int create) {
    for (int i = 0; i < gs.nusers; i++) if (gs.users[i].id == id) return &gs.users[i];
    if (!create) return NULL;
    if (gs.nusers >= MAX_USERS) { /* reuse a closed slot */
        for (int i = 0; i < gs.nusers; i++)
            if (!gs.users[i].open) { memset(&gs.users[i], 0, sizeof gs.users[i]); gs.users[i].id = id; return &gs.users[i]; }
        return NULL;
    }
    user_t *u = &gs.users[gs.nusers++];
    memset(u, 0, sizeof *u); u->id = id;
    return u;
}
static int open_sessions(void) {
    int n = 0;
    for (int i = 0; i < gs.nusers; i++) n += gs.users[i].open != 0;
    return n;
}
static void kv_clear(void) {
    for (int i = 0; i < gs.nkv; i++) { free(gs.kv[i].k); free(gs.kv[i].v); }
    free(gs.kv); gs.kv = NULL; gs.nkv = 0;
}
static void gs_reset_state(void) { /* caller holds the lock */
    char **strs[] = {&gs.product, &gs.desc, &gs.moddir, &gs.name, &gs.map, &gs.tags, &gs.gamedata, &gs.version};
    for (size_t i = 0; i < sizeof strs / sizeof *strs; i++) { free(*strs[i]); *strs[i] = NULL; }
    kv_clear();
    gs.dedicated = gs.advertise = gs.password = gs.maxp = gs.bots = 0;
    gs.nusers = 0; gs.logged = 0; gs.sid = 0; gs.game_port = 0;
}

/* ---------- server queries (A2S) ---------- */
#define A2S_MAX_PAYLOAD 1200
#define A2S_MAX_DGRAM 1212
static void build_challenge(buf_t *b) { b_le(b, 0xFFFFFFFFu, 4); b_u8(b, 0x41); b_raw(b, gs.chal, 4); }

static void build_reply(const uint8_t *q, size_t n, buf_t *b) { /* caller holds the lock */
    static const char info_req[] = "Source Engine Query";
    if (n < 5 || rd32(q) != 0xFFFFFFFFu) return;
    if (q[4] == 0x54 && n >= 25 && memcmp(q + 5, info_req, sizeof info_req) == 0) {
        if (n < 29 || memcmp(q + 25, gs.chal, 4) != 0) { build_challenge(b); return; }
        int players = open_sessions();
        b_le(b, 0xFFFFFFFFu, 4); b_u8(b, 0x49); b_u8(b, 17);
        b_str(b, gs.name); b_str(b, gs.map); b_str(b, gs.moddir); b_str(b, gs.desc);
        b_le(b, 0, 2);
        b_u8(b, (uint8_t)(players > 255 ? 255 : players));
        b_u8(b, (uint8_t)(gs.maxp > 255 ? 255 : gs.maxp < 0 ? 0 : gs.maxp));
        b_u8(b, (uint8_t)(gs.bots > 255 ? 255 : gs.bots < 0 ? 0 : gs.bots));
        b_u8(b, 'd'); b_u8(b, 'l'); b_u8(b, gs.password ? 1 : 0); b_u8(b, 0);
        b_str(b, gs.version);
        b_u8(b, 0xB1); b_le(b, gs.game_port, 2); b_le(b, gs.sid, 8); b_str(b, gs.tags); b_le(b, 5335510, 8);
    } else if (q[4] == 0x56 && n >= 9) {
        if (memcmp(q + 5, gs.chal, 4) != 0) { build_challenge(b); return; }
        b_le(b, 0xFFFFFFFFu, 4); b_u8(b, 0x45); b_le(b, (uint64_t)(gs.nkv > 65535 ? 65535 : gs.nkv), 2);
        for (int i = 0; i < gs.nkv && i < 65535; i++) { b_str(b, gs.kv[i].k); b_str(b, gs.kv[i].v); }
    }
}

static void send_reply(int fd, const buf_t *b, const struct sockaddr_in *to, uint32_t id) {
    if (b->n <= A2S_MAX_PAYLOAD) { sendto(fd, b->p, b->n, 0, (const struct sockaddr *)to, sizeof *to); return; }
    size_t total = (b->n + A2S_MAX_PAYLOAD - 1) / A2S_MAX_PAYLOAD;
    if (total > 255) return;
    for (size_t i = 0; i < total; i++) {
        size_t off = i * A2S_MAX_PAYLOAD, len = b->n - off > A2S_MAX_PAYLOAD ? A2S_MAX_PAYLOAD : b->n - off;
        uint8_t d[12 + A2S_MAX_PAYLOAD];
        uint32_t hdr = 0xFFFFFFFEu;
        for (int k = 0; k < 4; k++) { d[k] = (uint8_t)(hdr >> (8 * k)); d[4 + k] = (uint8_t)(id >> (8 * k)); }
        d[8] = (uint8_t)total; d[9] = (uint8_t)i; d[10] = A2S_MAX_DGRAM & 0xFF; d[11] = A2S_MAX_DGRAM >> 8;
        memcpy(d + 12, b->p + off, len);
        sendto(fd, d, 12 + len, 0, (const struct sockaddr *)to, sizeof *to);
    }
}

static void *query_main(void *arg) {
    int fd = (int)(intptr_t)arg;
    uint8_t q[2048];
    while (atomic_load(&gs.run)) {
        struct pollfd p = {.fd = fd, .events = POLLIN};
        if (poll(&p, 1, 100) <= 0) continue;
        struct sockaddr_in from; socklen_t fl = sizeof from;
        ssize_t n = recvfrom(fd, q, sizeof q, MSG_DONTWAIT, (struct sockaddr *)&from, &fl);
        if (n <= 0 || from.sin_family != AF_INET) continue;
        buf_t b = {0};
        LOCK();
        build_reply(q, (size_t)n, &b);
        uint32_t id = ++gs.split_id & 0x7FFFFFFFu;
        UNLOCK();
        if (b.n) send_reply(fd, &b, &from, id);
        free(b.p);
    }
    return NULL;
}

/* ---------- game server lifecycle ---------- */
static void gs_stop(void) {
    LOCK();
    int was = gs.inited, thread_ok = gs.thread_ok;
    gs.inited = 0; gs.thread_ok = 0;
    UNLOCK();
    if (!was) return;
    atomic_store(&gs.run, 0);
    if (thread_ok) pthread_join(gs.thr, NULL);
    LOCK();
    if (gs.query_fd >= 0) close(gs.query_fd);
    if (sside.fd >= 0) close(sside.fd);
    gs.query_fd = sside.fd = -1;
    side_reset(&sside);
    gs_reset_state();
    UNLOCK();
    cb_clear(2);
}

API uint8_t SteamInternal_GameServer_Init(uint32_t ip, uint16_t steamPort, uint16_t gamePort, uint16_t queryPort,
                                          int serverMode, const char *version) {
    (void)ip; (void)steamPort; (void)serverMode;
    LOCK();
    int call = ++gs.init_calls;
    UNLOCK();
    if ((uint64_t)call <= env_u64("MOON_STUB_GS_INIT_FAILURES", 0)) return 0;
    gs_stop();
    int g = udp_bind(gamePort);
    if (g < 0) return 0;
    int q = udp_bind(queryPort);
    if (q < 0) { close(g); return 0; }
    struct sockaddr_in a; socklen_t al = sizeof a;
    uint16_t port = gamePort;
    if (getsockname(g, (struct sockaddr *)&a, &al) == 0) port = ntohs(a.sin_port);
    LOCK();
    gs_reset_state();
    side_reset(&sside);
    sside.fd = g; gs.query_fd = q; gs.game_port = port;
    set_str(&gs.version, version);
    do rnd(gs.chal, 4); while (rd32(gs.chal) == 0xFFFFFFFFu);
    gs.inited = 1;
    atomic_store(&gs.run, 1);
    gs.thread_ok = pthread_create(&gs.thr, NULL, query_main, (void *)(intptr_t)q) == 0;
    int ok = gs.thread_ok;
    UNLOCK();
    if (!ok) { gs_stop(); return 0; }
    return 1;
}
API void SteamGameServer_Shutdown(void) { gs_stop(); }
API int SteamGameServer_GetHSteamPipe(void) { return 2; }

/* setters */
#define GS_STR_SETTER(fn, field) \
    API void SteamAPI_ISteamGameServer_##fn(void *iface, const char *v) { (void)iface; LOCK(); set_str(&gs.field, v); UNLOCK(); }
GS_STR_SETTER(SetProduct, product)
GS_STR_SETTER(SetGameDescription, desc)
GS_STR_SETTER(SetModDir, moddir)
GS_STR_SETTER(SetServerName, name)
GS_STR_SETTER(SetMapName, map)
GS_STR_SETTER(SetGameTags, tags)
GS_STR_SETTER(SetGameData, gamedata)
#define GS_INT_SETTER(fn, type, field) \
    API void SteamAPI_ISteamGameServer_##fn(void *iface, type v) { (void)iface; LOCK(); gs.field = (int)v; UNLOCK(); }
GS_INT_SETTER(SetDedicatedServer, uint8_t, dedicated)
GS_INT_SETTER(SetAdvertiseServerActive, uint8_t, advertise)
GS_INT_SETTER(SetPasswordProtected, uint8_t, password)
GS_INT_SETTER(SetMaxPlayerCount, int, maxp)
GS_INT_SETTER(SetBotPlayerCount, int, bots)

API void SteamAPI_ISteamGameServer_SetKeyValue(void *iface, const char *key, const char *value) {
    (void)iface;
    if (!key) return;
    LOCK();
    int i;
    for (i = 0; i < gs.nkv; i++) if (strcmp(gs.kv[i].k, key) == 0) break;
    if (i == gs.nkv) {
        kv_t *n = realloc(gs.kv, (size_t)(gs.nkv + 1) * sizeof *n);
        if (!n) { UNLOCK(); return; }
        gs.kv = n; gs.kv[i].k = strdup(key); gs.kv[i].v = NULL; gs.nkv++;
    }
    set_str(&gs.kv[i].v, value);
    UNLOCK();
}
API void SteamAPI_ISteamGameServer_ClearAllKeyValues(void *iface) { (void)iface; LOCK(); kv_clear(); UNLOCK(); }

API void SteamAPI_ISteamGameServer_LogOnAnonymous(void *iface) {
    (void)iface;
    LOCK();
    if (gs.inited) { gs.logged = 1; gs.sid = 0x0184000000000000ULL | gs.game_port; }
    UNLOCK();
}
API uint8_t SteamAPI_ISteamGameServer_BLoggedOn(void *iface) { (void)iface; LOCK(); int l = gs.logged; UNLOCK(); return l ? 1 : 0; }
API uint64_t SteamAPI_ISteamGameServer_GetSteamID(void *iface) { (void)iface; LOCK(); uint64_t s = gs.logged ? gs.sid : 0; UNLOCK(); return s; }

#define TICKET_MAGIC 0x4B544D4DU
#define TICKET_LEN 32
API int SteamAPI_ISteamGameServer_BeginAuthSession(void *iface, const void *ticket, int len, uint64_t steamId) {
    (void)iface;
    if (!ticket || len != TICKET_LEN || rd32(ticket) != TICKET_MAGIC || rd64((const uint8_t *)ticket + 4) != steamId)
        return 1;
    LOCK();
    user_t *u = user_get(steamId, 1);
    int r = !u ? 1 : u->open ? 2 : 0;
    if (r == 0) u->open = 1;
    UNLOCK();
    if (r == 0) {
        uint8_t p[20]; int32_t ok = 0;
        memcpy(p, &steamId, 8); memcpy(p + 8, &ok, 4); memcpy(p + 12, &steamId, 8);
        moon_steam_queue_callback(2, 143, p, sizeof p);
    }
    return r;
}
API void SteamAPI_ISteamGameServer_EndAuthSession(void *iface, uint64_t steamId) {
    (void)iface;
    LOCK();
    user_t *u = user_get(steamId, 0);
    if (u) u->open = 0;
    UNLOCK();
}
/* Always "does not have licence" (1); deliberately fixed, not configurable. */
API int SteamAPI_ISteamGameServer_UserHasLicenseForApp(void *iface, uint64_t steamId, uint32_t appId) {
    (void)iface; (void)steamId; (void)appId;
    return 1;
}
API uint8_t SteamAPI_ISteamGameServer_BUpdateUserData(void *iface, uint64_t steamId, const char *name, uint32_t score) {
    (void)iface; (void)score;
    LOCK();
    user_t *u = user_get(steamId, 1);
    if (u) { strncpy(u->name, S(name), sizeof u->name - 1); u->name[sizeof u->name - 1] = 0; }
    UNLOCK();
    return 1;
}
API int SteamAPI_ISteamNetworkingSockets_InitAuthentication(void *iface) { (void)iface; return 100; }
API void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(void *iface) { (void)iface; }

/* ---------- client ---------- */
API int SteamAPI_Init(void) { return 1; }
API int SteamAPI_GetHSteamPipe(void) { return 1; }
API int SteamAPI_GetHSteamUser(void) { return 1; }
API void SteamAPI_Shutdown(void) {
    LOCK();
    if (cside.fd >= 0) close(cside.fd);
    cside.fd = -1;
    side_reset(&cside);
    UNLOCK();
    cb_clear(1);
}
API void *SteamAPI_SteamUser_v023(void) { return &ifs[IF_USER]; }
API void *SteamAPI_SteamFriends_v017(void) { return &ifs[IF_FRIENDS]; }
API void *SteamAPI_SteamNetworkingMessages_SteamAPI_v002(void) { return &ifs[IF_CMSG]; }
API void *SteamAPI_SteamNetworkingUtils_SteamAPI_v004(void) { return &ifs[IF_UTILS]; }
static void *gs_iface(int i) { LOCK(); int in = gs.inited; UNLOCK(); return in ? (void *)&ifs[i] : NULL; }
API void *SteamAPI_SteamGameServer_v015(void) { return gs_iface(IF_GS); }
API void *SteamAPI_SteamGameServerNetworkingMessages_SteamAPI_v002(void) { return gs_iface(IF_SMSG); }
API void *SteamAPI_SteamGameServerNetworkingSockets_SteamAPI_v012(void) { return gs_iface(IF_GSOCK); }

API const char *SteamAPI_ISteamFriends_GetPersonaName(void *iface) {
    (void)iface;
    const char *p = getenv("MOON_STUB_PERSONA");
    return p ? p : "Player";
}
API uint64_t SteamAPI_ISteamUser_GetSteamID(void *iface) { (void)iface; return client_id(); }

static uint32_t next_ticket = 1;
API uint32_t SteamAPI_ISteamUser_GetAuthSessionTicket(void *iface, void *buf, int max, uint32_t *len, const void *identity) {
    (void)iface; (void)identity;
    if (!buf || max < TICKET_LEN) return 0;
    LOCK();
    uint32_t h = next_ticket++;
    if (next_ticket == 0) next_ticket = 1;
    UNLOCK();
    uint8_t t[TICKET_LEN];
    uint32_t magic = TICKET_MAGIC; uint64_t id = client_id();
    memcpy(t, &magic, 4); memcpy(t + 4, &id, 8); memcpy(t + 12, &h, 4); rnd(t + 16, 16);
    memcpy(buf, t, TICKET_LEN);
    if (len) *len = TICKET_LEN;
    uint8_t p[8]; int32_t ok = 1;
    memcpy(p, &h, 4); memcpy(p + 4, &ok, 4);
    moon_steam_queue_callback(1, 163, p, sizeof p);
    return h;
}
API void SteamAPI_ISteamUser_CancelAuthTicket(void *iface, uint32_t handle) { (void)iface; (void)handle; }

/* ---------- networking messages ---------- */
API int SteamAPI_ISteamNetworkingMessages_SendMessageToUser(void *iface, const void *identity, const void *data,
                                                            uint32_t size, int flags, int channel) {
    (void)flags;
    uint64_t to;
    if (!ident_id(identity, &to) || size > 65000 || (size && !data)) return 3;
    side_t *s = side_of(iface);
    int server = s == &sside;
    uint8_t *d = malloc(16 + (size_t)size);
    if (!d) return 3;
    LOCK();
    if (!server && s->fd < 0) s->fd = udp_bind(0);
    struct sockaddr_in a; int route = 0;
    if (!server && (to >> 52) == 0x018 && (to & 0xFFFF)) { a = lo_addr((uint16_t)(to & 0xFFFF)); route = 1; peer_set(s, to, &a); }
    else { peer_t *p = peer_find(s, to); if (p) { a = p->a; route = 1; } }
    uint32_t magic = MSG_MAGIC; uint64_t from = server ? gs.sid : client_id(); int32_t ch = channel;
    memcpy(d, &magic, 4); memcpy(d + 4, &from, 8); memcpy(d + 12, &ch, 4);
    if (size) memcpy(d + 16, data, size);
    ssize_t n = -1;
    if (route && s->fd >= 0) n = sendto(s->fd, d, 16 + (size_t)size, 0, (struct sockaddr *)&a, sizeof a);
    UNLOCK();
    free(d);
    return n == (ssize_t)(16 + (size_t)size) ? 1 : 3;
}

static void drain(side_t *s) { /* caller holds the lock */
    static uint8_t pkt[65536];
    if (s->fd < 0) return;
    for (;;) {
        struct sockaddr_in from; socklen_t fl = sizeof from;
        ssize_t n = recvfrom(s->fd, pkt, sizeof pkt, MSG_DONTWAIT, (struct sockaddr *)&from, &fl);
        if (n < 0) { if (errno == EINTR) continue; break; }
        if (n < 16 || rd32(pkt) != MSG_MAGIC || from.sin_family != AF_INET) continue;
        uint64_t sender = rd64(pkt + 4);
        peer_set(s, sender, &from);
        if (s->n >= MAX_QUEUED) continue;
        mq_t *m = calloc(1, sizeof *m);
        if (!m) continue;
        m->len = (uint32_t)(n - 16);
        m->data = malloc(m->len ? m->len : 1);
        if (!m->data) { free(m); continue; }
        memcpy(m->data, pkt + 16, m->len);
        m->from = sender; memcpy(&m->chan, pkt + 12, 4);
        if (s->tail) s->tail->next = m; else s->head = m;
        s->tail = m; s->n++;
    }
}

static void msg_free_data(void *msg) { void *d; memcpy(&d, msg, sizeof d); free(d); }
API void SteamAPI_SteamNetworkingMessage_t_Release(void *msg) {
    if (!msg) return;
    void (*fd)(void *); memcpy(&fd, (uint8_t *)msg + 176, sizeof fd);
    if (fd) fd(msg); else msg_free_data(msg);
    free(msg);
}

API int SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel(void *iface, int channel, void **out, int max) {
    if (!out || max <= 0) return 0;
    side_t *s = side_of(iface);
    int k = 0;
    LOCK();
    drain(s);
    mq_t *prev = NULL, *m = s->head;
    while (m && k < max) {
        mq_t *next = m->next;
        if (m->chan != channel) { prev = m; m = next; continue; }
        uint8_t *o = calloc(1, 216);
        if (!o) break;
        void *data = m->data; int32_t cb = (int32_t)m->len, type = 16, isz = 8, ch = channel;
        int64_t t = now_us(), num = ++s->seq;
        void (*ffree)(void *) = msg_free_data, (*frel)(void *) = SteamAPI_SteamNetworkingMessage_t_Release;
        memcpy(o, &data, sizeof data); memcpy(o + 8, &cb, 4);
        memcpy(o + 16, &type, 4); memcpy(o + 20, &isz, 4); memcpy(o + 24, &m->from, 8);
        memcpy(o + 160, &t, 8); memcpy(o + 168, &num, 8);
        memcpy(o + 176, &ffree, sizeof ffree); memcpy(o + 184, &frel, sizeof frel);
        memcpy(o + 192, &ch, 4);
        out[k++] = o;
        if (prev) prev->next = next; else s->head = next;
        if (s->tail == m) s->tail = prev;
        s->n--;
        free(m);
        m = next;
    }
    UNLOCK();
    return k;
}

API uint8_t SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser(void *iface, const void *identity) {
    (void)iface; (void)identity;
    return 1;
}
API uint8_t SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser(void *iface, const void *identity) {
    uint64_t id;
    if (ident_id(identity, &id)) { LOCK(); peer_del(side_of(iface), id); UNLOCK(); }
    return 1;
}
API uint8_t SteamAPI_ISteamNetworkingMessages_CloseChannelWithUser(void *iface, const void *identity, int channel) {
    (void)iface; (void)identity; (void)channel;
    return 1;
}
API int SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo(void *iface, const void *identity, void *info, void *status) {
    (void)info; (void)status;
    uint64_t id;
    if (!ident_id(identity, &id)) return 0;
    LOCK();
    int known = peer_find(side_of(iface), id) != NULL;
    UNLOCK();
    return known ? 3 : 0;
}
