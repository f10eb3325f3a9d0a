/*
 * Stand-in for the game's IL2CPP module (libGameAssembly): shared declarations of the small
 * in-memory type system (images, classes, types, methods, fields, objects, strings, arrays, lists)
 * that rt.c implements and exports through il2cpp_*, and that game.c fills with the game's classes.
 */
#ifndef MOON_GAME_RT_H
#define MOON_GAME_RT_H
#include <stddef.h>
#include <stdint.h>
#include "hook.h"

typedef struct Class Class;
typedef struct Type Type;
typedef struct Method Method;
typedef struct Field Field;
typedef struct Image { const char *name; Class *classes[48]; int n; } Image;
typedef struct Obj { Class *klass; void *monitor; } Obj;
typedef struct Str { Obj o; int32_t len; uint16_t chars[]; } Str;
typedef struct Arr { Obj o; void *bounds; uintptr_t max; } Arr; /* elements at offset 32 */
typedef struct List { Obj o; Obj **items; int32_t count, cap; } List;
typedef struct { float x, y, w, h; } Rect;
typedef struct { float r, g, b, a; } Color;
typedef struct { float x, y; } Vec2;
typedef struct Action { Obj o; void *method_ptr; } Action;
typedef struct Task { Obj o; int32_t frames; uint8_t faulted; } Task;

/* kind letters: v void, p pointer (reference or IntPtr), i int32, b 1-byte, u uint64, f float,
   c char16, R Rect, C Color, V Vector2 */
struct Type { char *name; char kind; uint8_t value; int size; Class *klass; Obj *object; };
struct Class {
    const char *ns, *name; char *full; Image *image; Class *parent, *decl, *arr, *elem;
    Type *type; int size;
    Method *m[40]; int nm; Field *f[16]; int nf; Class *nested[4]; int nn;
    void *statics;
};
struct Method {
    void *ptr; void *invoker; const char *name; Class *klass; Type *ret; Type *p[8]; int argc;
    uint32_t flags; Method *gdef; Type *garg; Method *ginst; Obj *reflection; char shape[12];
};
struct Field { const char *name; Type *type; int offset; int flags; Class *klass; };

extern Image *img_corlib, *img_core, *img_imgui, *img_game, *img_steam;
extern Class *c_object, *c_string, *c_int32, *c_bool, *c_byte, *c_char, *c_single, *c_uint64,
    *c_intptr, *c_type, *c_exception, *c_nre, *c_action, *c_rmi, *c_task, *c_list, *c_vec2, *c_uint32;
extern Method *m_action_invoke;

Image *rt_image(const char *name);
Class *rt_class(Image *img, const char *ns, const char *name, Class *parent, int size);
Class *rt_nested(Class *decl, const char *name, int size);
Type *rt_type(const char *name);
Method *rt_m(Class *k, const char *name, void *fp, int isstatic, const char *ret, const char *params);
Field *rt_f(Class *k, const char *name, const char *type, int offset, int isstatic);
Obj *rt_new(Class *k);
Str *rt_str(const char *utf8);
char *rt_utf8(const Str *s); /* malloc'd; "" for NULL */
Arr *rt_arr(Class *elem, size_t n);
static inline void *rt_adata(Arr *a) { return (char *)a + 32; }
List *rt_list(void);
void rt_list_add(List *l, void *o);
void rt_throw(Class *k, const char *msg);
int rt_pending(void);
void rt_clear_pending(void);
Obj *rt_box(Class *k, const void *val, int size);
void rt_game_register(void);
Obj *il2cpp_runtime_invoke(Method *m, void *obj, void **params, Obj **exc);

/* runtime method bodies the game calls through their entries */
void System_Action_Invoke(void *self, void *mi);
void List_Add(void *self, void *o, void *mi);
void List_Clear(void *self, void *mi);
#endif
