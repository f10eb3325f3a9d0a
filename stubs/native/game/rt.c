/*
 * Stand-in for the game's IL2CPP module (libGameAssembly): the runtime half. It holds the small
 * in-memory type system, the exported il2cpp_* API the plugin resolves, the typed per-shape
 * invokers behind il2cpp_runtime_invoke, exceptions, GC handles and the corlib classes (Object,
 * String, value types, Type, Exception, Action, RuntimeMethodInfo, Task, List`1).
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#define MOON_HOOK_IMPL
#include "rt.h"

#define API __attribute__((visibility("default")))

Image *img_corlib, *img_core, *img_imgui, *img_game, *img_steam;
Class *c_object, *c_string, *c_int32, *c_bool, *c_byte, *c_char, *c_single, *c_uint64, *c_intptr,
    *c_type, *c_exception, *c_nre, *c_action, *c_rmi, *c_task, *c_list, *c_vec2, *c_uint32;
Method *m_action_invoke;
static Image *images[8];
static int nimages;
static Type *types[128];
static int ntypes;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

/* ---------- type system ---------- */
Image *rt_image(const char *name) {
    Image *i = calloc(1, sizeof *i);
    i->name = name;
    images[nimages++] = i;
    return i;
}

static void kind_of(Type *t) {
    static const struct { const char *n; char k; int size; } v[] = {
        {"System.Void", 'v', 0}, {"System.Int32", 'i', 4}, {"System.UInt32", 'i', 4},
        {"UnityEngine.TextureFormat", 'i', 4}, {"UnityEngine.FilterMode", 'i', 4},
        {"UnityEngine.TextureWrapMode", 'i', 4}, {"UnityEngine.EventType", 'i', 4}, {"UnityEngine.KeyCode", 'i', 4}, {"System.Boolean", 'b', 1}, {"System.Byte", 'b', 1},
        {"System.Single", 'f', 4}, {"System.UInt64", 'u', 8}, {"System.IntPtr", 'p', 8},
        {"System.Char", 'c', 2}, {"UnityEngine.Rect", 'R', 16}, {"UnityEngine.Color", 'C', 16},
        {"UnityEngine.Vector2", 'V', 8}};
    t->kind = 'p'; t->size = 8;
    for (size_t i = 0; i < sizeof v / sizeof *v; i++)
        if (!strcmp(v[i].n, t->name)) { t->kind = v[i].k; t->size = v[i].size; t->value = 1; }
}

Type *rt_type(const char *name) {
    for (int i = 0; i < ntypes; i++) if (!strcmp(types[i]->name, name)) return types[i];
    Type *t = calloc(1, sizeof *t);
    t->name = strdup(name);
    kind_of(t);
    types[ntypes++] = t;
    return t;
}

Class *rt_class(Image *img, const char *ns, const char *name, Class *parent, int size) {
    Class *k = calloc(1, sizeof *k);
    k->ns = ns; k->name = name; k->image = img; k->parent = parent; k->size = size;
    size_t n = strlen(ns) + strlen(name) + 2;
    k->full = malloc(n);
    snprintf(k->full, n, "%s%s%s", ns, *ns ? "." : "", name);
    k->type = rt_type(k->full);
    k->type->klass = k;
    if (img) img->classes[img->n++] = k;
    return k;
}

Class *rt_nested(Class *decl, const char *name, int size) {
    Class *k = calloc(1, sizeof *k);
    k->ns = ""; k->name = name; k->image = decl->image; k->parent = c_object; k->decl = decl; k->size = size;
    size_t n = strlen(decl->full) + strlen(name) + 2;
    k->full = malloc(n);
    snprintf(k->full, n, "%s.%s", decl->full, name);
    k->type = rt_type(k->full);
    k->type->klass = k;
    decl->nested[decl->nn++] = k;
    return k;
}

