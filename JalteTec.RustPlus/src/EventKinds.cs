/*
 * Two zero-based event-kind enums whose shared names differ in value: Error is 4 in McsEventKind
 * but 6 in RpEventKind.
 */
namespace JalteTec.RustPlus {
    public enum McsEventKind {
        Connecting,
        Connected,
        Disconnected,
        Notification,
        Error,
        Log
    }
    public enum RpEventKind {
        Connecting,
        Connected,
        Disconnected,
        Response,
        Broadcast,
        Timeout,
        Error,
        Log
    }
}
