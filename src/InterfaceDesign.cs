/*
 * Holds the interface design that is read from JSON, checked, and turned into window resources.
 * InterfaceDesignStore reads a file into InterfaceDesignSettings and refuses a null root, a null
 * list or member, or any field that fails DesignElementOverride.Validate.
 * InterfaceDesignResources.Apply then writes the font family, font size and accent brush into a
 * ResourceDictionary under fixed keys. A packaged design is looked up beside the executable, and
 * when that file is absent the defaults are used.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace TgTranslateDemo;

/// <summary>
/// A saved interface design: the window-wide look plus per-control overrides of every screen.
/// Missing values keep these defaults.
/// </summary>
public sealed class InterfaceDesignSettings
{
    public string FontFamily { get; set; } = "Microsoft YaHei UI";
    public double FontSize { get; set; } = 13;
    public string AccentColor { get; set; } = "#2B6CB0";
    public List<DesignElementOverride> Elements { get; set; } = [];
}

public static class InterfaceDesignResources
{
    /// <summary>
    /// Apply stores the design values under these fixed keys, and anything that reads them must use
    /// the same strings.
    /// </summary>
    public const string FontFamilyKey = "DesignFontFamily";
    public const string FontSizeKey = "DesignFontSize";
    public const string AccentBrushKey = "DesignAccentBrush";

    public static readonly string[] AllowedFontFamilies =
    [
        "Microsoft YaHei UI", "Microsoft YaHei", "SimSun", "SimHei", "Segoe UI", "Arial", "Tahoma", "Calibri", "Consolas"
    ];

    public static void Apply(ResourceDictionary resources, InterfaceDesignSettings design)
    {
        resources[FontFamilyKey] = new FontFamily(design.FontFamily);
        resources[FontSizeKey] = design.FontSize;
        resources[AccentBrushKey] = new SolidColorBrush(ParseColor(design.AccentColor));
    }

    public static Color ParseColor(string value)
    {
        // The pattern also rejects null and any length other than seven, and hex parsing refuses
        // signs and non-hex digits, so only #RRGGBB passes.
        if (value is not { Length: 7 } || value[0] != '#'
            || !int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out var rgb))
            throw new InvalidDataException("颜色需要使用 #RRGGBB 格式。");
        // Each shift moves one channel into the low byte, and the cast keeps only that byte:
        // #2B6CB0 parses to 0x2B6CB0, giving red 0x2B, green 0x6C and blue 0xB0.
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
}

public static class InterfaceDesignStore
{
    /// <summary>
    /// Web defaults match camelCase names such as fontSize, without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public static InterfaceDesignSettings LoadPackaged()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "interface-design.json");
        // A missing file gives the defaults, but a file that is present and fails the checks
        // throws instead of falling back.
        return File.Exists(path) ? LoadFromFile(path) : new InterfaceDesignSettings();
    }

    public static InterfaceDesignSettings LoadFromFile(string path)
    {
        InterfaceDesignSettings? design;
        try
        {
            design = JsonSerializer.Deserialize<InterfaceDesignSettings>(File.ReadAllBytes(path), SerializerOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("设计配置不是有效的 JSON。", ex);
        }
        // A property left out of the JSON keeps its initializer value, so only an explicit null
        // member, a null element or a literal null document reaches this throw.
        if (design?.Elements is null || design.FontFamily is null || design.AccentColor is null
            || design.Elements.Any(element => element is null))
            throw new InvalidDataException("设计配置为空。");
        // The window-wide look is held to the same font, size and colour limits as one element.
        new DesignElementOverride
        {
            Id = "window",
            FontFamily = design.FontFamily,
            FontSize = design.FontSize,
            Foreground = design.AccentColor
        }.Validate();
        foreach (var element in design.Elements) element.Validate();
        return design;
    }

    public static string? FindProjectRoot(string file)
    {
        try
        {
            // Walks from the file's folder up to the root. The file and its nearest folders need
            // not exist, because a folder is searched only when it is present.
            for (var folder = Path.GetDirectoryName(Path.GetFullPath(file)); folder is not null; folder = Path.GetDirectoryName(folder))
            {
                if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.csproj").Any()) return folder;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
        // Reached when no ancestor holds a .csproj file or a path error stopped the walk.
        return null;
    }
}
