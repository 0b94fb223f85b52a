using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Steamworks;

namespace NebulaLamb
{
    // One place for configuration. BepInEx reads it from the config file, and a person
    // starting the game from a Steam launch option cannot edit a file, so every setting
    // can also be given on the command line:  coop --nebula-room=pug-7 --nebula-role=host
    public class Settings
    {
        readonly ConfigEntry<string> server;
        readonly ConfigEntry<string> room;
        readonly ConfigEntry<string> playerName;
        readonly ConfigEntry<SessionRole> role;
        readonly ConfigEntry<int> devConsolePort;
        readonly ConfigEntry<string> look;

        readonly Dictionary<string, string> overrides;

        public Settings(ConfigFile config)
        {
            server = config.Bind("Network", "Server", "relay.example:54661",
                "Nebula relay address as host:port.");
            room = config.Bind("Network", "Room", "",
                "Room code shared by everyone playing in one world.");
            playerName = config.Bind("Network", "PlayerName", Environment.UserName,
                "Name shown to other players.");
            role = config.Bind("Network", "Role", SessionRole.Off,
                "Host shares this game's world. Join plays in the host's world. Off disables multiplayer.");
            look = config.Bind("Player", "Look", "", "The look you picked last time (a Spine skin such as Goat or Lamb_3).");
            devConsolePort = config.Bind("Developer", "ConsolePort", 0,
                "Local debug console port on 127.0.0.1. 0 turns it off.");

            overrides = ReadCommandLine();
        }

        public string Server => Pick("server", server.Value);
        /// <summary>
        /// Whitespace is trimmed and letters are upper-cased, so " pug-7" and "PUG-7" name the same
        /// room.
        /// </summary>
        public string Room => Pick("room", room.Value).Trim().ToUpperInvariant();

        // The name in options is only a fallback. While Steam can tell us who this is,
        // that name is used: it is the same name people see on their friends list.
        public string PlayerName
        {
            get
            {
                // An explicit name from the command line wins while the developer
                // console is on, so two players can be tested on one machine.
                if (DevConsolePort > 0 && overrides.TryGetValue("name", out string forced) && forced.Length > 0)
                    return forced;

                string steam = SteamIdentity.Name;
                // SteamIdentity.Name returns null when Steam cannot be asked, and then the
                // configured name is used.
                return steam != null ? steam : playerName.Value;
            }
        }
        public string SaveTag => Pick("save-tag", "");
        public string LastLook { get => look.Value; set => look.Value = value ?? ""; }
        // A bare --nebula-host stands for --nebula-role=host.
        public SessionRole Role =>
            Enum.TryParse(Pick("role", Pick("host", "") == "true" ? "Host" : role.Value.ToString()), true, out SessionRole parsed) ? parsed : SessionRole.Off;
        /// <summary>
        /// An override that is not a number turns the console off (0), whatever the config file
        /// says.
        /// </summary>
        public int DevConsolePort => int.TryParse(Pick("console-port", devConsolePort.Value.ToString()), out int p) ? p : 0;

        public string ServerHost
        {
            get
            {
                string addr = Server;
                // The last colon splits host from port. A colon at index 0 or no colon at all
                // means the whole string is the host.
                int colon = addr.LastIndexOf(':');
                return colon > 0 ? addr.Substring(0, colon) : addr;
            }
        }
        public int ServerPort
        {
            get
            {
                string addr = Server;
                int colon = addr.LastIndexOf(':');
                // With no usable port, 54661 is used, the same port as the default server.
                return colon > 0 && int.TryParse(addr.Substring(colon + 1), out int p) ? p : 54661;
            }
        }

        string Pick(string key, string fallback)
        {
            // The key has no "--nebula-" prefix. Command-line values always win over the config
            // file, even when they are empty.
            return overrides.TryGetValue(key, out string v) ? v : fallback;
        }

        // --nebula-role=host or a bare --nebula-host
        static Dictionary<string, string> ReadCommandLine()
        {
            // Keys ignore case, so --Nebula-Room and --nebula-room fill the same entry. If a key
            // is given twice, the later one wins.
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (!arg.StartsWith("--nebula-", StringComparison.OrdinalIgnoreCase)) continue;
                string body = arg.Substring("--nebula-".Length);
                int equals = body.IndexOf('=');
                // "--nebula-=x" has its '=' at index 0, so it falls into this branch and stores
                // the key "=x" with the value "true".
                if (equals <= 0) found[body] = "true";
                else found[body.Substring(0, equals)] = body.Substring(equals + 1);
            }
            return found;
        }
    }

    // Identity from the Steam client the game is running under. When Steam cannot
    // be asked, the name is null and the id is 0.
    public static class SteamIdentity
    {
        // SteamFriends names you from your own profile.
        public static string Name
        {
            get
            {
                try
                {
                    string name = SteamFriends.GetPersonaName();
                    // A blank persona counts as unknown, so Ready and the PlayerName fallback
                    // treat it like no Steam at all.
                    return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                }
                catch (Exception) { return null; }
            }
        }
        public static ulong Id
        {
            get
            {
                // Any exception here, including Steam not being set up, gives 0 instead of failing
                // the caller.
                try { return SteamUser.GetSteamID().m_SteamID; }
                catch (Exception) { return 0; }
            }
        }
        public static bool Ready => Name != null;
    }
}
