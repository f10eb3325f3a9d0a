/*
 * Holds the mod's build version as one compile-time string constant.
 */
namespace MoonDedicated;

internal static class BuildVersion
{
    public const string Value = "0.1.13";
}
