using System.Diagnostics.Eventing.Reader;

namespace CylaRen;

/// <summary>When the game closes right away, Windows already knows why - read that one record from the Application log: which program crashed or hung, the crashing module, the exception code and the offset. The launcher only reads it, it never changes anything.</summary>
internal static class CrashInfo
{
    /// <summary>The newest recent crash record of the given file. <see langword="null"/> if Windows has nothing for it.</summary>
    public static object Find(string exeName, int seconds)
    {
        IList<EventProperty> p = null;
        try
        {
            // 1000 is an application crash and 1002 a hang. timediff is in milliseconds, so 30
            // seconds becomes 30000.
            var q = new EventLogQuery("Application", PathType.LogName,
                $"*[System[(EventID=1000 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= {seconds * 1000}]]]");
            // Newest first, so the first record that matches is the latest one.
            q.ReverseDirection = true;
            using var reader = new EventLogReader(q);
            for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                using (rec)
                {
                    p = rec.Properties;
                    // Property 0 holds the program name.
                    if (p.Count == 0 || !string.Equals(p[0].Value?.ToString(), exeName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rec.Id == 1002) return new { kind = "hang" };
                    // If the code or offset is not the expected numeric type, its plain text is
                    // used instead.
                    var code = p.Count > 6 && p[6].Value is uint c ? $"0x{c:X8}" : Show(6);
                    var addr = p.Count > 7 && p[7].Value is ulong a ? $"0x{a:X}" : Show(7);
                    return new { kind = "crash", module = Show(3), code, address = addr };
                }
        }
        catch { }
        return null;

        // Returns "" for a missing index or a null value.
        string Show(int i) => p.Count > i ? Convert.ToString(p[i].Value) ?? "" : "";
    }
}
