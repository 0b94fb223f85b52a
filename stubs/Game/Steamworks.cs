// Stand-in for Steamworks.NET, the Steam client's API, which ships with the game and not here. Steam
// is not running on this machine, so every call throws as Steamworks does before it is initialised.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => throw new InvalidOperationException("Steamworks is not initialized.");
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => throw new InvalidOperationException("Steamworks is not initialized.");
    }
}
