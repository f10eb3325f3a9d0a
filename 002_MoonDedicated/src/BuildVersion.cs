/*
 * Holds the version string passed to the patcher plugin attribute.
 */
namespace MoonDedicated;

internal static class BuildVersion
{
    public const string Value = "0.1.13";
}