/* ---------- invokers: one typed call per C signature shape ---------- */
typedef union { void *p; int32_t i; uint8_t b; uint64_t u; float f; uint16_t c; Rect R; Color C; Vec2 V; } Val;
typedef void (*Inv)(void *f, Val *a, Val *r, void *mi);
#define P void *
#define IV(S, PT, AR) static void iv_##S(void *f, Val *a, Val *r, void *mi) { (void)a; (void)r; ((void (*)PT)f)AR; }
#define IR(S, RT, F, PT, AR) static void iv_##S(void *f, Val *a, Val *r, void *mi) { (void)a; r->F = ((RT (*)PT)f)AR; }
IV(v, (P), (mi))
IV(vp, (P, P), (a[0].p, mi))
IV(vu, (uint64_t, P), (a[0].u, mi))
IV(vb, (uint8_t, P), (a[0].b, mi))
IV(vi, (int32_t, P), (a[0].i, mi))
IV(vii, (int32_t, int32_t, P), (a[0].i, a[1].i, mi))
IV(vpp, (P, P, P), (a[0].p, a[1].p, mi))
IV(vpi, (P, int32_t, P), (a[0].p, a[1].i, mi))
IV(vpb, (P, uint8_t, P), (a[0].p, a[1].b, mi))
IV(vpu, (P, uint64_t, P), (a[0].p, a[1].u, mi))
IV(vRpp, (Rect, P, P, P), (a[0].R, a[1].p, a[2].p, mi))
IV(vRp, (Rect, P, P), (a[0].R, a[1].p, mi))
IV(vC, (Color, P), (a[0].C, mi))
IV(vpiiiibb, (P, int32_t, int32_t, int32_t, int32_t, uint8_t, uint8_t, P), (a[0].p, a[1].i, a[2].i, a[3].i, a[4].i, a[5].b, a[6].b, mi))
IV(vpiiiib, (P, int32_t, int32_t, int32_t, int32_t, uint8_t, P), (a[0].p, a[1].i, a[2].i, a[3].i, a[4].i, a[5].b, mi))
IV(vppiii, (P, P, int32_t, int32_t, int32_t, P), (a[0].p, a[1].p, a[2].i, a[3].i, a[4].i, mi))
IV(vpbb, (P, uint8_t, uint8_t, P), (a[0].p, a[1].b, a[2].b, mi))
IV(vppff, (P, P, float, float, P), (a[0].p, a[1].p, a[2].f, a[3].f, mi))
IV(vppffi, (P, P, float, float, int32_t, P), (a[0].p, a[1].p, a[2].f, a[3].f, a[4].i, mi))
IR(b, uint8_t, b, (P), (mi))
IR(bp, uint8_t, b, (P, P), (a[0].p, mi))
IR(bu, uint8_t, b, (uint64_t, P), (a[0].u, mi))
IR(bi, uint8_t, b, (int32_t, P), (a[0].i, mi))
IR(bpp, uint8_t, b, (P, P, P), (a[0].p, a[1].p, mi))
IR(bpi, uint8_t, b, (P, int32_t, P), (a[0].p, a[1].i, mi))
IR(bppp, uint8_t, b, (P, P, P, P), (a[0].p, a[1].p, a[2].p, mi))
IR(bppi, uint8_t, b, (P, P, int32_t, P), (a[0].p, a[1].p, a[2].i, mi))
IR(bpppff, uint8_t, b, (P, P, P, float, float, P), (a[0].p, a[1].p, a[2].p, a[3].f, a[4].f, mi))
IR(u, uint64_t, u, (P), (mi))
IR(p, void *, p, (P), (mi))
IR(pp, void *, p, (P, P), (a[0].p, mi))
IR(pu, void *, p, (uint64_t, P), (a[0].u, mi))
IR(ppp, void *, p, (P, P, P), (a[0].p, a[1].p, mi))
IR(ppi, void *, p, (P, int32_t, P), (a[0].p, a[1].i, mi))
IR(ppppb, void *, p, (P, P, P, uint8_t, P), (a[0].p, a[1].p, a[2].p, a[3].b, mi))
IR(i, int32_t, i, (P), (mi))
IR(ip, int32_t, i, (P, P), (a[0].p, mi))
IR(ippip, int32_t, i, (P, P, int32_t, P, P), (a[0].p, a[1].p, a[2].i, a[3].p, mi))
IR(ipppf, int32_t, i, (P, P, P, float, P), (a[0].p, a[1].p, a[2].p, a[3].f, mi))
IR(ipppiii, int32_t, i, (P, P, P, int32_t, int32_t, int32_t, P), (a[0].p, a[1].p, a[2].p, a[3].i, a[4].i, a[5].i, mi))
IR(ipipi, int32_t, i, (P, int32_t, P, int32_t, P), (a[0].p, a[1].i, a[2].p, a[3].i, mi))
IR(ipppp, int32_t, i, (P, P, P, P, P), (a[0].p, a[1].p, a[2].p, a[3].p, mi))
IR(ippiii, int32_t, i, (P, P, int32_t, int32_t, int32_t, P), (a[0].p, a[1].p, a[2].i, a[3].i, a[4].i, mi))
IR(iipi, int32_t, i, (int32_t, P, int32_t, P), (a[0].i, a[1].p, a[2].i, mi))
IR(ippp, int32_t, i, (P, P, P, P), (a[0].p, a[1].p, a[2].p, mi))
IR(cp, uint16_t, c, (P, P), (a[0].p, mi))
IR(Vp, Vec2, V, (P, P), (a[0].p, mi))
#define E(S) {#S, iv_##S}
static const struct { const char *s; Inv f; } invokers[] = {
    E(v), E(vp), E(vu), E(vb), E(vi), E(vii), E(vpp), E(vpi), E(vpb), E(vpu), E(vRpp), E(vRp), E(vC),
    E(vpiiiibb), E(vpiiiib), E(vppiii), E(vpbb), E(vppff), E(vppffi), E(b), E(bp), E(bu), E(bi),
    E(bpp), E(bpi), E(bppp), E(bppi), E(bpppff), E(u), E(p), E(pp), E(pu), E(ppp), E(ppi), E(ppppb), E(i),
    E(ip), E(ippip), E(ipppf), E(ipppiii), E(ipipi), E(ipppp), E(ippiii), E(iipi), E(ippp), E(cp), E(Vp)};

