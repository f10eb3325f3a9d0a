/*
 * Stand-in for the game's IL2CPP module (libGameAssembly): declarations shared by the engine half
 * (unity.c: UnityEngine and Steamworks.NET classes) and the game half (game.c: MoonCleaners classes
 * and the engine frame).
 */
#ifndef MOON_GAME_GAME_H
#define MOON_GAME_GAME_H
#include "rt.h"

#define TV "System.Void"
#define TB "System.Boolean"
#define TI "System.Int32"
#define TU "System.UInt64"
#define TS "System.String"
#define TP "System.IntPtr"
#define TF "System.Single"
#define TO "System.Object"
#define S(k, n, f, r, p) rt_m(k, n, (void *)(f), 1, r, p)
#define I(k, n, f, r, p) rt_m(k, n, (void *)(f), 0, r, p)
#define SS(k, c, n, r, p) S(k, #n, c##_##n, r, p)
#define II(k, c, n, r, p) I(k, #n, c##_##n, r, p)
#define NOP0(N) HOOKABLE(void, N, (void *mi), (mi)) {}
#define NOP1(N) HOOKABLE(void, N, (void *self, void *mi), (self, mi)) {}
/* a Steam stand-in export, resolved once on first use */
#define STEAM(var, name) static void *var; if (!var) var = steam_sym(name)

extern int frame_no, target_fps, quit_requested;
extern Class *k_texarr, *k_tex2d;
int env_int(const char *n, int def);
void mkdirs(const char *path);
void label_log(const char *what, const char *text);
void *steam_sym(const char *n);
void unity_register(void);

void *Application_get_persistentDataPath(void *mi);
void *Texture2D_get_whiteTexture(void *mi);
void Texture2DArray_ctor6(void *self, int32_t w, int32_t h, int32_t d, int32_t f, uint8_t mip, uint8_t lin, void *mi);
void Texture2DArray_SetPixelData_Single(void *self, void *data, int32_t mip, int32_t el, int32_t start, void *mi);
void Texture2DArray_Apply(void *self, uint8_t mips, uint8_t unreadable, void *mi);
void UObject_set_name(void *self, void *v, void *mi);
void Texture_set_filterMode(void *self, int32_t v, void *mi);
void Texture_set_wrapMode(void *self, int32_t v, void *mi);
#endif
