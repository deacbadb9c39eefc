// Stand-in for System.Diagnostics.Eventing.Reader, which Mono's System.Core lacks: compiled into Linux
// builds only (Windows builds use the real event log). There is no Windows Application log here, so a
// query reads no records, and CrashInfo.Find finds nothing, as on a PC whose log has no crash.
namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1 }

public class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType, string query) { }

    public bool ReverseDirection { get; set; }
}

public class EventLogReader : IDisposable
{
    public EventLogReader(EventLogQuery query) { }

    public EventRecord? ReadEvent() => null;

    public void Dispose() { }
}

public abstract class EventRecord : IDisposable
{
    public abstract int Id { get; }
    public abstract IList<EventProperty> Properties { get; }

    public void Dispose() { }
}

public sealed class EventProperty
{
    public object? Value { get; }
}
