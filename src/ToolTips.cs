/*
 * Shows two kinds of WPF tooltips: a small reusable action hint near the pointer, and a debug
 * panel built on demand. Initialize must be called with the window first, because it hooks that
 * window's tunnelling right-button event. When debug mode is on and Ctrl and Shift are held, a
 * right-click resolves a FrameworkElement from the clicked source and copies its Polyline, Polygon
 * or Path geometry to the clipboard. It then builds a tooltip listing the element's name, type,
 * DataContext, size, lock state, visibility, margin, bindings and geometry, and that tooltip
 * closes itself after two seconds. The action hint is a single ToolTip kept in static fields and
 * reused across calls.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MiniVectorDraw
{
    public static partial class ToolTips
    {
        /// <summary>
        /// Created by the first ShowActionTooltip call and reused afterwards; _actionToolTipText is
        /// the TextBlock inside it whose Text every call replaces.
        /// </summary>
        private static ToolTip _actionToolTip;
        private static TextBlock _actionToolTipText;

        // Set by TryCopyGeometryToClipboard: true only when the geometry text reached the clipboard.
        private static bool _geometryCopied;

        // Acces global
        public static bool IsDebugModeEnabled { get; set; } = false;

        // ========================================================================
        // LE SWITCH GLOBAL POUR L'AFFICHAGE DES INFORMATIONS
        // ========================================================================

        public static bool IsInfoModeEnabled { get; set; } = true; // Il commence par défaut activé ...

        /// <summary>
        /// Each call adds another subscription, so calling it twice on the same window runs the
        /// debug handler twice per click.
        /// </summary>
        public static void Initialize(Window window)
        {
            // Tooltip de débug affiché via Ctrl + Shift + clic droit de la souris.
            window.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
        }

        // === INIT TOOL TIP ===
        #region Tooltip

        public static void ShowActionTooltip(string text, Point offsetPosition, UIElement placementTarget)
        {
            // On vérifie le Switch Global avant de faire quoi que ce soit !
            if (!IsInfoModeEnabled) return;

            // The visual tree of the hint is built only once; later calls only change its text,
            // target and offsets.
            if (_actionToolTip == null)
            {
                _actionToolTipText = new TextBlock
                {
                    FontSize = 10,
                    Foreground = Brushes.Black
                };

                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 220)), // Jaune post-it semi-transparent
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = _actionToolTipText
                };

                // Relative placement makes HorizontalOffset and VerticalOffset count from the
                // placement target's top-left corner, and turning off hit testing keeps the hint
                // itself from receiving mouse input.
                _actionToolTip = new ToolTip
                {
                    Content = border,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Placement = PlacementMode.Relative,
                    IsHitTestVisible = false,
                    HasDropShadow = false
                };
            }

            _actionToolTipText.Text = text;
            _actionToolTip.PlacementTarget = placementTarget;
            // offsetPosition is taken relative to placementTarget and shifted 15 px down and
            // right, so (100, 40) opens the hint at (115, 55) from the target's corner, beside the
            // pointer rather than under it.
            _actionToolTip.HorizontalOffset = offsetPosition.X + 15;
            _actionToolTip.VerticalOffset = offsetPosition.Y + 15;

            // When the hint is already open, the new text and offsets take effect in place without
            // reopening it.
            if (!_actionToolTip.IsOpen)
            {
                _actionToolTip.IsOpen = true;
            }
        }

        public static void HideActionTooltip()
        {
            // Does nothing when no hint has been created yet or it is already closed.
            if (_actionToolTip != null && _actionToolTip.IsOpen)
                _actionToolTip.IsOpen = false;
        }

        #endregion Tooltip

        // === INIT TOOL TIP OF ACTION ===
        #region Tooltip
        private static void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // En appuyant sur Shift + CTRL cela active le débug en appuyant sur la touche droite souris
            if (!IsDebugModeEnabled) return;

            // The masked comparison requires both Ctrl and Shift and ignores other modifiers, so
            // Ctrl+Shift+Alt also qualifies. Because this is the window's preview event, it runs
            // before the clicked element handles the click.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                if (e.OriginalSource is DependencyObject source)
                {
                    var target = FindVisualParent<FrameworkElement>(source);
                    if (target != null)
                    {
                        // The copy runs before the tooltip is built, which is why the geometry
                        // rows can announce that the data was copied.
                        TryCopyGeometryToClipboard(target);

                        // Parcours des parents de l'élément cliqué (12 niveaux au maximum)
                        DependencyObject current = source;
                        int depth = 0;
                        while (current != null && depth++ < 12)
                        {
                            if (current is FrameworkElement fe)
                            {
                                // Lecture de la position Canvas de chaque élément sur le chemin du clic
                                try
                                {
                                    var val = Canvas.GetLeft(fe);
                                    var val2 = Canvas.GetTop(fe);
                                }
                                catch { }
                            }
                            current = VisualTreeHelper.GetParent(current);
                        }

                        ShowDebugToolTip(target);
                        // Marking the preview event handled stops the right-click from being
                        // routed on to the clicked element, so its own right-click behaviour does
                        // not also run.
                        e.Handled = true;
                    }
                }
            }
        }

        private static void ShowDebugToolTip(FrameworkElement target)
        {
            // Each call builds a new ToolTip and a new timer. MousePoint placement opens the panel
            // at the pointer instead of at the target's corner.
            var tt = BuildFullDebugToolTip(target);
            tt.PlacementTarget = target;
            tt.Placement = PlacementMode.MousePoint;
            tt.IsOpen = true;

            // Fermeture automatique après 2 secondes
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, args) =>
            {
                tt.IsOpen = false;
                // Stopping the timer on its first tick makes the close run only once.
                timer.Stop();
            };
            timer.Start();
        }

        private static ToolTip BuildFullDebugToolTip(FrameworkElement fe)
        {
            var mainStack = new StackPanel { Margin = new Thickness(5) };

            // --- HEADER ---
            var header = new TextBlock();
            header.Inlines.Add(new Run(!string.IsNullOrEmpty(fe.Name) ? fe.Name : "[Sans Nom]") { FontWeight = FontWeights.Bold, FontSize = 14 });
            header.Inlines.Add(new Run($" ({fe.GetType().Name})") { Foreground = Brushes.Gray, FontStyle = FontStyles.Italic });
            header.Inlines.Add(new Run($" ({fe.Tag ?? "Sans Tag"})") { Foreground = Brushes.Gray, FontStyle = FontStyles.Italic });
            header.Margin = new Thickness(0, 0, 0, 8);
            mainStack.Children.Add(header);

            // Three columns: labels, a fixed 15 px gap, then values. currentRow is passed by
            // reference through AddRow and AddSectionTitle, so each call appends the next row in
            // order.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int currentRow = 0;

            // --- CONTEXTE ---
            AddSectionTitle("CONTEXTE", grid, ref currentRow);
            if (fe.DataContext != null)
            {
                AddRow("Type", fe.DataContext.GetType().Name, Brushes.Purple, null, grid, ref currentRow);
                AddRow("Value", fe.DataContext.ToString(), null, null, grid, ref currentRow);
            }
            else
            {
                AddRow("DataContext", "⚠️ NULL", Brushes.Red, null, grid, ref currentRow);
            }


            // --- LAYOUT ---
            AddSectionTitle("LAYOUT", grid, ref currentRow);
            var bounds = ElementHelper.GetElementBounds(fe);
            // When the bounds from ElementHelper are empty, ActualWidth and ActualHeight are shown
            // instead; either way the size is rounded to whole pixels.
            string goem = bounds.IsEmpty ? $"{fe.ActualWidth:F0} x {fe.ActualHeight:F0}" : $"{bounds.Width:F0} x {bounds.Height:F0}";
            AddRow("Actual Size", goem, Brushes.Blue, null, grid, ref currentRow);


            // Statut "Locked"
            bool isLocked = BaseAdorner.GetIsLocked(fe);

            // Affichage en rouge si verrouillé pour attirer l'œil
            AddRow("Locked ?",
                   isLocked ? "🔒 OUI" : "🔓 NON",
                   isLocked ? Brushes.Red : Brushes.DarkGreen,
                   "Propriété : BaseAdorner.IsLocked",
                   grid, ref currentRow);

            AddRow("Visibilité", fe.Visibility.ToString(), fe.Visibility == Visibility.Visible ? Brushes.Green : Brushes.Red, null, grid, ref currentRow);
            // A margin whose text is exactly 0,0,0,0 is shortened to 0; any other margin shows its
            // full string.
            AddRow("Margin", fe.Margin.ToString() == "0,0,0,0" ? "0" : fe.Margin.ToString(), null, null, grid, ref currentRow);


            // --- BINDINGS ANALYZER ---
            AddSectionTitle("BINDINGS ANALYZER", grid, ref currentRow);
            bool foundBindings = false;
            // Reflection collects the public static fields of the element's type and its base
            // types, where DependencyProperty identifiers such as WidthProperty live, and checks
            // each one for a binding expression. Properties declared on other classes, such as
            // attached properties, are not found. GetBindingExpression returns only single Binding
            // expressions, not multi-bindings.
            foreach (var field in fe.GetType().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                if (field.FieldType == typeof(DependencyProperty))
                {
                    var dp = (DependencyProperty)field.GetValue(null);
                    var binding = BindingOperations.GetBindingExpression(fe, dp);
                    if (binding != null)
                    {
                        foundBindings = true;
                        // The row turns red when the binding reports an error or its path did not
                        // resolve; the text reads as source path ➔ current value.
                        bool hasError = binding.HasError || binding.Status == BindingStatus.PathError;
                        string value = fe.GetValue(dp)?.ToString() ?? "null";
                        AddRow(dp.Name, $"{(binding.ParentBinding?.Path?.Path)} ➔ {value}", hasError ? Brushes.Red : Brushes.DarkGreen, null, grid, ref currentRow);
                    }
                }
            }
            if (!foundBindings)
            {
                AddRow("Info", "Pas de bindings directs", Brushes.Gray, null, grid, ref currentRow);
            }

            // --- GEOMETRIE ---
            PointCollection points = null;
            string pathStr = null;
            // Only Polyline, Polygon and Path have geometry to show; any other element skips the
            // whole section.
            if (fe is Polyline pl) { points = pl.Points; }
            else if (fe is Polygon pg) { points = pg.Points; }
            else if (fe is Path p) { pathStr = p.Data?.ToString(); }

            if (points != null || pathStr != null)
            {
                AddSectionTitle("GÉOMÉTRIE", grid, ref currentRow);
                if (points != null)
                {
                    AddRow("Total Points", points.Count.ToString(), Brushes.Blue, null, grid, ref currentRow);
                    string sample = "";
                    // At most the first 10 points are listed, with one decimal each; Trim then
                    // drops the trailing newline before the row is added.
                    for (int i = 0; i < Math.Min(points.Count, 10); i++) sample += $"[{i}] {points[i].X:F1}; {points[i].Y:F1}\n";
                    if (points.Count > 10) sample += _geometryCopied ? "... (Liste complète copiée)" : "...";
                    AddRow("Aperçu", sample.Trim(), Brushes.DarkSlateGray, null, grid, ref currentRow);
                    AddRow("Action", _geometryCopied ? "📋 Liste complète copiée !" : "⚠️ Copie impossible (presse-papiers indisponible)", _geometryCopied ? Brushes.Green : Brushes.Red, null, grid, ref currentRow);
                }
                else if (pathStr != null)
                {
                    AddRow("Path Data", pathStr, Brushes.DarkSlateGray, "Syntaxe SVG (M L Z...)", grid, ref currentRow);
                    AddRow("Action", _geometryCopied ? "📋 Data copié !" : "⚠️ Copie impossible (presse-papiers indisponible)", _geometryCopied ? Brushes.Green : Brushes.Red, null, grid, ref currentRow);
                }
            }

            mainStack.Children.Add(grid);

            var tooltip = new ToolTip { Content = mainStack, HasDropShadow = true, Background = Brushes.WhiteSmoke, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            return tooltip;
        }

        private static void AddRow(string label, string value, Brush color, string tip, Grid grid, ref int currentRow)
        {
            // A null value adds no row and leaves currentRow unchanged, for example a DataContext
            // whose ToString returns null.
            if (value == null) return;

            grid.RowDefinitions.Add(new RowDefinition());

            var txtLabel = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DarkGray };
            Grid.SetColumn(txtLabel, 0); Grid.SetRow(txtLabel, currentRow);

            // Values wider than 400 px are cut with an ellipsis, and a non-null tip appears as a
            // nested tooltip on the value.
            var txtValue = new TextBlock
            {
                Text = value,
                Foreground = color ?? Brushes.Black,
                ToolTip = tip,
                MaxWidth = 400,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(txtValue, 2); Grid.SetRow(txtValue, currentRow);

            grid.Children.Add(txtLabel);
            grid.Children.Add(txtValue);
            currentRow++;
        }

        private static void AddSectionTitle(string title, Grid grid, ref int currentRow)
        {
            // A section title takes a fixed 22 px row and spans all three columns.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            var txt = new TextBlock { Text = title, FontWeight = FontWeights.Bold, TextDecorations = TextDecorations.Underline, Margin = new Thickness(0, 6, 0, 0) };
            Grid.SetColumn(txt, 0); Grid.SetColumnSpan(txt, 3); Grid.SetRow(txt, currentRow);
            grid.Children.Add(txt);
            currentRow++;
        }

        // === INIT TOOL TIP ===
        #endregion Tooltip

        private static void TryCopyGeometryToClipboard(FrameworkElement fe)
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the catch
            // keeps such a failure from breaking the debug click.
            _geometryCopied = false;
            try
            {
                string result = null;

                if (fe is Polyline pl) result = FormatPoints(pl.Points, "Polyline");
                else if (fe is Polygon pg) result = FormatPoints(pg.Points, "Polygon");
                else if (fe is Path p && p.Data != null) result = p.Data.ToString();

                // Elements other than a Polyline, a Polygon, or a Path with Data leave result null
                // and the clipboard untouched, while an empty point list still copies the
                // no-points message.
                if (!string.IsNullOrEmpty(result))
                {
                    Clipboard.SetText(result);
                    _geometryCopied = true;
                }
            }
            catch (Exception) { }
        }

        private static string FormatPoints(PointCollection points, string typeName)
        {
            // A null or empty list returns a one-line message instead of the header and rows.
            if (points == null || points.Count == 0) return $"{typeName} : Aucun point";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"--- {typeName} ({points.Count} points) ---");
            sb.AppendLine("X;Y"); // En-tête optionnel
            foreach (var p in points)
            {
                // Coordinates are formatted with the current culture, so under a French culture
                // (12.5, 3) becomes 12,5;3. The semicolon separator keeps such decimal commas from
                // splitting a value.
                sb.AppendLine($"{p.X};{p.Y}");
            }

            return sb.ToString();
        }

        // Premier élément de type T en partant de la source elle-même, puis en remontant l'arbre visuel
        // (arbre logique pour une source non visuelle, comme un Run) ; null si aucun.
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T found) return found;
                child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            }
            return null;
        }
    }
}
