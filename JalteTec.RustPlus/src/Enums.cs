/*
 * Enumerations of request, Steam input, map marker and entity kinds. RpRequestKind gives each
 * member an explicit number, with 19 and 25 to 29 absent. The other three enums count up from zero
 * in declaration order.
 */
namespace JalteTec.RustPlus {
    /// <summary>
    /// No member equals 0, so default(RpRequestKind) matches no name.
    /// </summary>
    public enum RpRequestKind {
        GetInfo = 8,
        GetTime = 9,
        GetMap = 10,
        GetTeamInfo = 11,
        GetTeamChat = 12,
        SendTeamMessage = 13,
        GetEntityInfo = 14,
        SetEntityValue = 15,
        CheckSubscription = 16,
        SetSubscription = 17,
        GetMapMarkers = 18,
        PromoteToLeader = 20,
        GetClanInfo = 21,
        SetClanMotd = 22,
        GetClanChat = 23,
        SendClanMessage = 24,
        CameraSubscribe = 30,
        CameraUnsubscribe = 31,
        CameraInput = 32
    }

    public enum SteamInputKind : int {
        /// <summary>
        /// Invalid is 0, the default value.
        /// </summary>
        Invalid,
        Id64,
        Vanity
    }

    public enum RpMarkerType : int {
        Undefined,
        Player,
        Explosion,
        VendingMachine,
        CH47,
        CargoShip,
        Crate,
        GenericRadius,
        PatrolHelicopter,
        TravellingVendor
    }

    public enum RpEntityType : int {
        Unknown,
        Switch,
        Alarm,
        StorageMonitor
    }
}
