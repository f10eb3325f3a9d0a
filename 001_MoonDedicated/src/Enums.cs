/*
 * Defines the message kinds and rejection reasons exchanged between client and server, the
 * mod-check strictness levels, and which side the process runs as.
 */
namespace MoonDedicated;

internal enum Msg : ushort
{
    AuthRequest = 1,
    Roster = 2,
    Reject = 3,
    Ping = 4,
    Goodbye = 5,
    WaitWorld = 6,
    GoodbyeAck = 7,
    PrepareStop = 8,
}

internal enum Why : byte
{
    Generic = 1,
    NotAllowed = 2,
    Full = 3,
    SteamAuth = 4,
    Mods = 5,
    Password = 6,
    Version = 7,
    NoLicense = 8,
    Kicked = 9,
}

internal enum ModPolicy
{
    Off = 0,
    Required = 1,
    Strict = 2,
}

internal enum Role
{
    Client,
    Server,
}
