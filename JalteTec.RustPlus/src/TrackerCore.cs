/*
 * Keeps a per-player history of game sessions from periodic poll results and also performs the
 * HTTP GETs those polls use. Observe takes one observation per player and poll. It updates that
 * player's log in the shared dictionary, keyed by Steam ID, opens or closes sessions, and returns
 * any events for that poll. Save and Load turn the same dictionary into compact JSON and back, and
 * both prune by age and count. HourShare works only on a session list that is passed in, and
 * TrkHttp.Get packs each response or network failure into a TrkResponse. After Load at startup,
 * ResetObserved should run before the first live Observe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace JalteTec.RustPlus
{
    /// Историческая сторона трекера, чистая логика без сети и часов.
    ///
    /// Правила:
    ///  * Сессия открывается на первом наблюдении "в Rust".
    ///  * Сессия закрывается по наблюдению вне Rust, переходу на другой сервер и
    ///    разрыву наблюдений больше 3 интервалов. При разрыве концом считается последний
    ///    момент, когда человек точно был в Rust.
    ///  * Неудачный опрос ничего не меняет.
    ///  * Вне Rust сессии не ведутся.
    ///
    /// Все моменты таймлайна наружу выходят в UTC, человеко-читаемое время делается в bridge.
    public sealed class TrackerCore
    {
        /// Интервал опроса в секундах. Разрыв больше трёх интервалов закрывает сессию.
        public double IntervalSeconds = 60;

        /// <summary>
        /// Closed sessions whose stop is older than this many days are removed by Prune and skipped
        /// by Load. Values below 1 are treated as 1.
        /// </summary>
        public int KeepDays = 30;

        /// <summary>
        /// Per-player cap on stored sessions. Prune drops the oldest first, and values below 1 are
        /// treated as 1.
        /// </summary>
        public int MaxSessions = 500;

        /// <summary>
        /// Ordinal comparison means IDs must match exactly. Entries are added by Log and never
        /// removed by this class.
        /// </summary>
        private readonly Dictionary<string, PlayerLog> logs = new Dictionary<string, PlayerLog>(StringComparer.Ordinal);

        public TrackerCore()
        {
        }

        /// <summary>
        /// Get-or-create. Observe calls it before checking o.Ok, so a failed poll for a valid ID
        /// still creates an empty log.
        /// </summary>
        private PlayerLog Log(string id)
        {
            PlayerLog l;
            if (!logs.TryGetValue(id, out l))
            {
                l = new PlayerLog();
                logs[id] = l;
            }
            return l;
        }

        /// Общую базу загружают при старте, когда таймер ещё не идёт. Загрузка не должна делать
        /// игрока известным, иначе первый живой опрос приобретёт ложное прошлое и начнёт споткнувшуюся
        /// сессию, выловив её хвост из базы.
        public void ResetObserved()
        {
            // Only the flag is cleared. Sessions, times, name and status stay, so the next Observe
            // treats the player as seen for the first time.
            foreach (PlayerLog l in logs.Values) l.Observed = false;
        }

        /// <summary>
        /// A null or unknown ID is ignored.
        /// </summary>
        public void ResetObserved(string steamId)
        {
            PlayerLog l;
            if (steamId != null && logs.TryGetValue(steamId, out l)) l.Observed = false;
        }

        /// Начало текущего отрезка статуса. DateTime.MinValue, если отрезок неизвестен.
        public DateTime SinceUtc(string steamId)
        {
            PlayerLog l;
            return steamId != null && logs.TryGetValue(steamId, out l) ? l.SinceUtc : DateTime.MinValue;
        }

        /// Последний момент, когда человек точно был в Rust. DateTime.MinValue, если нет.
        public DateTime LastSeenRustUtc(string steamId)
        {
            PlayerLog l;
            return steamId != null && logs.TryGetValue(steamId, out l) ? l.LastSeenRustUtc : DateTime.MinValue;
        }

        /// Историю выводят с самой новой записи, чтобы панель показывала недавнее.
        public List<PlayerSession> Sessions(string steamId, int max)
        {
            // The list holds copies, so callers cannot change stored sessions. A max of zero or
            // less returns everything. Example: 5 sessions with max 2 returns indices 4 and 3.
            List<PlayerSession> r = new List<PlayerSession>();
            PlayerLog l;
            if (steamId == null || !logs.TryGetValue(steamId, out l)) return r;
            for (int i = l.Sessions.Count - 1; i >= 0; i--)
            {
                r.Add(l.Sessions[i].Copy());
                if (max > 0 && r.Count >= max) break;
            }
            return r;
        }

        private static void Close(PlayerSession s, DateTime at)
        {
            // A stop earlier than the start gives a zero-length session rather than a negative
            // one. Example: start 10:05 and at 10:00 gives a stop of 10:05.
            s.StopUtc = at < s.StartUtc ? s.StartUtc : at;
        }

        /// Человеко-читаемое имя сервера. Пусто, только если нет ни имени, ни адреса.
        public static string ServerLabel(string name, string addr)
        {
            // The name wins over the address. An empty address becomes null, not an empty string.
            if (!string.IsNullOrEmpty(name)) return name;
            return string.IsNullOrEmpty(addr) ? null : addr;
        }

        private static TrackerEvent Ev(string kind, PlayerObservation o, string name, DateTime now, string text)
        {
            // SteamId always comes from the observation. Name is passed separately so a fallback
            // can be used.
            return new TrackerEvent { Kind = kind, SteamId = o.SteamId, Name = name, AtUtc = now, Text = text };
        }

        public List<TrackerEvent> Observe(PlayerObservation o, DateTime nowUtc)
        {
            List<TrackerEvent> events = new List<TrackerEvent>();
            // A null observation or an invalid ID returns no events and creates no log. The Ok
            // check comes after Log on purpose.
            if (o == null || !SteamIds.IsId64(o.SteamId)) return events;
            PlayerLog l = Log(o.SteamId);
            if (!o.Ok) return events;

            // An explicit Status takes precedence. Otherwise the status is derived from the
            // observation's InRust, InGame and PersonaState fields.
            string st = string.IsNullOrEmpty(o.Status) ? PlayerObservation.MapStatus(o.InRust, o.InGame, o.PersonaState) : o.Status;
            string displayName = string.IsNullOrEmpty(o.Name) ? null : o.Name;
            // Событие несёт имя с прошлого прохода, пока игрок не засветился, так как его текущее
            // имя мы узнаём только из ответа сервера.
            string shownName = displayName ?? l.Name ?? o.SteamId;

            // Смена ника фиксируется только для уже наблюдавшегося игрока.
            if (l.Observed && displayName != null && !string.IsNullOrEmpty(l.Name) && displayName != l.Name)
            {
                events.Add(Ev("name", o, displayName, nowUtc, l.Name + " сменил ник на " + displayName));
            }
            if (displayName != null) l.Name = displayName;

            // An "unknown" status keeps the name update but leaves sessions, times, Status and
            // Observed untouched. For the timeline it behaves like a failed poll.
            if (st == "unknown") return events;

            // The gap is measured from the last recorded observation, and the interval has a floor
            // of 1 second. Example: with a 60 s interval and the last observation at 12:00:00, a
            // poll at 12:03:01 is 181 s > 180 and counts as broken, but one at 12:03:00 does not.
            bool broken = l.LastObsUtc != DateTime.MinValue
                          && (nowUtc - l.LastObsUtc).TotalSeconds > 3 * Math.Max(1, IntervalSeconds);
            PlayerSession openSession = l.Open;
            if (openSession != null && broken)
            {
                // When the player was never seen in Rust, the last observation time is used
                // instead.
                Close(openSession, l.LastSeenRustUtc != DateTime.MinValue ? l.LastSeenRustUtc : l.LastObsUtc);
                openSession = null;
            }

            bool rust = st == "rust";
            string addr = rust ? o.ServerAddress : null;
            // This requires Observed, so after ResetObserved or on a first poll the stored status
            // never counts as a previous Rust state.
            bool wasRust = l.Observed && l.Status == "rust";
            // Both addresses must be known. A missing address on either side is not treated as a
            // server change.
            bool serverChanged = rust && wasRust && addr != null && l.Address != null && addr != l.Address;

            if (rust)
            {
                // With a different known address, the old session stops at now and a new one
                // starts at that same moment. If either address is unknown, the session continues.
                if (openSession != null && addr != null && openSession.ServerAddress != null && openSession.ServerAddress != addr)
                {
                    Close(openSession, nowUtc);
                    openSession = null;
                }
                if (openSession == null)
                {
                    // A StopUtc of MinValue marks the session open. The Open property finds it
                    // only while it is the last element of Sessions.
                    openSession = new PlayerSession { StartUtc = nowUtc, StopUtc = DateTime.MinValue, ServerAddress = addr, ServerName = o.ServerName, Source = "local" };
                    l.Sessions.Add(openSession);
                }
                else
                {
                    // An address learned later is filled in. The server name is updated only when
                    // the address is unknown or matches, so a name from another server is not
                    // attached.
                    if (openSession.ServerAddress == null && addr != null) openSession.ServerAddress = addr;
                    if (!string.IsNullOrEmpty(o.ServerName) && (addr == null || addr == openSession.ServerAddress)) openSession.ServerName = o.ServerName;
                }
                l.LastSeenRustUtc = nowUtc;
            }
            else if (openSession != null)
            {
                // Only a known non-Rust status reaches here, because "unknown" returned earlier,
                // so the session closes at this poll's time.
                Close(openSession, nowUtc);
            }

            // No events on the first observation after creation or reset, so startup never reports
            // a join for someone already playing.
            if (l.Observed)
            {
                string guess = o.Guess ? " (вероятно)" : string.Empty;
                string server = ServerLabel(o.ServerName, addr);
                TrackerEvent te = null;
                // The branches are exclusive and ordered, so at most one status event is added per
                // call, alongside a possible name event.
                if (rust && !wasRust)
                {
                    te = Ev("join", o, shownName, nowUtc, shownName + " зашёл в Rust" + (server != null ? " · " + server : string.Empty) + guess);
                }
                else if (serverChanged)
                {
                    te = Ev("server", o, shownName, nowUtc, shownName + " перешёл на сервер " + (server ?? addr) + guess);
                    te.PrevServerName = ServerLabel(l.ServerName, l.Address);
                }
                else if (!rust && wasRust)
                {
                    te = Ev("leave", o, shownName, nowUtc, shownName + " вышел из Rust");
                    te.PrevServerName = ServerLabel(l.ServerName, l.Address);
                }
                else if (!rust && l.Status != null)
                {
                    bool prevOff = l.Status == "offline";
                    bool curOff = st == "offline";
                    if (prevOff && !curOff)
                    {
                        te = Ev("online", o, shownName, nowUtc, shownName + " в сети Steam" + (st == "game" && !string.IsNullOrEmpty(o.GameName) ? " · " + o.GameName : string.Empty));
                    }
                    else if (!prevOff && curOff)
                    {
                        te = Ev("offline", o, shownName, nowUtc, shownName + " вышел из сети");
                    }
                }
                // Server fields are attached only when the current status is Rust. A leave event
                // carries only PrevServerName.
                if (te != null)
                {
                    if (rust)
                    {
                        te.ServerName = o.ServerName;
                        te.ServerAddress = addr;
                        te.Guess = o.Guess;
                    }
                    events.Add(te);
                }
            }

            // Example for the first observation: a Rust poll continuing an open session loaded
            // from file that started earlier sets SinceUtc to that start. Otherwise SinceUtc is
            // MinValue, meaning unknown.
            bool statusChanged = l.Status != st || serverChanged;

            // SinceUtc. После паузы отсчёт идёт сначала. Перескок Rust с сервера на сервер начинает
            // его заново, иначе "14 мин" тянут все предыдущие серверы. Любая смена статуса
            // начинает отсчёт с текущего наблюдения.
            if (!l.Observed) l.SinceUtc = rust && openSession != null && openSession.StartUtc < nowUtc ? openSession.StartUtc : DateTime.MinValue;
            else if (broken) l.SinceUtc = DateTime.MinValue;
            else if (statusChanged) l.SinceUtc = nowUtc;

            // The state is overwritten only after events are built, because the event branches
            // compare against the previous Status, Address and ServerName.
            l.Status = st;
            if (rust)
            {
                // A new address replaces the server name too, even with null, so the old server's
                // name is not carried over.
                if (addr != null && addr != l.Address) { l.Address = addr; l.ServerName = o.ServerName; }
                else if (!string.IsNullOrEmpty(o.ServerName)) l.ServerName = o.ServerName;
            }
            else
            {
                // Leaving Rust forgets the server, so a later join is not compared against it.
                l.Address = null;
                l.ServerName = null;
            }
            // The time is recorded only for polls that got past the unknown check, so the gap test
            // above measures from the last meaningful poll.
            l.LastObsUtc = nowUtc;
            l.Observed = true;
            Prune(l, nowUtc);
            return events;
        }

        private void Prune(PlayerLog l, DateTime nowUtc)
        {
            // Open sessions are never removed by age. The count cap removes from the front,
            // assuming the list is in start order; appending in Observe and sorting in Load keep
            // that order. Example: a cap of 500 with 503 sessions removes the first 3.
            DateTime keep = nowUtc.AddDays(-Math.Max(1, KeepDays));
            l.Sessions.RemoveAll(s => s.StopUtc != DateTime.MinValue && s.StopUtc < keep);
            int cap = Math.Max(1, MaxSessions);
            if (l.Sessions.Count > cap) l.Sessions.RemoveRange(0, l.Sessions.Count - cap);
        }

        /// <summary>
        /// Save prunes every log in place before writing, so it changes the in-memory history too.
        /// Players with no sessions and no Rust sighting are left out.
        /// </summary>
        public string Save(DateTime nowUtc)
        {
            Dictionary<string, object> players = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, PlayerLog> kv in logs)
            {
                PlayerLog l = kv.Value;
                Prune(l, nowUtc);
                if (l.Sessions.Count == 0 && l.LastSeenRustUtc == DateTime.MinValue) continue;
                List<object> sess = new List<object>();
                foreach (PlayerSession s in l.Sessions)
                {
                    Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
                    o["s"] = TrackerUtil.UtcToUnix(s.StartUtc);
                    // An open session is written with "e" set to null, which Load reads back as
                    // open. A missing address or name is omitted rather than written as null.
                    o["e"] = s.StopUtc == DateTime.MinValue ? null : (object)TrackerUtil.UtcToUnix(s.StopUtc);
                    if (s.ServerAddress != null) o["a"] = s.ServerAddress;
                    if (s.ServerName != null) o["n"] = s.ServerName;
                    sess.Add(o);
                }
                Dictionary<string, object> po = new Dictionary<string, object>(StringComparer.Ordinal);
                if (l.Name != null) po["name"] = l.Name;
                po["seen"] = TrackerUtil.UtcToUnix(l.LastSeenRustUtc);
                po["obs"] = TrackerUtil.UtcToUnix(l.LastObsUtc);
                po["sessions"] = sess;
                players[kv.Key] = po;
            }
            Dictionary<string, object> root = new Dictionary<string, object>(StringComparer.Ordinal);
            // The format marker is written, but Load shown here does not check it.
            root["v"] = 1;
            root["saved"] = TrackerUtil.UtcToUnix(nowUtc);
            root["players"] = players;
            return Json.Write(root);
        }

        // Каждое поле проверяется по месту. Чтение одного битого поля не должно обнулить всю базу
        // или остальные поля того же игрока.
        public void Load(string json, DateTime nowUtc)
        {
            // If the text does not give a "players" object, nothing changes.
            Dictionary<string, object> players = Json.GetObject(TrackerUtil.TryParseObject(json), "players");
            if (players == null) return;
            DateTime keep = nowUtc.AddDays(-Math.Max(1, KeepDays));
            foreach (KeyValuePair<string, object> kv in players)
            {
                Dictionary<string, object> po = kv.Value as Dictionary<string, object>;
                // Entries whose key fails the Steam ID check, or whose value is not an object, are
                // skipped.
                if (!SteamIds.IsId64(kv.Key) || po == null) continue;
                List<PlayerSession> loaded = new List<PlayerSession>();
                List<object> sess = TrackerUtil.JArr(po, "sessions");
                if (sess != null)
                {
                    foreach (object so in sess)
                    {
                        Dictionary<string, object> s = so as Dictionary<string, object>;
                        if (s == null) continue;
                        // A start that converts to MinValue, or lies more than a day after nowUtc,
                        // drops only this session.
                        DateTime st = TrackerUtil.UnixToUtc(TrackerUtil.JNum(s, "s", 0));
                        // Грубая отсечка от будущего: часы могли уйти вперёд, а сессия записалась.
                        if (st == DateTime.MinValue || st > nowUtc.AddDays(1)) continue;
                        object ev;
                        // A missing "e" key or a null value means open. A present value that
                        // converts to MinValue or lies before the start drops the record.
                        bool open = !s.TryGetValue("e", out ev) || ev == null;
                        DateTime en = open ? DateTime.MinValue : TrackerUtil.UnixToUtc(TrackerUtil.JNum(s, "e", 0));
                        if (!open)
                        {
                            if (en == DateTime.MinValue || en < st) continue;
                            // Closed sessions older than the KeepDays window are dropped here,
                            // before they reach the log.
                            if (en < keep) continue;
                        }
                        PlayerSession rec = new PlayerSession();
                        rec.StartUtc = st;
                        rec.StopUtc = en;
                        // The address is normalized and the name is limited to 200 characters
                        // before storing.
                        rec.ServerAddress = TrackerUtil.NormalizeAddress(TrackerUtil.JStr(s, "a"));
                        rec.ServerName = TrackerUtil.Cap(TrackerUtil.JStr(s, "n"), 200);
                        rec.Source = "local";
                        loaded.Add(rec);
                    }
                }
                // Sorting by start makes the last element the latest session. The open-session
                // handling below and the Open property rely on that.
                loaded.Sort(delegate(PlayerSession x, PlayerSession y) { return x.StartUtc.CompareTo(y.StartUtc); });
                DateTime seen = TrackerUtil.UnixToUtc(TrackerUtil.JNum(po, "seen", 0));
                DateTime obs = TrackerUtil.UnixToUtc(TrackerUtil.JNum(po, "obs", 0));
                // Незакрытые сессии, кроме последней, обрезаются до нуля: их конец неизвестен.
                for (int i = 0; i < loaded.Count - 1; i++)
                    if (loaded[i].StopUtc == DateTime.MinValue) loaded[i].StopUtc = loaded[i].StartUtc;
                // Only when the last session is open and there is no "obs" value is its end set
                // from "seen", clamped to its start by Close.
                if (loaded.Count > 0 && loaded[loaded.Count - 1].StopUtc == DateTime.MinValue && obs == DateTime.MinValue)
                {
                    // obs нет только у очень старой записи. Тогда конец последней сессии оценивается.
                    Close(loaded[loaded.Count - 1], seen);
                }

                // This may return a log that live polls have already filled, which is why the two
                // branches below merge differently.
                PlayerLog l = Log(kv.Key);
                // An empty log takes the whole loaded history, including a still-open last
                // session; the observed time is kept only when it is not in the future. A player
                // already polled live outside Rust gets that open session closed at "seen".
                if (l.Sessions.Count == 0)
                {
                    if (l.Observed && loaded.Count > 0 && loaded[loaded.Count - 1].StopUtc == DateTime.MinValue) Close(loaded[loaded.Count - 1], seen);
                    l.Sessions = loaded;
                    // A live observation time already set is kept.
                    if (obs != DateTime.MinValue && l.LastObsUtc == DateTime.MinValue && obs <= nowUtc) l.LastObsUtc = obs;
                }
                else
                {
                    // Профиль успели включить после запуска таймера. Подгружается только прошлое,
                    // открытую сессию из файла не берём, она знает про человека не больше живого опроса.
                    DateTime first = l.Sessions[0].StartUtc;
                    // Only closed sessions ending no later than the first live session's start are
                    // kept. Example: with the live start at 14:00, a file session 12:00–13:30 is
                    // kept but 13:00–14:30 is dropped, as is any open one.
                    List<PlayerSession> before = loaded.FindAll(s => s.StopUtc != DateTime.MinValue && s.StopUtc <= first);
                    l.Sessions.InsertRange(0, before);
                }
                // "seen" only moves forward and is accepted at most one day ahead of nowUtc.
                if (seen > l.LastSeenRustUtc && seen <= nowUtc.AddDays(1)) l.LastSeenRustUtc = seen;
                // A name from a live poll wins over the stored one.
                if (l.Name == null) l.Name = TrackerUtil.Cap(TrackerUtil.JStr(po, "name"), 200);
                // Prune runs again because the merged list may exceed MaxSessions.
                Prune(l, nowUtc);
            }
        }

        /// Доля каждого часа суток (в поясе tz), в котором человек бывал в игре, за последние 30 дней.
        /// Дни считаются с начала самой ранней учтённой сессии.
        /// null, если сессий меньше трёх или в сумме меньше двух часов; элементы в диапазоне 0..1.
        public static double[] HourShare(IList<PlayerSession> sessions, DateTime nowUtc, TimeZoneInfo tz, out double avgHoursPerDay)
        {
            // This stays -1 whenever null is returned.
            avgHoursPerDay = -1;
            if (sessions == null) return null;
            if (tz == null) tz = TimeZoneInfo.Local;
            // The window is a fixed 30 days and ignores KeepDays.
            DateTime floor = nowUtc.AddDays(-30);
            double[] minutes = new double[24];
            double total = 0;
            int counted = 0;
            DateTime earliest = DateTime.MaxValue;
            foreach (PlayerSession s in sessions)
            {
                if (s == null || s.StartUtc == DateTime.MinValue) continue;
                DateTime a = s.StartUtc;
                // An open session counts up to nowUtc. Every interval is then clipped to the
                // window and to nowUtc, and empty results are skipped.
                DateTime b = s.StopUtc == DateTime.MinValue ? nowUtc : s.StopUtc;
                if (b > nowUtc) b = nowUtc;
                if (a < floor) a = floor;
                if (b <= a) continue;
                counted++;
                if (a < earliest) earliest = a;
                // Разбивка по часам суток по местному времени: гранула к стыку часа.
                DateTime t = a;
                int guard = 0;
                // The guard caps a session at 768 slices, which is 32 days of whole hours.
                while (t < b && guard++ < 768)
                {
                    DateTime loc = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(t, DateTimeKind.Utc), tz);
                    // The slice runs to the next local hour boundary. Example: local 13:45:30
                    // gives a step of 14.5 minutes credited to hour 13.
                    double step = 60 - (loc.Minute + loc.Second / 60.0 + loc.Millisecond / 60000.0);
                    DateTime end = t.AddMinutes(step);
                    if (end > b) end = b;
                    double m = (end - t).TotalMinutes;
                    minutes[loc.Hour] += m;
                    total += m;
                    t = end;
                }
            }
            // Fewer than 3 sessions, or under 120 minutes in total inside the window, returns
            // null.
            if (counted < 3 || total < 120) return null;
            // Days count from the earliest clipped start, rounded up, with a small epsilon so an
            // exact whole number is not pushed up. Example: 2.5 days gives 3, and exactly 2 days
            // gives 2.
            double days = Math.Max(1, Math.Ceiling((nowUtc - earliest).TotalDays - 1e-9));
            double[] out24 = new double[24];
            // Example: 90 minutes in hour 20 over 3 days gives 90 / 180 = 0.5. Overlapping
            // sessions can push a value past 1, so it is capped.
            for (int h = 0; h < 24; h++) out24[h] = Math.Min(1, minutes[h] / (days * 60));
            // Example: 240 minutes over 4 days gives 1.0 hour per day.
            avgHoursPerDay = total / 60.0 / days;
            return out24;
        }

        /// <summary>
        /// Live state for one player. Status, Address and ServerName describe the last applied
        /// poll, and Sessions is kept in start order.
        /// </summary>
        private sealed class PlayerLog
        {
            /// <summary>
            /// This is set only by Observe and cleared by ResetObserved. It controls events, the
            /// Rust comparison and how Load merges history.
            /// </summary>
            public bool Observed;
            public string Status;
            public string Address;
            public string ServerName;
            public string Name;
            /// <summary>
            /// MinValue means the start of the current status segment is unknown.
            /// </summary>
            public DateTime SinceUtc;
            public List<PlayerSession> Sessions = new List<PlayerSession>();
            public DateTime LastObsUtc;
            public DateTime LastSeenRustUtc;

            /// <summary>
            /// Only the last session can be open. Earlier unclosed ones are closed by Load or by
            /// Observe before a new one is added.
            /// </summary>
            public PlayerSession Open
            {
                get
                {
                    int n = Sessions.Count;
                    return n > 0 && Sessions[n - 1].StopUtc == DateTime.MinValue ? Sessions[n - 1] : null;
                }
            }
        }
    }

    /// Сетевой результат одного опроса.
    internal sealed class TrkResponse
    {
        public int Status;            // 0, если до сервера не достучались
        public string NetError;       // человеко-читаемо
        public string Body = string.Empty;
        public int RetryAfter = -1;   // секунды из Retry-After, -1 если заголовка нет

        public TrkResponse()
        {
        }
    }

    /// Минимальный HTTP-клиент для GET-опросов API.
    ///
    /// API-ключ передаётся только в заголовке и не попадает в сообщения об ошибках.
    internal static class TrkHttp
    {
        /// <summary>
        /// TLS 1.2 is added to the existing protocol flags rather than replacing them. A failure is
        /// ignored, and the defaults stay.
        /// </summary>
        static TrkHttp()
        {
            try { ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12; }
            catch (Exception) { }
        }

        /// GET с заголовком Authorization: Bearer и любыми добавочными заголовками через created.
        public static TrkResponse Get(string url, string service, string bearer, int timeoutMs, Action<HttpWebRequest> created)
        {
            // Status stays 0 and NetError is set whenever no HTTP response was obtained.
            TrkResponse r = new TrkResponse();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = Http.UserAgent;
                req.Accept = "application/json, text/xml;q=0.9, */*;q=0.8";
                req.KeepAlive = true;
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // The key goes only into this header. The error texts below are built from the
                // service name and exception details, not from the request.
                if (!string.IsNullOrEmpty(bearer)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
                if (created != null) created(req);
                HttpWebResponse resp;
                // An HTTP error status arrives as a WebException with a response. That response is
                // read like a normal one, so Status holds codes such as 4xx or 5xx. Without a
                // response, the exception is rethrown to the outer handlers.
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException we)
                {
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                using (resp)
                {
                    r.Status = (int)resp.StatusCode;
                    r.RetryAfter = ParseRetryAfter(resp.Headers["Retry-After"]);
                    using (Stream s = resp.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        if (s != null)
                        {
                            byte[] buf = new byte[16384];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                ms.Write(buf, 0, n);
                                // The limit is checked after each write, so the body can reach 4
                                // MiB plus one 16 KiB buffer before reading stops.
                                if (ms.Length > 4 * 1024 * 1024) break;
                            }
                        }
                        r.Body = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            catch (WebException we)
            {
                // Describe turns the exception status into a short message that names the service.
                r.NetError = Describe(we, service);
            }
            catch (IOException)
            {
                r.NetError = "связь с " + service + " оборвалась";
            }
            catch (UriFormatException)
            {
                r.NetError = "неверный адрес " + service;
            }
            catch (NotSupportedException)
            {
                r.NetError = "неверный адрес " + service;
            }
            catch (Exception ex)
            {
                // The exception message passes through TrackerUtil.Scrub before it goes into the
                // text.
                r.NetError = "запрос к " + service + " не удался: " + TrackerUtil.Scrub(ex.Message);
            }
            return r;
        }

        public static string Describe(WebException we, string service)
        {
            // Statuses not listed here fall back to a generic "did not answer" message.
            switch (we.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return "нет интернета (не найден адрес " + service + ")";
                case WebExceptionStatus.ProxyNameResolutionFailure: return "не найден прокси-сервер";
                case WebExceptionStatus.ConnectFailure: return service + " недоступен";
                case WebExceptionStatus.Timeout: return service + " не ответил вовремя";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "не удалось установить защищённое соединение с " + service;
                case WebExceptionStatus.RequestCanceled: return "запрос отменён";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed: return "связь с " + service + " оборвалась";
                default: return service + " не ответил";
            }
        }

        /// Число секунд или HTTP-дата. Другие формы не принимаются.
        public static int ParseRetryAfter(string h)
        {
            // Examples: "120" gives 120, "-5" gives -1, and a date in the past gives 0.
            if (string.IsNullOrEmpty(h)) return -1;
            int secs;
            if (int.TryParse(h.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out secs))
                return secs < 0 ? -1 : secs;
            DateTime d;
            // Dates without a zone are read as UTC, and the result is measured against the current
            // UTC clock, truncated to whole seconds.
            if (DateTime.TryParse(h, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            {
                return Math.Max(0, (int)(d - DateTime.UtcNow).TotalSeconds);
            }
            return -1;
        }
    }
}
