namespace GlassesUpdater.Native;

/// <summary>Maps a glass family (see <see cref="GlassTypeHelper.ToFamily"/>) to its model name and back.</summary>
public static class GlassModel
{
    private static readonly Dictionary<string, string> Models = new()
    {
        ["air"] = "Air",
        ["air_p55"] = "Air 2",
        ["air_p55e"] = "Air 2 Pro",
        ["ella"] = "Light",
        ["flora"] = "Ultra",
        ["gf"] = "One",
        ["gina"] = "One Pro",
        ["gs"] = "1S",
        ["hylla"] = "Aura",
        ["glory"] = "ROG XREAL R1",
    };

    /// <summary>The model name of the glasses; null for no device or an unmapped family.</summary>
    public static string? ToModel(GlassType type)
    {
        var family = GlassTypeHelper.ToFamily(type);
        return family is not null && Models.TryGetValue(family, out var model) ? model : null;
    }

    /// <summary>Every family that is sold under the model name.</summary>
    public static IReadOnlyList<string> FamiliesForModel(string model)
        => Models.Where(m => string.Equals(m.Value, model, StringComparison.OrdinalIgnoreCase))
                 .Select(m => m.Key).ToList();
}
