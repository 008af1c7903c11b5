using System;
using System.Collections.Generic;

namespace JalteTec.RustPlus
{
    #region Сообщения сервера (поля, которые заполняет RpMessage)
    /// <summary>
    /// Lists and nested objects here have no initializer, so any part that was not set stays null;
    /// value fields default to zero or false.
    /// </summary>
    public sealed class RpResponse
    {
        public uint Seq;
        public bool Success;
        public string Error;
        public RpInfo Info;
        public RpTime Time;
        public RpMap Map;
        public RpTeamInfo TeamInfo;
        public List<RpChatMessage> TeamChat;
        public RpEntityInfo EntityInfo;
        public bool HasFlag;
        public bool Flag;
        public List<RpMarker> Markers;
        public bool HasClanInfo;
        public RpClanInfo ClanInfo;
        public List<RpChatMessage> ClanChat;
        public RpCameraInfo CameraInfo;
    }

    /// <summary>
    /// As in RpResponse, nested objects and lists start null, and a part that was not set keeps
    /// that default.
    /// </summary>
    public sealed class RpBroadcast
    {
        public ulong TeamChangedPlayerId;
        public RpTeamInfo TeamChanged;
        public RpChatMessage TeamMessage;
        public bool HasEntityChanged;
        public uint EntityId;
        public RpEntityPayload EntityPayload;
        public bool HasClanChanged;
        public RpClanInfo ClanChanged;
        public long ClanMessageClanId;
        public RpChatMessage ClanMessage;
        public RpCameraRays CameraRays;
    }

    public sealed class RpInfo
    {
        /// <summary>
        /// String fields start empty rather than null, so a reply that omits them still yields
        /// usable text.
        /// </summary>
        public string Name = string.Empty, HeaderImage = string.Empty, Url = string.Empty, Map = string.Empty;
        public uint MapSize, WipeTime, Players, MaxPlayers, QueuedPlayers, Seed, Salt;
        public string LogoImage = string.Empty, Nexus = string.Empty;
        public int NexusId;
        public string NexusZone = string.Empty;
    }

    public sealed class RpTime
    {
        public float DayLengthMinutes, TimeScale, Sunrise, Sunset, Time;
    }

    public sealed class RpMap
    {
        public uint Width, Height;
        public byte[] JpgImage;
        public int OceanMargin;
        public List<RpMonument> Monuments = new List<RpMonument>();
        public string Background = string.Empty;
    }

    public sealed class RpMonument
    {
        public string Token = string.Empty;
        public float X, Y;
    }

    public sealed class RpEntityInfo
    {
        public RpEntityType Type;
        public RpEntityPayload Payload;
    }

    public sealed class RpEntityPayload
    {
        public bool Value;
        public List<RpItem> Items = new List<RpItem>();
        public int Capacity;
        public bool HasProtection;
        public uint ProtectionExpiry;
    }

    public sealed class RpItem
    {
        public int ItemId, Quantity;
        public bool IsBlueprint;
    }

    public sealed class RpTeamInfo
    {
        public ulong LeaderSteamId;
        public List<RpTeamMember> Members = new List<RpTeamMember>();
        public List<RpNote> MapNotes = new List<RpNote>();
        public List<RpNote> LeaderMapNotes = new List<RpNote>();
    }

    public sealed class RpTeamMember
    {
        public ulong SteamId;
        public string Name = string.Empty;
        public float X, Y;
        public bool IsOnline;
        public uint SpawnTime;
        public bool IsAlive;
        public uint DeathTime;
    }

    public sealed class RpNote
    {
        public int Type;
        public float X, Y;
    }

    public sealed class RpChatMessage
    {
        public ulong SteamId;
        public string Name = string.Empty, Message = string.Empty, Color = string.Empty;
        public long Time;
    }

    public sealed class RpMarker
    {
        public uint Id;
        public int TypeRaw;
        public RpMarkerType Type;
        public float X, Y;
        public ulong SteamId;
        public float Rotation, Radius;
        /// <summary>
        /// Unlike the string and list fields, the colour arrays have no initializer and stay null
        /// until set.
        /// </summary>
        public float[] Color1, Color2;
        public float Alpha;
        public string Name = string.Empty;
        public bool OutOfStock;
        public List<RpSellOrder> SellOrders = new List<RpSellOrder>();
    }

    public sealed class RpSellOrder
    {
        public int ItemId, Quantity, CurrencyId, CostPerItem, AmountInStock;
        public bool ItemIsBlueprint, CurrencyIsBlueprint;
        public float ItemCondition, ItemConditionMax;
    }

    public sealed class RpClanInfo
    {
        public long ClanId;
        public string Name = string.Empty;
        public long Created;
        public ulong Creator;
        public string Motd = string.Empty;
        public long MotdTimestamp;
        public ulong MotdAuthor;
        public byte[] Logo;
        public int Color;
        public List<RpClanRole> Roles = new List<RpClanRole>();
        public List<RpClanMember> Members = new List<RpClanMember>();
        public int MaxMemberCount;
    }

