/*
 * Turns Rust+ server-to-app protobuf frames into plain objects and builds outgoing protobuf bytes.
 * RpMessage.Decode wraps the frame in a ProtoReader and reads top-level tags. Each
 * length-delimited field becomes a sub-reader limited to that field's bytes, which a per-type
 * decoder walks with the same Next/switch/Skip loop, nesting as deep as the message does. Unknown
 * fields are skipped by wire type, so extra fields do not break decoding. Truncated or malformed
 * input surfaces as FormatException from ProtoReader, while ProtoWriter appends tags and values to
 * one growing stream in call order.
 */
using System;
using System.Collections.Generic;

namespace JalteTec.RustPlus
{
    #region Сообщения (приём)
    /// <summary>
    /// Server-to-App сообщения (rustplus.proto): ответ (поле 1) или broadcast (поле 2).
    /// </summary>
    public sealed class RpMessage
    {
        /// <summary>
        /// Filled from top-level field 1 and stays null when the frame holds only a broadcast;
        /// Broadcast is filled the same way from field 2, so callers tell the two kinds apart by
        /// which one is non-null.
        /// </summary>
        public RpResponse Response;
        public RpBroadcast Broadcast;

        /// <summary>
        /// A null or empty array yields an RpMessage with both members null, because ProtoReader
        /// treats null as an empty buffer and Next returns false at once. Any FormatException from
        /// a nested decoder propagates out of this call.
        /// </summary>
        public static RpMessage Decode(byte[] data)
        {
            RpMessage m = new RpMessage();
            ProtoReader r = new ProtoReader(data);
            int field, wire;
            while (r.Next(out field, out wire))
            {
                // If field 1 or 2 appears twice, the later occurrence replaces the earlier one. A
                // field 1 or 2 that is not length-delimited falls through to Skip rather than
                // being parsed as a message.
                if (field == 1 && wire == 2) m.Response = DecodeResponse(r.ReadMessage());
                else if (field == 2 && wire == 2) m.Broadcast = DecodeBroadcast(r.ReadMessage());
                else r.Skip(wire);
            }
            return m;
        }

