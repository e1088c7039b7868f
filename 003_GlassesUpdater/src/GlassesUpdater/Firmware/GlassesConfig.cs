namespace GlassesUpdater.Firmware;

/// <summary>
/// A firmware bundle: its root holds the model map glasses.cfg, and Firmware/manifest.txt lists
/// one component a line as "name file need_update" (need_update 0 or 1, '#' starts a comment
/// line). The .bin files sit beside the manifest. need_update is what the native OTA check marked,
/// so <see cref="Components"/> reads the manifest again on every call.
/// </summary>
public sealed class GlassesConfig
{
    public sealed record Component(string Name, string FileName, bool NeedUpdate);

    private readonly string _manifest;

    private GlassesConfig(string manifest) => _manifest = manifest;

    /// <summary>The bundle at bundleDir, or null (with the reason logged) when it is unusable.</summary>
    public static GlassesConfig? Load(string bundleDir)
    {
        var firmwareDir = Path.Combine(bundleDir, "Firmware");
        var manifest = Path.Combine(firmwareDir, "manifest.txt");
        string? error = null;
        if (!File.Exists(Path.Combine(bundleDir, "glasses.cfg")))
            error = "no glasses.cfg in the bundle root";
        else if (!File.Exists(manifest))
            error = "no Firmware/manifest.txt";
        else
        {
            var components = Read(manifest);
            if (components is null || components.Count == 0)
                error = "Firmware/manifest.txt lists no components or has a malformed line";
            else if (components.FirstOrDefault(c => !File.Exists(Path.Combine(firmwareDir, c.FileName))) is { } missing)
                error = $"component '{missing.Name}' file '{missing.FileName}' is missing";
        }
        if (error is not null)
        {
            Log.Error($"Bundle '{bundleDir}' is invalid: {error}.");
            return null;
        }
        return new GlassesConfig(manifest);
    }

    public IEnumerable<Component> Components() => Read(_manifest) ?? new List<Component>();

    private static List<Component>? Read(string manifest)
    {
        var components = new List<Component>();
        foreach (var raw in File.ReadAllLines(manifest))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length != 3 || f[2] is not ("0" or "1")) return null;
            components.Add(new Component(f[0], f[1], f[2] == "1"));
        }
        return components;
    }
}
