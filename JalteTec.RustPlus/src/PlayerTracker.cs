/*
 * Polls a list of Steam accounts on a background thread and keeps per-player state and an event
 * queue for a caller to read. Each pass either fetches Steam Web API summaries in batches of up to
 * 100 when a key is set, or falls back to spaced community-XML fetches per profile. Each
 * observation is then enriched with server and session details from BattleMetrics and UDP queries,
 * fed to TrackerCore for events, and copied into the player's PState under the shared lock. A
 * generation counter lets Start and Stop invalidate a running loop and its in-flight request.
 * One-off lookups (resolve, details, key check) run through AsyncOp with a generation of -1, so
 * Stop never cancels them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JalteTec.RustPlus
{
    public sealed class PlayerTracker : IDisposable
    {
        /// <summary>
        /// Settings fields are read only when MakeCtx builds a new context at the start of each
        /// pass, so changes take effect from the next pass. IntervalSeconds is clamped there to
        /// 2..3600, so 1 becomes 2 and 5000 becomes 3600.
        /// </summary>
        public int IntervalSeconds = 60;
        /// <summary>
        /// An empty or whitespace-only key makes PollOnce take the XML fallback path. The key is
        /// also passed to Clean so it is scrubbed from any shown text.
        /// </summary>
        public string SteamApiKey;
        public string SteamApiBase = "https://api.steampowered.com";
        public string CommunityBase = "https://steamcommunity.com";
        public string BmApiBase = "https://api.battlemetrics.com";
        /// <summary>
        /// Sent as a bearer token to BattleMetrics only when it is non-empty after trimming. Like
        /// the Steam key, it is scrubbed from texts.
        /// </summary>
        public string BmToken;
        /// <summary>
        /// When set, UDP queries go to this host instead of the server's own IP, while the ports
        /// are still chosen per server entry.
        /// </summary>
        public string A2SHost;
        public bool UseA2S = true;

        /// <summary>
        /// This code writes the values "stopped", "ok", "nokey", "badkey" and "error". A transition
        /// into "error" or "badkey" also queues an error event (see SetStatus).
        /// </summary>
        public volatile string Status = "stopped";
        public volatile string StatusText = "Слежка выключена";
        /// <summary>
        /// Set only when a pass finishes while its generation is still alive, so a stopped loop
        /// never updates it.
        /// </summary>
        public DateTime LastPollUtc;

        /// <summary>
        /// This is the minimum gap between community-XML requests. It also stretches
        /// core.IntervalSeconds in PollOnce: 40 players at 1500 ms gives 60 s.
        /// </summary>
        public int XmlSpacingMs = 1500;
        /// <summary>
        /// MakeCtx floors this at 200 ms and the HTTP timeout at 1000 ms.
        /// </summary>
        public int A2STimeoutMs = 1500;
        public int HttpTimeoutMs = 15000;
        /// <summary>
        /// Appended to BattleMetrics player searches as "&amp;" plus this text. A leading "&amp;"
        /// is tolerated, and an empty value adds nothing.
        /// </summary>
        public string BmPlayerGameFilter = "filter[game]=rust";
        public const int MaxEvents = 500;
        /// <summary>
        /// Holds the last BattleMetrics problem for the poll loop. BmGet resets it to empty after a
        /// 200 reply.
        /// </summary>
        public volatile string BmStatusText = string.Empty;

        /// <summary>
        /// TTLs are in Stopwatch milliseconds: server and match lookups 10 minutes, name guesses 5
        /// minutes, UDP data 1 minute. A2sTtlMs is also the retry delay after a failed
        /// BattleMetrics request, done by backdating the stored time.
        /// </summary>
        const long BmServerTtlMs = 600000;
        const long BmMatchTtlMs = 600000;
        const long GuessTtlMs = 300000;
        const long A2sTtlMs = 60000;
        const string TextOk = "Работает · ключ Steam";
        const string TextNoKey = "Работает без ключа Steam — только открытые профили, обновление медленнее";
        const string TextBadKey = "Ключ Steam не подходит — слежу без него (медленнее, только открытые профили)";

        /// <summary>
        /// sync guards ids, states, servers, matches, core and the status fields. reqLock guards
        /// only the in-flight handles, so AbortCurrent can run without waiting for sync.
        /// </summary>
        readonly object sync = new object();
        readonly object reqLock = new object();
        readonly TrackerCore core = new TrackerCore();
        /// <summary>
        /// ids keeps the caller's order without duplicates, and states holds one PState for each id
        /// in it.
        /// </summary>
        readonly List<string> ids = new List<string>();
        readonly Dictionary<string, PState> states = new Dictionary<string, PState>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the server address string exactly as observed.
        /// </summary>
        readonly Dictionary<string, ServerEntry> servers = new Dictionary<string, ServerEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "steamId|bmServerId", so the same player gets a separate match on each
        /// BattleMetrics server.
        /// </summary>
        readonly Dictionary<string, BmMatch> matches = new Dictionary<string, BmMatch>(StringComparer.Ordinal);
        /// <summary>
        /// Concurrent so the consumer can dequeue without taking sync.
        /// </summary>
        readonly ConcurrentQueue<TrackerEvent> events = new ConcurrentQueue<TrackerEvent>();
        /// <summary>
        /// Set by SetPlayers, PollNow and Stop to cut the wait between passes short.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// A monotonic clock for every TTL and fetch time, so wall-clock changes do not expire or
        /// extend caches.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts true so a new tracker reports IsRunning false until Start.
        /// </summary>
        volatile bool stopping = true;
        volatile bool forceAll;
        volatile bool pendingNew;
        /// <summary>
        /// Incremented by both Start and Stop. A context whose Gen no longer matches is dead, which
        /// stops an old loop even after a new one has started.
        /// </summary>
        volatile int generation;
        Thread thread;
        /// <summary>
        /// Handles of the poll loop's current HTTP or UDP call. They are registered only for
        /// contexts with Gen &gt;= 0, so Stop never aborts a one-off lookup.
        /// </summary>
        HttpWebRequest currentReq;
        UdpClient currentUdp;
        /// <summary>
        /// Starts far in the past so the first XML request does not wait for spacing.
        /// </summary>
        long lastXmlMs = -1000000;

        long NowMs { get { return clock.ElapsedMilliseconds; } }

        /// <summary>
        /// A null argument becomes an empty string before escaping.
        /// </summary>
        static string Esc(string s) { return Uri.EscapeDataString(s ?? string.Empty); }

        static string Base(string b, string def) { return (string.IsNullOrEmpty(b) ? def : b.Trim()).TrimEnd('/'); }

        /// <summary>
        /// Hands TrackerUtil.Scrub both the context's snapshot key and token and the current
        /// fields, so a secret changed mid-pass is still covered. With a null context, only the
        /// current fields are passed.
        /// </summary>
        string Clean(string text, Ctx c)
        {
            return TrackerUtil.Scrub(text, c == null ? null : c.Key, c == null ? null : c.Token,
                SteamApiKey, BmToken);
        }

        /// <summary>
        /// Snapshots all settings once, so one pass uses consistent values even if fields change
        /// meanwhile. A gen of -1 marks a one-off lookup.
        /// </summary>
        Ctx MakeCtx(int gen)
        {
            return new Ctx
            {
                Key = (SteamApiKey ?? string.Empty).Trim(),
                Token = (BmToken ?? string.Empty).Trim(),
                SteamBase = Base(SteamApiBase, "https://api.steampowered.com"),
                CommBase = Base(CommunityBase, "https://steamcommunity.com"),
                BmBase = Base(BmApiBase, "https://api.battlemetrics.com"),
                A2SHost = string.IsNullOrEmpty(A2SHost) ? null : A2SHost.Trim(),
                PlayerGameFilter = string.IsNullOrEmpty(BmPlayerGameFilter) ? string.Empty
                    : "&" + BmPlayerGameFilter.Trim().TrimStart('&'),
                UseA2S = UseA2S, Gen = gen,
                IntervalSec = Math.Max(2, Math.Min(3600, IntervalSeconds)),
                TimeoutMs = Math.Max(1000, HttpTimeoutMs),
                A2STimeoutMs = Math.Max(200, A2STimeoutMs),
                XmlSpacingMs = Math.Max(0, XmlSpacingMs)
            };
        }

        /// <summary>
        /// One-off contexts (Gen &lt; 0) count as alive forever. Loop contexts must match the
        /// current generation while not stopping.
        /// </summary>
        bool Alive(Ctx c)
        {
            return c.Gen < 0 || (!stopping && c.Gen == generation);
        }

        public string[] Players
        {
            // Returns a copy so callers cannot change the tracked list.
            get { lock (sync) return ids.ToArray(); }
        }

        public bool IsRunning
        {
            get { lock (sync) return thread != null && !stopping; }
        }

        /// <summary>
        /// Normalizes the input: each entry is trimmed, and an entry that is not an ID64 is kept
        /// only if SteamIds.Parse yields an Id64 kind. The first occurrence wins, so ["A", " A ",
        /// "A"] gives ["A"]. New ids get a fresh PState, ids no longer listed lose theirs, and both
        /// have their core observation reset.
        /// </summary>
        public void SetPlayers(string[] steamIds)
        {
            bool added = false;
            lock (sync)
            {
                var want = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                if (steamIds != null)
                {
                    foreach (var raw in steamIds)
                    {
                        string id = (raw ?? string.Empty).Trim();
                        if (!SteamIds.IsId64(id))
                        {
                            SteamInput p = SteamIds.Parse(id);
                            if (p.Kind != SteamInputKind.Id64) continue;
                            id = p.Value;
                        }
                        if (seen.Add(id)) want.Add(id);
                    }
                }
                foreach (string id in want)
                {
                    // Ids already tracked keep their state, so re-sending the same list changes
                    // nothing.
                    if (states.ContainsKey(id)) continue;
                    states[id] = new PState();
                    core.ResetObserved(id);
                    added = true;
                }
                var gone = new List<string>();
                foreach (string id in states.Keys)
                    if (!seen.Contains(id)) gone.Add(id);
                foreach (string id in gone)
                {
                    states.Remove(id);
                    core.ResetObserved(id);
                }
                ids.Clear();
                ids.AddRange(want);
            }
            // Only additions wake the loop. Removed ids simply drop out of the next pass.
            if (added)
            {
                pendingNew = true;
                Wake();
            }
        }

        /// <summary>
        /// Does nothing while already running. Otherwise it bumps the generation so any old thread
        /// still finishing sees itself dead, resets all core observations, and sets forceAll so the
        /// first XML pass fetches every player.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (thread != null && !stopping) return;
                stopping = false;
                generation++;
                int gen = generation;
                core.ResetObserved();
                forceAll = true;
                var t = new Thread(() => Loop(gen));
                t.IsBackground = true;
                t.Name = "PlayerTracker";
                thread = t;
                t.Start();
            }
            // Called after the lock is released because SetStatus takes sync itself and may push
            // an event. The null context means it is not gated by generation.
            SetStatus(null, "ok", "Запускаю слежку…");
        }

        /// <summary>
        /// Does not join the thread; the loop exits at its next Alive check. Aborting the current
        /// call unblocks a pending HTTP or UDP wait, and Wake ends the idle wait.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                stopping = true;
                generation++;
                thread = null;
                Status = "stopped";
                StatusText = "Слежка выключена";
            }
            AbortCurrent();
            Wake();
        }

        /// <summary>
        /// The loop's wait exits on forceAll, and the next XML pass treats every player as due.
        /// </summary>
        public void PollNow()
        {
            forceAll = true;
            Wake();
        }

        public void Dispose()
        {
            Stop();
        }

        public bool TryDequeue(out TrackerEvent ev)
        {
            return events.TryDequeue(out ev);
        }

        /// <summary>
        /// Builds the copy under sync in ids order, skipping ids that have no state. Session time
        /// is extrapolated: a base of 600 s recorded 30.5 s ago gives 600 + 30 = 630. It is -1
        /// outside Rust or when the base is unknown.
        /// </summary>
        public TrackedPlayer[] Snapshot()
        {
            lock (sync)
            {
                long now = NowMs;
                var result = new List<TrackedPlayer>();
                foreach (string id in ids)
                {
                    PState st;
                    if (!states.TryGetValue(id, out st)) continue;
                    var tp = new TrackedPlayer();
                    tp.SteamId = id;
                    tp.Name = st.Name;
                    tp.AvatarUrl = st.Avatar;
                    // Falls back to a profile URL built from the ID64 when no observation has
                    // supplied one.
                    tp.ProfileUrl = st.ProfileUrl ?? "https://steamcommunity.com/profiles/" + id + "/";
                    tp.Status = st.Status;
                    tp.PersonaState = st.PersonaState;
                    tp.ProfilePublic = st.Public;
                    tp.GameName = st.GameName;
                    tp.ServerAddress = st.Address;
                    tp.ServerGuess = st.Guess;
                    tp.ServerName = st.ServerName;
                    tp.ServerPlayers = st.Players;
                    tp.ServerMaxPlayers = st.MaxPlayers;
                    tp.BmServerId = st.BmServerId;
                    tp.ServerMap = st.Map;
                    tp.ServerWipeUtc = st.Wipe;
                    // Integer division drops partial seconds, so 999 ms adds 0.
                    tp.SessionSeconds = st.Status == "rust" && st.SessionBase >= 0
                        ? st.SessionBase + (int)((now - st.SessionAtMs) / 1000) : -1;
                    tp.SinceUtc = core.SinceUtc(id);
                    DateTime seenRust = core.LastSeenRustUtc(id);
                    // Takes the later of the time core saw the player in Rust and the
                    // BattleMetrics last-seen time gathered by BmDetails.
                    tp.LastSeenRustUtc = seenRust > st.BmLastSeenUtc ? seenRust : st.BmLastSeenUtc;
                    tp.LastLogoffUtc = st.LastLogoff;
                    tp.UpdatedUtc = st.Updated;
                    tp.Error = st.Error;
                    result.Add(tp);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// On any exception from core.Save, returns an empty version-1 document instead of
        /// throwing.
        /// </summary>
        public string SaveHistory()
        {
            lock (sync)
            {
                try { return core.Save(DateTime.UtcNow); }
                catch (Exception) { return "{\"v\":1,\"players\":{}}"; }
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so bad input leaves core as Load left it.
        /// </summary>
        public void LoadHistory(string json)
        {
            lock (sync)
            {
                try { core.Load(json, DateTime.UtcNow); }
                catch (Exception) { }
            }
        }

        void Wake()
        {
            try { wake.Set(); } catch (Exception) { }
        }

        /// <summary>
        /// Scrubs the text, enqueues, then drops the oldest events until at most MaxEvents remain.
        /// The loop also stops as soon as a dequeue fails, which covers a consumer draining
        /// concurrently.
        /// </summary>
        void Push(TrackerEvent e)
        {
            if (e == null) return;
            e.Text = Clean(e.Text, null);
            events.Enqueue(e);
            TrackerEvent drop;
            while (events.Count > MaxEvents && events.TryDequeue(out drop)) { }
        }

        /// <summary>
        /// Ignores callers from a dead generation. An error event is raised only on a change into
        /// "error" or "badkey", so three failing passes in a row raise one event. The event is
        /// pushed after sync is released.
        /// </summary>
        void SetStatus(Ctx c, string status, string text)
        {
            TrackerEvent raise = null;
            lock (sync)
            {
                if (c != null && !Alive(c)) return;
                string txt = Clean(text, c) ?? string.Empty;
                if ((status == "error" || status == "badkey") && Status != status)
                    raise = new TrackerEvent { Kind = "error", Text = txt, AtUtc = DateTime.UtcNow };
                Status = status;
                StatusText = txt;
            }
            if (raise != null) Push(raise);
        }

        /// <summary>
        /// Only the live poll loop changes BmStatusText; one-off lookups (Gen -1) never do.
        /// </summary>
        void SetBmNote(Ctx c, string note)
        {
            if (c.Gen >= 0 && Alive(c)) BmStatusText = Clean(note ?? string.Empty, c);
        }

        void RegisterReq(HttpWebRequest r)
        {
            lock (reqLock) currentReq = r;
        }

        void RegisterUdp(UdpClient u)
        {
            lock (reqLock) currentUdp = u;
        }

        /// <summary>
        /// Exceptions from Abort or Close are ignored. Both handles are cleared so a later abort
        /// does not touch a finished call.
        /// </summary>
        void AbortCurrent()
        {
            lock (reqLock)
            {
                try { if (currentReq != null) currentReq.Abort(); } catch (Exception) { }
                try { if (currentUdp != null) currentUdp.Close(); } catch (Exception) { }
                currentReq = null;
                currentUdp = null;
            }
        }

        /// <summary>
        /// Sleeps in slices of at most 100 ms, so Stop is noticed quickly. Returns true when the
        /// full time passed, and false as soon as the context dies.
        /// </summary>
        bool SleepAlive(Ctx c, int ms)
        {
            long until = NowMs + ms;
            while (Alive(c))
            {
                long left = until - NowMs;
                if (left <= 0) return true;
                Thread.Sleep((int)Math.Min(left, 100));
            }
            return false;
        }

        /// <summary>
        /// A dead context gets a canned network error without any request. Only loop contexts
        /// register the request for abort, and the handle is cleared once the call returns.
        /// </summary>
        TrkResponse Get(Ctx c, string url, string service, string bearer)
        {
            if (!Alive(c)) return new TrkResponse { NetError = "запрос отменён" };
            TrkResponse r = TrkHttp.Get(url, service, bearer, c.TimeoutMs,
                c.Gen >= 0 ? new Action<HttpWebRequest>(RegisterReq) : null);
            if (c.Gen >= 0) lock (reqLock) currentReq = null;
            return r;
        }

        /// <summary>
        /// idsCsv is not escaped; callers pass ID64 strings that are checked earlier.
        /// </summary>
        string SummaryUrl(Ctx c, string idsCsv)
        {
            return c.SteamBase + "/ISteamUser/GetPlayerSummaries/v0002/?key=" + Esc(c.Key)
                + "&steamids=" + idsCsv;
        }

        /// <summary>
        /// Returns null with p filled on success, or an error text otherwise. A 404 returns a
        /// profile marked NotFound so callers can say the profile does not exist. A parse failure
        /// returns p.Error while leaving p set.
        /// </summary>
        string GetXml(Ctx c, string url, out SteamXmlProfile p)
        {
            p = null;
            TrkResponse r = Get(c, url, "Steam", null);
            if (r.NetError != null) return r.NetError;
            if (r.Status == 429) return "Steam ограничил частоту запросов";
            if (r.Status == 404) { p = new SteamXmlProfile { NotFound = true }; return "Такого профиля нет"; }
            if (r.Status != 200) return "Steam ответил ошибкой (HTTP "
                + r.Status.ToString(CultureInfo.InvariantCulture) + ")";
            p = SteamXml.ParseProfile(r.Body);
            return p.Ok ? null : p.Error;
        }

        /// <summary>
        /// Caches are cleared wholesale and refilled lazily on the next lookup. Callers hold sync.
        /// </summary>
        void TrimCaches()
        {
            // простая защита кэшей от бесконечного роста на долгих слежках
            if (servers.Count > 300) servers.Clear();
            if (matches.Count > 1000) matches.Clear();
        }

        /// <summary>
        /// Builds a new context each pass so setting changes apply. An exception from a pass
        /// becomes an "error" status and a full-interval wait. The wait between passes runs in
        /// slices of up to 1 s and ends early on forceAll, pendingNew or when the context dies. An
        /// exception from WaitOne ends the thread.
        /// </summary>
        void Loop(int gen)
        {
            while (true)
            {
                Ctx c = MakeCtx(gen);
                if (!Alive(c)) break;
                long wait;
                try
                {
                    wait = PollOnce(c);
                }
                catch (Exception ex)
                {
                    if (!Alive(c)) break;
                    SetStatus(c, "error", "Сбой слежки: " + ex.Message);
                    wait = (long)c.IntervalSec * 1000;
                }
                // The 500 ms floor prevents a busy loop. A pass that returns 0 because the context
                // died is ended by the Alive check at the top of the next iteration.
                long nextAt = NowMs + Math.Max(500, wait);
                while (Alive(c) && !forceAll && !pendingNew)
                {
                    long left = nextAt - NowMs;
                    if (left <= 0) break;
                    try { wake.WaitOne((int)Math.Min(left, 1000)); }
                    catch (Exception) { return; }
                }
            }
        }

        // один проход по всем игрокам; возвращает паузу в мс до следующего прохода
        long PollOnce(Ctx c)
        {
            // Flags are cleared before the list is read, so a SetPlayers or PollNow that arrives
            // during the pass triggers another pass right after it.
            bool force = forceAll;
            forceAll = false;
            pendingNew = false;
            string[] list;
            lock (sync)
            {
                list = ids.ToArray();
                // Keeps core's interval no shorter than one XML round: an interval of 2 s with 10
                // players at 1500 ms gives max(2, 15) = 15 s.
                core.IntervalSeconds = Math.Max(c.IntervalSec, list.Length * c.XmlSpacingMs / 1000.0);
            }
            long started = NowMs;
            // With nobody tracked, only the status and LastPollUtc are refreshed, and the next
            // pass comes a full interval later.
            if (list.Length == 0)
            {
                lock (sync) if (Alive(c)) LastPollUtc = DateTime.UtcNow;
                if (c.Key.Length > 0) SetStatus(c, "ok", TextOk);
                else SetStatus(c, "nokey", TextNoKey);
                return (long)c.IntervalSec * 1000;
            }
            // No key: this pass uses the community-XML path only.
            if (c.Key.Length == 0) return PollXml(c, list, force, false);

            bool rejected;
            string sumError;
            List<PlayerObservation> byKey = FetchSummaries(c, list, out rejected, out sumError);
            // A dead context returns 0, and Loop then exits.
            if (!Alive(c)) return 0;
            // A rejected key falls back to XML for this pass. Every later pass still tries the key
            // first, and the wait is capped at one interval.
            if (rejected)
            {
                SetStatus(c, "badkey", TextBadKey);
                long sub = PollXml(c, list, force, true);
                return Math.Min((long)c.IntervalSec * 1000, sub);
            }
            foreach (var o in byKey)
            {
                if (!Alive(c)) return 0;
                Process(c, o);
            }
            lock (sync) if (Alive(c)) LastPollUtc = DateTime.UtcNow;
            if (sumError != null) SetStatus(c, "error", sumError + " — попробую ещё раз");
            else SetStatus(c, "ok", TextOk);
            // Subtracts the pass's own duration: a 60 s interval and a 4 s pass give 56 000 ms,
            // with a 500 ms floor.
            return Math.Max(500, (long)c.IntervalSec * 1000 - (NowMs - started));
        }

        /// <summary>
        /// Splits ids into batches of 100, so 250 ids give 100, 100 and 50. Every id in a batch
        /// yields one observation: a failure carrying the batch's problem, the parsed summary, or
        /// "not returned". error keeps the last batch problem. A 401 or 403 stops at once with
        /// rejected set, and the caller discards the partial result.
        /// </summary>
        List<PlayerObservation> FetchSummaries(Ctx c, string[] list, out bool rejected, out string error)
        {
            rejected = false;
            error = null;
            var result = new List<PlayerObservation>();
            for (int start = 0; start < list.Length; start += 100)
            {
                int count = Math.Min(100, list.Length - start);
                var part = new string[count];
                Array.Copy(list, start, part, 0, count);
                TrkResponse r = Get(c, SummaryUrl(c, string.Join(",", part)), "Steam", null);
                string problem = null;
                List<SteamSummary> summaries = null;
                if (r.NetError != null) problem = r.NetError;
                else if (r.Status == 401 || r.Status == 403) { rejected = true; return result; }
                else if (r.Status == 429) problem = "Steam ограничил частоту запросов";
                else if (r.Status != 200) problem = "Steam ответил ошибкой (HTTP "
                    + r.Status.ToString(CultureInfo.InvariantCulture) + ")";
                else
                {
                    summaries = SteamApi.ParseSummaries(r.Body);
                    if (summaries == null) problem = "Steam прислал непонятный ответ";
                }
                if (problem != null) error = problem;

                var got = new Dictionary<string, SteamSummary>(StringComparer.Ordinal);
                // If the reply lists a SteamId twice, the later entry wins.
                if (summaries != null) foreach (SteamSummary s in summaries) got[s.SteamId] = s;
                foreach (string id in part)
                {
                    if (problem != null) result.Add(PlayerObservation.Failed(id, problem));
                    else
                    {
                        SteamSummary s;
                        if (got.TryGetValue(id, out s)) result.Add(PlayerObservation.FromSummary(s));
                        else result.Add(PlayerObservation.Failed(id, "Steam не вернул этот профиль"));
                    }
                }
            }
            return result;
        }

        // запасной путь без ключа Steam (или после отказа ключа): ID64/xml, пауза между запросами
        long PollXml(Ctx c, string[] list, bool force, bool badKey)
        {
            int sent = 0;
            int failed = 0;
            string lastProblem = null;
            long dueMs = c.IntervalSec * 1000;
            foreach (string id in list)
            {
                if (!Alive(c)) return 0;
                bool due;
                lock (sync)
                {
                    PState st;
                    if (!states.TryGetValue(id, out st)) continue;
                    // The 250 ms slack keeps timing jitter from skipping a player: with a 60 s
                    // interval, a fetch 59.8 s ago counts as due.
                    due = force || st.LastFetchMs < 0 || NowMs - st.LastFetchMs >= dueMs - 250;
                }
                if (!due) continue;
                long wait = lastXmlMs + c.XmlSpacingMs - NowMs;
                if (wait > 0 && !SleepAlive(c, (int)Math.Min(wait, A2sTtlMs))) return 0;
                lastXmlMs = NowMs;
                SteamXmlProfile p;
                string problem = GetXml(c, c.CommBase + "/profiles/" + id + "/?xml=1", out p);
                PlayerObservation o;
                if (problem != null) o = PlayerObservation.Failed(id, problem);
                else if (p.SteamId64 != id) o = PlayerObservation.Failed(id, "Steam прислал другой профиль");
                else o = PlayerObservation.FromXml(p);
                sent++;
                if (!o.Ok) { failed++; lastProblem = o.Error; }
                lock (sync)
                {
                    PState st;
                    if (states.TryGetValue(id, out st)) st.LastFetchMs = NowMs;
                }
                Process(c, o);
            }
            if (!Alive(c)) return 0;
            if (sent > 0) lock (sync) if (Alive(c)) LastPollUtc = DateTime.UtcNow;
            // Status precedence: a bad key first, then all-failed as "error", then "nokey". A pass
            // that sent nothing leaves the status unchanged.
            if (badKey) SetStatus(c, "badkey", TextBadKey);
            else if (sent > 0 && failed == sent)
                SetStatus(c, "error", (lastProblem ?? "Steam не ответил") + " — попробую ещё раз");
            else if (sent > 0) SetStatus(c, "nokey", TextNoKey);

            // пауза до следующего самого «просроченного» игрока
            long result = dueMs;
            // Takes the smallest time remaining over the listed players; a never-fetched player
            // gives 0. For example, with a 60 s interval and players fetched 20 s and 50 s ago,
            // the result is 10 000 ms. It is floored at 1000 ms.
            lock (sync)
            {
                long now = NowMs;
                foreach (string id in list)
                {
                    PState st;
                    if (!states.TryGetValue(id, out st)) continue;
                    long remaining = st.LastFetchMs < 0 ? 0 : (st.LastFetchMs + dueMs - now);
                    if (remaining < result) result = remaining;
                }
            }
            return Math.Max(1000, result);
        }

        /// <summary>
        /// Enrichment runs without the lock because it makes network calls, and its failure only
        /// sets a note while the observation is still processed. Under sync the observation is
        /// dropped if the context died or the player was removed. Otherwise core.Observe produces
        /// events and the state is updated. The events are pushed after the lock is released.
        /// </summary>
        void Process(Ctx c, PlayerObservation o)
        {
            try { Enrich(c, o); }
            catch (Exception ex) { SetBmNote(c, "сбой при уточнении сервера: " + ex.Message); }

            List<TrackerEvent> raised;
            lock (sync)
            {
                if (!Alive(c)) return;
                PState st;
                if (!states.TryGetValue(o.SteamId, out st)) return;
                DateTime now = DateTime.UtcNow;
                raised = core.Observe(o, now);
                // A failed observation keeps the last good fields and changes only Error.
                if (o.Ok) Update(st, o, now);
                else st.Error = Clean(o.Error, c);
            }
            foreach (TrackerEvent ev in raised) Push(ev);
        }

        /// <summary>
        /// Name, avatar and URL keep their old values when the observation lacks them. Every server
        /// field is cleared unless the status is "rust". LastLogoff is overwritten only with a real
        /// value. SessionAtMs pairs with SessionBase for the extrapolation in Snapshot.
        /// </summary>
        void Update(PState st, PlayerObservation o, DateTime now)
        {
            if (o.Name != null) st.Name = o.Name;
            if (o.AvatarUrl != null) st.Avatar = o.AvatarUrl;
            if (o.ProfileUrl != null) st.ProfileUrl = o.ProfileUrl;
            st.PersonaState = o.PersonaState;
            st.Public = o.ProfilePublic;
            st.Status = o.Status;
            st.GameName = o.GameName;
            bool rust = o.Status == "rust";
            st.Address = rust ? o.ServerAddress : null;
            st.Guess = rust && o.Guess;
            st.ServerName = rust ? o.ServerName : null;
            st.BmServerId = rust ? o.BmServerId : null;
            st.Map = rust ? o.ServerMap : null;
            st.Players = rust ? o.ServerPlayers : -1;
            st.MaxPlayers = rust ? o.ServerMaxPlayers : -1;
            st.Wipe = rust ? o.ServerWipeUtc : DateTime.MinValue;
            st.SessionBase = rust ? o.SessionSeconds : -1;
            st.SessionAtMs = NowMs;
            if (o.LastLogoffUtc != DateTime.MinValue) st.LastLogoff = o.LastLogoffUtc;
            st.Updated = now;
            st.Error = null;
        }

        // ---------------- уточнение сервера и сессии ----------------

        void Enrich(Ctx c, PlayerObservation o)
        {
            // For a player who shows as neither in Rust nor in a game, has a non-public profile
            // and has a known name, GuessServer looks the name up on BattleMetrics. For a Rust
            // player with an address, BattleMetrics server data is preferred over the UDP info.
            // Session time comes from the UDP player list first, and from an open BattleMetrics
            // session only when that gave nothing.
            if (!o.Ok || !Alive(c)) return;
            if (!o.InRust && !o.InGame && !o.ProfilePublic && !string.IsNullOrEmpty(o.Name))
                GuessServer(c, o);
            if (!o.InRust || o.ServerAddress == null || !Alive(c)) return;

            ServerEntry entry = GetServer(c, o.ServerAddress);
            if (entry != null && entry.Bm != null)
            {
                o.BmServerId = entry.Bm.Id;
                if (entry.Bm.Name != null) o.ServerName = entry.Bm.Name;
                o.ServerPlayers = entry.Bm.Players;
                o.ServerMaxPlayers = entry.Bm.MaxPlayers;
                o.ServerMap = entry.Bm.Map;
                o.ServerWipeUtc = entry.Bm.WipeUtc;
            }
            else if (entry != null && entry.Info != null)
            {
                if (!string.IsNullOrEmpty(entry.Info.Name)) o.ServerName = entry.Info.Name;
                o.ServerPlayers = entry.Info.Players;
                o.ServerMaxPlayers = entry.Info.MaxPlayers;
                o.ServerMap = entry.Info.Map;
                o.ServerWipeUtc = entry.Info.WipeUtc;
            }

            int session = -1;
            // session stays -1 when UDP is off, the address is unparsable, or the name is not in
            // the list.
            if (c.UseA2S && entry != null && Alive(c)) session = A2sSession(c, entry, o.Name);
            if (o.BmServerId != null && Alive(c))
            {
                BmMatch match = Match(c, o.SteamId, o.Name, o.BmServerId, session < 0);
                // For example, a session started 90 minutes ago gives 5400 s; a start in the
                // future is clamped to 0.
                if (session < 0 && match != null && match.SessionStartUtc != DateTime.MinValue)
                    session = (int)Math.Max(0, (DateTime.UtcNow - match.SessionStartUtc).TotalSeconds);
            }
            o.SessionSeconds = session;
        }

        /// <summary>
        /// The result is cached per player for 5 minutes and tied to the name, so a name change
        /// forces a new search. It searches for the exact quoted name among online players. If the
        /// picked player has no online server in the included data, it fetches the profile and
        /// accepts its server only when the profile's SteamId is absent or matches.
        /// </summary>
        void GuessServer(Ctx c, PlayerObservation o)
        {
            BmServer guess = null;
            string pid = null;
            bool have = false;
            lock (sync)
            {
                PState st;
                if (states.TryGetValue(o.SteamId, out st) && st.GuessAtMs >= 0
                    && NowMs - st.GuessAtMs < GuessTtlMs && st.GuessName == o.Name)
                { guess = st.GuessServer; pid = st.GuessBmPlayerId; have = true; }
            }
            if (!have)
            {
                BmCall call = BmGet(c, c.BmBase + "/players?filter[search]=" + Esc("\"" + o.Name + "\"")
                    + "&filter[online]=true" + c.PlayerGameFilter + "&include=server&page[size]=10");
                // A request that was never sent (limiter refusal or cancellation) returns without
                // caching, so the next pass retries. A sent request is cached even when nothing
                // was found, so a miss is not repeated for 5 minutes.
                if (!call.Requested) return;
                if (call.Status == 200)
                {
                    BmPlayer p = BmApi.PickExact(BmApi.ParsePlayers(call.Body), o.Name, o.SteamId);
                    guess = BmApi.OnlineServer(p);
                    if (p != null && guess == null && Alive(c))
                    {
                        BmCall profileCall = BmGet(c, c.BmBase + "/players/" + Esc(p.Id) + "?include=server");
                        BmPlayer profile = profileCall.Status == 200 ? BmApi.ParsePlayer(profileCall.Body) : null;
                        if (profile != null && (profile.SteamId == null || profile.SteamId == o.SteamId))
                            guess = BmApi.OnlineServer(profile);
                    }
                    pid = guess != null ? p.Id : null;
                }
                lock (sync)
                {
                    PState st;
                    if (states.TryGetValue(o.SteamId, out st))
                    { st.GuessAtMs = NowMs; st.GuessName = o.Name; st.GuessServer = guess; st.GuessBmPlayerId = pid; }
                }
            }
            // A successful guess rewrites the observation as in Rust with Guess set, so Enrich
            // goes on to fetch server details for it.
            if (guess == null) return;
            o.InRust = true;
            o.InGame = true;
            o.GameName = "Rust";
            o.Guess = true;
            o.ServerAddress = guess.Address;
            o.ServerName = guess.Name;
            o.BmServerId = guess.Id;
            o.Status = "rust";
            // Seeds the match cache with the found BattleMetrics player id, so Match can skip its
            // own name search for this server.
            if (pid != null)
            {
                lock (sync)
                {
                    string key = o.SteamId + "|" + guess.Id;
                    BmMatch m;
                    if (!matches.TryGetValue(key, out m) || m.PlayerId != pid)
                    {
                        m = new BmMatch { PlayerId = pid, AtMs = NowMs };
                        matches[key] = m;
                        TrimCaches();
                    }
                    PState st;
                    if (states.TryGetValue(o.SteamId, out st)) st.BmPlayerId = pid;
                }
            }
        }

        /// <summary>
        /// Asks BmLimiter for a slot. On refusal it records a note and returns a call with
        /// Requested false; a granted wait is slept out but cancelled if the context dies. After a
        /// request, a 429 starts a limiter backoff using Retry-After, and a 200 clears
        /// BmStatusText. A 401 or 403 without a token falls through to the generic HTTP error note.
        /// </summary>
        BmCall BmGet(Ctx c, string url)
        {
            var call = new BmCall();
            int wait;
            if (!BmLimiter.TryAcquire(out wait))
            {
                call.Note = BmLimiter.BackoffRemainingSeconds() > 0
                    ? "BattleMetrics просит подождать — уточню позже"
                    : "много запросов к BattleMetrics — уточню позже";
                SetBmNote(c, call.Note);
                return call;
            }
            if (wait > 0 && !SleepAlive(c, wait))
            {
                call.Note = "запрос отменён";
                return call;
            }
            call.Requested = true;
            TrkResponse r = Get(c, url, "BattleMetrics", c.Token.Length > 0 ? c.Token : null);
            call.Status = r.Status;
            call.Body = r.Body;
            if (r.NetError != null) { call.Note = "BattleMetrics: " + r.NetError; SetBmNote(c, call.Note); }
            else if (r.Status == 429)
            {
                BmLimiter.Backoff(r.RetryAfter);
                call.Note = "BattleMetrics ограничил запросы — пауза";
                SetBmNote(c, call.Note);
            }
            else if ((r.Status == 401 || r.Status == 403) && c.Token.Length > 0)
                call.Note = "BattleMetrics не принял токен";
            else if (r.Status != 200)
                call.Note = "BattleMetrics ответил ошибкой (HTTP "
                    + r.Status.ToString(CultureInfo.InvariantCulture) + ")";
            else SetBmNote(c, string.Empty);
            return call;
        }

        /// <summary>
        /// Returns null for an address TrackerUtil.SplitAddress cannot split. The entry is created
        /// under sync and refreshed after. The BattleMetrics search by IP refreshes every 10
        /// minutes. A search that finds nothing keeps an earlier match.
        /// </summary>
        ServerEntry GetServer(Ctx c, string addr)
        {
            string ip;
            int port;
            if (!TrackerUtil.SplitAddress(addr, out ip, out port)) return null;
            ServerEntry e;
            lock (sync)
            {
                if (!servers.TryGetValue(addr, out e))
                {
                    TrimCaches();
                    e = new ServerEntry { Ip = ip, Port = port };
                    servers[addr] = e;
                }
            }
            long now = NowMs;
            if (e.BmAtMs < 0 || now - e.BmAtMs >= BmServerTtlMs)
            {
                BmCall call = BmGet(c, c.BmBase + "/servers?filter[search]=" + Esc(ip)
                    + "&filter[game]=rust&page[size]=10");
                if (call.Status == 200)
                {
                    BmServer found = BmApi.FindServer(BmApi.ParseServers(call.Body), ip, port);
                    if (found != null || e.Bm == null) e.Bm = found;
                    e.BmAtMs = now;
                }
                else if (call.Requested) e.BmAtMs = now - BmServerTtlMs + A2sTtlMs;
            }
            // UDP info is used only when BattleMetrics has no server, and is refreshed at most
            // once a minute; a failed query still stamps the time.
            if (e.Bm == null && c.UseA2S && (e.InfoAtMs < 0 || now - e.InfoAtMs >= A2sTtlMs))
            {
                if (Alive(c))
                {
                    byte[] pkt = A2sQuery(c, e, 0x54);
                    A2sInfo info = pkt == null ? null : A2S.ParseInfo(pkt);
                    if (info != null) e.Info = info;
                    e.InfoAtMs = NowMs;
                }
            }
            return e;
        }

        /// <summary>
        /// Tries the remembered query port first, then BattleMetrics' query port, and otherwise the
        /// game port and the port after it (28015 gives 28015 and 28016). The first port that
        /// answers is remembered for later queries.
        /// </summary>
        byte[] A2sQuery(Ctx c, ServerEntry e, byte kind)
        {
            var ports = new List<int>();
            if (e.QueryPort > 0) ports.Add(e.QueryPort);
            if (e.Bm != null && e.Bm.QueryPort > 0 && !ports.Contains(e.Bm.QueryPort)) ports.Add(e.Bm.QueryPort);
            if (ports.Count == 0) { ports.Add(e.Port); if (e.Port < 65535) ports.Add(e.Port + 1); }
            string host = c.A2SHost ?? e.Ip;
            foreach (int port in ports)
            {
                if (!Alive(c)) return null;
                byte[] pkt = A2S.Query(host, port, kind, c.A2STimeoutMs,
                    c.Gen >= 0 ? new Action<UdpClient>(RegisterUdp) : null);
                // The UDP handle is cleared after each attempt so Stop does not close an already
                // finished client.
                if (c.Gen >= 0) lock (reqLock) currentUdp = null;
                if (pkt != null) { e.QueryPort = port; return pkt; }
            }
            return null;
        }

        /// <summary>
        /// Refreshes the player list at most once a minute, and a failed query also waits that
        /// minute. The matched player's duration is advanced by the list's age: a duration of 1200
        /// s and a list 30 s old give 1230. An empty name or no match gives -1.
        /// </summary>
        int A2sSession(Ctx c, ServerEntry e, string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            if (e.PlayersAtMs < 0 || NowMs - e.PlayersAtMs >= A2sTtlMs)
            {
                byte[] pkt = A2sQuery(c, e, 0x55);
                bool truncated;
                e.PlayersList = pkt == null ? null : A2S.ParsePlayers(pkt, out truncated);
                e.PlayersAtMs = NowMs;
            }
            A2sPlayer match = A2S.MatchName(e.PlayersList, name);
            if (match == null) return -1;
            return (int)match.Duration + (int)((NowMs - e.PlayersAtMs) / 1000);
        }

        /// <summary>
        /// A cached match older than 10 minutes is discarded. The search looks for the exact name
        /// among online players of that BattleMetrics server. A failed request is cached backdated
        /// so it is retried after 60 s. The session lookup runs at most once per match entry, only
        /// when asked for, and takes only a session that has no stop time.
        /// </summary>
        BmMatch Match(Ctx c, string steamId, string name, string bmServerId, bool needSession)
        {
            string key = steamId + "|" + bmServerId;
            BmMatch m;
            long now = NowMs;
            lock (sync)
            {
                if (matches.TryGetValue(key, out m) && now - m.AtMs >= BmMatchTtlMs) m = null;
            }
            if (m == null)
            {
                if (string.IsNullOrEmpty(name)) return null;
                BmCall call = BmGet(c, c.BmBase + "/players?filter[search]=" + Esc("\"" + name + "\"")
                    + "&filter[servers]=" + Esc(bmServerId) + "&filter[online]=true&page[size]=10");
                // Without a sent request nothing is cached, so the next pass tries again.
                if (!call.Requested) return null;
                m = new BmMatch { AtMs = now };
                if (call.Status == 200)
                {
                    BmPlayer p = BmApi.PickExact(BmApi.ParsePlayers(call.Body), name, steamId);
                    if (p != null) m.PlayerId = p.Id;
                }
                else m.AtMs = now - BmMatchTtlMs + A2sTtlMs;
                lock (sync)
                {
                    TrimCaches();
                    matches[key] = m;
                    PState st;
                    if (m.PlayerId != null && states.TryGetValue(steamId, out st)) st.BmPlayerId = m.PlayerId;
                }
            }
            if (needSession && m.PlayerId != null && !m.SessionTried && Alive(c))
            {
                BmCall call = BmGet(c, c.BmBase + "/players/" + Esc(m.PlayerId)
                    + "/relationships/sessions?page[size]=1");
                // Marked tried only when the request was sent, so a limiter refusal is retried
                // later.
                if (call.Requested) m.SessionTried = true;
                if (call.Status == 200)
                {
                    List<PlayerSession> s = BmApi.ParseSessions(call.Body);
                    if (s != null && s.Count > 0 && s[0].StopUtc == DateTime.MinValue)
                        m.SessionStartUtc = s[0].StartUtc;
                }
            }
            return m;
        }

        // ---------------- разовые запросы: поиск профиля и сведения ----------------

        /// <summary>Ссылка, Steam ID64 или ник → профиль: Steam ID64, ник, аватар.</summary>
        public AsyncOp StartResolve(string input)
        {
            // Gen -1: Stop does not cancel this lookup, and it registers no abortable request.
            Ctx c = MakeCtx(-1);
            return AsyncOp.Start(() => Resolve(c, input));
        }

        /// <summary>
        /// An ID64 is used directly. A vanity name goes through the API when a key is set, and
        /// otherwise, or if that call fails, through the community XML for the /id/ path. Every
        /// returned error is scrubbed in the finally block.
        /// </summary>
        ResolveResult Resolve(Ctx c, string input)
        {
            var r = new ResolveResult();
            try
            {
                SteamInput p = SteamIds.Parse(input);
                if (p.Kind == SteamInputKind.Invalid) { r.Error = "Не похоже на ссылку Steam или Steam ID"; return r; }
                string id64 = p.Kind == SteamInputKind.Id64 ? p.Value : null;

                // A network error or non-200 reply here falls through silently to the XML lookup.
                if (id64 == null && c.Key.Length > 0)
                {
                    TrkResponse res = Get(c, c.SteamBase + "/ISteamUser/ResolveVanityURL/v0001/?key=" + Esc(c.Key)
                        + "&vanityurl=" + Esc(p.Value), "Steam", null);
                    if (res.NetError == null && res.Status == 200)
                    {
                        bool noMatch;
                        id64 = SteamApi.ParseResolveVanity(res.Body, out noMatch);
                        if (id64 == null && noMatch) { r.Error = "Такого профиля нет"; return r; }
                    }
                }
                if (id64 == null)
                {
                    SteamXmlProfile xp;
                    string err = GetXml(c, c.CommBase + "/id/" + Esc(p.Value) + "/?xml=1", out xp);
                    if (err != null) { r.Error = xp != null && xp.NotFound ? "Такого профиля нет" : err; return r; }
                    r.SteamId = xp.SteamId64;
                    r.Name = xp.Name;
                    r.AvatarUrl = xp.AvatarMedium;
                    return r;
                }
                r.SteamId = id64;
                // With a key, a summary list that lacks the ID64 means "not found". A failed
                // summary request falls through to the XML profile.
                if (c.Key.Length > 0)
                {
                    TrkResponse res = Get(c, SummaryUrl(c, id64), "Steam", null);
                    List<SteamSummary> list = res.NetError == null && res.Status == 200
                        ? SteamApi.ParseSummaries(res.Body) : null;
                    if (list != null)
                    {
                        foreach (SteamSummary s in list)
                        {
                            if (s.SteamId != id64) continue;
                            r.Name = s.Name;
                            r.AvatarUrl = s.AvatarUrl;
                            return r;
                        }
                        r.Error = "Такого профиля нет";
                        return r;
                    }
                }
                SteamXmlProfile profile;
                string error = GetXml(c, c.CommBase + "/profiles/" + id64 + "/?xml=1", out profile);
                if (error != null) { r.Error = profile != null && profile.NotFound ? "Такого профиля нет" : error; return r; }
                r.Name = profile.Name;
                r.AvatarUrl = profile.AvatarMedium;
                return r;
            }
            catch (Exception ex) { r.Error = "Не получилось: " + ex.Message; return r; }
            finally { if (r.Error != null) r.Error = Clean(r.Error, c); }
        }

        public AsyncOp StartDetails(string steamId)
        {
            Ctx c = MakeCtx(-1);
            string id = (steamId ?? string.Empty).Trim();
            return AsyncOp.Start(() => Details(c, id));
        }

        /// <summary>
        /// Gets Steam data with the key, or the public XML profile when there is no key or the key
        /// is rejected, then BattleMetrics data. A Steam-side error is written after BmDetails, and
        /// the BattleMetrics note is kept separately in BmNote.
        /// </summary>
        PlayerDetails Details(Ctx c, string id)
        {
            var d = new PlayerDetails();
            d.SteamId = id;
            try
            {
                if (!SteamIds.IsId64(id)) { d.Error = "Не похоже на Steam ID"; return d; }
                string name;
                lock (sync)
                {
                    PState st;
                    name = states.TryGetValue(id, out st) ? st.Name : null;
                }
                string detailsError = null;
                // With no key, the key path is never called, and detailsError stays null until the
                // XML result.
                bool noKey = c.Key.Length == 0 || !SteamDetailsWithKey(c, d, ref name, out detailsError);
                if (noKey)
                {
                    // без ключа Steam — только публичный профиль: дата, в какие игры играл, число часов
                    d.StatsAvailable = false;
                    d.StatsNote = c.Key.Length > 0 ? "ключ Steam не подходит" : "нужен ключ Steam";
                    SteamXmlProfile xp;
                    string e = GetXml(c, c.CommBase + "/profiles/" + id + "/?xml=1", out xp);
                    if (e == null)
                    {
                        if (xp.Name != null) name = xp.Name;
                        // Hours become minutes: 12.5 h gives 750.
                        if (xp.RustHoursOnRecord >= 0) d.RustMinutes = (int)Math.Round(xp.RustHoursOnRecord * 60);
                        if (xp.RustHoursTwoWeeks >= 0) d.Rust2WeeksMinutes = (int)Math.Round(xp.RustHoursTwoWeeks * 60);
                        if (xp.VacKnown) d.VacBanned = xp.VacBanned;
                        d.AccountCreatedUtc = xp.MemberSinceUtc;
                    }
                    else detailsError = e;
                }
                BmDetails(c, d, id, name);
                if (detailsError != null) d.Error = detailsError;
            }
            catch (Exception ex) { d.Error = "Не получилось собрать сведения: " + ex.Message; }
            d.Error = Clean(d.Error, c);
            d.StatsNote = Clean(d.StatsNote, c);
            d.BmNote = Clean(d.BmNote, c);
            return d;
        }

        /// <summary>
        /// Returns -1 for a missing stat, so the caller can tell it apart from a real 0.
        /// </summary>
        static double Stat(Dictionary<string, double> s, string k)
        {
            double v;
            return s.TryGetValue(k, out v) ? v : -1;
        }

        // true = ключ подошёл (даже при сетевых сбоях по части данных); false = нужно уйти на запасной путь
        bool SteamDetailsWithKey(Ctx c, PlayerDetails d, ref string name, out string err)
        {
            err = null;
            string id = d.SteamId;
            TrkResponse sum = Get(c, SummaryUrl(c, id), "Steam", null);
            if (sum.NetError == null && (sum.Status == 401 || sum.Status == 403)) return false;
            if (sum.NetError != null) err = sum.NetError;
            else if (sum.Status == 200)
            {
                List<SteamSummary> ps = SteamApi.ParseSummaries(sum.Body);
                if (ps != null) foreach (SteamSummary s in ps)
                    if (s.SteamId == id) { if (s.Name != null) name = s.Name; d.AccountCreatedUtc = s.TimeCreatedUtc; }
            }

            TrkResponse st = Get(c, c.SteamBase + "/ISteamUserStats/GetUserStatsForGame/v0002/?appid=" + SteamXml.RustAppId
                + "&key=" + Esc(c.Key) + "&steamid=" + id, "Steam", null);
            Dictionary<string, double> stats = st.NetError == null && st.Status == 200
                ? SteamApi.ParseStats(st.Body) : null;
            if (stats != null)
            {
                d.StatsAvailable = true;
                d.StatsNote = null;
                d.RawStats = stats;
                d.Kills = Stat(stats, "kill_player");
                d.Deaths = Stat(stats, "deaths");
                d.BulletsFired = Stat(stats, "bullet_fired");
                d.BulletsHitPlayer = Stat(stats, "bullet_hit_player");
                d.Headshots = Stat(stats, "headshot");
                d.WoodHarvested = Stat(stats, "harvest.wood");
                d.StonesHarvested = Stat(stats, "harvest.stones");
            }
            else if (st.NetError != null) d.StatsNote = "Steam не ответил";
            else if (st.Status == 429) d.StatsNote = "Steam ограничил частоту запросов";
            else d.StatsNote = "игрок скрыл игровые данные";

            TrkResponse ow = Get(c, c.SteamBase + "/IPlayerService/GetOwnedGames/v0001/?key=" + Esc(c.Key)
                + "&steamid=" + id + "&include_played_free_games=1&appids_filter[0]=" + SteamXml.RustAppId, "Steam", null);
            int forever, twoWeeks;
            if (ow.NetError == null && ow.Status == 200 && SteamApi.ParseOwnedRust(ow.Body, out forever, out twoWeeks))
            {
                d.RustMinutes = forever;
                d.Rust2WeeksMinutes = twoWeeks;
            }

            TrkResponse bn = Get(c, c.SteamBase + "/ISteamUser/GetPlayerBans/v1/?key=" + Esc(c.Key)
                + "&steamids=" + id, "Steam", null);
            Dictionary<string, object> ban = bn.NetError == null && bn.Status == 200
                ? SteamApi.ParseBans(bn.Body, id) : null;
            if (ban != null)
            {
                d.BansKnown = true;
                d.VacBanned = TrackerUtil.JBool(ban, "VACBanned");
                d.VacBans = TrackerUtil.JInt(ban, "NumberOfVACBans", 0);
                d.GameBans = TrackerUtil.JInt(ban, "NumberOfGameBans", 0);
                d.DaysSinceLastBan = TrackerUtil.JInt(ban, "DaysSinceLastBan", 0);
                d.CommunityBanned = TrackerUtil.JBool(ban, "CommunityBanned");
            }
            return true;
        }

        /// <summary>
        /// Uses the BattleMetrics player id from the tracked state, or else searches the exact
        /// name. It then checks the profile's SteamId and records the latest server last-seen time
        /// into the state. Sessions come from BattleMetrics (up to 20), falling back to the ones
        /// core recorded.
        /// </summary>
        void BmDetails(Ctx c, PlayerDetails d, string id, string name)
        {
            string pid;
            lock (sync)
            {
                PState st;
                pid = states.TryGetValue(id, out st) ? st.BmPlayerId : null;
            }
            string note = null;
            if (pid == null)
            {
                if (string.IsNullOrEmpty(name)) note = "ник неизвестен — не по чему искать в BattleMetrics";
                else
                {
                    BmCall call = BmGet(c, c.BmBase + "/players?filter[search]=" + Esc("\"" + name + "\"")
                        + c.PlayerGameFilter + "&include=identifier&page[size]=10");
                    if (call.Status == 200)
                    {
                        BmPlayer p = BmApi.PickExact(BmApi.ParsePlayers(call.Body), name, id);
                        if (p != null) pid = p.Id;
                        else note = "в BattleMetrics не найден (или ник не уникален)";
                    }
                    else note = call.Note ?? "BattleMetrics не ответил";
                }
            }
            List<PlayerSession> bmSessions = null;
            if (pid != null)
            {
                BmCall profCall = BmGet(c, c.BmBase + "/players/" + Esc(pid) + "?include=server,identifier");
                BmPlayer prof = profCall.Status == 200 ? BmApi.ParsePlayer(profCall.Body) : null;
                // A profile that belongs to another SteamId is rejected and its id dropped, so no
                // sessions are fetched for it.
                if (prof != null && prof.SteamId != null && prof.SteamId != id)
                { note = "в BattleMetrics не найден"; pid = null; }
                else
                {
                    d.BmPlayerId = pid;
                    d.BmUrl = "https://www.battlemetrics.com/players/" + pid;
                    if (prof != null)
                    {
                        foreach (var n in prof.Names) d.Names.Add(n.Key);
                        DateTime seen = DateTime.MinValue;
                        foreach (BmServer srv in prof.Servers)
                            if (srv.LastSeenUtc > seen) seen = srv.LastSeenUtc;
                        lock (sync)
                        {
                            PState st;
                            if (states.TryGetValue(id, out st))
                            {
                                // Only a later time replaces the stored one, so last-seen never
                                // moves backwards.
                                if (seen > st.BmLastSeenUtc) st.BmLastSeenUtc = seen;
                                if (st.BmPlayerId == null) st.BmPlayerId = pid;
                            }
                        }
                    }
                    else note = profCall.Note ?? "BattleMetrics не ответил";

                    BmCall sc = BmGet(c, c.BmBase + "/players/" + Esc(pid)
                        + "/relationships/sessions?include=server&page[size]=20");
                    if (sc.Status == 200)
                    {
                        bmSessions = BmApi.ParseSessions(sc.Body);
                        if (bmSessions == null) note = "BattleMetrics прислал непонятный ответ — показываю то, что видела программа";
                    }
                    else if (sc.Status == 401 || sc.Status == 403 || sc.Status == 404)
                        note = "история сессий BattleMetrics недоступна — показываю то, что видела программа";
                    else note = (sc.Note ?? "BattleMetrics не ответил") + " — показываю то, что видела программа";
                }
            }
            List<PlayerSession> all;
            if (bmSessions != null && bmSessions.Count > 0) all = bmSessions;
            else lock (sync) all = core.Sessions(id, 0);
            // At most 20 sessions are shown, in a list separate from the source. The hour share
            // below still uses every session.
            d.Sessions = all.Count > 20 ? all.GetRange(0, 20) : new List<PlayerSession>(all);
            double perDay;
            // Computed in the local time zone. AvgHoursPerDay is -1 when HourShare returns null.
            d.HourShare = TrackerCore.HourShare(all, DateTime.UtcNow, TimeZoneInfo.Local, out perDay);
            d.AvgHoursPerDay = d.HourShare != null ? perDay : -1;
            d.BmNote = note;
        }

        /// <summary>
        /// Static, so it touches no tracker state and can run before any key is saved.
        /// </summary>
        public static AsyncOp StartCheckKey(string apiBase, string key)
        {
            string b = Base(apiBase, "https://api.steampowered.com");
            string k = (key ?? string.Empty).Trim();
            return AsyncOp.Start(() => CheckKey(b, k));
        }

        /// <summary>
        /// Reports failures by throwing, with messages for an empty key, a rejected key, rate
        /// limiting, HTTP errors and a reply without a "response" object. A network error is
        /// scrubbed of the key. Success returns true.
        /// </summary>
        static object CheckKey(string b, string k)
        {
            if (k.Length == 0) throw new InvalidOperationException("Введите ключ Steam");
            TrkResponse r = TrkHttp.Get(b + "/ISteamUser/GetPlayerSummaries/v0002/?key=" + Esc(k)
                + "&steamids=76561197960435530", "Steam", null, 15000, null);
            if (r.NetError != null) throw new WebException(TrackerUtil.Scrub(r.NetError, k));
            if (r.Status == 401 || r.Status == 403) throw new UnauthorizedAccessException("Ключ не подходит");
            if (r.Status == 429) throw new InvalidOperationException("Steam ограничил частоту запросов — попробуйте позже");
            if (r.Status != 200) throw new InvalidOperationException("Steam ответил ошибкой (HTTP "
                + r.Status.ToString(CultureInfo.InvariantCulture) + ")");
            var root = TrackerUtil.TryParseObject(r.Body);
            if (Json.GetObject(root, "response") == null)
                throw new InvalidOperationException("Steam прислал непонятный ответ");
            return true;
        }

        // ---------------- внутренние типы ----------------

        sealed class PState
        {
            /// <summary>
            /// -1 in the int fields means unknown, and -1 in the ms fields means never. SessionAtMs
            /// is the clock time at which SessionBase was recorded. The Guess* fields hold
            /// GuessServer's cached answer and the name it was made for.
            /// </summary>
            public string Name, Avatar, ProfileUrl, GameName, Address;
            public string ServerName, BmServerId, Map, Error;
            public string Status = "unknown";
            public int PersonaState = -1, Players = -1, MaxPlayers = -1, SessionBase = -1;
            public bool Public, Guess;
            public DateTime Wipe, LastLogoff, Updated, BmLastSeenUtc;
            public long SessionAtMs, LastFetchMs = -1, GuessAtMs = -1;
            public string BmPlayerId, GuessName, GuessBmPlayerId;
            public BmServer GuessServer;
        }

        sealed class ServerEntry
        {
            /// <summary>
            /// One entry per observed address. The -1 times mean never fetched, and QueryPort stays
            /// -1 until some port answers a UDP query.
            /// </summary>
            public string Ip;
            public int Port;
            public BmServer Bm;
            public A2sInfo Info;
            public List<A2sPlayer> PlayersList;
            public long BmAtMs = -1, InfoAtMs = -1, PlayersAtMs = -1;
            public int QueryPort = -1;
        }

        sealed class BmMatch
        {
            /// <summary>
            /// A null PlayerId means a search ran but found no exact match; the entry is still
            /// cached until its TTL runs out.
            /// </summary>
            public string PlayerId;
            public long AtMs;
            public DateTime SessionStartUtc;
            public bool SessionTried;
        }

        sealed class Ctx
        {
            /// <summary>
            /// Gen defaults to -1, which makes a context a one-off lookup that Alive always
            /// accepts.
            /// </summary>
            public string Key, Token, SteamBase, CommBase, BmBase, A2SHost, PlayerGameFilter;
            public bool UseA2S;
            public int Gen = -1, IntervalSec, TimeoutMs, A2STimeoutMs, XmlSpacingMs;
        }

        sealed class BmCall
        {
            /// <summary>
            /// Requested is false when the limiter refused or the wait was cancelled; Status is
            /// then 0 and Body empty.
            /// </summary>
            public bool Requested;
            public int Status;
            public string Note;
            public string Body = string.Empty;
        }
    }
}
