/*
 * Checks the Rust+ protocol layer by round trips. Requests built with RpRequest are encoded, then
 * read back field by field with ProtoReader. Messages assembled by hand with ProtoWriter are
 * passed to RpMessage.Decode, and the decoded objects are compared with what was written. Fields
 * drives the request tests: it splits the top level into varint header values and nested message
 * readers. Wrap and Wrap4 nest one writer inside an outer field. The last test runs TrackerCore
 * through Observe, Save and Load to check that play sessions survive serialization.
 */
using System;
using System.Collections.Generic;
using JalteTec.RustPlus;
using Xunit;

namespace JalteTec.Tests
{
    /// <summary>Rust+ requests and messages on the wire, and the tracker's history file.</summary>
    public class ProtocolTests
    {
        // Reads an AppRequest back: field -> (wire, reader of its value).
        static Dictionary<int, ProtoReader> Fields(byte[] data, Dictionary<int, ulong> varints)
        {
            // Varint fields go into the caller's dictionary and length-delimited fields into the
            // returned map. A repeated field number keeps only its last occurrence, so callers
            // must expect each field once.
            var msgs = new Dictionary<int, ProtoReader>();
            var r = new ProtoReader(data);
            int f, w;
            // Next returns false at the end of the data. Any wire type other than 0 and 2 goes to
            // Skip, which moves the reader past its bytes to the next tag.
            while (r.Next(out f, out w))
            {
                if (w == 0) varints[f] = r.ReadVarint();
                else if (w == 2) msgs[f] = r.ReadMessage();
                else r.Skip(w);
            }
            return msgs;
        }

        [Fact]
        public void EncodeWritesHeaderAndOneBodyPerKind()
        {
            // Each enum value is encoded as a request with no payload. The body's field number
            // must equal the enum value, so the enum's numbers serve as the body field numbers.
            foreach (RpRequestKind kind in Enum.GetValues(typeof(RpRequestKind)))
            {
                var v = new Dictionary<int, ulong>();
                var m = Fields(new RpRequest(kind).Encode(7, 76561198000000001UL, -5), v);
                Assert.Equal(7UL, v[1]);
                Assert.Equal(76561198000000001UL, v[2]);
                // -5 arrives as a varint in a ulong. Casting back to int keeps the low 32 bits,
                // which gives -5 again.
                Assert.Equal(-5, (int)v[3]);
                Assert.False(v.ContainsKey(4)); // no entity given
                // Exactly one message field must appear. A second body would add a key and fail
                // the comparison.
                Assert.Equal(new[] { (int)kind }, new List<int>(m.Keys).ToArray());
            }
        }

        [Fact]
        public void EncodeCarriesEachRequestsPayload()
        {
            var v = new Dictionary<int, ulong>();
            // SetEntityValue's body sits in field 15. The entity id travels in header field 4, not
            // inside the body.
            var body = Fields(RpRequest.Entity(RpRequestKind.SetEntityValue, 1234, true).Encode(1, 2, 3), v)[15];
            Assert.Equal(1234UL, v[4]);
            int f, w;
            Assert.True(body.Next(out f, out w)); Assert.Equal(1, f); Assert.True(body.ReadBool());

            // The header dictionary is reused, so it is cleared first. Otherwise the previous
            // entity id would stay under key 4 and the ContainsKey check would fail.
            v.Clear();
            // Non-ASCII text checks that the length-delimited string encoding gives back the same
            // characters.
            body = Fields(RpRequest.Message(RpRequestKind.SendTeamMessage, "привет").Encode(1, 2, 3), v)[13];
            Assert.False(v.ContainsKey(4));
            Assert.True(body.Next(out f, out w)); Assert.Equal("привет", body.ReadString());

            // v is not cleared from here on, because these checks read only the body and leftover
            // header values do not matter.
            body = Fields(RpRequest.Promote(76561198000000002UL).Encode(1, 2, 3), v)[20];
            Assert.True(body.Next(out f, out w)); Assert.Equal(76561198000000002UL, body.ReadUInt64());

            body = Fields(RpRequest.Camera("DOME1").Encode(1, 2, 3), v)[30];
            Assert.True(body.Next(out f, out w)); Assert.Equal(1, f); Assert.Equal("DOME1", body.ReadString());

            // Buttons are written as one int32 in field 1, and 1026 is the expected value of
            // Forward | FirePrimary. Mouse movement is a nested message in field 2 holding the two
            // floats in order.
            body = Fields(RpRequest.CameraInput(CameraButtons.Forward | CameraButtons.FirePrimary, 1.5f, -2f).Encode(1, 2, 3), v)[32];
            Assert.True(body.Next(out f, out w)); Assert.Equal(1, f); Assert.Equal(1026, body.ReadInt32());
            Assert.True(body.Next(out f, out w)); Assert.Equal(2, f);
            ProtoReader mouse = body.ReadMessage();
            Assert.True(mouse.Next(out f, out w)); Assert.Equal(1.5f, mouse.ReadFloat());
            Assert.True(mouse.Next(out f, out w)); Assert.Equal(-2f, mouse.ReadFloat());
        }

