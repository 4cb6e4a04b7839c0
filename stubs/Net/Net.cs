// Stand-in for the game's networking (FishNet) and Steam: written from the callers, not the libraries.
using System.Collections.Generic;

namespace Il2CppFishNet.Connection
{
    /// <summary>A client connection; passed through only.</summary>
    public class NetworkConnection { }
}

namespace Il2CppFishNet.Object
{
    /// <summary>A networked object; passed through only.</summary>
    public class NetworkObject { }
}

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamUser
    {
        /// <summary>The local player.</summary>
        public static CSteamID GetSteamID() => new() { m_SteamID = 76561190000000001UL };
    }

    public static class SteamMatchmaking
    {
        internal static readonly Dictionary<ulong, ulong> Owners = new();

        /// <summary>The owner of a lobby; 0 when unknown.</summary>
        public static CSteamID GetLobbyOwner(CSteamID lobby) => new() { m_SteamID = Owners.GetValueOrDefault(lobby.m_SteamID) };
    }
}
