/*
 * Holds a mod's GUID, name and version as strings.
 */
using System;

namespace MoonDedicated;

internal sealed class ModInfo
{
    public string Guid { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
}
