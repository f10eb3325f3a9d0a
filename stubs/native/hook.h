/*
 * Stand-in plumbing for native detours (stands in for the code patching that BepInEx's
 * INativeDetour does on the real game). Each hookable function is a tiny exported entry that calls
 * through a per-function slot; moon_hook_target reads a slot by entry address and moon_hook_set
 * swaps it, so a detour works the same on x86-64 and arm64 without patching machine code.
 */
#ifndef MOON_HOOK_H
#define MOON_HOOK_H
#include <stddef.h>

typedef struct { void *entry; void **slot; } moon_hook_t;

/* HOOKABLE(ret, name, (params), (args)) declares name##_impl and defines the exported entry. */
#define HOOKABLE(ret, name, params, args)                                      \
    static ret name##_impl params;                                             \
    static ret (*name##_slot) params = name##_impl;                            \
    __attribute__((visibility("default"), noinline)) ret name params {         \
        return name##_slot args;                                               \
    }                                                                          \
    __attribute__((constructor)) static void name##_register(void) {           \
        moon_hook_register((void *)name, (void **)&name##_slot);               \
    }                                                                          \
    static ret name##_impl params

__attribute__((visibility("hidden"))) void moon_hook_register(void *entry, void **slot);

/* Build each library with -Wl,-Bsymbolic so its own calls never bind to the other's exports.
   One definition per library: include with MOON_HOOK_IMPL defined in exactly one file. */
#ifdef MOON_HOOK_IMPL
static moon_hook_t moon_hooks[1024];
static int moon_hook_count;
__attribute__((visibility("hidden"))) void moon_hook_register(void *entry, void **slot) {
    if (moon_hook_count < 1024) moon_hooks[moon_hook_count++] = (moon_hook_t){entry, slot};
}
static void **moon_hook_find(void *entry) {
    for (int i = 0; i < moon_hook_count; i++) if (moon_hooks[i].entry == entry) return moon_hooks[i].slot;
    return NULL;
}
__attribute__((visibility("default"))) void *moon_hook_target(void *entry) {
    void **slot = moon_hook_find(entry);
    return slot ? *slot : NULL;
}
__attribute__((visibility("default"))) int moon_hook_set(void *entry, void *target) {
    void **slot = moon_hook_find(entry);
    if (!slot || !target) return 0;
    *slot = target;
    return 1;
}
#endif
#endif