        /// <summary>
        /// Walks the response body and fills one RpResponse member per known field number. Scalar
        /// fields that repeat keep the last value, and numbers not listed here are skipped by wire
        /// type.
        /// </summary>
        static RpResponse DecodeResponse(ProtoReader r)
        {
            RpResponse x = new RpResponse();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: x.Seq = r.ReadUInt32(); break;
                    // The body of field 4 is consumed and discarded; only its presence matters,
                    // recorded as Success = true.
                    case 4: r.ReadMessage(); x.Success = true; break;
                    case 5: x.Error = DecodeError(r.ReadMessage()); break;
                    case 6: x.Info = DecodeInfo(r.ReadMessage()); break;
                    case 7: x.Time = DecodeTime(r.ReadMessage()); break;
                    case 8: x.Map = DecodeMap(r.ReadMessage()); break;
                    case 9: x.TeamInfo = DecodeTeamInfo(r.ReadMessage()); break;
                    case 10: x.TeamChat = DecodeChat(r.ReadMessage(), false); break;
                    case 11: x.EntityInfo = DecodeEntityInfo(r.ReadMessage()); break;
                    // HasFlag lets callers tell "flag present and false" apart from "no flag
                    // field", since Flag alone defaults to false either way.
                    case 12: x.HasFlag = true; x.Flag = DecodeFlag(r.ReadMessage()); break;
                    case 13: x.Markers = DecodeMarkers(r.ReadMessage()); break;
                    // HasClanInfo is set as soon as the wrapper appears, even when it holds no
                    // inner field 1. In that case ClanInfo stays null while HasClanInfo is true,
                    // which reports a present but empty clan answer.
                    case 15:
                        {
                            ProtoReader c = r.ReadMessage();
                            x.HasClanInfo = true;
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                if (f2 == 1 && w2 == 2) x.ClanInfo = DecodeClan(c.ReadMessage());
                                else c.Skip(w2);
                            }
                            break;
                        }
                    // The clan flag changes how DecodeChatMessage reads fields 4 and 5; team chat
                    // above passes false.
                    case 16: x.ClanChat = DecodeChat(r.ReadMessage(), true); break;
                    case 20: x.CameraInfo = DecodeCameraInfo(r.ReadMessage()); break;
                    // Skipping by wire type keeps the reader aligned on the next tag, so fields
                    // this decoder does not know are passed over without error.
                    default: r.Skip(wire); break;
                }
            }
            return x;
        }

        /// <summary>
        /// Fills an RpBroadcast from the broadcast body. Several broadcast kinds can be filled from
        /// one frame if several field numbers appear, and unknown ones are skipped.
        /// </summary>
        static RpBroadcast DecodeBroadcast(ProtoReader r)
        {
            RpBroadcast b = new RpBroadcast();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 4:
                        {
                            ProtoReader c = r.ReadMessage();
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                // The player id is read as a varint without checking the wire
                                // type.
                                if (f2 == 1) b.TeamChangedPlayerId = c.ReadUInt64();
                                else if (f2 == 2 && w2 == 2) b.TeamChanged = DecodeTeamInfo(c.ReadMessage());
                                else c.Skip(w2);
                            }
                            // After a field 4 arrives, TeamChanged is never null, even when the
                            // inner team body was absent. A null TeamChanged therefore means no
                            // team-change broadcast was present.
                            if (b.TeamChanged == null) b.TeamChanged = new RpTeamInfo();
                            break;
                        }
                    case 5:
                        {
                            ProtoReader c = r.ReadMessage();
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                if (f2 == 1 && w2 == 2) b.TeamMessage = DecodeChatMessage(c.ReadMessage(), false);
                                else c.Skip(w2);
                            }
                            break;
                        }
                    case 6:
                        {
                            ProtoReader c = r.ReadMessage();
                            // HasEntityChanged is set before the body is read, so it is true even
                            // if the body has no fields. EntityId then keeps its default.
                            b.HasEntityChanged = true;
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                if (f2 == 1) b.EntityId = c.ReadUInt32();
                                else if (f2 == 2 && w2 == 2) b.EntityPayload = DecodePayload(c.ReadMessage());
                                else c.Skip(w2);
                            }
                            // As with TeamChanged, an entity-changed broadcast always leaves a
                            // non-null payload. A missing payload becomes an empty one with
                            // default values.
                            if (b.EntityPayload == null) b.EntityPayload = new RpEntityPayload();
                            break;
                        }
                    case 7:
                        {
                            ProtoReader c = r.ReadMessage();
                            // Unlike the entity case, ClanChanged is not replaced with an empty
                            // object. It can stay null while HasClanChanged is true.
                            b.HasClanChanged = true;
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                if (f2 == 1 && w2 == 2) b.ClanChanged = DecodeClan(c.ReadMessage());
                                else c.Skip(w2);
                            }
                            break;
                        }
                    case 8:
                        {
                            ProtoReader c = r.ReadMessage();
                            int f2, w2;
                            while (c.Next(out f2, out w2))
                            {
                                // The clan id is a signed 64-bit varint here, read by plain cast
                                // without zigzag.
                                if (f2 == 1) b.ClanMessageClanId = c.ReadInt64();
                                else if (f2 == 2 && w2 == 2) b.ClanMessage = DecodeChatMessage(c.ReadMessage(), true);
                                else c.Skip(w2);
                            }
                            break;
                        }
                    // Camera ray data arrives directly as field 10's message, with no wrapper like
                    // the other broadcast kinds.
                    case 10: b.CameraRays = DecodeRays(r.ReadMessage()); break;
                    default: r.Skip(wire); break;
                }
            }
            return b;
        }

        /// <summary>
        /// Returns an empty string rather than null when the error body lacks field 1, so a present
        /// error never yields a null Error.
        /// </summary>
        static string DecodeError(ProtoReader r)
        {
            string s = string.Empty;
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 2) s = r.ReadString();
                else r.Skip(wire);
            }
            return s;
        }

        /// <summary>
        /// Only a varint field 1 sets the value. An empty body or other fields leave it false.
        /// </summary>
        static bool DecodeFlag(ProtoReader r)
        {
            bool v = false;
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 0) v = r.ReadBool();
                else r.Skip(wire);
            }
            return v;
        }

        /// <summary>
        /// Each field is read by the typed reader matching its number without wire-type checks.
        /// Strings and numbers not present keep the RpInfo defaults.
        /// </summary>
        static RpInfo DecodeInfo(ProtoReader r)
        {
            RpInfo x = new RpInfo();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: x.Name = r.ReadString(); break;
                    case 2: x.HeaderImage = r.ReadString(); break;
                    case 3: x.Url = r.ReadString(); break;
                    case 4: x.Map = r.ReadString(); break;
                    case 5: x.MapSize = r.ReadUInt32(); break;
                    case 6: x.WipeTime = r.ReadUInt32(); break;
                    case 7: x.Players = r.ReadUInt32(); break;
                    case 8: x.MaxPlayers = r.ReadUInt32(); break;
                    case 9: x.QueuedPlayers = r.ReadUInt32(); break;
                    case 10: x.Seed = r.ReadUInt32(); break;
                    case 11: x.Salt = r.ReadUInt32(); break;
                    case 12: x.LogoImage = r.ReadString(); break;
                    case 13: x.Nexus = r.ReadString(); break;
                    case 14: x.NexusId = r.ReadInt32(); break;
                    case 15: x.NexusZone = r.ReadString(); break;
                    default: r.Skip(wire); break;
                }
            }
            return x;
        }

        /// <summary>
        /// Every time field is a 32-bit float, so any non-fixed32 field is skipped before the
        /// switch. Fixed32 fields numbered above 5 are still read, which consumes their 4 bytes and
        /// keeps the stream aligned, and then dropped.
        /// </summary>
        static RpTime DecodeTime(ProtoReader r)
        {
            RpTime t = new RpTime();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (wire != 5) { r.Skip(wire); continue; }
                float v = r.ReadFloat();
                switch (field)
                {
                    case 1: t.DayLengthMinutes = v; break;
                    case 2: t.TimeScale = v; break;
                    case 3: t.Sunrise = v; break;
                    case 4: t.Sunset = v; break;
                    case 5: t.Time = v; break;
                }
            }
            return t;
        }

        /// <summary>
        /// Map size, image bytes, margin and background are single values, while each field 5
        /// occurrence adds one monument in the order received.
        /// </summary>
        static RpMap DecodeMap(ProtoReader r)
        {
            RpMap m = new RpMap();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: m.Width = r.ReadUInt32(); break;
                    case 2: m.Height = r.ReadUInt32(); break;
                    // ReadBytes returns a fresh copy, so the image does not keep the whole frame
                    // buffer alive.
                    case 3: m.JpgImage = r.ReadBytes(); break;
                    case 4: m.OceanMargin = r.ReadInt32(); break;
                    // Coordinates are accepted only as fixed32 and the token only as
                    // length-delimited. A monument missing X or Y keeps 0 for it.
                    case 5:
                        {
                            ProtoReader mo = r.ReadMessage();
                            RpMonument x = new RpMonument();
                            int f2, w2;
                            while (mo.Next(out f2, out w2))
                            {
                                if (f2 == 1 && w2 == 2) x.Token = mo.ReadString();
                                else if (f2 == 2 && w2 == 5) x.X = mo.ReadFloat();
                                else if (f2 == 3 && w2 == 5) x.Y = mo.ReadFloat();
                                else mo.Skip(w2);
                            }
                            m.Monuments.Add(x);
                            break;
                        }
                    case 6: m.Background = r.ReadString(); break;
                    default: r.Skip(wire); break;
                }
            }
            return m;
        }

        /// <summary>
        /// The entity type integer is cast straight to RpEntityType, so numbers outside the enum's
        /// named values are kept as they are. Field 2 and any other number are skipped.
        /// </summary>
        static RpEntityInfo DecodeEntityInfo(ProtoReader r)
        {
            RpEntityInfo x = new RpEntityInfo();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 0) x.Type = (RpEntityType)r.ReadInt32();
                else if (field == 3 && wire == 2) x.Payload = DecodePayload(r.ReadMessage());
                else r.Skip(wire);
            }
            return x;
        }

        /// <summary>
        /// Fills an entity payload. Scalars keep the last value seen, and each field 2 adds one
        /// item.
        /// </summary>
        static RpEntityPayload DecodePayload(ProtoReader r)
        {
            RpEntityPayload p = new RpEntityPayload();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: p.Value = r.ReadBool(); break;
                    case 2:
                        {
                            ProtoReader it = r.ReadMessage();
                            RpItem x = new RpItem();
                            int f2, w2;
                            while (it.Next(out f2, out w2))
                            {
                                // Item fields are read by number alone without wire checks. An
                                // item with no fields is still appended, with defaults.
                                if (f2 == 1) x.ItemId = it.ReadInt32();
                                else if (f2 == 2) x.Quantity = it.ReadInt32();
                                else if (f2 == 3) x.IsBlueprint = it.ReadBool();
                                else it.Skip(w2);
                            }
                            p.Items.Add(x);
                            break;
                        }
                    case 3: p.Capacity = r.ReadInt32(); break;
                    case 4: p.HasProtection = r.ReadBool(); break;
                    case 5: p.ProtectionExpiry = r.ReadUInt32(); break;
                    default: r.Skip(wire); break;
                }
            }
            return p;
        }

        /// <summary>
        /// Each field 2 adds one member, while fields 3 and 4 add one note each to separate lists.
        /// That keeps ordinary map notes apart from leader map notes.
        /// </summary>
        static RpTeamInfo DecodeTeamInfo(ProtoReader r)
        {
            RpTeamInfo t = new RpTeamInfo();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: t.LeaderSteamId = r.ReadUInt64(); break;
                    case 2:
                        {
                            ProtoReader mm = r.ReadMessage();
                            RpTeamMember x = new RpTeamMember();
                            int f2, w2;
                            while (mm.Next(out f2, out w2))
                            {
                                switch (f2)
                                {
                                    case 1: x.SteamId = mm.ReadUInt64(); break;
                                    case 2: x.Name = mm.ReadString(); break;
                                    // Member coordinates are read only when encoded as fixed32.
                                    // Other encodings are skipped and leave 0.
                                    case 3: if (w2 == 5) x.X = mm.ReadFloat(); else mm.Skip(w2); break;
                                    case 4: if (w2 == 5) x.Y = mm.ReadFloat(); else mm.Skip(w2); break;
                                    case 5: x.IsOnline = mm.ReadBool(); break;
                                    case 6: x.SpawnTime = mm.ReadUInt32(); break;
                                    case 7: x.IsAlive = mm.ReadBool(); break;
                                    case 8: x.DeathTime = mm.ReadUInt32(); break;
                                    default: mm.Skip(w2); break;
                                }
                            }
                            t.Members.Add(x);
                            break;
                        }
                    case 3: t.MapNotes.Add(DecodeNote(r.ReadMessage())); break;
                    case 4: t.LeaderMapNotes.Add(DecodeNote(r.ReadMessage())); break;
                    default: r.Skip(wire); break;
                }
            }
            return t;
        }

        /// <summary>
        /// Only the note type and its fixed32 coordinates are kept. Field 1 and any other field are
        /// skipped.
        /// </summary>
        static RpNote DecodeNote(ProtoReader m)
        {
            RpNote note = new RpNote();
            int f, w;
            while (m.Next(out f, out w))
            {
                if (f == 2 && w == 0) note.Type = m.ReadInt32();
                else if (f == 3 && w == 5) note.X = m.ReadFloat();
                else if (f == 4 && w == 5) note.Y = m.ReadFloat();
                else m.Skip(w);
            }
            return note;
        }

        /// <summary>
        /// The two chat layouts share fields 1 to 3 but differ after that. For clan messages, field
        /// 4 is an int64 time. For team messages, field 4 is a colour string and field 5 a uint32
        /// time, so one Time member holds whichever applies.
        /// </summary>
        static RpChatMessage DecodeChatMessage(ProtoReader m, bool clan)
        {
            RpChatMessage x = new RpChatMessage();
            int f, w;
            while (m.Next(out f, out w))
            {
                switch (f)
                {
                    case 1: x.SteamId = m.ReadUInt64(); break;
                    case 2: x.Name = m.ReadString(); break;
                    case 3: x.Message = m.ReadString(); break;
                    // Example: a team message with field 4 as wire 2 stores Color, while the same
                    // field 4 in a clan message with wire 0 stores Time. A mismatched wire type is
                    // skipped in both cases.
                    case 4: if (clan) { if (w == 0) x.Time = m.ReadInt64(); else m.Skip(w); } else { if (w == 2) x.Color = m.ReadString(); else m.Skip(w); } break;
                    // In clan mode field 5 is always skipped, so a clan message's Time comes only
                    // from field 4.
                    case 5: if (!clan && w == 0) x.Time = m.ReadUInt32(); else m.Skip(w); break;
                    default: m.Skip(w); break;
                }
            }
            return x;
        }

        /// <summary>
        /// Collects every length-delimited field 1 as one chat message, in order. A body with none
        /// returns an empty list, not null.
        /// </summary>
        static List<RpChatMessage> DecodeChat(ProtoReader r, bool clan)
        {
            List<RpChatMessage> list = new List<RpChatMessage>();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field == 1 && wire == 2) list.Add(DecodeChatMessage(r.ReadMessage(), clan));
                else r.Skip(wire);
            }
            return list;
        }

        /// <summary>
        /// Builds a fixed-length float array where field n fills slot n-1. Example: with count 4
        /// and only fields 1, 2 and 4 present, the result is [f1, f2, 0, f4].
        /// </summary>
        static float[] DecodeVector(ProtoReader m, int count)
        {
            float[] v = new float[count];
            int f, w;
            while (m.Next(out f, out w))
            {
                // The range check keeps field numbers outside 1..count from indexing past the
                // array. Those fields, and non-fixed32 ones, are skipped.
                if (f >= 1 && f <= count && w == 5) v[f - 1] = m.ReadFloat();
                else m.Skip(w);
            }
            return v;
        }

        /// <summary>
        /// Each length-delimited field 1 in the body is one marker. It is decoded completely from
        /// its own sub-reader and then appended, so list order follows wire order.
        /// </summary>
        static List<RpMarker> DecodeMarkers(ProtoReader r)
        {
            List<RpMarker> list = new List<RpMarker>();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                if (field != 1 || wire != 2) { r.Skip(wire); continue; }
                ProtoReader m = r.ReadMessage();
                RpMarker mk = new RpMarker();
                int f, w;
                while (m.Next(out f, out w))
                {
                    switch (f)
                    {
                        case 1: mk.Id = m.ReadUInt32(); break;
                        // TypeRaw keeps the integer exactly as read, while Type is the same number
                        // cast to RpMarkerType, so both agree even for numbers the enum does not
                        // name.
                        case 2: mk.TypeRaw = m.ReadInt32(); mk.Type = (RpMarkerType)mk.TypeRaw; break;
                        case 3: if (w == 5) mk.X = m.ReadFloat(); else m.Skip(w); break;
                        case 4: if (w == 5) mk.Y = m.ReadFloat(); else m.Skip(w); break;
                        case 5: mk.SteamId = m.ReadUInt64(); break;
                        case 6: if (w == 5) mk.Rotation = m.ReadFloat(); else m.Skip(w); break;
                        case 7: if (w == 5) mk.Radius = m.ReadFloat(); else m.Skip(w); break;
                        // Marker colours are four-float vectors decoded by position. Absent
                        // components stay 0.
                        case 8: mk.Color1 = DecodeVector(m.ReadMessage(), 4); break;
                        case 9: mk.Color2 = DecodeVector(m.ReadMessage(), 4); break;
                        case 10: if (w == 5) mk.Alpha = m.ReadFloat(); else m.Skip(w); break;
                        case 11: mk.Name = m.ReadString(); break;
                        case 12: mk.OutOfStock = m.ReadBool(); break;
                        // Each field 13 is one sell order appended to the marker. Condition values
                        // are read only as fixed32, and the other order fields as varints.
                        case 13:
                            {
                                ProtoReader so = m.ReadMessage();
                                RpSellOrder o = new RpSellOrder();
                                int f2, w2;
                                while (so.Next(out f2, out w2))
                                {
                                    switch (f2)
                                    {
                                        case 1: o.ItemId = so.ReadInt32(); break;
                                        case 2: o.Quantity = so.ReadInt32(); break;
                                        case 3: o.CurrencyId = so.ReadInt32(); break;
                                        case 4: o.CostPerItem = so.ReadInt32(); break;
                                        case 5: o.AmountInStock = so.ReadInt32(); break;
                                        case 6: o.ItemIsBlueprint = so.ReadBool(); break;
                                        case 7: o.CurrencyIsBlueprint = so.ReadBool(); break;
                                        case 8: if (w2 == 5) o.ItemCondition = so.ReadFloat(); else so.Skip(w2); break;
                                        case 9: if (w2 == 5) o.ItemConditionMax = so.ReadFloat(); else so.Skip(w2); break;
                                        default: so.Skip(w2); break;
                                    }
                                }
                                mk.SellOrders.Add(o);
                                break;
                            }
                        default: m.Skip(w); break;
                    }
                }
                list.Add(mk);
            }
            return list;
        }

        /// <summary>
        /// Fills clan details. Scalars keep the last value, and each field 10 and 11 adds one role
        /// or member.
        /// </summary>
        static RpClanInfo DecodeClan(ProtoReader r)
        {
            RpClanInfo c = new RpClanInfo();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: c.ClanId = r.ReadInt64(); break;
                    case 2: c.Name = r.ReadString(); break;
                    case 3: c.Created = r.ReadInt64(); break;
                    case 4: c.Creator = r.ReadUInt64(); break;
                    case 5: c.Motd = r.ReadString(); break;
                    case 6: c.MotdTimestamp = r.ReadInt64(); break;
                    case 7: c.MotdAuthor = r.ReadUInt64(); break;
                    case 8: c.Logo = r.ReadBytes(); break;
                    // Colour uses zigzag decoding, unlike the other integers here. Example: a wire
                    // value of 3 decodes to -2 and 4 decodes to 2.
                    case 9: c.Color = r.ReadSInt32(); break;
                    case 10:
                        {
                            ProtoReader rr = r.ReadMessage();
                            RpClanRole x = new RpClanRole();
                            int f2, w2;
                            while (rr.Next(out f2, out w2))
                            {
                                // Role id and rank are read without wire checks, while the name is
                                // accepted only when length-delimited.
                                if (f2 == 1) x.RoleId = rr.ReadInt32();
                                else if (f2 == 2) x.Rank = rr.ReadInt32();
                                else if (f2 == 3 && w2 == 2) x.Name = rr.ReadString();
                                else rr.Skip(w2);
                            }
                            c.Roles.Add(x);
                            break;
                        }
                    case 11:
                        {
                            ProtoReader mm = r.ReadMessage();
                            RpClanMember x = new RpClanMember();
                            int f2, w2;
                            while (mm.Next(out f2, out w2))
                            {
                                switch (f2)
                                {
                                    case 1: x.SteamId = mm.ReadUInt64(); break;
                                    case 2: x.RoleId = mm.ReadInt32(); break;
                                    case 3: x.Joined = mm.ReadInt64(); break;
                                    case 4: x.LastSeen = mm.ReadInt64(); break;
                                    case 5: x.Notes = mm.ReadString(); break;
                                    case 6: x.Online = mm.ReadBool(); break;
                                    default: mm.Skip(w2); break;
                                }
                            }
                            c.Members.Add(x);
                            break;
                        }
                    case 13: c.MaxMemberCount = r.ReadInt32(); break;
                    default: r.Skip(wire); break;
                }
            }
            return c;
        }

        /// <summary>
        /// Near and far planes are read only as fixed32. Width, height and control flags are plain
        /// varints.
        /// </summary>
        static RpCameraInfo DecodeCameraInfo(ProtoReader r)
        {
            RpCameraInfo c = new RpCameraInfo();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: c.Width = r.ReadInt32(); break;
                    case 2: c.Height = r.ReadInt32(); break;
                    case 3: if (wire == 5) c.NearPlane = r.ReadFloat(); else r.Skip(wire); break;
                    case 4: if (wire == 5) c.FarPlane = r.ReadFloat(); else r.Skip(wire); break;
                    case 5: c.ControlFlags = r.ReadInt32(); break;
                    default: r.Skip(wire); break;
                }
            }
            return c;
        }

        /// <summary>
        /// Fills camera ray data. Each field 5 adds one entity, while the scalar fields keep their
        /// last value.
        /// </summary>
        static RpCameraRays DecodeRays(ProtoReader r)
        {
            RpCameraRays c = new RpCameraRays();
            int field, wire;
            while (r.Next(out field, out wire))
            {
                switch (field)
                {
                    case 1: if (wire == 5) c.VerticalFov = r.ReadFloat(); else r.Skip(wire); break;
                    case 2: c.SampleOffset = r.ReadInt32(); break;
                    // RayData is copied out unparsed; its layout is left to whoever consumes
                    // RpCameraRays.
                    case 3: c.RayData = r.ReadBytes(); break;
                    case 4: if (wire == 5) c.Distance = r.ReadFloat(); else r.Skip(wire); break;
                    case 5:
                        {
                            ProtoReader mm = r.ReadMessage();
                            RpCameraEntity x = new RpCameraEntity();
                            int f2, w2;
                            while (mm.Next(out f2, out w2))
                            {
                                switch (f2)
                                {
                                    case 1: x.EntityId = mm.ReadUInt32(); break;
                                    case 2: x.Type = mm.ReadInt32(); break;
                                    // Position, rotation and size are each three-float vectors,
                                    // decoded by position so a missing axis reads as 0.
                                    case 3: x.Position = DecodeVector(mm.ReadMessage(), 3); break;
                                    case 4: x.Rotation = DecodeVector(mm.ReadMessage(), 3); break;
                                    case 5: x.Size = DecodeVector(mm.ReadMessage(), 3); break;
                                    case 6: x.Name = mm.ReadString(); break;
                                    default: mm.Skip(w2); break;
                                }
                            }
                            c.Entities.Add(x);
                            break;
                        }
                    default: r.Skip(wire); break;
                }
            }
            return c;
        }
    }
    #endregion

    #region Protobuf (запись)
    /// <summary>Простой protobuf-райтер для исходящих AppRequest — зеркало чтения.</summary>
    public sealed class ProtoWriter
    {
        /// <summary>
        /// Every write goes into this one stream in call order, and nothing resets it. Each ToArray
        /// call returns a copy of everything written so far.
        /// </summary>
        readonly System.IO.MemoryStream ms = new System.IO.MemoryStream();

        /// <summary>
        /// Packs the field number and wire type into one varint. Example: field 1 with wire 2 gives
        /// (1 &lt;&lt; 3) | 2 = 10, written as the single byte 0x0A.
        /// </summary>
        public void Tag(int field, int wire) { Varint((uint)((field << 3) | wire)); }

        /// <summary>
        /// Emits 7 bits per byte, low group first, with the high bit marking that more bytes
        /// follow. Example: 300 becomes 0xAC 0x02, because 300 &amp; 0x7F = 44 (0x2C | 0x80 = 0xAC)
        /// and 300 &gt;&gt; 7 = 2.
        /// </summary>
        public void Varint(ulong v)
        {
            while (v >= 0x80) { ms.WriteByte((byte)((v & 0x7F) | 0x80)); v >>= 7; }
            ms.WriteByte((byte)v);
        }
        public void UInt32(int field, uint v) { Tag(field, 0); Varint(v); }
        public void UInt64(int field, ulong v) { Tag(field, 0); Varint(v); }
        /// <summary>
        /// A negative int is sign-extended to 64 bits before encoding, so -1 takes ten bytes.
        /// ProtoReader.ReadInt32 turns that back into -1 by truncating the cast.
        /// </summary>
        public void Int32(int field, int v) { Tag(field, 0); Varint((ulong)v); }
        public void Int64(int field, long v) { Tag(field, 0); Varint((ulong)v); }
        public void Bool(int field, bool v) { Tag(field, 0); Varint(v ? 1UL : 0UL); }
        /// <summary>
        /// Writes the IEEE float in little-endian order, reversing the bytes on big-endian hosts to
        /// match ProtoReader.ReadFloat.
        /// </summary>
        public void Float(int field, float v)
        {
            Tag(field, 5);
            byte[] b = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            ms.Write(b, 0, 4);
        }
        /// <summary>
        /// Writes the value low byte first, the little-endian layout that ProtoReader.ReadFixed64
        /// rebuilds.
        /// </summary>
        public void Fixed64(int field, ulong v)
        {
            Tag(field, 1);
            for (int i = 0; i < 8; i++) { ms.WriteByte((byte)(v & 0xFF)); v >>= 8; }
        }
        /// <summary>
        /// A null array is written as a zero-length field, so the tag is still emitted.
        /// </summary>
        public void Bytes(int field, byte[] b)
        {
            if (b == null) b = new byte[0];
            Tag(field, 2);
            Varint((ulong)b.Length);
            ms.Write(b, 0, b.Length);
        }
        /// <summary>
        /// A null string is encoded as an empty UTF-8 payload rather than omitted.
        /// </summary>
        public void String(int field, string s) { Bytes(field, System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty)); }
        /// <summary>
        /// The sub-writer is serialized at this moment. Writes made to it afterwards do not reach
        /// this message, so nested messages must be complete before embedding.
        /// </summary>
        public void Message(int field, ProtoWriter sub) { Bytes(field, sub == null ? new byte[0] : sub.ToArray()); }
        /// <summary>
        /// Produces the same bytes as Message(field, null): the tag followed by a zero length.
        /// </summary>
        public void Empty(int field) { Tag(field, 2); Varint(0); }

        public byte[] ToArray() { return ms.ToArray(); }

        /// <summary>
        /// Returns only the varint bytes, without any tag, using a throwaway writer.
        /// </summary>
        public static byte[] VarintBytes(ulong v)
        {
            ProtoWriter w = new ProtoWriter();
            w.Varint(v);
            return w.ToArray();
        }
    }
    #endregion

    #region Протобуф
    /// <summary>Минимальный protobuf-ридер под rustplus.proto (только приём).</summary>
    public sealed class ProtoReader
    {
        /// <summary>
        /// Sub-readers made by ReadMessage share this array and differ only in their pos/end
        /// window, so the array must not be changed while readers are in use.
        /// </summary>
        readonly byte[] buf;
        int pos;
        readonly int end;

        /// <summary>
        /// A null array becomes an empty buffer with length 0, so the reader starts at end.
        /// </summary>
        public ProtoReader(byte[] b) : this(b, 0, b == null ? 0 : b.Length) { }
        public ProtoReader(byte[] b, int offset, int length)
        {
            buf = b ?? new byte[0];
            // The sum is taken in long so that a large offset plus length cannot overflow int and
            // slip past the bound check.
            if (offset < 0 || length < 0 || (long)offset + length > buf.Length)
                throw new FormatException("protobuf: выход за границы буфера");
            pos = offset;
            end = offset + length;
        }

        public int Position { get { return pos; } }
        /// <summary>
        /// True once pos reaches end; Next uses the same condition to stop.
        /// </summary>
        public bool AtEnd { get { return pos >= end; } }

        /// <summary>Следующий тег: field — номер поля, wire — тип (0 varint, 1 fixed64, 2 length, 5 fixed32).</summary>
        public bool Next(out int field, out int wire)
        {
            // Returning false at end is the normal exit for every decode loop in this file, with
            // field and wire set to 0.
            if (pos >= end) { field = wire = 0; return false; }
            ulong tag = ReadVarint();
            // Example: tag byte 0x0A gives field 10 >> 3 = 1 and wire 10 & 7 = 2. A tag whose
            // field number is 0 is rejected below.
            field = (int)(tag >> 3);
            wire = (int)(tag & 7);
            if (field <= 0) throw new FormatException("protobuf: неверный номер поля");
            return true;
        }

        /// <summary>
        /// Accumulates 7-bit groups low first until a byte without the high bit. Running out of
        /// bytes mid-varint throws instead of returning a partial value.
        /// </summary>
        public ulong ReadVarint()
        {
            ulong r = 0;
            int shift = 0;
            while (true)
            {
                if (pos >= end) throw new FormatException("protobuf: обрезанный varint");
                byte b = buf[pos++];
                r |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
                // Shift passes 63 only when a tenth byte still has its continuation bit set, so at
                // most ten bytes are accepted.
                if (shift > 63) throw new FormatException("protobuf: слишком длинный varint");
            }
            return r;
        }

        public uint ReadUInt32() { return (uint)ReadVarint(); }
        /// <summary>
        /// The 64-bit value is truncated to 32 bits, which restores negative numbers written as
        /// sign-extended ten-byte varints.
        /// </summary>
        public int ReadInt32() { return (int)ReadVarint(); }        // proto3: без zigzag
        public long ReadInt64() { return (long)ReadVarint(); }
        public ulong ReadUInt64() { return ReadVarint(); }
        public bool ReadBool() { return ReadVarint() != 0; }

        /// <summary>
        /// Undoes zigzag encoding: the low bit carries the sign and the rest the magnitude.
        /// Example: v = 3 gives (3 &gt;&gt; 1) ^ -(1) = 1 ^ -1 = -2.
        /// </summary>
        public int ReadSInt32()
        {
            uint v = (uint)ReadVarint();
            return (int)(v >> 1) ^ -((int)v & 1);
        }

        /// <summary>
        /// Throws unless n more bytes fit before end. Every fixed-size read and skip checks through
        /// here before moving pos.
        /// </summary>
        void Need(int n)
        {
            if (n < 0 || pos + n > end) throw new FormatException("protobuf: обрезанное поле");
        }

        /// <summary>
        /// Copies the four bytes out and flips them on big-endian hosts, so the little-endian wire
        /// float decodes the same on any host.
        /// </summary>
        public float ReadFloat()
        {
            Need(4);
            byte[] b = new byte[4];
            Buffer.BlockCopy(buf, pos, b, 0, 4);
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            pos += 4;
            return BitConverter.ToSingle(b, 0);
        }

        public uint ReadFixed32()
        {
            Need(4);
            // Assembles the value with the first byte least significant, which is little-endian.
            uint v = (uint)(buf[pos] | buf[pos + 1] << 8 | buf[pos + 2] << 16 | buf[pos + 3] << 24);
            pos += 4;
            return v;
        }

        public ulong ReadFixed64()
        {
            Need(8);
            ulong v = 0;
            // Walks from the last byte back to the first, shifting left each time, so the byte at
            // pos ends as the least significant.
            for (int i = 7; i >= 0; i--) v = (v << 8) | buf[pos + i];
            pos += 8;
            return v;
        }

        /// <summary>
        /// The length prefix is checked against int range and the remaining window before copying.
        /// The returned array is independent of the buffer.
        /// </summary>
        public byte[] ReadBytes()
        {
            ulong len = ReadVarint();
            if (len > int.MaxValue) throw new FormatException("protobuf: слишком длинное поле");
            int n = (int)len;
            Need(n);
            byte[] b = new byte[n];
            Buffer.BlockCopy(buf, pos, b, 0, n);
            pos += n;
            return b;
        }

        public string ReadString()
        {
            return System.Text.Encoding.UTF8.GetString(ReadBytes());
        }

        /// <summary>
        /// Unlike ReadBytes, this copies nothing: it returns a reader over the same buffer limited
        /// to the next n bytes, then moves this reader past them.
        /// </summary>
        public ProtoReader ReadMessage()
        {
            ulong len = ReadVarint();
            if (len > int.MaxValue) throw new FormatException("protobuf: слишком длинное сообщение");
            int n = (int)len;
            Need(n);
            ProtoReader sub = new ProtoReader(buf, pos, n);
            pos += n;
            return sub;
        }

        /// <summary>
        /// Advances past one value of the given wire type without decoding it. Varints are read and
        /// dropped, fixed64 and fixed32 move 8 or 4 bytes, and length-delimited fields move by
        /// their prefix.
        /// </summary>
        public void Skip(int wire)
        {
            switch (wire)
            {
                case 0: ReadVarint(); break;
                case 1: Need(8); pos += 8; break;
                case 2:
                    {
                        ulong len = ReadVarint();
                        if (len > int.MaxValue) throw new FormatException("protobuf: слишком длинное поле");
                        Need((int)len); pos += (int)len;
                        break;
                    }
                case 5: Need(4); pos += 4; break;
                // Wire types 3 and 4 (groups), 6 and 7 are not handled, so meeting any of them
                // aborts decoding with a FormatException.
                default: throw new FormatException("protobuf: неподдерживаемый тип поля " + wire);
            }
        }
    }
    #endregion
}
