/*
 * Builds and applies a saved layout-edit model over a WPF element tree. Inspect walks the tree
 * depth-first and gives each element a path-like id under a scope prefix. It stores that id on the
 * element as an attached property, so later walks reuse it. Apply inspects the root to map ids to
 * elements, then replays that scope's overrides in list order: it collapses removed elements,
 * creates added ones inside the root panel, moves elements under a Grid parent and sets their
 * properties. Offsets are layered onto any existing render transform through a remembered
 * TranslateTransform, so repeated applies move an element instead of stacking translations.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace TgTranslateDemo;

public static class DesignLayoutEngine
{
    /// <summary>
    /// Holds an element's assigned id. Inspect keeps an existing value only when it starts with the
    /// current scope prefix or "custom:"; otherwise it overwrites it with the computed path.
    /// </summary>
    private static readonly DependencyProperty DesignIdProperty =
        DependencyProperty.RegisterAttached("DesignId", typeof(string), typeof(DesignLayoutEngine));
    /// <summary>
    /// Remembers the TranslateTransform that ApplyOffset appended, so later calls update it in
    /// place rather than wrapping yet another group.
    /// </summary>
    private static readonly DependencyProperty OffsetTransformProperty =
        DependencyProperty.RegisterAttached("OffsetTransform", typeof(TranslateTransform), typeof(DesignLayoutEngine));
    public static void SetDesignId(FrameworkElement element, string id) => element.SetValue(DesignIdProperty, id);

    /// <summary>
    /// Nodes come out parent-first with the root at depth 0. The root id is the scope plus a colon,
    /// so scope "Main" gives "Main:".
    /// </summary>
    public static IReadOnlyList<DesignLayoutNode> Inspect(FrameworkElement root, string scope)
    {
        var nodes = new List<DesignLayoutNode>();
        Inspect(root, scope, scope + ":", null, 0, nodes);
        return nodes;
    }

    public static void Apply(
        FrameworkElement root,
        IReadOnlyList<DesignElementOverride> overrides,
        string scope,
        Action<Button, DesignElementOverride>? attachAction = null)
    {
        // A content control's hosted element becomes the root, so added elements land in the inner
        // panel rather than being dropped.
        if (root is ContentControl { Content: FrameworkElement content })
            root = content;
        // ToDictionary throws ArgumentException if two nodes share an id.
        var byId = Inspect(root, scope).ToDictionary(node => node.Id, node => node.Element, StringComparer.Ordinal);
        // Entries are replayed in list order, so a later entry for the same id wins for any
        // property it sets. Entries of other scopes are ignored.
        foreach (var item in overrides.Where(item => item.Scope == scope))
        {
            if (item.Operation == "Remove")
            {
                // Removal only collapses the element; it stays in the tree with its id, so a later
                // Inspect still finds it.
                if (byId.TryGetValue(item.Id, out var removed)) removed.Visibility = Visibility.Collapsed;
                continue;
            }
            if (item.Operation == "Add")
            {
                // An Add for an id that already exists is skipped whole, including its property
                // values, because continue bypasses the step below.
                if (byId.ContainsKey(item.Id)) continue;
                var created = CreateElement(item);
                SetDesignId(created, item.Id);
                // Only a panel root can receive new elements; otherwise the item is dropped. In
                // the main-window scope the element spans every row and column. Math.Max(1, …)
                // covers a Grid with no definitions, which still has one implicit row and column.
                if (root is Grid grid)
                {
                    if (scope == DesignLayoutScopes.MainWindow)
                    {
                        Grid.SetRowSpan(created, Math.Max(1, grid.RowDefinitions.Count));
                        Grid.SetColumnSpan(created, Math.Max(1, grid.ColumnDefinitions.Count));
                    }
                    grid.Children.Add(created);
                }
                else if (root is Panel panel) panel.Children.Add(created);
                else continue;
                // Registering the new element lets later entries in this same pass find it, for
                // example as their ParentId.
                byId.Add(item.Id, created);
            }
            // Reached by Add and by every operation other than Remove. Reparenting runs before
            // properties are set.
            if (byId.TryGetValue(item.Id, out var element))
            {
                ReparentIfNeeded(element, item, byId);
                ApplyProperties(element, item);
                if (attachAction is not null && element is Button button) attachAction(button, item);
            }
        }
    }

    /// <summary>
    /// Only a Grid found among the known ids can become the parent. An empty, unknown or non-Grid
    /// ParentId leaves the element where it is.
    /// </summary>
    private static void ReparentIfNeeded(FrameworkElement element, DesignElementOverride item,
        IReadOnlyDictionary<string, FrameworkElement> elements)
    {
        if (string.IsNullOrEmpty(item.ParentId)
            || !elements.TryGetValue(item.ParentId, out var parentElement)
            || parentElement is not Grid newParent)
            return;
        // Skips the move when the target Grid lies inside the element itself, which would make the
        // element its own ancestor.
        if (IsDescendant(newParent, element))
            return;
        if (GetParent(element) != newParent)
        {
            RemoveFromParent(element);
            newParent.Children.Add(element);
        }
        // Left and top alignment with zero margin across the whole grid means the X/Y offset is
        // measured from the grid's top-left corner.
        Grid.SetRowSpan(element, Math.Max(1, newParent.RowDefinitions.Count));
        Grid.SetColumnSpan(element, Math.Max(1, newParent.ColumnDefinitions.Count));
        element.HorizontalAlignment = HorizontalAlignment.Left;
        element.VerticalAlignment = VerticalAlignment.Top;
        element.Margin = new Thickness(0);
    }

    /// <summary>
    /// Climbs from possibleChild, preferring the logical parent and falling back to the visual one.
    /// It also returns true when both arguments are the same object.
    /// </summary>
    private static bool IsDescendant(DependencyObject? possibleChild, DependencyObject possibleParent)
    {
        for (var current = possibleChild; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, possibleParent)) return true;
        }
        return false;
    }

    private static DependencyObject? GetParent(DependencyObject element)
        => LogicalTreeHelper.GetParent(element) ?? VisualTreeHelper.GetParent(element);

    private static void RemoveFromParent(FrameworkElement element)
    {
        var parent = GetParent(element);
        // HeaderedContentControl is tested before ContentControl because it derives from it. The
        // content-style cases clear a slot only when it holds this very element.
        switch (parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case ItemsControl itemsControl: itemsControl.Items.Remove(element); break;
            case HeaderedContentControl { Header: var header } headered when ReferenceEquals(header, element):
                headered.Header = null; break;
            case ContentControl { Content: var content } control when ReferenceEquals(content, element):
                control.Content = null; break;
            case Decorator { Child: var child } decorator when ReferenceEquals(child, element):
                decorator.Child = null; break;
            case Popup { Child: var child } popup when ReferenceEquals(child, element): popup.Child = null; break;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against a fixed set of element names.
    /// </summary>
    public static bool SupportsDefaultActionReplacement(string name) => name is
        "TelegramPlatformCard" or "FacebookPlatformCard" or "WhatsAppPlatformCard" or "UiLanguageButton" or
        "UpdateAvailableBtn" or "MinimizeButton" or "MaximizeButton" or "CloseButton" or
        "ConsoleToggleButton" or "ZoomOutButton" or "ZoomInButton" or "ZoomResetButton";
    /// <summary>
    /// Uses the first override matching both scope and id. It returns false only for Remove,
    /// leaving the caller to drop the element. With no match it returns true and changes nothing.
    /// </summary>
    public static bool ApplySingle(FrameworkElement element, string id,
        IReadOnlyList<DesignElementOverride> overrides, string scope)
    {
        var item = overrides.FirstOrDefault(item => item.Scope == scope && item.Id == id);
        if (item?.Operation == "Remove") return false;
        if (item != null) ApplyProperties(element, item);
        return true;
    }
    /// <summary>
    /// Each property is set only when the override carries a value. Values that don't fit the
    /// element's type are skipped without error.
    /// </summary>
    public static void ApplyProperties(FrameworkElement element, DesignElementOverride item)
    {
        if (item.Width is { } width) element.Width = width;
        if (item.Height is { } height) element.Height = height;
        if (item.Visible is { } visible) element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (item.IsEnabled is { } enabled) element.IsEnabled = enabled;
        if (item.IsChecked is { } isChecked && element is ToggleButton toggleButton)
            toggleButton.IsChecked = isChecked;
        // Items are rebuilt only for controls that are not bound, because Items.Clear and Add
        // throw InvalidOperationException while ItemsSource is set.
        if (item.Items is { } items && element is ItemsControl itemsControl && itemsControl.ItemsSource is null)
        {
            itemsControl.Items.Clear();
            foreach (var entry in items)
            {
                if (itemsControl is ComboBox) itemsControl.Items.Add(new ComboBoxItem { Content = entry.Text, Tag = entry.Tag });
                else if (itemsControl is ListBox) itemsControl.Items.Add(new ListBoxItem { Content = entry.Text, Tag = entry.Tag });
                else itemsControl.Items.Add(entry.Text);
            }
        }
        // This runs after the items are rebuilt, so it clamps against the new count. For example,
        // 7 with three items becomes 2, -1 clears the selection, and an empty list gives -1.
        if (item.SelectedIndex is { } selected && element is Selector selector)
            selector.SelectedIndex = selector.Items.Count == 0 ? -1 : Math.Clamp(selected, -1, selector.Items.Count - 1);
        if (item.ZIndex is { } zIndex) Panel.SetZIndex(element, zIndex);
        // X and Y are always applied, so 0,0 resets an earlier offset.
        ApplyOffset(element, item.X, item.Y);
        // Header or content is replaced only when it is text or empty, so element content is never
        // discarded.
        if (item.Text is { } text)
        {
            if (element is TextBlock textBlock) textBlock.Text = text;
            else if (element is TextBox textBox) textBox.Text = text;
            else if (element is HeaderedContentControl { Header: string or null } headered) headered.Header = text;
            else if (element is ContentControl { Content: string or null } control) control.Content = text;
        }
        if (item.Foreground is { } foreground)
        {
            var brush = new SolidColorBrush(InterfaceDesignResources.ParseColor(foreground));
            if (element is Control control) control.Foreground = brush;
            else if (element is TextBlock textBlock) textBlock.Foreground = brush;
            else TextElement.SetForeground(element, brush);
        }
        if (item.Background is { } background)
        {
            var brush = new SolidColorBrush(InterfaceDesignResources.ParseColor(background));
            if (element is Control control) control.Background = brush;
            else if (element is Panel panel) panel.Background = brush;
            else if (element is Border border) border.Background = brush;
        }
        if (item.BorderBrush is { } borderBrush)
        {
            var brush = new SolidColorBrush(InterfaceDesignResources.ParseColor(borderBrush));
            if (element is Control control) control.BorderBrush = brush;
            else if (element is Border border) border.BorderBrush = brush;
        }
        if (item.FontSize is { } fontSize)
        {
            if (element is Control control) control.FontSize = fontSize;
            else if (element is TextBlock textBlock) textBlock.FontSize = fontSize;
            else TextElement.SetFontSize(element, fontSize);
        }
        if (item.FontFamily is { } fontFamily)
        {
            var family = new FontFamily(fontFamily);
            if (element is Control control) control.FontFamily = family;
            else if (element is TextBlock textBlock) textBlock.FontFamily = family;
            else TextElement.SetFontFamily(element, family);
        }
    }

    /// <summary>
    /// The first call groups any existing RenderTransform with a new translate, keeping that
    /// transform applied first. Later calls just change the stored translate.
    /// </summary>
    private static void ApplyOffset(FrameworkElement element, double x, double y)
    {
        if (element.GetValue(OffsetTransformProperty) is TranslateTransform marker)
        {
            marker.X = x;
            marker.Y = y;
            return;
        }
        var group = new TransformGroup();
        if (element.RenderTransform is not null) group.Children.Add(element.RenderTransform);
        marker = new TranslateTransform { X = x, Y = y };
        group.Children.Add(marker);
        element.RenderTransform = group;
        element.SetValue(OffsetTransformProperty, marker);
    }

    /// <summary>
    /// A missing or unknown ElementType yields a TextBlock. Text and size fall back to fixed
    /// defaults when the override omits them.
    /// </summary>
    private static FrameworkElement CreateElement(DesignElementOverride item)
    {
        FrameworkElement element = item.ElementType switch
        {
            "Button" => new Button { Content = item.Text ?? "新建按钮", Width = item.Width ?? 120, Height = item.Height ?? 36 },
            "Border" => new Border
            {
                Width = item.Width ?? 180,
                Height = item.Height ?? 100,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            },
            "ComboBox" => CreateComboBox(item),
            "TextBox" => new TextBox { Text = item.Text ?? "编辑框", Width = item.Width ?? 180, Height = item.Height ?? 32 },
            "CheckBox" => new CheckBox { Content = item.Text ?? "复选框", Width = item.Width ?? 120, Height = item.Height ?? 28, IsChecked = item.IsChecked ?? true },
            "ListBox" => CreateListBox(item),
            _ => new TextBlock { Text = item.Text ?? "新建文本", Width = item.Width ?? 160, Height = item.Height ?? 30 }
        };
        // Top-left alignment makes later X/Y offsets count from the parent's corner, matching
        // ReparentIfNeeded.
        element.HorizontalAlignment = HorizontalAlignment.Left;
        element.VerticalAlignment = VerticalAlignment.Top;
        return element;
    }

    private static ComboBox CreateComboBox(DesignElementOverride item)
    {
        var combo = new ComboBox { Width = item.Width ?? 140, Height = item.Height ?? 32 };
        // Without Items, two default entries are created.
        foreach (var entry in item.Items ?? [new DesignItemEntry("选项一", "Option1"), new DesignItemEntry("选项二", "Option2")])
            combo.Items.Add(new ComboBoxItem { Content = entry.Text, Tag = entry.Tag });
        // Unlike ApplyProperties, the lower bound here is 0, so a new non-empty combo always has
        // something selected. An empty Items list gives -1.
        combo.SelectedIndex = combo.Items.Count == 0 ? -1 : Math.Clamp(item.SelectedIndex ?? 0, 0, combo.Items.Count - 1);
        return combo;
    }

    private static ListBox CreateListBox(DesignElementOverride item)
    {
        var list = new ListBox { Width = item.Width ?? 160, Height = item.Height ?? 100 };
        foreach (var entry in item.Items ?? [new DesignItemEntry("列表项一", "Item1"), new DesignItemEntry("列表项二", "Item2")])
            list.Items.Add(new ListBoxItem { Content = entry.Text, Tag = entry.Tag });
        // Same selection rule as CreateComboBox: at least index 0 when items exist.
        list.SelectedIndex = list.Items.Count == 0 ? -1 : Math.Clamp(item.SelectedIndex ?? 0, 0, list.Items.Count - 1);
        return list;
    }

    private static void Inspect(
        FrameworkElement element,
        string scope,
        string id,
        string? parentId,
        int depth,
        List<DesignLayoutNode> nodes)
    {
        // A kept id survives tree changes that would alter the computed path. Writing the computed
        // id otherwise lets the next walk reuse it.
        if (element.GetValue(DesignIdProperty) is string persistentId &&
            (persistentId.StartsWith(scope + ":", StringComparison.Ordinal) ||
             persistentId.StartsWith("custom:", StringComparison.Ordinal)))
            id = persistentId;
        else
            SetDesignId(element, id);
        nodes.Add(new DesignLayoutNode(element, id, parentId, depth));
        // Descent stops at a TabControl, so its tabs and their contents get no ids.
        if (element is TabControl) return;
        if (element is Panel panel)
        {
            // Each type of unnamed child gets its own counter starting at 0. Named and rail-tagged
            // children return early in ChildId and use no index. For example, Button, TextBlock
            // named Title, Button gives Button[0], Title, Button[1].
            var typeIndices = panel.Children.OfType<FrameworkElement>()
                .Where(child => string.IsNullOrEmpty(child.Name))
                .GroupBy(child => child.GetType())
                .ToDictionary(group => group.Key, group => 0);
            foreach (FrameworkElement child in panel.Children)
            {
                var childId = ChildId(child, id, typeIndices);
                Inspect(child, scope, childId, id, depth + 1, nodes);
            }
            return;
        }
        if (element is ItemsControl itemsControl)
        {
            var itemIndex = 0;
            // Only items that are themselves elements are walked, and they are numbered by their
            // position among those elements.
            foreach (var child in itemsControl.Items.OfType<FrameworkElement>())
                Inspect(child, scope, id + "/Item[" + itemIndex++ + "]", id, depth + 1, nodes);
            return;
        }
        // These checks are not exclusive: a HeaderedContentControl is also a ContentControl, so
        // both its header and its content are walked.
        if (element is Popup { Child: FrameworkElement popupChild }) Inspect(popupChild, scope, id + "/Popup", id, depth + 1, nodes);
        if (element is Decorator { Child: FrameworkElement decoratorChild }) Inspect(decoratorChild, scope, id + "/Child", id, depth + 1, nodes);
        if (element is HeaderedContentControl { Header: FrameworkElement header }) Inspect(header, scope, id + "/Header", id, depth + 1, nodes);
        if (element is ContentControl { Content: FrameworkElement content }) Inspect(content, scope, id + "/Content", id, depth + 1, nodes);
    }

    private static string ChildId(FrameworkElement element, string parentId, Dictionary<Type, int> indices)
    {
        // A child of the root appends its name directly, as in "Main:" + "Body" giving
        // "Main:Body"; deeper levels add a slash, as in "Main:Body/OkButton".
        if (!string.IsNullOrEmpty(element.Name))
            return parentId.EndsWith(":", StringComparison.Ordinal) ? parentId + element.Name : parentId + "/" + element.Name;
        // A child with a non-empty string Tag under a parent whose id ends in
        // "PlatformRailButtons" is keyed by its tag, as in ".../rail:" plus the tag.
        if (element.Tag is string railPlatformId && railPlatformId.Length > 0 &&
            parentId.EndsWith("PlatformRailButtons", StringComparison.Ordinal))
            return parentId + "/rail:" + railPlatformId;
        var type = element.GetType();
        // Only unnamed children reach this line, and typeIndices holds exactly their types, so the
        // lookup always finds a counter.
        var index = indices[type]++;
        return parentId + "/" + type.Name + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
    }
}
