/*
 * Plain data holders for what is collected about one Steam player: recovered play sessions, the
 * outcome of resolving an input to an account, and a combined details record of stats, playtime,
 * past names, sessions and bans. The only behaviour is PlayerSession.Copy, which returns a new
 * instance with the same field values.
 */
using System;
using System.Collections.Generic;

namespace JalteTec.RustPlus
{
    /// <summary>One play session recovered for a player.</summary>
    public sealed class PlayerSession
    {
        public DateTime StartUtc;
        public DateTime StopUtc;
        public string ServerName;
        public string ServerAddress;
        public string Source;

        /// <summary>
        /// Every field is a DateTime or a string, so changing the copy's fields never alters the
        /// source object.
        /// </summary>
        public PlayerSession Copy()
        {
            return new PlayerSession
            {
                StartUtc = StartUtc, StopUtc = StopUtc,
                ServerName = ServerName, ServerAddress = ServerAddress, Source = Source
            };
        }
    }

    public sealed class ResolveResult
    {
        public string SteamId;
        public string Name;
        public string AvatarUrl;
        public string Error;
    }

    public sealed class PlayerDetails
    {
        public string SteamId;
        public bool StatsAvailable;
        public string StatsNote;
        /// <summary>
        /// The numeric stats start at -1 rather than 0, so a value that was never filled in stays
        /// distinguishable from a real zero count.
        /// </summary>
        public double Kills = -1;
        public double Deaths = -1;
        public double BulletsFired = -1;
        public double BulletsHitPlayer = -1;
        public double Headshots = -1;
        public double WoodHarvested = -1;
        public double StonesHarvested = -1;
        /// <summary>
        /// The ordinal comparer makes stat keys match exactly and case-sensitively, whatever the
        /// current culture.
        /// </summary>
        public Dictionary<string, double> RawStats = new Dictionary<string, double>(StringComparer.Ordinal);
        public int RustMinutes = -1;
        public int Rust2WeeksMinutes = -1;
        public List<string> Names = new List<string>();
        public DateTime AccountCreatedUtc;
        /// <summary>
        /// Names and Sessions start empty rather than null, so callers can add to them or loop over
        /// them without a null check.
        /// </summary>
        public List<PlayerSession> Sessions = new List<PlayerSession>();
        public bool BansKnown;
        public bool VacBanned;
        public int VacBans;
        public int GameBans;
        public int DaysSinceLastBan;
        public bool CommunityBanned;
        public string BmPlayerId;
        public string BmUrl;
        public double[] HourShare;
        public double AvgHoursPerDay = -1;
        public string BmNote;
        public string Error;
    }
}
