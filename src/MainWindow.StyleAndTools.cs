/*
 * Applies a chosen line style (thickness, dash pattern, arrow or cap ends) to a canvas element.
 * Arcs and point-list paths get their geometry rebuilt, and plain lines and two-point arrow paths
 * are swapped for each other at the same index in the canvas children. The toolbar preview is kept
 * in step, showing the pixel thickness in millimetres. The font button opens a modal picker seeded
 * from the selected TextBlock or from the current defaults, then stores the choices as the new
 * defaults and applies them to that text. Tool buttons choose a sub-tool from their checked menu
 * item or the remembered last choice, and SetActiveTool then sets the cursor, refreshes button
 * highlighting and saves the configuration.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using AutoUpdaterDotNET;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        #region Champs de classe
        
        /// <summary>
        /// Element currently selected on the canvas; the font button only treats it as a target
        /// when it is a TextBlock or a Border around one.
        /// </summary>
        private FrameworkElement _selectedElement; 
        /// <summary>
        /// Text box still being typed into; while it is non-null, the font button finalizes it
        /// before opening the picker so the pending text is committed first.
        /// </summary>
        private TextBox _activeFloatingTextBox;

        /// <summary>
        /// Default decorations for new text; set from the picker after confirmation, and passed
        /// back in as the starting value when no TextBlock is selected.
        /// </summary>
        private TextDecorationCollection _currentTextDecorations;
        /// <summary>
        /// Horizontal and vertical alignment defaults taken from the picker after confirmation; the
        /// picker itself is seeded with Left and Top when no text is selected.
        /// </summary>
        private TextAlignment _currentTextAlignment = TextAlignment.Left;
        private VerticalAlignment _currentVerticalAlignment;
        #endregion

        #region Méthodes UI et Styles

        #region Applique le style de ligne avec les paramètres spécifiés
        /// <summary>
        /// Dispatches on the element kind, and the order of the checks matters: Polyline or
        /// Polygon, then an arc Path whose Point[] Tag has at least three entries, then a Path
        /// carrying a point list, and finally two-endpoint elements, which may be replaced in the
        /// canvas. Because the arc test comes first, an arc never reaches the point-list branch. A
        /// Path with no recognised tag ends in the general Shape branch.
        /// </summary>
        private void ApplyLineStyleWithParams(FrameworkElement element, LineStyleParameters p)
        {
            // Polyline and Polygon only take thickness, dashes and colour; cap tags are ignored
            // for them.
            if (element is Polyline || element is Polygon)
            {
                Shape sb = (Shape)element; // Polyline et Polygon héritent de Shape
                sb.StrokeThickness = p.Thickness;
                sb.StrokeDashArray = p.DashArray;
                sb.Stroke = _currentStrokeBrush;
                return;
            }

            // Arc geometry is rebuilt from the first three points with the new thickness, and
            // CreateArcGeometry draws the arrowheads into it.
            if (element is Path pathArc && pathArc.Tag is Point[] ptsArc && ptsArc.Length >= 3)
            {
                bool sArr = p.StartCapTag == "Arrow";
                bool eArr = p.EndCapTag == "Arrow";
                pathArc.Data = GeometryProvider.CreateArcGeometry(ptsArc[0], ptsArc[1], ptsArc[2], sArr, eArr, p.Thickness);
                // The fourth point stores the arrow flags as 1 or 0 in X and Y, so a start arrow
                // only gives (1, 0). The new array always has exactly four entries.
                Point[] newPtsArc = new Point[] { ptsArc[0], ptsArc[1], ptsArc[2], new Point(sArr ? 1 : 0, eArr ? 1 : 0) };
                pathArc.Tag = newPtsArc;
                pathArc.Stroke = _currentStrokeBrush;
                pathArc.StrokeThickness = p.Thickness;
                pathArc.StrokeDashArray = p.DashArray;
                return;
            }

            // A point-list path keeps its points either as a raw PointCollection, with the
            // smoothing tolerance as an invariant-culture string in ToolTip, or inside a Tags
            // object.
            if (element is Path pathPoly)
            {
                PointCollection? pts = null;
                bool isSmoothPath = false;
                double smoothTol = 0;

                if (pathPoly.Tag is PointCollection pc)
                {
                    pts = pc;
                    // For example, a ToolTip of "0.5" marks the path as smooth with tolerance 0.5;
                    // a non-numeric ToolTip leaves it drawn as straight segments.
                    if (pathPoly.ToolTip is string tolStr && double.TryParse(tolStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
                    {
                        isSmoothPath = true;
                        smoothTol = val;
                    }
                }
                else if (pathPoly.Tag is Tags t)
                {
                    pts = t.Points;
                    // Only the Kind "SmoothPath" with a Smoothing value is smoothed; any other
                    // kind is redrawn as straight segments.
                    if (t.Kind == "SmoothPath")
                    {
                        isSmoothPath = t.Smoothing.HasValue;
                        smoothTol = t.Smoothing ?? 0;
                    }
                }

                // Aiming the arrowheads needs at least two points. With fewer points or no
                // recognised tag, control falls through to the general Shape branch below.
                if (pts != null && pts.Count > 1)
                {
                    bool sArr = p.StartCapTag == "Arrow";
                    bool eArr = p.EndCapTag == "Arrow";

                    Geometry pathGeom;
                    if (isSmoothPath)
                    {
                        // A stored tolerance of zero or below falls back to the current default
                        // tolerance.
                        double tol = smoothTol > 0 ? smoothTol : _currentSmoothingTolerance;
                        // Only Data is taken from the converted path; its other properties are
                        // discarded.
                        pathGeom = GeometryProvider.ConvertPolylineToSmoothPath(pts, tol).Data;
                    }
                    else
                    {
                        // The straight version is rebuilt as one open figure running through every
                        // point in order.
                        PathGeometry geo = new PathGeometry();
                        PathFigure fig = new PathFigure { StartPoint = pts[0], IsClosed = false };
                        for (int j = 1; j < pts.Count; j++)
                        {
                            fig.Segments.Add(new LineSegment(pts[j], true));
                        }
                        geo.Figures.Add(fig);
                        pathGeom = geo;
                    }

                    // Grouping the path with its arrowheads lets them all render with the same
                    // stroke settings.
                    GeometryGroup gtotal = new GeometryGroup();
                    gtotal.Children.Add(pathGeom);

                    // Each arrowhead is aimed along its end segment. For points (0,0), (10,0),
                    // (10,10), the end arrow sits at (10,10) and points away from (10,0).
                    if (sArr) gtotal.Children.Add(GeometryProvider.CreateArrowHead(pts[0], pts[1], p.Thickness));
                    if (eArr) gtotal.Children.Add(GeometryProvider.CreateArrowHead(pts.Last(), pts[pts.Count - 2], p.Thickness));

                    pathPoly.Data = gtotal;

                    pathPoly.Stroke = _currentStrokeBrush;
                    pathPoly.StrokeThickness = p.Thickness;
                    pathPoly.StrokeDashArray = p.DashArray;

                    // The stroke gets a Triangle cap under an arrow end and a Round cap otherwise.
                    // Other cap tags are not applied to point-list paths.
                    if (sArr) pathPoly.StrokeStartLineCap = PenLineCap.Triangle;
                    else pathPoly.StrokeStartLineCap = PenLineCap.Round;

                    if (eArr) pathPoly.StrokeEndLineCap = PenLineCap.Triangle;
                    else pathPoly.StrokeEndLineCap = PenLineCap.Round;

                    return;
                }
            }

            // Two-endpoint elements are a Line, or a Path whose Point[] Tag supplies the endpoints
            // as its first two entries.
            Point p1, p2;
            if (element is Line l)
            {
                p1 = new Point(l.X1, l.Y1); p2 = new Point(l.X2, l.Y2);
            }
            else if (element is Path pathDims && pathDims.Tag is Point[] ptsDims)
            {
                // A Point[] Tag reaching this branch has fewer than three entries, since longer
                // ones were handled as arcs.
                p1 = ptsDims[0]; p2 = ptsDims[1];
            }
            else if (element is Shape sShape)
            {
                // Any other shape only gets thickness, dashes and caps. "Arrow" is not a
                // PenLineCap name, so its TryParse fails and that cap is left as it was.
                sShape.StrokeThickness = p.Thickness;
                sShape.StrokeDashArray = p.DashArray;
                if (Enum.TryParse<PenLineCap>(p.StartCapTag, out var sc)) sShape.StrokeStartLineCap = sc;
                if (Enum.TryParse<PenLineCap>(p.EndCapTag, out var ec)) sShape.StrokeEndLineCap = ec;
                return;
            }
            else return;

            // An arrow on either end needs a Path. A Line is replaced by a new Path at the same
            // child index with its Left/Top, rotation, Name and Z-index, so it stays in place, and
            // the new Path gets its events attached and is selected.
            if (p.StartCapTag == "Arrow" || p.EndCapTag == "Arrow")
            {
                Path pArr;
                if (element is Path existingPath)
                    pArr = existingPath;
                else
                {
                    // The new Path's Tag keeps both endpoints, so a later call reaches the Point[]
                    // branch again.
                    pArr = new Path { Tag = new Point[] { p1, p2 }, Name = element.Name, RenderTransform = element.RenderTransform, RenderTransformOrigin = element.RenderTransformOrigin };
                    Canvas.SetLeft(pArr, Canvas.GetLeft(element)); Canvas.SetTop(pArr, Canvas.GetTop(element)); Panel.SetZIndex(pArr, Panel.GetZIndex(element));
                    int idxArr = DrawingCanvas.Children.IndexOf(element);
                    DrawingCanvas.Children.RemoveAt(idxArr);
                    DrawingCanvas.Children.Insert(idxArr, pArr);
                    AttachEventsToElement(pArr);
                    SelectElement(pArr);
                }
                pArr.Stroke = _currentStrokeBrush;
                pArr.StrokeThickness = p.Thickness;
                pArr.StrokeDashArray = p.DashArray;
                // Fill uses the stroke brush so the arrowheads are drawn solid.
                pArr.Fill = _currentStrokeBrush;

                bool sArr = p.StartCapTag == "Arrow";
                bool eArr = p.EndCapTag == "Arrow";
                pArr.Data = GeometryProvider.CreateArrowGeometry(p1, p2, p.Thickness, sArr, eArr);
            }
            else
            {
                // With no arrow, a two-point arrow Path is turned back into a Line at the same
                // index, so switching arrows off restores a plain Line.
                Line newLine;
                if (element is Line existingLine)
                {
                    newLine = existingLine;
                }
                else
                {
                    newLine = new Line
                    {
                        X1 = p1.X,
                        Y1 = p1.Y,
                        X2 = p2.X,
                        Y2 = p2.Y,
                        Name = element.Name, RenderTransform = element.RenderTransform, RenderTransformOrigin = element.RenderTransformOrigin
                    };
                    Canvas.SetLeft(newLine, Canvas.GetLeft(element)); Canvas.SetTop(newLine, Canvas.GetTop(element)); Panel.SetZIndex(newLine, Panel.GetZIndex(element));
                    int idx = DrawingCanvas.Children.IndexOf(element);
                    DrawingCanvas.Children.RemoveAt(idx);
                    DrawingCanvas.Children.Insert(idx, newLine);
                    AttachEventsToElement(newLine);
                    SelectElement(newLine);
                }
                newLine.Stroke = _currentStrokeBrush;
                newLine.StrokeThickness = p.Thickness;
                newLine.StrokeDashArray = p.DashArray;
                // Tags such as Flat, Round, Square or Triangle parse to caps; unknown tags leave
                // the current cap unchanged.
                if (Enum.TryParse<PenLineCap>(p.StartCapTag, out var sc)) newLine.StrokeStartLineCap = sc;
                if (Enum.TryParse<PenLineCap>(p.EndCapTag, out var ec)) newLine.StrokeEndLineCap = ec;
            }
        }
        #endregion
        
        #region Met à jour le bouton de style de ligne pour refléter les valeurs actuelles du style de ligne
        
        /// <summary>
        /// Refreshes the toolbar's thickness readout and its sample stroke. Exactly one of the line
        /// preview and the arrow preview is visible, depending on whether either end is an arrow.
        /// </summary>
        private void UpdateLineStyleButton(double thick, DoubleCollection dash, string startTag, string endTag)
        {
            // S'assurer que les éléments UI existent
            if (ToolbarLinePreview == null || ToolbarArrowPreview == null || BtnLineStyle == null) return;

            // Mise à jour du texte
            double mmVal = thick / Constants.PxPerMm;
            if (ToolbarThicknessValue != null) ToolbarThicknessValue.Text = $"{mmVal:F1}";
            if (ToolbarThicknessUnit != null) ToolbarThicknessUnit.Text = "mm";

            bool hasArrow = startTag == "Arrow" || endTag == "Arrow";
            // The preview thickness is clamped to the range 2 to 4 pixels: a thickness of 1 draws
            // as 2, 6 draws as 4, and 3 stays 3.
            double displayThick = Math.Max(2, Math.Min(thick, 4));
            // Copies the dash pattern so the preview does not share the same collection instance;
            // null or an empty pattern gives null, which draws a solid preview.
            DoubleCollection? displayDash = (dash != null && dash.Count > 0) ? new DoubleCollection(dash) : null;

            if (hasArrow)
            {
                ToolbarLinePreview.Visibility = Visibility.Collapsed;
                ToolbarArrowPreview.Visibility = Visibility.Visible;
                ToolbarArrowPreview.Stroke = _currentStrokeBrush;
                ToolbarArrowPreview.Fill = _currentStrokeBrush;
                ToolbarArrowPreview.StrokeThickness = displayThick;
                ToolbarArrowPreview.StrokeDashArray = displayDash;
                // The arrow sample is a 60-unit horizontal segment from the origin, with an
                // arrowhead on each end whose tag is "Arrow".
                ToolbarArrowPreview.Data = GeometryProvider.CreateArrowGeometry(new Point(0, 0), new Point(60, 0), displayThick, startTag == "Arrow", endTag == "Arrow");
            }
            else
            {
                ToolbarArrowPreview.Visibility = Visibility.Collapsed;
                ToolbarLinePreview.Visibility = Visibility.Visible;
                ToolbarLinePreview.Stroke = _currentStrokeBrush;
                ToolbarLinePreview.StrokeThickness = displayThick;
                ToolbarLinePreview.StrokeDashArray = displayDash;
                if (Enum.TryParse<PenLineCap>(startTag, out var sc)) ToolbarLinePreview.StrokeStartLineCap = sc;
                if (Enum.TryParse<PenLineCap>(endTag, out var ec)) ToolbarLinePreview.StrokeEndLineCap = ec;
            }
        }
        #endregion
        #endregion

        #region Flyout Foncts et events
        
        #region Gère le clic sur le bouton de sélection/changement de police
        /// <summary>
        /// Opens the font picker for the selected text, or for the defaults used by new text when
        /// no TextBlock is selected.
        /// </summary>
        private void BtnFont_Click(object sender, RoutedEventArgs e)
        {
            if (_activeFloatingTextBox != null)
            {
                // Committing the floating text first turns it into an element before the dialog
                // takes focus.
                FinalizeTextCreation();
            }

            FrameworkElement selectedText = _selectedElement;
            TextBlock? targetText = GetTargetTextBlock(_selectedElement);

            FontFamily fam;
            double size;
            FontWeight wt;
            FontStyle st;
            TextDecorationCollection deco;
            TextAlignment align;
            VerticalAlignment vAlign;
            TextWrapping wrap;

            // The picker starts from the selected text's own values; without a selected text it
            // starts from the defaults, with a fixed Left, Top, no-wrap layout.
            if (targetText != null)
            {
                fam = targetText.FontFamily;
                size = targetText.FontSize;
                wt = targetText.FontWeight;
                st = targetText.FontStyle;
                deco = targetText.TextDecorations;
                align = targetText.TextAlignment;
                vAlign = targetText.VerticalAlignment;
                wrap = targetText.TextWrapping;
            }
            else
            {
                fam = _currentFontFamily;
                size = _currentFontSize;
                wt = _currentFontWeight;
                st = _currentFontStyle;
                deco = _currentTextDecorations;
                align = TextAlignment.Left; 
                vAlign = VerticalAlignment.Top; 
                wrap = TextWrapping.NoWrap; 
            }

            FontPickerWindow picker = new FontPickerWindow(fam, size, wt, st, deco, align, vAlign, wrap);
            picker.Owner = this;

            // Nothing changes unless the dialog returns true. SaveState runs before any property
            // is written, so whatever it records reflects the text before the picker's values are
            // applied.
            if (picker.ShowDialog() == true)
            {
                SaveState();

                // The picker's values become the defaults even when an existing text is edited, so
                // the next new text uses them too.
                _currentFontFamily = picker.SelectedFontFamily;
                _currentFontSize = picker.SelectedFontSize;
                _currentFontWeight = picker.SelectedWeight;
                _currentFontStyle = picker.SelectedStyle;
                _currentTextDecorations = picker.SelectedDecorations;
                _currentTextAlignment = picker.SelectedTextAlignment;
                _currentVerticalAlignment = picker.SelectedVerticalAlignment;
                _currentTextWrapping = picker.SelectedTextWrapping;

                if (targetText != null)
                {
                    targetText.FontFamily = picker.SelectedFontFamily;
                    targetText.FontSize = picker.SelectedFontSize;
                    targetText.FontWeight = picker.SelectedWeight;
                    targetText.FontStyle = picker.SelectedStyle;
                    targetText.TextDecorations = picker.SelectedDecorations;
                    targetText.TextAlignment = picker.SelectedTextAlignment;
                    targetText.VerticalAlignment = picker.SelectedVerticalAlignment;
                    targetText.TextWrapping = picker.SelectedTextWrapping;

                    // Focus returns to the canvas, and reselection is queued with BeginInvoke so
                    // it runs after this handler returns.
                    DrawingCanvas.Focus();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectElement(selectedText);
                    }));
                }
            }
        }

        #endregion
        #endregion

        #region Général Events

        /// <summary>
        /// Works out which tool a main button starts. A checked item in its menu wins, then the
        /// sub-tool remembered for that button, and otherwise the button's own Tag. An empty result
        /// activates nothing.
        /// </summary>
        private void BtnTool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                string tag = btn.Tag?.ToString() ?? "";
                // Si ce bouton possède un menu contextuel, on vérifie quel élément est coché par l'utilisateur
                if (btn.ContextMenu != null)
                {
                    string? checkedTag = null;

                    // Only the first checked item counts.
                    foreach (var item in btn.ContextMenu.Items)
                    {
                        if (item is MenuItem subItem && subItem.IsChecked)
                        {
                            checkedTag = subItem.Tag?.ToString();
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(checkedTag))
                    {
                        tag = checkedTag; // On utilise "RectangleCenter" au lieu de "Rectangle" même si le bouton principal est "Rectangle"
                    }
                    else
                    {
                        // Sinon, on rafraîchit depuis les mémoires
                        if (btn == BtnToolRect)
                        {
                            if (!string.IsNullOrEmpty(_lastRectangleSubTool))
                            {
                                tag = _lastRectangleSubTool;
                            }
                        }
                        else if (btn == BtnToolEllipse && !string.IsNullOrEmpty(_lastEllipseSubTool))
                        {
                            tag = _lastEllipseSubTool;
                        }
                        else if (btn == BtnToolArc && !string.IsNullOrEmpty(_lastArcSubTool))
                        {
                            tag = _lastArcSubTool;
                        }
                        else if (btn == BtnToolDim && !string.IsNullOrEmpty(_lastDimSubTool))
                        {
                            tag = _lastDimSubTool;
                        }
                        else if (btn == BtnToolPoly && !string.IsNullOrEmpty(_lastPolySubTool))
                        {
                            tag = _lastPolySubTool;
                        }
                        else if (btn == BtnToolBezier && !string.IsNullOrEmpty(_LastBezierSubTool))
                        {
                            tag = _LastBezierSubTool;
                        }
                    }
                }

                // For example, the rectangle button with the "RectangleCenter" item checked
                // activates "RectangleCenter" rather than its own tag.
                if (!string.IsNullOrEmpty(tag)) SetActiveTool(tag);
            }
        }

        /// <summary>
        /// Right-click opens the sub-tool menu below the button. Setting PlacementTarget is what
        /// lets BtnSubTool_Click find the owning button later.
        /// </summary>
        private void BtnToolWithMenu_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
                e.Handled = true; // On arrête l'event pour éviter que ça déclenche le BtnTool_Click classique
            }
        }

        private void TxtInput_PreventMenuClose(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // Empêche le menu de se refermer lors du clic dans le champ de texte
            // A left click focuses the box only when focus is not already inside it, so a click in
            // the text does not refocus it.
            if (sender is TextBox tb && e.ChangedButton == MouseButton.Left && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
            }
        }

        /// <summary>
        /// Handles a sub-tool choice from a button's menu. The item's Tag is the tool name, and the
        /// owning button is found through the menu's PlacementTarget; when that is not a Button,
        /// nothing happens.
        /// </summary>
        private void BtnSubTool_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem checkedItem)) return;
            string? toolNameStr = checkedItem.Tag as string;
            if (toolNameStr == null) return;
            
            if (checkedItem.Parent is ContextMenu cm)
            {
                if (cm.PlacementTarget is Button mainBtn)
                {
                    cm.IsOpen = false;
                    if (checkedItem.Icon is FrameworkElement itemIconElem)
                    {
                        // The icon is cloned because a WPF element can have only one visual
                        // parent, and the original stays in the menu item.
                        mainBtn.Content = CloneUiElementForIcon(itemIconElem);
                    }
                    // Clearing every item first keeps exactly one item checked and bold.
                    foreach (var item in cm.Items)
                    {
                        if (item is MenuItem mi)
                        {
                            mi.IsChecked = false;
                            mi.FontWeight = FontWeights.Normal;
                        }
                    }
                    checkedItem.IsChecked = true;
                    checkedItem.FontWeight = FontWeights.Bold;
                    
                    // Takes the tooltip text from a string, TextBlock or string-content header;
                    // any other header leaves the button's tooltip unchanged.
                    string tooltipText = "";
                    if (checkedItem.Header is string strHdr) tooltipText = strHdr;
                    else if (checkedItem.Header is TextBlock tbHdr) tooltipText = tbHdr.Text;
                    else if (checkedItem.Header is ContentControl cHdr && cHdr.Content is string sHdr) tooltipText = sHdr;
                    
                    if (!string.IsNullOrEmpty(tooltipText))
                    {
                        mainBtn.ToolTip = tooltipText + " (Clic Droit pour options)";
                    }
                    
                    // The choice is remembered per button for the BtnTool_Click fallback.
                    if (mainBtn == BtnToolRect) _lastRectangleSubTool = toolNameStr;
                    else if (mainBtn == BtnToolEllipse) _lastEllipseSubTool = toolNameStr;
                    else if (mainBtn == BtnToolArc) _lastArcSubTool = toolNameStr;
                    else if (mainBtn == BtnToolDim) _lastDimSubTool = toolNameStr;
                    else if (mainBtn == BtnToolPoly) _lastPolySubTool = toolNameStr;
                    else if (mainBtn == BtnToolBezier) _LastBezierSubTool = toolNameStr;

                    SetActiveTool(toolNameStr);
                    
                    // Errors from saving are swallowed so picking a tool never fails.
                    // SetActiveTool has already saved once, so the configuration is written twice
                    // here.
                    try { SaveConfig(); } catch { }
                }
            }
        }

        /// <summary>
        /// Makes a deep copy through a XAML save and parse round trip; bindings and event handlers
        /// are not carried over, and any failure returns null.
        /// </summary>
        private FrameworkElement? CloneUiElementForIcon(FrameworkElement? source)
        {
            if (source == null) return null;
            try
            {
                string xaml = System.Windows.Markup.XamlWriter.Save(source);
                return System.Windows.Markup.XamlReader.Parse(xaml) as FrameworkElement;
            }
            catch { return null; }
        }

        /// <summary>
        /// Records the active tool, then updates the cursor and the button visuals. It saves the
        /// configuration on every call and ignores any error.
        /// </summary>
        private void SetActiveTool(string toolName)
        {
            _activeToolName = toolName;

            // Curseur pour le canvas
            if (toolName == "Sélectionner")
            {
                DrawingCanvas.Cursor = Cursors.Arrow;
            }
            else
            {
                DrawingCanvas.Cursor = toolName == "Texte" ? Cursors.IBeam : Cursors.Pen;
            }

            // Couleur des boutons
            UpdateToolButtonsVisuals(toolName);

            // Sauvegarde en temps réel 

            try { SaveConfig(); } catch { } 
        }

        /// <summary>
        /// Highlights the button of the active tool and syncs the checked item and icon in each
        /// button's menu.
        /// </summary>
        private void UpdateToolButtonsVisuals(string toolName)
        {
            if (PanelTools == null) return;
            
            foreach (var child in PanelTools.Children)
            {
                if (child is Button btn)
                {
                    string btnTag = btn.Tag?.ToString() ?? "";
                    
                    // Sub-tool names map onto their main button's tag: "RectangleCenter"
                    // highlights the "Rectangle" button, and "DimAngular" or "DimProjected"
                    // highlight "DimLinear".
                    bool isActiveMain = btnTag == toolName || 
                                       (btnTag == "Rectangle" && toolName == "RectangleCenter") ||
                                       (btnTag == "Cercle" && toolName == "CercleCenter") ||
                                       (btnTag == "DimLinear" && (toolName == "DimAngular" || toolName == "DimProjected")) ||
                                       (btnTag == "Arc" && toolName == "ConcentricArc") ||
                                       (btnTag == "BezierQuad" && toolName == "BezierCubic") ||
                                       (btnTag == "Polyligne" && toolName == "Polygone");

                    // Mise à jour du check dans le contextMenu associé s'il existe
                    if (btn.ContextMenu != null)
                    {
                        bool hasMatchInMenu = false;
                        foreach (var item in btn.ContextMenu.Items)
                        {
                            if (item is MenuItem mi)
                            {
                                // Matching is ordinal, so the tool name must equal the item Tag
                                // exactly, including case and accents.
                                bool match = string.Equals(mi.Tag?.ToString(), toolName, StringComparison.Ordinal);
                                mi.IsChecked = match;
                                mi.FontWeight = match ? FontWeights.Bold : FontWeights.Normal;
                                
                                if (match)
                                {
                                    hasMatchInMenu = true;
                                    // Mise à jour de l'icône du bouton principal avec celle de l'élément coché
                                    if (mi.Icon is FrameworkElement itemIconElem)
                                    {
                                        FrameworkElement? clone = CloneUiElementForIcon(itemIconElem);
                                        if (clone != null)
                                        {
                                            btn.Content = clone;
                                        }
                                    }
                                }
                            }
                        }
                        // Any matching menu item also highlights its button, which covers
                        // sub-tools missing from the mapping above.
                        if (hasMatchInMenu) isActiveMain = true;
                    }

                    if (isActiveMain)
                    {
                        // The active button gets a light blue background with a sky-blue border;
                        // inactive buttons get transparent ones.
                        btn.Background = new SolidColorBrush(Color.FromRgb(200, 230, 255));
                        btn.BorderBrush = System.Windows.Media.Brushes.DeepSkyBlue;
                    }
                    else
                    {
                        btn.Background = System.Windows.Media.Brushes.Transparent;
                        btn.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    }
                }
            }
        }
    }
        #endregion
}