Method *rt_m(Class *k, const char *name, void *fp, int isstatic, const char *ret, const char *params) {
    Method *m = calloc(1, sizeof *m);
    m->ptr = fp; m->name = name; m->klass = k; m->ret = rt_type(ret);
    m->flags = 0x6 | (isstatic ? 0x10 : 0);
    int n = 0;
    m->shape[n++] = m->ret->kind;
    if (!isstatic) m->shape[n++] = 'p';
    const char *s = params;
    while (s && *s) {
        const char *e = strchr(s, ',');
        size_t len = e ? (size_t)(e - s) : strlen(s);
        char buf[96];
        snprintf(buf, sizeof buf, "%.*s", (int)len, s);
        m->p[m->argc] = rt_type(buf);
        m->shape[n++] = m->p[m->argc++]->kind;
        s = e ? e + 1 : NULL;
    }
    for (size_t i = 0; i < sizeof invokers / sizeof *invokers; i++)
        if (!strcmp(invokers[i].s, m->shape)) m->invoker = (void *)invokers[i].f;
    if (!m->invoker) { fprintf(stderr, "GameAssembly stand-in: no invoker for %s.%s (%s)\n", k ? k->full : "?", name, m->shape); abort(); }
    if (k) k->m[k->nm++] = m;
    return m;
}

Field *rt_f(Class *k, const char *name, const char *type, int offset, int isstatic) {
    Field *f = calloc(1, sizeof *f);
    f->name = name; f->type = rt_type(type); f->offset = offset; f->klass = k;
    f->flags = isstatic ? 0x16 : 0x6;
    k->f[k->nf++] = f;
    return f;
}

/* ---------- objects ---------- */
Obj *rt_new(Class *k) {
    Obj *o = calloc(1, k->size < 16 ? 16 : (size_t)k->size);
    o->klass = k;
    return o;
}

Obj *rt_box(Class *k, const void *val, int size) {
    Obj *o = calloc(1, 16 + (size_t)(size < 8 ? 8 : size));
    o->klass = k ? k : c_object;
    memcpy((char *)o + 16, val, (size_t)size);
    return o;
}

