/*
 * Data holders for live tracking: TrackedPlayer keeps the latest known state of one account and
 * the server it is on, and TrackerEvent records one change seen for a player.
 */
using System;

namespace JalteTec.RustPlus
{
    public sealed class TrackedPlayer
    {
        public string SteamId;
        public string Name;
        public string AvatarUrl;
        public string ProfileUrl;
        public bool ProfilePublic;
        /// <summary>
        /// Status starts as "unknown" until a state is filled in.
        /// </summary>
        public string Status = "unknown";
        public int PersonaState = -1;
        public string GameName;
        public string ServerAddress;
        public bool ServerGuess;
        public string ServerName;
        public string BmServerId;
        public string ServerMap;
        /// <summary>
        /// The player counts start at -1, so an unknown count can be told apart from an empty
        /// server.
        /// </summary>
        public int ServerPlayers = -1;
        public int ServerMaxPlayers = -1;
        public DateTime ServerWipeUtc;
        public DateTime SinceUtc;
        public DateTime LastSeenRustUtc;
        public DateTime LastLogoffUtc;
        public DateTime UpdatedUtc;
        /// <summary>
        /// SessionSeconds also uses -1 for "not known".
        /// </summary>
        public int SessionSeconds = -1;
        public string Error;
    }

    public sealed class TrackerEvent
    {
        public string Kind;
        public string SteamId;
        public string Name;
        public string ServerName;
        public string ServerAddress;
        public string PrevServerName;
        public string Text;
        public bool Guess;
        public DateTime AtUtc;
    }
}