        /// <summary>
        /// Returns the bytes of an outer message whose only field holds inner. Field 1 makes the
        /// decoded message a Response and field 2 a Broadcast.
        /// </summary>
        static byte[] Wrap(int field, ProtoWriter inner)
        {
            var w = new ProtoWriter();
            w.Message(field, inner);
            return w.ToArray();
        }

        [Fact]
        public void DecodeResponseKeepsSeqSuccessErrorAndTeamMembers()
        {
            var member = new ProtoWriter();
            member.UInt64(1, 76561198000000001UL); member.String(2, "Alice"); member.Float(3, 10.5f); member.Float(4, 20f); member.Bool(5, true);
            var team = new ProtoWriter();
            // The second member is an empty message but still counts, so the member list has two
            // entries.
            team.UInt64(1, 76561198000000001UL); team.Message(2, member); team.Message(2, new ProtoWriter());
            var resp = new ProtoWriter();
            // Field 4, written as an empty message, is what the test expects to make Success true,
            // and field 9 carries the team info. Broadcast stays null because the outer message
            // has only field 1.
            resp.UInt32(1, 42); resp.Empty(4); resp.Message(9, team);
            RpMessage m = RpMessage.Decode(Wrap(1, resp));
            Assert.Null(m.Broadcast);
            Assert.Equal(42u, m.Response.Seq);
            Assert.True(m.Response.Success);
            Assert.Equal(2, m.Response.TeamInfo.Members.Count);
            Assert.Equal("Alice", m.Response.TeamInfo.Members[0].Name);
            Assert.Equal(10.5f, m.Response.TeamInfo.Members[0].X);
            Assert.True(m.Response.TeamInfo.Members[0].IsOnline);

            var err = new ProtoWriter(); err.String(1, "not_found");
            // Here an error message in field 5 takes the place of the empty field 4. Success reads
            // false, and Error holds the text from field 1.
            resp = new ProtoWriter(); resp.UInt32(1, 43); resp.Message(5, err);
            m = RpMessage.Decode(Wrap(1, resp));
            Assert.False(m.Response.Success);
            Assert.Equal("not_found", m.Response.Error);
        }

        [Fact]
        public void DecodeMarkersWithSellOrders()
        {
            var order = new ProtoWriter();
            // Negative item ids check that int32 values come back signed rather than as large
            // unsigned numbers.
            order.Int32(1, -932201673); order.Int32(2, 5); order.Int32(3, -151838493); order.Int32(4, 100); order.Int32(5, 3);
            var marker = new ProtoWriter();
            // A field 2 value of 3 is what must decode as RpMarkerType.VendingMachine, and field
            // 11 is the name.
            marker.UInt32(1, 9); marker.Int32(2, 3); marker.Float(3, 100f); marker.Float(4, 200f); marker.String(11, "Shop");
            // The same order is added twice to check that a repeated field 13 builds a list
            // instead of overwriting.
            marker.Message(13, order); marker.Message(13, order);
            var markers = new ProtoWriter(); markers.Message(1, marker);
            var resp = new ProtoWriter(); resp.UInt32(1, 1); resp.Message(13, markers);
            RpMarker mk = RpMessage.Decode(Wrap(1, resp)).Response.Markers[0];
            Assert.Equal(RpMarkerType.VendingMachine, mk.Type);
            Assert.Equal("Shop", mk.Name);
            Assert.Equal(2, mk.SellOrders.Count);
            Assert.Equal(-932201673, mk.SellOrders[0].ItemId);
            Assert.Equal(100, mk.SellOrders[1].CostPerItem);
        }