    public sealed class RpClanRole
    {
        public int RoleId, Rank;
        public string Name = string.Empty;
    }

    public sealed class RpClanMember
    {
        public ulong SteamId;
        public int RoleId;
        public long Joined, LastSeen;
        public string Notes = string.Empty;
        public bool Online;
    }

    public sealed class RpCameraInfo
    {
        public int Width, Height;
        public float NearPlane, FarPlane;
        public int ControlFlags;
    }

    public sealed class RpCameraRays
    {
        public float VerticalFov;
        public int SampleOffset;
        public byte[] RayData;
        public float Distance;
        public List<RpCameraEntity> Entities = new List<RpCameraEntity>();
    }

    public sealed class RpCameraEntity
    {
        public uint EntityId;
        public int Type;
        public float[] Position, Rotation, Size;
        public string Name = string.Empty;
    }
    #endregion

    #region Запрос (AppRequest)
    /// <summary>
    /// Один запрос Rust+: вид и то, что он несёт. Encode пишет AppRequest: seq 1, playerId 2,
    /// playerToken 3, entityId 4 (только если задан), затем поле с номером вида запроса.
    /// </summary>
    public sealed class RpRequest
    {
        /// <summary>
        /// Kind is fixed at construction, and its numeric value becomes the field number of the
        /// request body in Encode.
        /// </summary>
        public readonly RpRequestKind Kind;
        public uint EntityId;
        /// <summary>Текст сообщения, MOTD клана или id камеры.</summary>
        public string Text = string.Empty;
        public bool Value;
        public ulong SteamId;
        public int Buttons;
        public float MouseX, MouseY;

        public RpRequest(RpRequestKind kind) { this.Kind = kind; }

        /// <summary>
        /// The value defaults to false, and that is what SetEntityValue or SetSubscription writes
        /// when none is passed.
        /// </summary>
        public static RpRequest Entity(RpRequestKind kind, uint entityId, bool value = false) { return new RpRequest(kind) { EntityId = entityId, Value = value }; }
        /// <summary>
        /// Null text is stored as empty, so Encode writes an empty string field.
        /// </summary>
        public static RpRequest Message(RpRequestKind kind, string text) { return new RpRequest(kind) { Text = text ?? string.Empty }; }
        public static RpRequest Promote(ulong steamId) { return new RpRequest(RpRequestKind.PromoteToLeader) { SteamId = steamId }; }
        /// <summary>
        /// The camera id travels in Text, the same field used for chat and MOTD text.
        /// </summary>
        public static RpRequest Camera(string cameraId) { return new RpRequest(RpRequestKind.CameraSubscribe) { Text = cameraId ?? string.Empty }; }
        public static RpRequest CameraInput(int buttons, float mouseX, float mouseY) { return new RpRequest(RpRequestKind.CameraInput) { Buttons = buttons, MouseX = mouseX, MouseY = mouseY }; }

        /// <summary>Токены бакета клиента (24 всего): карта дороже, сообщение в чат — два.</summary>
        public double Cost
        {
            get
            {
                // Every kind not named here, including camera input, costs one token; a map
                // request takes 5 of the 24.
                if (Kind == RpRequestKind.GetMap) return 5;
                if (Kind == RpRequestKind.SendTeamMessage || Kind == RpRequestKind.SendClanMessage) return 2;
                return 1;
            }
        }

        public byte[] Encode(uint seq, ulong playerId, int playerToken)
        {
            ProtoWriter w = new ProtoWriter();
            // Fields 1 to 3 are written on every request, whatever the kind.
            w.UInt32(1, seq);
            w.UInt64(2, playerId);
            w.Int32(3, playerToken);
            // An EntityId of 0 counts as unset, and the field is left out entirely.
            if (EntityId != 0) w.UInt32(4, EntityId);
            // This cast ties RpRequestKind to the wire format: each enum value must equal the
            // AppRequest field number of its body.
            int field = (int)Kind;
            // The body is built in its own writer so it can be embedded as a length-prefixed
            // nested message.
            ProtoWriter body = new ProtoWriter();
            // Kinds without a case here get an empty body, which is still written under the field
            // number taken from Kind.
            switch (Kind)
            {
                case RpRequestKind.SendTeamMessage:
                case RpRequestKind.SetClanMotd:
                case RpRequestKind.SendClanMessage:
                case RpRequestKind.CameraSubscribe:
                    body.String(1, Text);
                    break;
                case RpRequestKind.SetEntityValue:
                case RpRequestKind.SetSubscription:
                    body.Bool(1, Value);
                    break;
                case RpRequestKind.PromoteToLeader:
                    body.UInt64(1, SteamId);
                    break;
                case RpRequestKind.CameraInput:
                    // The mouse position is a nested message of its own, placed in field 2 of the
                    // body after the buttons in field 1.
                    ProtoWriter mouse = new ProtoWriter();
                    mouse.Float(1, MouseX);
                    mouse.Float(2, MouseY);
                    body.Int32(1, Buttons);
                    body.Message(2, mouse);
                    break;
            }
            w.Message(field, body);
            return w.ToArray();
        }
    }
    #endregion
}
