/*
 * Tests a Rust player tracker in two halves. The first half runs real PlayerTracker instances
 * against a stub process that serves the Steam, community and BattleMetrics HTTP endpoints and an
 * A2S port from a temp JSON file. Each test rewrites that file with Write and then forces a poll,
 * so every change of player state shows up as queued events and snapshot fields. The second half
 * calls the pure rules directly: TrackerCore observation and hour share, BmApi picking and
 * parsing, Steam XML errors, A2S parsing, Steam ID parsing, BmLimiter and Scrub. BmLimiter is
 * static, so every test that changes its limits restores 250 ms spacing and 40 calls a minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalteTec.RustPlus;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>PlayerTracker's jobs against stubs/SteamServices, then the rules they rest on.</summary>
    public class TrackerTests
    {
        /// <summary>
        /// A and B are the two tracked Steam IDs. Key is written into the stub file as its "key"
        /// and is treated as the right key, while "WRONGKEY99" is refused.
        /// </summary>
        const string A = "76561198000000011", B = "76561198000000022", Key = "GOODKEY1234";

        /// <summary>
        /// Builds an ordinal dictionary from alternating key and value arguments; a later pair
        /// overwrites an earlier one with the same key, and an odd count throws on the missing
        /// value.
        /// </summary>
        static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Current Unix seconds; stub timestamps are written relative to it because the tracker
        /// measures against the real clock.
        /// </summary>
        static long Now { get { return TrackerUtil.UtcToUnix(DateTime.UtcNow); } }

        /// <summary>
        /// Clears the static limiter state before setting the spacing and the per-minute budget, so
        /// slots left by an earlier test don't cause waits or refusals.
        /// </summary>
        static void Limits(int spacing, int perMinute)
        {
            BmLimiter.Reset();
            BmLimiter.MinSpacingMs = spacing;
            BmLimiter.MaxPerMinute = perMinute;
        }

        /// <summary>
        /// Owns one test's temp data file and stub process. The constructor creates the file,
        /// starts the stub on it, builds Base from the stub's port and opens the limiter to 0 ms
        /// and 1000 a minute so BattleMetrics calls never wait.
        /// </summary>
        sealed class Services : IDisposable
        {
            readonly string file = Path.GetTempFileName();
            readonly Stub stub;
            public readonly string Base;

            public Services()
            {
                // The quotes keep a temp path containing spaces together as one argument.
                stub = new Stub("SteamServices", "\"" + file + "\"");
                Base = "http://127.0.0.1:" + stub.Port();
                Limits(0, 1000);
            }

            /// <summary>
            /// Replaces the whole file with the key, two fixed servers and the given players.
            /// Server 101 has a queryPort on the stub's A2S port and full counts, while 202 has no
            /// query port and no counts, so session time there has to come from elsewhere.
            /// </summary>
            public void Write(params object[] players)
            {
                var s1 = O("id", "101", "name", "Rust Alpha", "ip", "127.0.0.1", "port", 28015, "queryPort", stub.Port("a2s"), "map", "Procedural Map", "players", 120, "maxPlayers", 200);
                var s2 = O("id", "202", "name", "Rust Bravo", "ip", "127.0.0.1", "port", 28025, "map", "Barren");
                File.WriteAllText(file, Json.Write(O("key", Key, "servers", new List<object> { s1, s2 }, "players", new List<object>(players))));
            }

            /// <summary>
            /// All three HTTP bases point at the stub and A2S at loopback; a 2 s interval, no XML
            /// spacing and a 300 ms A2S timeout keep polls quick. A null key makes the tracker use
            /// the keyless path.
            /// </summary>
            public PlayerTracker Tracker(string key)
            {
                return new PlayerTracker
                {
                    SteamApiKey = key, SteamApiBase = Base, CommunityBase = Base, BmApiBase = Base, A2SHost = "127.0.0.1",
                    IntervalSeconds = 2, XmlSpacingMs = 0, A2STimeoutMs = 300
                };
            }

            /// <summary>
            /// Stops the stub before deleting the file it reads, then puts the limiter back to 250
            /// ms and 40 a minute.
            /// </summary>
            public void Dispose()
            {
                stub.Dispose();
                File.Delete(file);
                Limits(250, 40);
            }
        }

        // Alpha has a BattleMetrics record, Bravo has not.
        static Dictionary<string, object> Alpha(string server, long since, params object[] more)
        {
            // Server null with since 0 means not on a Rust server; "bm" 9001 is the BattleMetrics
            // player id. The extra pairs in more overwrite any default.
            var d = O("steamid", A, "name", "Alpha", "vanity", "alpha", "state", 1, "public", true, "server", server, "since", since, "bm", "9001");
            for (int i = 0; i < more.Length; i += 2) d[(string)more[i]] = more[i + 1];
            return d;
        }

        static Dictionary<string, object> Bravo(string server, long since)
        {
            // Reuses Alpha and overrides identity fields, adds 750 minutes, and sets "bm" to null,
            // so Bravo has no BattleMetrics record.
            return Alpha(server, since, "steamid", B, "name", "Bravo", "vanity", "bravo", "minutes", 750, "bm", null);
        }

        /// <summary>
        /// Rechecks every 50 ms and fails the test through the assert once 20 s have passed.
        /// </summary>
        static void Until(Func<bool> done, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Dequeues until an event of the wanted kind appears; events of other kinds dequeued on
        /// the way are dropped, so a later call cannot see them.
        /// </summary>
        static TrackerEvent Event(PlayerTracker t, string kind)
        {
            TrackerEvent found = null, e;
            Until(() =>
            {
                while (found == null && t.TryDequeue(out e)) if (e.Kind == kind) found = e;
                return found != null;
            }, kind + " event");
            return found;
        }

        /// <summary>
        /// Waits for completion, fails with the operation's Error as message if it failed, then
        /// casts Result.
        /// </summary>
        static T Result<T>(AsyncOp op)
        {
            Until(() => op.IsCompleted, "result");
            Assert.False(op.Failed, op.Error);
            return (T)op.Result;
        }

        /// <summary>
        /// Takes the first snapshot entry; the tests that use it either track one player or want
        /// the first one set.
        /// </summary>
        static TrackedPlayer Snap(PlayerTracker t) { return t.Snapshot()[0]; }

        [Fact]
        public void TrackingReportsJoinMoveLeaveWithKeyAndThroughXml()
        {
            // Runs two trackers on the same stub: withKey follows A by ID with the key, and noKey
            // follows B given as a profile link and without a key.
            using (var s = new Services())
            using (var withKey = s.Tracker(Key))
            using (var noKey = s.Tracker(null))
            {
                // Both players start off Rust, so the first polls must report "online"; noKey's
                // own status is "nokey".
                s.Write(Alpha(null, 0), Bravo(null, 0));
                withKey.SetPlayers(new[] { A });
                noKey.SetPlayers(new[] { "https://steamcommunity.com/profiles/" + B + "/" });
                var both = new[] { withKey, noKey };
                // Writes the new state and then forces an immediate poll on both trackers, so
                // events don't wait for the 2 s interval.
                Action<object[]> step = players => { s.Write(players); foreach (var t in both) t.PollNow(); };
                foreach (var t in both) t.Start();
                Until(() => Snap(withKey).Status == "online" && Snap(noKey).Status == "online" && noKey.Status == "nokey", "first polls");

                // A joined 300 s ago and B 600 s ago; both trackers must raise a join for Rust
                // Alpha and fill address, map and counts from server 101.
                step(new object[] { Alpha("101", Now - 300), Bravo("101", Now - 600) });
                foreach (var t in both)
                {
                    Assert.Contains("зашёл в Rust · Rust Alpha", Event(t, "join").Text);
                    TrackedPlayer p = Snap(t);
                    Assert.Equal("rust 127.0.0.1:28015 Procedural Map 120/200", p.Status + " " + p.ServerAddress + " " + p.ServerMap + " " + p.ServerPlayers + "/" + p.ServerMaxPlayers);
                }
                // session time from the A2S player list
                Assert.InRange(Snap(withKey).SessionSeconds, 299, 330);
                // B's 600 s session plus poll delay gives the 599–630 range.
                Assert.InRange(Snap(noKey).SessionSeconds, 599, 630);

                // Both move to server 202; the server event carries the old and new names, and the
                // map comes from 202's "Barren".
                step(new object[] { Alpha("202", Now - 40), Bravo("202", Now - 40) });
                foreach (var t in both)
                {
                    TrackerEvent e = Event(t, "server");
                    Assert.Equal("Rust Alpha>Rust Bravo Barren", e.PrevServerName + ">" + e.ServerName + " " + Snap(t).ServerMap);
                }
                // no A2S there: from the open BattleMetrics session
                Assert.InRange(Snap(withKey).SessionSeconds, 39, 70);

                // Both leave Rust; the leave event names the last server and the status falls back
                // to "online".
                step(new object[] { Alpha(null, 0), Bravo(null, 0) });
                foreach (var t in both)
                {
                    Assert.Equal("Rust Bravo", Event(t, "leave").PrevServerName);
                    Assert.Equal("online", Snap(t).Status);
                }

                // Saves history and loads it into a fresh tracker for A; the reload must keep
                // last-seen time and both closed sessions.
                string saved = withKey.SaveHistory();
                using (var again = s.Tracker(Key))
                {
                    again.SetPlayers(new[] { A });
                    again.LoadHistory(saved);
                    Assert.NotEqual(DateTime.MinValue, Snap(again).LastSeenRustUtc);
                    var player = Json.GetObject(Json.GetObject(Json.ParseObject(again.SaveHistory()), "players"), A);
                    var sessions = ((List<object>)player["sessions"]).Cast<Dictionary<string, object>>().ToList();
                    // Sessions come back oldest first, the 28015 visit before the 28025 one, and
                    // each has an "e" entry because both were closed.
                    Assert.Equal(new[] { "127.0.0.1:28015", "127.0.0.1:28025" }, sessions.Select(x => (string)x["a"]));
                    Assert.All(sessions, x => Assert.NotNull(x["e"]));
                }
            }
        }

        /// <summary>
        /// A refused key must not stop tracking: the tracker falls back to XML profiles, sets
        /// status "badkey" and queues one error event.
        /// </summary>
        [Fact]
        public void WrongKeyFallsBackToXmlWithStatusBadkey()
        {
            using (var s = new Services())
            using (var t = s.Tracker("WRONGKEY99"))
            {
                s.Write(Alpha("101", Now - 60), Bravo(null, 0));
                t.SetPlayers(new[] { A, B });
                t.Start();
                // A set UpdatedUtc on every snapshot entry means each player has been polled once.
                Until(() => t.Snapshot().All(p => p.UpdatedUtc != DateTime.MinValue), "XML");
                Assert.Equal("badkey", t.Status);
                // Snapshot order follows the SetPlayers order: A is on a Rust server, B is not.
                Assert.Equal(new[] { "rust", "online" }, t.Snapshot().Select(p => p.Status));
                Assert.Equal("Rust Alpha", Snap(t).ServerName);
                Assert.Contains("Ключ Steam не подходит", Event(t, "error").Text);
            }
        }

        [Fact]
        public void ResolveFindsByLinkAndVanityAndSaysUnknown()
        {
            using (var s = new Services())
            using (var withKey = s.Tracker(Key))
            using (var noKey = s.Tracker(null))
            {
                s.Write(Alpha(null, 0), Bravo(null, 0));
                // Returns the error text when there is one, else ID, name and whether an avatar
                // URL came back.
                Func<PlayerTracker, string, string> find = (t, text) =>
                {
                    var r = Result<ResolveResult>(t.StartResolve(text));
                    return r.Error ?? r.SteamId + " " + r.Name + " " + (r.AvatarUrl != null);
                };
                // Both a full profile link and a scheme-less /id/ link resolve with the key;
                // without a key a bare vanity name still resolves, and unknown names give the same
                // error either way.
                Assert.Equal(A + " Alpha True", find(withKey, "https://steamcommunity.com/profiles/" + A + "/"));
                Assert.Equal(B + " Bravo True", find(withKey, "steamcommunity.com/id/bravo"));
                Assert.Equal(A + " Alpha True", find(noKey, "alpha"));
                Assert.Equal("Такого профиля нет", find(withKey, "nobody_here"));
                Assert.Equal("Такого профиля нет", find(noKey, "nobody_here"));
            }
        }

        [Fact]
        public void DetailsBringStatsHoursBansNamesSessionsAndHourShare()
        {
            using (var s = new Services())
            using (var withKey = s.Tracker(Key))
            using (var noKey = s.Tracker(null))
            {
                // 3 sessions of 2 h in 3 days
                var past = new List<object>();
                // Each past session starts i days ago plus 1 h and ends 2 h later: 6 hours over 3
                // days, which the 2.0 average below needs.
                for (int i = 1; i <= 3; i++) past.Add(O("server", "101", "start", Now - i * 86400 + 3600, "stop", Now - i * 86400 + 3 * 3600));
                s.Write(Alpha(null, 0, "minutes", 750, "minutes2w", 90,
                        "stats", O("kill_player", 42),
                        "bans", O("VACBanned", true, "NumberOfVACBans", 1),
                        "names", new List<object> { "OldAlpha" }, "sessions", past),
                    Bravo(null, 0));

                var d = Result<PlayerDetails>(withKey.StartDetails(A));
                Assert.Null(d.Error);
                // Kills come from "kill_player", minutes and two-week minutes from the stub
                // record, ban fields from "bans", and the BattleMetrics id from "bm".
                Assert.Equal("True 42 750 90 True True 1 9001", string.Join(" ", d.StatsAvailable, d.Kills, d.RustMinutes,
                    d.Rust2WeeksMinutes, d.BansKnown, d.VacBanned, d.VacBans, d.BmPlayerId));
                // The current name comes first, then older ones.
                Assert.Equal(new[] { "Alpha", "OldAlpha" }, d.Names);
                Assert.Equal(3, d.Sessions.Count(x => x.ServerName == "Rust Alpha"));
                // Sessions must already be sorted newest first.
                Assert.Equal(d.Sessions.OrderByDescending(x => x.StartUtc), d.Sessions);
                Assert.Equal(2.0, d.AvgHoursPerDay, 3); // with the hour share

                // Without a key: hours from the public profile, no stats.
                d = Result<PlayerDetails>(noKey.StartDetails(B));
                Assert.False(d.StatsAvailable);
                Assert.Equal("нужен ключ Steam", d.StatsNote);
                Assert.Equal(750, d.RustMinutes);
            }
        }

        [Fact]
        public void KeyCheckAcceptsRightKeyAndRefusesWrongOne()
        {
            using (var s = new Services())
            {
                // Writes a file with no players so the stub still knows the key to compare.
                s.Write();
                // StartCheckKey is static and takes the base URL; the right key completes with
                // true, while the wrong one completes with an error text.
                Assert.True(Result<bool>(PlayerTracker.StartCheckKey(s.Base, Key)));
                AsyncOp bad = PlayerTracker.StartCheckKey(s.Base, "WRONGKEY99");
                Until(() => bad.IsCompleted, "result");
                Assert.Equal("Ключ не подходит", bad.Error);
            }
        }

        // ---------------- rules ----------------

        static PlayerObservation Seen(string status, string addr, string name = "Alpha")
        {
            // Builds a successful observation; InRust is true only for status "rust", and
            // ServerName is "srv " plus the address when one is given.
            return new PlayerObservation { SteamId = A, Ok = true, Name = name, Status = status, InRust = status == "rust", ServerAddress = addr, ServerName = addr == null ? null : "srv " + addr };
        }

        [Fact]
        public void ObserveJoinServerChangeLeaveGapAndNameChange()
        {
            // With a 60 s interval, the gap rule below needs more than 180 s between sure
            // observations.
            var core = new TrackerCore { IntervalSeconds = 60 };
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Formats each event as kind, previous and new server, plus the text for name events,
            // joined by ";", so an empty string means no events.
            Func<int, PlayerObservation, string> at = (sec, o) => string.Join(";", core.Observe(o, t0.AddSeconds(sec))
                .Select(e => e.Kind + ":" + e.PrevServerName + ">" + e.ServerName + (e.Kind == "name" ? " " + e.Text : "")));
            const string S1 = "srv 1.2.3.4:28015", S2 = "srv 5.6.7.8:28015";
            // The first observation only sets the baseline, so no event appears.
            Assert.Equal("", at(0, Seen("online", null)));
            Assert.Equal("join:>" + S1, at(60, Seen("rust", "1.2.3.4:28015")));
            Assert.Equal("server:" + S1 + ">" + S2, at(120, Seen("rust", "5.6.7.8:28015")));
            // SinceUtc is the time of the last server change, not of the join at 60.
            Assert.Equal(t0.AddSeconds(120), core.SinceUtc(A));
            Assert.Equal("leave:" + S2 + ">", at(180, Seen("online", null)));
            // A failed poll at 200 neither ends the session nor counts as the last sure moment.
            Assert.Equal("", at(200, PlayerObservation.Failed(A, "x"))); // a failed poll changes nothing
            Assert.Equal("join:>" + S1, at(240, Seen("rust", "1.2.3.4:28015")));
            // 181 s > 3 intervals: the session ends at the last sure moment, a new one starts.
            Assert.Equal("", at(421, Seen("rust", "1.2.3.4:28015")));
            // After the gap the start of the new session is not treated as a known join time, so
            // SinceUtc is MinValue.
            Assert.Equal(DateTime.MinValue, core.SinceUtc(A));
            Assert.Equal("name:> Alpha сменил ник на Alpha2", at(450, Seen("rust", "1.2.3.4:28015", "Alpha2")));
            // Sessions come back newest first: the open one from 421, then those closed at 240,
            // 180 and 120.
            var s = core.Sessions(A, 0);
            Assert.Equal(new[] { 421, 240, 120, 60 }, s.Select(x => (int)(x.StartUtc - t0).TotalSeconds));
            Assert.Equal(DateTime.MinValue, s[0].StopUtc);
            Assert.Equal(new[] { 240, 180, 120 }, s.Skip(1).Select(x => (int)(x.StopUtc - t0).TotalSeconds));
        }

        [Fact]
        public void LoadAfterLivePollClosesTheStoredOpenSessionAtSeen()
        {
            // The live observation comes before the load, then the stored open session (started
            // u0, last seen u0+600) must close at its own seen time on the next poll rather than
            // at load or poll time.
            var core = new TrackerCore { IntervalSeconds = 60 };
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Unix seconds of t0, used to write the stored history JSON.
            long u0 = (long)(t0 - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            core.Observe(Seen("online", null), t0.AddDays(1));
            core.Load("{\"players\":{\"" + A + "\":{\"seen\":" + (u0 + 600) + ",\"obs\":" + (u0 + 600) + ",\"sessions\":[{\"s\":" + u0 + "}]}}}", t0.AddDays(1));
            core.Observe(Seen("online", null), t0.AddDays(1).AddSeconds(60));
            Assert.Equal(t0.AddSeconds(600), core.Sessions(A, 0).Single().StopUtc);
        }

        /// <summary>
        /// Builds a closed session in 2026 lasting length minutes.
        /// </summary>
        static PlayerSession Ses(int month, int day, int hour, int minute, int length)
        {
            var start = new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Utc);
            return new PlayerSession { StartUtc = start, StopUtc = start.AddMinutes(length) };
        }

        [Fact]
        public void HourShareSplitsLocalHoursOverDays()
        {
            // Now is 10 March 00:00 UTC. The 7 March session covers 20 min of hour 13, 60 of hour
            // 14 and 10 of hour 15, and the two evening sessions give 120 min at hour 21.
            var now = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
            // the last one is older than 30 days
            var list = new List<PlayerSession> { Ses(3, 7, 13, 40, 90), Ses(3, 8, 21, 0, 60), Ses(3, 9, 21, 0, 60), Ses(1, 1, 10, 0, 600) };
            double avg;
            double[] h = TrackerCore.HourShare(list, now, TimeZoneInfo.Utc, out avg);
            // Each share is minutes in that hour ÷ (3 days × 60): 120/180 at hour 21.
            Assert.Equal(120 / 180.0, h[21], 6);
            Assert.Equal(20 / 180.0, h[13], 6);
            Assert.Equal(60 / 180.0, h[14], 6);
            // The average per day is 210 min = 3.5 h over 3 days.
            Assert.Equal(210 / 60.0 / 3, avg, 6);
            // In a UTC+3 zone the 21:00 sessions fall at local hour 0.
            h = TrackerCore.HourShare(list, now, TimeZoneInfo.CreateCustomTimeZone("p3", TimeSpan.FromHours(3), "p3", "p3"), out avg);
            Assert.Equal(120 / 180.0, h[0], 6); // local hours
            // With only the two March sessions inside the window, it returns null and sets the
            // average to -1.
            Assert.Null(TrackerCore.HourShare(list.GetRange(1, 3), now, TimeZoneInfo.Utc, out avg));
            Assert.Equal(-1, avg);
        }

        /// <summary>
        /// Builds a BattleMetrics player with id, name and SteamID.
        /// </summary>
        static BmPlayer Bp(string id, string name, string sid) { return new BmPlayer { Id = id, Name = name, SteamId = sid }; }

        [Fact]
        public void BmPickExactOnlineServerAndSessions()
        {
            // Only record 2 has no SteamID, and its name differs from "Alpha" in case and a
            // trailing space.
            var list = new List<BmPlayer> { Bp("1", "Alpha", A), Bp("2", "alpha ", null), Bp("3", "Alpha", B) };
            Func<string, string, string> pick = (name, id) => BmApi.PickExact(list, name, id)?.Id;
            // A matching SteamID selects 1 or 3; a null id leaves all three names matching and
            // gives null. An unknown id falls to record 2, which is matched despite case and the
            // space. An empty name gives null even with a matching id.
            Assert.Equal(new[] { "1", "3", null, "2", null },
                new[] { pick("Alpha", A), pick("Alpha", B), pick("Alpha", null), pick("ALPHA", "76561198000000033"), pick("", A) });
            list = new List<BmPlayer> { Bp("4", "Dup", null), Bp("5", "Dup", A) };
            // The record with the matching SteamID wins over the one without any.
            Assert.Equal("5", pick("Dup", A));

            var p = new BmPlayer();
            // Adds a server with metadata; hours shifts LastSeenUtc from now.
            Action<string, bool, string, int> add = (id, online, ip, hours) => p.Servers.Add(new BmServer
                { Id = id, HasMeta = true, MetaOnline = online, Ip = ip, Port = 28015, LastSeenUtc = DateTime.UtcNow.AddHours(hours) });
            add("a", true, "1.1.1.1", 0);
            add("b", true, null, 3);    // no address
            add("c", true, "2.2.2.2", 1);
            add("d", false, "3.3.3.3", 2);
            // Among online servers that have an address, c is seen latest: b is later but has no
            // address, and d is offline.
            Assert.Equal("c", BmApi.OnlineServer(p).Id);

            // Four entries: a reversed start and stop with server 7, an open session, one with no
            // start, and one of type "other".
            string doc = "{\"data\":[" +
                "{\"attributes\":{\"start\":\"2026-01-01T10:00:00Z\",\"stop\":\"2026-01-01T09:00:00Z\"},\"relationships\":{\"server\":{\"data\":{\"type\":\"server\",\"id\":\"7\"}}}}," +
                "{\"type\":\"session\",\"attributes\":{\"start\":\"2026-01-02T10:00:00Z\",\"stop\":null}}," +
                "{\"attributes\":{\"stop\":\"2026-01-03T10:00:00Z\"}}," +
                "{\"type\":\"other\",\"attributes\":{\"start\":\"2026-01-04T10:00:00Z\"}}]," +
                "\"included\":[{\"type\":\"server\",\"id\":\"7\",\"attributes\":{\"name\":\"Seven\",\"ip\":\"7.7.7.7\",\"port\":28015}}]}";
            var s = BmApi.ParseSessions(doc);
            // The entries with no start and with type "other" are dropped; the one without a type
            // is kept.
            Assert.Equal(2, s.Count);
            Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0), s[0].StartUtc);
            Assert.Equal(DateTime.MinValue, s[0].StopUtc);
            // A stop before start is pulled up to the start; the server's name and address come
            // from the "included" block.
            Assert.Equal(s[1].StartUtc, s[1].StopUtc); // stop before start
            Assert.Equal("Seven 7.7.7.7:28015 bm", s[1].ServerName + " " + s[1].ServerAddress + " " + s[1].Source);
            // A document with no data array gives null.
            Assert.Null(BmApi.ParseSessions("{\"errors\":[]}"));
        }

        [Fact]
        public void SteamXmlProfileErrors()
        {
            // The not-found text inside CDATA sets NotFound and clears Ok.
            var p = SteamXml.ParseProfile("<response><error><![CDATA[The specified profile could not be found.]]></error></response>");
            Assert.True(p.NotFound && !p.Ok);
            Assert.Equal("Такого профиля нет", p.Error);
            // Each of these errors must leave both Ok and NotFound false and only differ in Error.
            Func<string, string> error = xml => { var x = SteamXml.ParseProfile(xml); Assert.False(x.Ok || x.NotFound); return x.Error; };
            Assert.Equal("Профиль Steam ещё не настроен", error("<response><error>This user has not yet set up their Steam Community profile.</error></response>"));
            Assert.Equal("Steam не отдал профиль", error("<response><error>Busy</error></response>"));
            Assert.Equal("Steam прислал непонятный ответ", error("<html><body>x</body></html>"));
            // "123" is not a valid ID64, so the profile is refused.
            Assert.Equal("Steam прислал профиль без Steam ID", error("<profile><steamID64>123</steamID64><steamID>x</steamID></profile>"));
        }

        [Fact]
        public void A2sInfoKeywordsAndReassemble()
        {
            // The header bytes claim 255 players of 255; the keyword string later overrides those
            // counts.
            var b = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
            b.AddRange(Encoding.ASCII.GetBytes("Srv\0Map\0rust\0Rust\0\0\0"));
            b.AddRange(new byte[] { 255, 255, 0, (byte)'d', (byte)'l', 0, 1, (byte)'7', 0, 0x80 | 0x20 });
            b.AddRange(BitConverter.GetBytes((short)-28000)); // 37536 as an unsigned port
            b.AddRange(Encoding.ASCII.GetBytes("mp300, cp-5,cp412,born1700000000,tag\0"));
            A2sInfo i = A2S.ParseInfo(b.ToArray());
            // cp412 and mp300 win over the header counts, and cp-5 is not used.
            Assert.Equal("412/300 37536", i.Players + "/" + i.MaxPlayers + " " + i.GamePort);
            // born gives the wipe time as Unix seconds.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), i.WipeUtc);

            byte[] payload = { 0xFF, 0xFF, 0xFF, 0xFF, 0x44, 2, 1, 2, 3, 4, 5, 6, 7 };
            // Builds one split packet: the 0xFE header, the 32-bit id, a total of 2, its number, a
            // size field, then its slice of payload. f0 carries bytes 0–7 and f1 bytes 8–12.
            Func<int, int, int, int, byte[]> frag = (id, num, from, len) => new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }
                .Concat(BitConverter.GetBytes(id)).Concat(new byte[] { 2, (byte)num, 0xE0, 0x04 }).Concat(payload.Skip(from).Take(len)).ToArray();
            byte[] f0 = frag(5, 0, 0, 8), f1 = frag(5, 1, 8, 5);
            Assert.Equal(payload, A2S.Reassemble(new[] { f1, frag(9, 0, 0, 3), f0 })); // any order, other ids ignored
            // One of two fragments is not enough, so null.
            Assert.Null(A2S.Reassemble(new[] { f0 }));
            Assert.Null(A2S.Reassemble(new[] { frag(unchecked((int)0x80000005), 0, 0, 8), f1 })); // compressed
        }

        [Fact]
        public void SteamIdsParseForms()
        {
            // expected: an ID64 (Id64), a name (Vanity) or null (Invalid)
            string id = "76561197960287930";
            // STEAM_0:1:5 maps to 76561197960265728 + 2×5 + 1, and [U:1:22202] to the same base +
            // 22202. The base itself counts as invalid, and so does a link to any other host.
            var cases = new[,]
            {
                { "STEAM_0:1:5", "76561197960265739" }, { "[U:1:22202]", id }, { "U:1:22202]", null },
                { " \"https://www.steamcommunity.com/profiles/" + id + "/?l=en\" ", id },
                { "steamcommunity.com/profiles/[U:1:22202]", id }, { "steamcommunity.com/profiles/somebody", null },
                { "https://steamcommunity.com/id/Some_Name/", "Some_Name" }, { "id/Some%2DName", "Some-Name" },
                { "«alpha»", "alpha" }, { "76561197960265728", null }, { "example.com/id/alpha", null }
            };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                SteamInput r = SteamIds.Parse(cases[i, 0]);
                string want = cases[i, 1];
                // The kind each case expects is derived from its answer: null is Invalid, an ID64
                // is Id64, anything else is Vanity.
                var kind = want == null ? SteamInputKind.Invalid : SteamIds.IsId64(want) ? SteamInputKind.Id64 : SteamInputKind.Vanity;
                Assert.True(kind == r.Kind && (want == null || want == r.Value), cases[i, 0] + " gave " + r.Kind + " " + r.Value);
            }
        }

        [Fact]
        public void BmLimiterSpacingBudgetAndBackoff()
        {
            int wait;
            // TryAcquire reports the wait before the granted slot; a refusal is mapped to -1.
            Func<int> take = () => BmLimiter.TryAcquire(out wait) ? wait : -1;
            try
            {
                Limits(250, 3);
                Assert.Equal(0, take());
                // The second slot waits about 250 ms after the first, and the third about 500,
                // because spacing counts from the last reserved slot, not from now.
                Assert.InRange(take(), 200, 250); // spacing chains from the last slot
                Assert.InRange(take(), 450, 500);
                Assert.Equal(-1, take());         // 3 a minute
                BmLimiter.Reset();
                BmLimiter.Backoff(0);             // DefaultBackoffSeconds
                Assert.Equal(-1, take());
                Assert.InRange(BmLimiter.BackoffRemainingSeconds(), 59, 60);
                // A 900 s backoff ends up as 600 s remaining, and the later 5 s call does not
                // shorten it.
                BmLimiter.Backoff(900);
                BmLimiter.Backoff(5);
                Assert.InRange(BmLimiter.BackoffRemainingSeconds(), 599, 600);
                // Reset clears the backoff as well as the slots.
                BmLimiter.Reset();
                Assert.Equal(0, take());
            }
            finally { Limits(250, 40); }
        }

        [Fact]
        public void ScrubRemovesKeys()
        {
            // The whole query string is removed, steamids included, not just the key value.
            string r = TrackerUtil.Scrub("GET https://api.example/ISteamUser/?key=ABCDEF123&steamids=1 failed");
            Assert.Equal("GET https://api.example/ISteamUser/ failed", r);
            Assert.Equal("key=*** token=*** access_token=***", TrackerUtil.Scrub("key=S1 token=abc access_token=zz"));
            // Extra secrets are matched regardless of case and also in URL-encoded form
            // ("my%2Bkey9" for "my+key9").
            Assert.Equal("bad *** and ***", TrackerUtil.Scrub("bad MYKEY99 and my%2Bkey9", "mykey99", "my+key9"));
            // Here the listed "abc" is left in place.
            Assert.Equal("abc def", TrackerUtil.Scrub("abc def", "abc"));
        }
    }
}
