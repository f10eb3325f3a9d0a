/*
 * Plain data carriers for the protocol: the server's roster, a player's auth request and a
 * rejection. Every string and list field starts out non-null.
 */
namespace MoonDedicated
{
    internal sealed class Roster
    {
        public ulong Server;
        public string Name = "";
        public string Motd = "";
        /// <summary>
        /// Each entry pairs a player's Steam id with a display name.
        /// </summary>
        public List<KeyValuePair<ulong, string>> Players = new List<KeyValuePair<ulong, string>>();
    }

    internal sealed class AuthRequest
    {
        public byte[] Ticket = new byte[0];
        public string Password = "";
        public string Name = "";
        public string GameVersion = "";
        public List<ModInfo> Mods = new List<ModInfo>();
    }

    internal sealed class Reject
    {
        public Why Code;
        public string Message = "";
        public List<string> Details = new List<string>();
    }
}
