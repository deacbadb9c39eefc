namespace CylaRen;

// anonymous per-machine id, kept in local app data
internal static class InstallId
{
    /// <summary>
    /// On any error this returns "unknown", which many machines can then share.
    /// </summary>
    public static string Get()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FensaRo");
            var file = Path.Combine(dir, "install-id.txt");
            if (File.Exists(file))
            {
                var v = File.ReadAllText(file).Trim();
                // Content that isn't a GUID is replaced with a fresh id.
                if (Guid.TryParse(v, out _)) return v;
            }
            Directory.CreateDirectory(dir);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(file, id);
            return id;
        }
        catch { return "unknown"; } // never worth failing a launch over
    }
}
