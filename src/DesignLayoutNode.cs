/*
 * Holds one layout entry: a WPF element with its id, parent id and depth.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace TgTranslateDemo;

public sealed record DesignLayoutNode(FrameworkElement Element, string Id, string ParentId, int Depth);