        [Fact]
        public void DecodeEachBroadcastKind()
        {
            // Each block builds one broadcast body, puts it under its kind's field number with
            // Wrap4, then under top-level field 2 with Wrap.
            var team = new ProtoWriter(); team.UInt64(1, 5);
            var changed = new ProtoWriter(); changed.UInt64(1, 76561198000000001UL); changed.Message(2, team);
            RpBroadcast b = RpMessage.Decode(Wrap(2, Wrap4(4, changed))).Broadcast;
            Assert.Equal(76561198000000001UL, b.TeamChangedPlayerId);
            Assert.Equal(5UL, b.TeamChanged.LeaderSteamId);

            // The time is written as a uint32 and read back through the long Time property.
            var chat = new ProtoWriter(); chat.UInt64(1, 1); chat.String(2, "Bob"); chat.String(3, "hi"); chat.String(4, "#fff"); chat.UInt32(5, 1700000000);
            var tm = new ProtoWriter(); tm.Message(1, chat);
            b = RpMessage.Decode(Wrap(2, Wrap4(5, tm))).Broadcast;
            Assert.Equal("hi", b.TeamMessage.Message);
            Assert.Equal(1700000000L, b.TeamMessage.Time);

            var payload = new ProtoWriter(); payload.Bool(1, true);
            var ent = new ProtoWriter(); ent.UInt32(1, 777); ent.Message(2, payload);
            b = RpMessage.Decode(Wrap(2, Wrap4(6, ent))).Broadcast;
            Assert.True(b.HasEntityChanged);
            Assert.Equal(777u, b.EntityId);
            Assert.True(b.EntityPayload.Value);

            var clan = new ProtoWriter(); clan.Int64(1, 99); clan.String(2, "Clan");
            var cc = new ProtoWriter(); cc.Message(1, clan);
            b = RpMessage.Decode(Wrap(2, Wrap4(7, cc))).Broadcast;
            Assert.True(b.HasClanChanged);
            Assert.Equal("Clan", b.ClanChanged.Name);

            // Clan message time is written as an int64 here, unlike the uint32 time in team chat.
            var cmsg = new ProtoWriter(); cmsg.String(3, "clan hi"); cmsg.Int64(4, 1700000001);
            var cm = new ProtoWriter(); cm.Int64(1, 99); cm.Message(2, cmsg);
            b = RpMessage.Decode(Wrap(2, Wrap4(8, cm))).Broadcast;
            Assert.Equal(99L, b.ClanMessageClanId);
            Assert.Equal(1700000001L, b.ClanMessage.Time);

            // The position omits field 2, and the decoded array still has three entries, with 0
            // for the missing coordinate.
            var pos = new ProtoWriter(); pos.Float(1, 1f); pos.Float(3, 3f);
            var centity = new ProtoWriter(); centity.UInt32(1, 5); centity.Int32(2, 2); centity.Message(3, pos); centity.String(6, "Bob");
            // RayData must come back equal byte for byte, and the single entity in field 5 becomes
            // Entities[0].
            var rays = new ProtoWriter(); rays.Float(1, 65f); rays.Int32(2, 12); rays.Bytes(3, new byte[] { 1, 2, 3 }); rays.Float(4, 100f); rays.Message(5, centity);
            b = RpMessage.Decode(Wrap(2, Wrap4(10, rays))).Broadcast;
            Assert.Equal(65f, b.CameraRays.VerticalFov);
            Assert.Equal(12, b.CameraRays.SampleOffset);
            Assert.Equal(new byte[] { 1, 2, 3 }, b.CameraRays.RayData);
            Assert.Equal(new[] { 1f, 0f, 3f }, b.CameraRays.Entities[0].Position);
            Assert.Equal("Bob", b.CameraRays.Entities[0].Name);
        }

        /// <summary>
        /// Like Wrap, but returns the writer itself so the result can be nested once more inside
        /// Wrap.
        /// </summary>
        static ProtoWriter Wrap4(int field, ProtoWriter inner)
        {
            var w = new ProtoWriter();
            w.Message(field, inner);
            return w;
        }

        [Fact]
        public void TrackerHistorySurvivesSaveAndLoad()
        {
            const string id = "76561198000000001";
            DateTime t0 = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
            var core = new TrackerCore();
            // Builds one observation per poll. With rust true and an address, the player is in
            // game on that server; with rust false and a null address, they have left.
            Func<bool, string, PlayerObservation> obs = (rust, addr) => new PlayerObservation
            {
                SteamId = id, Ok = true, Name = "Игрок \"1\"", InRust = rust, InGame = rust, PersonaState = 1,
                ServerAddress = addr, ServerName = addr == null ? null : "Server " + addr, Status = rust ? "rust" : "online"
            };
            // The three observations are: in game on one server, out of game 60 seconds later,
            // then in game on another server. The expected result is one closed session and one
            // still open.
            core.Observe(obs(true, "10.0.0.1:28015"), t0);
            core.Observe(obs(false, null), t0.AddSeconds(60));
            core.Observe(obs(true, "10.0.0.2:28015"), t0.AddSeconds(120));
            // Save gets the current time and Load a time 30 seconds later, so the open session is
            // saved while it is still running.
            string json = core.Save(t0.AddSeconds(150));

            var loaded = new TrackerCore();
            loaded.Load(json, t0.AddSeconds(180));
            // Asks for up to 10 sessions for this player. The order is not relied on, so sessions
            // are found by start time.
            List<PlayerSession> s = loaded.Sessions(id, 10);
            Assert.Equal(2, s.Count);
            var byStart = s.Find(x => x.StartUtc == t0);
            // The first session ends at the time of the observation that saw the player out of
            // game.
            Assert.Equal(t0.AddSeconds(60), byStart.StopUtc);
            Assert.Equal("10.0.0.1:28015", byStart.ServerAddress);
            Assert.Equal("Server 10.0.0.1:28015", byStart.ServerName);
            Assert.Contains(s, x => x.StartUtc == t0.AddSeconds(120) && x.ServerAddress == "10.0.0.2:28015");
        }
    }
}
