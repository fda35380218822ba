/*
 * Describes design-time changes to interface elements. DesignElementOverride records a scope, an
 * element Id and an operation (Modify, Add or Remove), plus optional geometry, colours, text, list
 * items and a click action. Validate rejects any out-of-range or unknown value with
 * InvalidDataException. Clone gives an editable copy whose item list is separate from the
 * original's.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TgTranslateDemo;

/// <summary>
/// One list entry, with display text and a tag, each length-checked by Validate.
/// </summary>
public sealed record DesignItemEntry(
    string Text,
    string Tag);

public sealed class DesignElementOverride
{
    public string Scope { get; set; } = DesignLayoutScopes.MainWindow;
    public string Id { get; set; } = string.Empty;
    public string Operation { get; set; } = "Modify";
    public string ElementType { get; set; } = "TextBlock";
    public string? ParentId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public bool? Visible { get; set; }
    public string? Text { get; set; }
    public string? Foreground { get; set; }
    public string? Background { get; set; }
    public string? BorderBrush { get; set; }
    public double? FontSize { get; set; }
    public string? FontFamily { get; set; }
    public int? ZIndex { get; set; }
    public List<DesignItemEntry>? Items { get; set; }
    public int? SelectedIndex { get; set; }
    public bool? IsChecked { get; set; }
    public bool? IsEnabled { get; set; }
    public string ClickAction { get; set; } = string.Empty;
    public string ClickActionMode { get; set; } = "Append";

    public DesignElementOverride Clone()
    {
        // MemberwiseClone shares the Items list, so the list is copied; the entries are immutable
        // records and can be shared.
        var clone = (DesignElementOverride)MemberwiseClone();
        clone.Items = Items?.ToList();
        return clone;
    }

    public void Validate()
    {
        // Scope must match an entry of DesignLayoutScopes.All exactly, case included.
        if (!DesignLayoutScopes.All.Contains(
            Scope,
            StringComparer.Ordinal))
            throw new InvalidDataException(
                "控件所属的界面无效。");
        if (string.IsNullOrWhiteSpace(Id) ||
            Id.Length > 512 ||
            ParentId?.Length > 512)
            throw new InvalidDataException("控件标识无效。");
        if (Operation is not (
            "Modify" or "Add" or "Remove"))
            throw new InvalidDataException(
                "控件操作类型无效。");
        // ElementType is checked only for Add; Modify and Remove accept any value.
        if (Operation == "Add" &&
            ElementType is not (
                "TextBlock" or "Button" or "Border" or
                "ComboBox" or "TextBox" or "CheckBox" or
                "ListBox"))
            throw new InvalidDataException(
                "新增的控件类型无效。");
        // Position may be negative but must stay within ±100,000 on each axis; NaN and infinities
        // fail IsFinite.
        if (!double.IsFinite(X) ||
            !double.IsFinite(Y) ||
            Math.Abs(X) > 100_000 ||
            Math.Abs(Y) > 100_000)
            throw new InvalidDataException(
                "控件位置超出允许范围。");
        // Null size, font size, z-index and text values skip their checks, because the pattern or
        // lifted comparison on null is false.
        if (Width is double width &&
            (!double.IsFinite(width) || width < 0 ||
             width > 20_000))
            throw new InvalidDataException(
                "控件尺寸超出允许范围。");
        if (Height is double height &&
            (!double.IsFinite(height) || height < 0 ||
             height > 20_000))
            throw new InvalidDataException(
                "控件尺寸超出允许范围。");
        if (FontSize is double fontSize &&
            (!double.IsFinite(fontSize) || fontSize < 4 ||
             fontSize > 128))
            throw new InvalidDataException(
                "控件字号超出允许范围。");
        if (ZIndex is < -10_000 or > 10_000)
            throw new InvalidDataException(
                "控件层级超出允许范围。");
        if (Text?.Length > 4_000)
            throw new InvalidDataException("控件文字过长。");
        ValidateColor(Foreground);
        ValidateColor(Background);
        ValidateColor(BorderBrush);
        // Font names match the allowed list ignoring case, unlike Scope and Operation.
        if (FontFamily is not null &&
            !InterfaceDesignResources.AllowedFontFamilies
                .Contains(
                    FontFamily,
                    StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "控件字体无效。");
        if (ClickAction.Length > 64)
            throw new InvalidDataException(
                "按钮动作无效。");
        if (ClickActionMode is not ("Append" or "Replace"))
            throw new InvalidDataException(
                "按钮事件模式无效。");
        if (Items?.Count > 200)
            throw new InvalidDataException(
                "列表项不能超过 200 项。");
        // Entries with a null Text or Tag pass, since the lifted comparison is false.
        if (Items?.Any(item => item.Text?.Length > 500 ||
            item.Tag?.Length > 128) == true)
            throw new InvalidDataException(
                "列表项文字或 Tag 过长。");
        // -1 means no selection; 199 is the last index of the largest allowed list of 200 items.
        if (SelectedIndex is < -1 or > 199)
            throw new InvalidDataException(
                "选中项索引超出允许范围。");
    }

    /// <summary>
    /// Accepts only # plus six hex digits in either case: "#1E90FF" passes, while "#FFF" and the
    /// alpha form "#801E90FF" fail on length.
    /// </summary>
    private static void ValidateColor(string? value)
    {
        if (value is null) return;
        if (value.Length != 7 || value[0] != '#' ||
            !value.Skip(1).All(character =>
                character is >= '0' and <= '9' or
                >= 'A' and <= 'F' or
                >= 'a' and <= 'f'))
            throw new InvalidDataException(
                "控件颜色需要使用 #RRGGBB 格式。");
    }
}