Str *rt_str(const char *s) {
    if (!s) s = "";
    size_t n = strlen(s);
    Str *r = calloc(1, sizeof *r + 2 * (n + 1));
    r->o.klass = c_string;
    const unsigned char *p = (const unsigned char *)s;
    int len = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            r->chars[len++] = (uint16_t)(0xD800 | (c >> 10));
            r->chars[len++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else r->chars[len++] = (uint16_t)c;
    }
    r->len = len;
    return r;
}

char *rt_utf8(const Str *s) {
    int n = s ? s->len : 0;
    char *out = malloc((size_t)n * 3 + 1), *o = out;
    for (int i = 0; i < n; i++) {
        uint32_t c = s->chars[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s->chars[i + 1] >= 0xDC00 && s->chars[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s->chars[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

static int elem_size(Class *e) { return e && e->type->value ? e->type->size : 8; }

static Class *array_class(Class *e) {
    pthread_mutex_lock(&mu);
    if (!e->arr) {
        char *n = malloc(strlen(e->name) + 3);
        sprintf(n, "%s[]", e->name);
        Class *a = rt_class(NULL, e->ns, n, c_object, 32);
        a->elem = e;
        e->arr = a;
    }
    pthread_mutex_unlock(&mu);
    return e->arr;
}

Arr *rt_arr(Class *e, size_t n) {
    Arr *a = calloc(1, 32 + n * (size_t)elem_size(e) + 8);
    a->o.klass = array_class(e);
    a->max = n;
    return a;
}

List *rt_list(void) { return (List *)rt_new(c_list); }
void rt_list_add(List *l, void *o) {
    if (l->count == l->cap) {
        l->cap = l->cap ? l->cap * 2 : 8;
        l->items = realloc(l->items, sizeof(Obj *) * (size_t)l->cap);
    }
    l->items[l->count++] = o;
}

/* ---------- exceptions ---------- */
typedef struct { Obj o; Str *message; const char *where; } Exc;
static _Thread_local Obj *pending;
void rt_throw(Class *k, const char *msg) { Exc *e = (Exc *)rt_new(k ? k : c_exception); e->message = rt_str(msg); pending = &e->o; }
int rt_pending(void) { return pending != NULL; }
void rt_clear_pending(void) { pending = NULL; }

/* ---------- corlib method bodies ---------- */
typedef struct { Obj o; Method *method; } RMI;
typedef struct { Obj o; Type *type; } TypeObj;

HOOKABLE(void, System_Action_Invoke, (void *self, void *mi), (self, mi)) {
    Action *a = self;
    if (!a->method_ptr) { rt_throw(c_nre, "Action has no target"); return; }
    ((void (*)(void))a->method_ptr)();
}
API void *il2cpp_method_get_object(void *method, void *refclass);
HOOKABLE(void *, RuntimeMethodInfo_MakeGenericMethod, (void *self, void *types, void *mi), (self, types, mi)) {
    Method *m = ((RMI *)self)->method;
    Arr *a = types;
    if (!a || a->max != 1) { rt_throw(c_exception, "MakeGenericMethod: wrong number of type arguments"); return NULL; }
    TypeObj *t = *(TypeObj **)rt_adata(a);
    if (!m || !m->ginst || !t || t->type != m->garg) { rt_throw(c_exception, "MakeGenericMethod: no such instantiation"); return NULL; }
    return il2cpp_method_get_object(m->ginst, NULL);
}
HOOKABLE(uint8_t, Task_get_IsCompleted, (void *self, void *mi), (self, mi)) { return ((Task *)self)->frames <= 0; }
HOOKABLE(uint8_t, Task_get_IsFaulted, (void *self, void *mi), (self, mi)) { return ((Task *)self)->faulted; }
HOOKABLE(void, List_Add, (void *self, void *o, void *mi), (self, o, mi)) { rt_list_add(self, o); }
HOOKABLE(void, List_Clear, (void *self, void *mi), (self, mi)) { ((List *)self)->count = 0; }
HOOKABLE(int32_t, List_get_Count, (void *self, void *mi), (self, mi)) { return ((List *)self)->count; }
HOOKABLE(void *, List_get_Item, (void *self, int32_t i, void *mi), (self, i, mi)) {
    List *l = self;
    if (i < 0 || i >= l->count) { rt_throw(c_exception, "Index was out of range."); return NULL; }
    return l->items[i];
}

static Class *vclass(const char *name) { return rt_class(img_corlib, "System", name, NULL, 24); }

__attribute__((constructor)) static void rt_init(void) {
    img_corlib = rt_image("mscorlib.dll");
    img_core = rt_image("UnityEngine.CoreModule.dll");
    img_imgui = rt_image("UnityEngine.IMGUIModule.dll");
    img_game = rt_image("Assembly-CSharp.dll");
    img_steam = rt_image("com.rlabrecque.steamworks.net.dll");
    c_object = rt_class(img_corlib, "System", "Object", NULL, 16);
    c_string = rt_class(img_corlib, "System", "String", c_object, 24);
    c_int32 = vclass("Int32"); c_bool = vclass("Boolean"); c_byte = vclass("Byte"); c_char = vclass("Char");
    c_single = vclass("Single"); c_uint64 = vclass("UInt64"); c_intptr = vclass("IntPtr"); c_uint32 = vclass("UInt32");
    c_vec2 = rt_class(img_core, "UnityEngine", "Vector2", NULL, 24);
    c_type = rt_class(img_corlib, "System", "Type", c_object, sizeof(TypeObj));
    c_exception = rt_class(img_corlib, "System", "Exception", c_object, sizeof(Exc));
    rt_f(c_exception, "message", "System.String", offsetof(Exc, message), 0);
    c_nre = rt_class(img_corlib, "System", "NullReferenceException", c_exception, sizeof(Exc));
    c_action = rt_class(img_corlib, "System", "Action", c_object, sizeof(Action));
    rt_f(c_action, "method_ptr", "System.IntPtr", offsetof(Action, method_ptr), 0);
    m_action_invoke = rt_m(c_action, "Invoke", (void *)System_Action_Invoke, 0, "System.Void", "");
    c_rmi = rt_class(img_corlib, "System.Reflection", "RuntimeMethodInfo", c_object, sizeof(RMI));
    rt_m(c_rmi, "MakeGenericMethod", (void *)RuntimeMethodInfo_MakeGenericMethod, 0, "System.Reflection.MethodInfo", "System.Type[]");
    c_task = rt_class(img_corlib, "System.Threading.Tasks", "Task", c_object, sizeof(Task));
    rt_m(c_task, "get_IsCompleted", (void *)Task_get_IsCompleted, 0, "System.Boolean", "");
    rt_m(c_task, "get_IsFaulted", (void *)Task_get_IsFaulted, 0, "System.Boolean", "");
    c_list = rt_class(img_corlib, "System.Collections.Generic", "List`1", c_object, sizeof(List));
    rt_m(c_list, "Add", (void *)List_Add, 0, "System.Void", "T");
    rt_m(c_list, "Clear", (void *)List_Clear, 0, "System.Void", "");
    rt_m(c_list, "get_Count", (void *)List_get_Count, 0, "System.Int32", "");
    rt_m(c_list, "get_Item", (void *)List_get_Item, 0, "T", "System.Int32");
    rt_game_register();
}

/* ---------- exports ---------- */
static struct { Image *image; } assemblies[8];
static void *assembly_ptrs[8];
static int domain_dummy;

API void *il2cpp_domain_get(void) { return &domain_dummy; }
API void **il2cpp_domain_get_assemblies(void *domain, size_t *count) {
    (void)domain;
    for (int i = 0; i < nimages; i++) { assemblies[i].image = images[i]; assembly_ptrs[i] = &assemblies[i]; }
    if (count) *count = (size_t)nimages;
    return assembly_ptrs;
}
API void *il2cpp_assembly_get_image(void *a) { return a ? ((Image **)a)[0] : NULL; }
API const char *il2cpp_image_get_name(Image *i) { return i ? i->name : NULL; }
API void *il2cpp_get_corlib(void) { return img_corlib; }
API Class *il2cpp_class_from_name(Image *img, const char *ns, const char *name) {
    if (!img || !ns || !name) return NULL;
    for (int i = 0; i < img->n; i++)
        if (!strcmp(img->classes[i]->ns, ns) && !strcmp(img->classes[i]->name, name)) return img->classes[i];
    return NULL;
}
API Method *il2cpp_class_get_method_from_name(Class *k, const char *name, int argc) {
    for (; k && name; k = k->parent)
        for (int i = 0; i < k->nm; i++)
            if (!strcmp(k->m[i]->name, name) && (argc < 0 || k->m[i]->argc == argc)) return k->m[i];
    return NULL;
}
API Field *il2cpp_class_get_field_from_name(Class *k, const char *name) {
    for (; k && name; k = k->parent)
        for (int i = 0; i < k->nf; i++) if (!strcmp(k->f[i]->name, name)) return k->f[i];
    return NULL;
}
static void *iter_next(void **iter, void **items, int n) {
    if (!iter) return NULL;
    uintptr_t i = (uintptr_t)*iter;
    if ((int)i >= n) return NULL;
    *iter = (void *)(i + 1);
    return items[i];
}
API void *il2cpp_class_get_methods(Class *k, void **iter) { return k ? iter_next(iter, (void **)k->m, k->nm) : NULL; }
API void *il2cpp_class_get_fields(Class *k, void **iter) { return k ? iter_next(iter, (void **)k->f, k->nf) : NULL; }
API void *il2cpp_class_get_nested_types(Class *k, void **iter) { return k ? iter_next(iter, (void **)k->nested, k->nn) : NULL; }
API const char *il2cpp_class_get_name(Class *k) { return k ? k->name : NULL; }
API Class *il2cpp_object_get_class(Obj *o) { return o ? o->klass : NULL; }
API Type *il2cpp_class_get_type(Class *k) { return k ? k->type : NULL; }
API const char *il2cpp_type_get_name(Type *t) { return t ? t->name : NULL; }
API Obj *il2cpp_type_get_object(Type *t) {
    if (!t) return NULL;
    pthread_mutex_lock(&mu);
    if (!t->object) { TypeObj *o = (TypeObj *)rt_new(c_type); o->type = t; t->object = &o->o; }
    pthread_mutex_unlock(&mu);
    return t->object;
}
API const char *il2cpp_method_get_name(Method *m) { return m ? m->name : NULL; }
API uint32_t il2cpp_method_get_param_count(Method *m) { return m ? (uint32_t)m->argc : 0; }
API Type *il2cpp_method_get_param(Method *m, uint32_t i) { return m && i < (uint32_t)m->argc ? m->p[i] : NULL; }
API Type *il2cpp_method_get_return_type(Method *m) { return m ? m->ret : NULL; }
API uint32_t il2cpp_method_get_flags(Method *m, uint32_t *iflags) { if (iflags) *iflags = 0; return m ? m->flags : 0; }
API void *il2cpp_method_get_object(void *method, void *refclass) {
    (void)refclass;
    Method *m = method;
    if (!m) return NULL;
    pthread_mutex_lock(&mu);
    if (!m->reflection) { RMI *r = (RMI *)rt_new(c_rmi); r->method = m; m->reflection = &r->o; }
    pthread_mutex_unlock(&mu);
    return m->reflection;
}
API Method *il2cpp_method_get_from_reflection(Obj *o) { return o && o->klass == c_rmi ? ((RMI *)o)->method : NULL; }
API const char *il2cpp_field_get_name(Field *f) { return f ? f->name : NULL; }
API Type *il2cpp_field_get_type(Field *f) { return f ? f->type : NULL; }
API int il2cpp_field_get_offset(Field *f) { return f ? f->offset : 0; }
API int il2cpp_field_get_flags(Field *f) { return f ? f->flags : 0; }
API void il2cpp_field_get_value(Obj *o, Field *f, void *out) { if (o && f && out) memcpy(out, (char *)o + f->offset, (size_t)f->type->size); }
API void il2cpp_field_set_value(Obj *o, Field *f, void *in) { if (o && f && in) memcpy((char *)o + f->offset, in, (size_t)f->type->size); }
API void il2cpp_field_static_get_value(Field *f, void *out) {
    if (f && out && f->klass->statics) memcpy(out, (char *)f->klass->statics + f->offset, (size_t)f->type->size);
}
API void il2cpp_field_static_set_value(Field *f, void *in) {
    if (f && in && f->klass->statics) memcpy((char *)f->klass->statics + f->offset, in, (size_t)f->type->size);
}
API void il2cpp_gc_wbarrier_set_field(void *obj, void **addr, void *value) { (void)obj; if (addr) *addr = value; }
API Obj *il2cpp_object_new(Class *k) { return k ? rt_new(k) : NULL; }
API void *il2cpp_object_unbox(Obj *o) { return o ? (char *)o + 16 : NULL; }
API Str *il2cpp_string_new(const char *s) { return rt_str(s); }
API uint16_t *il2cpp_string_chars(Str *s) { return s ? s->chars : NULL; }
API int il2cpp_string_length(Str *s) { return s ? s->len : 0; }
API Arr *il2cpp_array_new(Class *e, uintptr_t n) { return e ? rt_arr(e, n) : NULL; }
API uintptr_t il2cpp_array_length(Arr *a) { return a ? a->max : 0; }
API uint32_t il2cpp_array_object_header_size(void) { return 32; }

static void fmt_out(char *buf, int size, const char *a, const char *b, const char *c) {
    if (buf && size > 0) snprintf(buf, (size_t)size, "%s%s%s", a, b, c);
}
API void il2cpp_format_exception(Obj *e, char *buf, int size) {
    if (!e) { fmt_out(buf, size, "", "", ""); return; }
    char *m = rt_utf8(((Exc *)e)->message);
    fmt_out(buf, size, e->klass->full, ": ", m);
    free(m);
}
API void il2cpp_format_stack_trace(Obj *e, char *buf, int size) {
    const char *w = e ? ((Exc *)e)->where : NULL;
    fmt_out(buf, size, w ? "at " : "", w ? w : "", "");
}

/* GC handles: index + 1 into a growing table */
static Obj **handles;
static int nhandles, caphandles;
API uint32_t il2cpp_gchandle_new(Obj *o, uint8_t pinned) {
    (void)pinned;
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < nhandles && handles[i]) i++;
    if (i == nhandles) {
        if (nhandles == caphandles) { caphandles = caphandles ? caphandles * 2 : 64; handles = realloc(handles, sizeof *handles * (size_t)caphandles); }
        nhandles++;
    }
    handles[i] = o ? o : (Obj *)&domain_dummy; /* a NULL target still occupies its slot */
    pthread_mutex_unlock(&mu);
    return (uint32_t)i + 1;
}
API Obj *il2cpp_gchandle_get_target(uint32_t h) {
    pthread_mutex_lock(&mu);
    Obj *o = h && (int)h <= nhandles ? handles[h - 1] : NULL;
    pthread_mutex_unlock(&mu);
    return o == (Obj *)&domain_dummy ? NULL : o;
}
API void il2cpp_gchandle_free(uint32_t h) {
    pthread_mutex_lock(&mu);
    if (h && (int)h <= nhandles) handles[h - 1] = NULL;
    pthread_mutex_unlock(&mu);
}

API Obj *il2cpp_runtime_invoke(Method *m, void *obj, void **params, Obj **exc) {
    if (exc) *exc = NULL;
    if (!m) return NULL;
    Obj *saved = pending;
    pending = NULL;
    Val a[9], r;
    memset(a, 0, sizeof a); memset(&r, 0, sizeof r);
    int n = 0, inst = !(m->flags & 0x10);
    if (inst && !obj) rt_throw(c_nre, "Object reference not set to an instance of an object.");
    else if (!m->ptr) rt_throw(c_exception, "Cannot invoke a method without code (generic method definition?)");
    else {
        if (inst) a[n++].p = obj;
        for (int i = 0; i < m->argc; i++, n++) {
            Type *t = m->p[i];
            void *src = params ? params[i] : NULL;
            if (!t->value) a[n].p = src;
            else if (src) memcpy(&a[n], src, (size_t)t->size);
        }
        ((Inv)m->invoker)(m->ptr, a, &r, m);
    }
    Obj *e = pending;
    pending = saved;
    if (e) {
        if (!((Exc *)e)->where) ((Exc *)e)->where = m->name;
        if (exc) *exc = e;
        return NULL;
    }
    Type *t = m->ret;
    if (t->kind == 'v') return NULL;
    if (!t->value) return r.p;
    return rt_box(t->klass, &r, t->size);
}
