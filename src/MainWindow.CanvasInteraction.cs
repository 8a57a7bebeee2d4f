/*
 * Handles the interactive side of the main window's drawing canvas. It creates an in-place TextBox
 * for typed text, wires click handlers onto shapes and onto the text inside dimension canvases,
 * and sends double-clicks to the dimension editor or the plain text editor. A left click with the
 * select tool updates the single selection or the Ctrl-built multi-selection and captures the
 * mouse. The window's mouse-move and button-up overrides then drag every selected element by
 * grid-snapped deltas through OffsetElement, which moves each kind of shape in its own way. These
 * handlers share the selection fields, the drag flag with its last point, and the grid manager's
 * snapping; the geometry helpers snap directions to angle steps, read rotations, place labels
 * beside measurement lines and build faded file previews.
 */
using AutoUpdaterDotNET;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Xml.Linq;

namespace MiniVectorDraw
{
    public partial class MainWindow : Window
    {
        #region TextObject Management

        private void CreateFloatingTextBox(Point position, string initialText, Brush color, double size, Brush? background)
        {
            // Only one floating box exists at a time, so a box still open is committed before the
            // new one replaces the shared field.
            if (_activeFloatingTextBox != null)
            {
                FinalizeTextCreation(); 
            }
            
            // A size of zero means no size was given, so the current toolbar font size is used.
            if (size == 0)
            {
                size = _currentFontSize;
            }
            
            // AcceptsReturn is false, so Enter never reaches the text directly; the KeyDown
            // handler below decides between committing and inserting a line break.
            _activeFloatingTextBox = new TextBox
            {
                Text = initialText,
                Foreground = color,
                Background = background ?? Brushes.White,
                FontSize = size,
                FontFamily = _currentFontFamily,
                FontWeight = _currentFontWeight,
                FontStyle = _currentFontStyle,
                TextDecorations = _currentTextDecorations,
                TextAlignment = _currentTextAlignment,
                TextWrapping = _currentTextWrapping,
                VerticalContentAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Blue,
                Padding = new Thickness(2),
                AcceptsReturn = false,
                MinWidth = 50,
                ToolTip = "Entrée : Valider\nShift + Entrée : Nouvelle ligne"
            };

            Canvas.SetLeft(_activeFloatingTextBox, position.X);
            Canvas.SetTop(_activeFloatingTextBox, position.Y);

            // Clicking anywhere else commits the text, just as Enter does.
            _activeFloatingTextBox.LostFocus += (s, e) => FinalizeTextCreation();
            // Enter without Shift commits the text. Shift+Enter inserts a line break at the caret
            // by hand because AcceptsReturn is off. Escape throws the box away without committing.
            _activeFloatingTextBox.KeyDown += (s, e) => {
                if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) {
                    FinalizeTextCreation();
                    e.Handled = true;
                } else if (e.Key == Key.Enter) {
                    var caretIndex = _activeFloatingTextBox.CaretIndex;
                    _activeFloatingTextBox.Text = _activeFloatingTextBox.Text.Insert(caretIndex, Environment.NewLine);
                    _activeFloatingTextBox.CaretIndex = caretIndex + Environment.NewLine.Length;
                    e.Handled = true;
                } else if (e.Key == Key.Escape) {
                    // Escape discards the typed text, and if an existing TextBlock was being
                    // edited it is made visible again and the edit reference is cleared.
                    DrawingCanvas.Children.Remove(_activeFloatingTextBox);
                    _activeFloatingTextBox = null;
                    if (_textBlockBeingEdited != null) {
                        _textBlockBeingEdited.Visibility = Visibility.Visible;
                        _textBlockBeingEdited = null;
                    }
                }
            };

            DrawingCanvas.Children.Add(_activeFloatingTextBox);
            // Focus and SelectAll run once the box has loaded into the visual tree, so typing
            // replaces the initial text at once.
            _activeFloatingTextBox.Loaded += (s, e) => {
                _activeFloatingTextBox.Focus();
                _activeFloatingTextBox.SelectAll();
            };
        }

        #endregion

        #region Event Handlers & Element Interaction

        public void AttachEventsToElement(FrameworkElement element)
        {
            // Removing before adding keeps the handler attached only once, even when an element
            // passes through here several times.
            element.MouseLeftButtonDown -= Shape_MouseLeftButtonDown;
            element.MouseLeftButtonDown += Shape_MouseLeftButtonDown;

            // Dimension canvases are recognised either by a DimensionTag or by a string tag
            // starting with "Cotation". Their TextBlocks, whether direct children or wrapped in a
            // Border, get their own double-click handler.
            if (element is Canvas dimCanvas && (dimCanvas.Tag is DimensionTag || (dimCanvas.Tag as string)?.StartsWith("Cotation") == true))
            {
                foreach (var child in dimCanvas.Children)
                {
                    if (child is TextBlock tb)
                    {
                        tb.MouseLeftButtonDown -= DimensionText_MouseLeftButtonDown;
                        tb.MouseLeftButtonDown += DimensionText_MouseLeftButtonDown;
                        tb.IsHitTestVisible = true;
                        // A null background is not hit-tested in WPF, so a transparent brush makes
                        // the whole text area clickable, not only the glyphs.
                        if (tb.Background == null) tb.Background = Brushes.Transparent;
                    }
                    else if (child is Border border && border.Child is TextBlock innerTb)
                    {
                        innerTb.MouseLeftButtonDown -= DimensionText_MouseLeftButtonDown;
                        innerTb.MouseLeftButtonDown += DimensionText_MouseLeftButtonDown;
                        innerTb.IsHitTestVisible = true;
                        if (innerTb.Background == null) innerTb.Background = Brushes.Transparent;
                    }
                }
            }
        }

        private void DimensionText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBlock tb)) return;

            // Only double-clicks do anything here; single clicks pass on to the shape's own
            // handler.
            if (e.ClickCount == 2)
            {
                e.Handled = true;

                // A TextBlock wrapped in a Border inside a canvas is checked first. Only a
                // DimensionTag canvas opens the dimension editor; a string-tagged canvas edits the
                // text with the Border as the target.
                if (tb.Parent is Border border && border.Parent is Canvas parentDim)
                {
                    if (parentDim.Tag is DimensionTag)
                    {
                        EditDimensionText(parentDim);
                        return;
                    }
                    else
                    {
                        StartEditingText(tb, border);
                        return;
                    }
                }

                // Same rule for a TextBlock placed directly in the canvas. Anything else edits the
                // TextBlock as its own target.
                if (tb.Parent is Canvas dirParent)
                {
                    if (dirParent.Tag is DimensionTag)
                    {
                        EditDimensionText(dirParent);
                        return;
                    }
                    else
                    {
                        StartEditingText(tb, dirParent);
                        return;
                    }
                }

                StartEditingText(tb, tb);
            }
        }

        private void Element_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (sender is not FrameworkElement c) return;
            // When tooltips are switched off, the element's tooltip is cleared and the event is
            // marked handled, which stops it from opening. The tooltip stays null afterwards.
            if (!_isTooltipVisible) { c.ToolTip = null; e.Handled = true; return; }
        }

        private void Shape_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks select or drag shapes only while the select tool is active.
            if (_activeToolName != "Sélectionner")
            {
                return;
            }

            var shape = (FrameworkElement)sender;
            // Marking the event handled keeps the click from also reaching the canvas beneath the
            // shape.
            e.Handled = true;
            
            if (e.ClickCount == 2)
            {
                // A double-click on a DimensionTag canvas edits its value; otherwise a TextBlock
                // found in the shape is edited, unless it sits in a dimension canvas.
                if (shape is Canvas dimCanvas && dimCanvas.Tag is DimensionTag dtag)
                {
                    EditDimensionText(dimCanvas);
                    return;
                }

                var tb = GetTargetTextBlock(shape);
                if (tb != null)
                {
                    if (tb.Parent is Canvas parentDim && parentDim.Tag is DimensionTag dtag2)
                    {
                        EditDimensionText(parentDim);
                        return;
                    }

                    FrameworkElement targetShape = shape;
                    StartEditingText(tb, targetShape);
                    return;
                }
            }

            // The test is for Control alone, so Ctrl+Shift counts as a plain click. Ctrl toggles
            // membership and the highlight glow, and the primary element becomes the last one
            // added, or null once the list is empty.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (_multiSelectionList.Contains(shape))
                {
                    _multiSelectionList.Remove(shape);
                    shape.Effect = null;
                }
                else
                {
                    _multiSelectionList.Add(shape);
                    shape.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.DeepSkyBlue, BlurRadius = 15, Opacity = 1, ShadowDepth = 0 };
                }
                _selectedElement = _multiSelectionList.LastOrDefault();
            }
            else
            {
                // A plain click on an element already in the multi-selection keeps the group and
                // only makes it primary, so the drag that follows moves the whole group.
                if (!_multiSelectionList.Contains(shape)) { SelectElement(shape); }
                else { _selectedElement = shape; }
            }

            RefreshToolbarUi();
            // Locked elements can still be selected but never start a drag.
            if (BaseAdorner.GetIsLocked(shape)) return;
            _lastDragPoint = _gridManager.SnapToGrid(e.GetPosition(DrawingCanvas));
            _isDraggingActive = true;
            // Capturing the mouse keeps move and button-up events coming while the pointer leaves
            // the shape, until OnMouseLeftButtonUp releases it.
            shape.CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDraggingActive && _selectedElement != null && _activeToolName == "Sélectionner")
            {
                // Both the current point and the last point are grid-snapped, so with the grid on,
                // elements move in whole grid steps. For example, on a 10 px grid a move from 12
                // to 17 snaps 10 to 20, a delta of 10.
                var currentPoint = _gridManager.SnapToGrid(e.GetPosition(DrawingCanvas));
                double dx = currentPoint.X - _lastDragPoint.X;
                double dy = currentPoint.Y - _lastDragPoint.Y;
                // Moves inside the same grid cell give a zero delta and are skipped without
                // updating the last point.
                if (Math.Abs(dx) < 0.0001 && Math.Abs(dy) < 0.0001)
                {
                    return;
                }

                foreach (var item in _multiSelectionList) OffsetElement(item, dx, dy);
                // The group outline is shifted by the same delta only when more than one element
                // is selected.
                if (_globalSelectionBorder != null && _multiSelectionList.Count > 1)
                {
                    var l = Canvas.GetLeft(_globalSelectionBorder); if (double.IsNaN(l)) l = 0;
                    var t = Canvas.GetTop(_globalSelectionBorder); if (double.IsNaN(t)) t = 0;
                    Canvas.SetLeft(_globalSelectionBorder, l + dx); Canvas.SetTop(_globalSelectionBorder, t + dy);
                }
                _lastDragPoint = currentPoint;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_isDraggingActive)
            {
                // The capture belongs to the clicked shape, which a Ctrl-click may have just
                // removed from the selection, so it is released wherever it is.
                Mouse.Capture(null);
                _isDraggingActive = false;
            }
        }

        private void OffsetElement(FrameworkElement element, double dx, double dy)
        {
            // Locked elements are skipped here too, so a dragged group leaves its locked members
            // in place.
            if (BaseAdorner.GetIsLocked(element)) return;

            // 1. Handle Path tagged with Tags
            if (element is Path p && p.Tag is Tags tags)
            {
                for (int i = 0; i < tags.Points.Count; i++)
                {
                    var pt = tags.Points[i];
                    tags.Points[i] = new Point(pt.X + dx, pt.Y + dy);
                }
                // Frozen geometries cannot be changed, so a clone is taken before the transform is
                // set.
                if (p.Data.IsFrozen) p.Data = p.Data.Clone();
                // The stored points and the rendered geometry (through a TranslateTransform) move
                // by the same deltas, already grid-snapped by the caller.
                if (!(p.Data.Transform is TranslateTransform translate))
                {
                    translate = new TranslateTransform(0, 0);
                    p.Data.Transform = translate;
                }
                translate.X += dx;
                translate.Y += dy;
                return;
            }

            // 2. Handle Line
            if (element is Line line)
            {
                // Each endpoint is snapped on its own, so with the grid on, a line whose ends lie
                // off the grid is pulled onto it.
                var pt1 = new Point(line.X1 + dx, line.Y1 + dy);
                var pt2 = new Point(line.X2 + dx, line.Y2 + dy);
                if (_gridManager.IsMagnetActive)
                {
                    pt1 = _gridManager.SnapToGrid(pt1);
                    pt2 = _gridManager.SnapToGrid(pt2);
                }
                line.X1 = pt1.X; line.Y1 = pt1.Y;
                line.X2 = pt2.X; line.Y2 = pt2.Y;
                return;
            }

            // 3. Handle Path whose Tag holds its points, moved through Data.Transform
            if (element is Path genericPath && genericPath.Tag is System.Windows.Point[] pathPoints && pathPoints.Length >= 1)
            {
                // Only the first point is snapped, and all points and the transform move by that
                // point's real shift, so the shape keeps its exact proportions. For example, first
                // point (3,4) with dx=6 on a 10 px grid gives (9,4) snapped to (10,0), a shift of
                // (7,-4) for every point.
                var originalFirstPt = pathPoints[0];
                var tentativeFirstPt = new Point(originalFirstPt.X + dx, originalFirstPt.Y + dy);
                if (_gridManager.IsMagnetActive)
                {
                    tentativeFirstPt = _gridManager.SnapToGrid(tentativeFirstPt);
                }
                
                var deltaDx = tentativeFirstPt.X - originalFirstPt.X;
                var deltaDy = tentativeFirstPt.Y - originalFirstPt.Y;

                // Update the stored original points to maintain the full offset (an arc's fourth
                // entry holds its arrow flags, not a point)
                for (int i = 0; i < Math.Min(pathPoints.Length, 3); i++)
                {
                    pathPoints[i] = new Point(pathPoints[i].X + deltaDx, pathPoints[i].Y + deltaDy);
                }
                
                if (!(genericPath.Data.Transform is TranslateTransform translate))
                {
                    translate = new TranslateTransform(0, 0);
                    genericPath.Data.Transform = translate;
                }
                translate.X += deltaDx;
                translate.Y += deltaDy;
                return;
            }

            // 4. Handle Polyline with Stretch=None
            if (element is Polyline poly && poly.Stretch == Stretch.None)
            {
                for (int i = 0; i < poly.Points.Count; i++)
                {
                    var pt = poly.Points[i];
                    poly.Points[i] = new Point(pt.X + dx, pt.Y + dy);
                }
                return;
            }

            // 5. Fallback: Canvas dragging via Canvas.SetLeft/SetTop
            double l = Canvas.GetLeft(element); if (double.IsNaN(l)) l = 0;
            double t = Canvas.GetTop(element); if (double.IsNaN(t)) t = 0;
            Point newPos = new Point(l + dx, t + dy);
            if (_gridManager.IsMagnetActive) newPos = _gridManager.SnapToGrid(newPos);
            Canvas.SetLeft(element, newPos.X); Canvas.SetTop(element, newPos.Y);
            // Only the primary element refreshes the selection info, once per move.
            if (element == _selectedElement) UpdateSelectionInfo();
        }

        private void ActivateZalrolioGhosting(bool isGhostActive)
        {
            _zalrolioGhostingActive = isGhostActive;
            if (isGhostActive) MessageBox.Show("La Légende est activée. Attention aux échos du passé...", "Zalrolio Ghosting ON", MessageBoxButton.OK, MessageBoxImage.Information);
            else MessageBox.Show("Le fantôme de La Boutique est retourné au code.", "Zalrolio Ghosting OFF", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CheckForZalrolioEasterEgg(string textInput)
        {
            // The text is lowercased and everything but the letters a to z is removed, so spaces,
            // punctuation and accented letters are ignored before the comparison.
            string cleanInput = Regex.Replace(textInput.ToLower(), "[^a-z]", ""); 
            // A match flips the flag, and ActivateZalrolioGhosting stores that new value and shows
            // the matching message.
            if (cleanInput == "laboutiquearomu") { _zalrolioGhostingActive = !_zalrolioGhostingActive; ActivateZalrolioGhosting(_zalrolioGhostingActive); }
        }

        private void HandleZalrolioGhosting(TextBox tempBox)
        {
            CheckForZalrolioEasterEgg(tempBox.Text);
            // While active, each call has a one-in-five chance of adding a shape. It is a circle
            // or a square 20 to 50 px wide, centred up to 200 px from the box centre in a random
            // direction, and has a random colour with alpha 40 to 100 and a fill at half that
            // alpha.
            if (_zalrolioGhostingActive && _random.Next(5) == 0)
            {
                double cl = Canvas.GetLeft(tempBox); double ct = Canvas.GetTop(tempBox);
                double cx = cl + tempBox.ActualWidth / 2.0; double cy = ct + tempBox.ActualHeight / 2.0;
                double ao = _random.NextDouble() * 2 * Math.PI; double dr = _random.Next(0, 201);
                double gx = cx + Math.Cos(ao) * dr; double gy = cy + Math.Sin(ao) * dr;
                double sz = _random.Next(20, 51);
                Shape ghost = (_random.Next(2) != 0) ? new Ellipse() : new Rectangle();
                ghost.Width = sz; ghost.Height = sz;
                byte a = (byte)_random.Next(40, 101); byte r = (byte)_random.Next(0, 256); byte g = (byte)_random.Next(0, 256); byte b = (byte)_random.Next(0, 256);
                Color ghc = Color.FromArgb(a, r, g, b);
                ghost.Stroke = new SolidColorBrush(ghc); ghost.StrokeThickness = _random.Next(1, 4);
                // The ghost is not hit-testable, so it never captures clicks meant for real
                // shapes.
                ghost.Fill = new SolidColorBrush(Color.FromArgb((byte)(a / 2), r, g, b)); ghost.IsHitTestVisible = false;
                Canvas.SetLeft(ghost, gx - sz / 2.0); Canvas.SetTop(ghost, gy - sz / 2.0); DrawingCanvas.Children.Add(ghost);
            }
        }

        #endregion

        #region Helpers Geometric

        private Point SnapPointToAngle(Point origin, Point target, double angleIncrementDeg)
        {
            double dx = target.X - origin.X;
            double dy = target.Y - origin.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Points that are almost the same have no usable direction, so the target comes back
            // unchanged.
            if (dist < 0.0001) return target;

            double angleRad = Math.Atan2(dy, dx);
            double angleDeg = angleRad * 180.0 / Math.PI;
            // The angle is rounded to the nearest multiple of the step and the original length is
            // kept. For example, origin (0,0), target (10,1) and a 15° step give about 5.7°, which
            // rounds to 0°, so the result is about (10.05,0).
            double snappedDeg = Math.Round(angleDeg / angleIncrementDeg) * angleIncrementDeg;
            double snappedRad = snappedDeg * (Math.PI / 180.0);

            double nx = origin.X + dist * Math.Cos(snappedRad);
            double ny = origin.Y + dist * Math.Sin(snappedRad);
            return new Point(nx, ny);
        }
        private FrameworkElement? LoadPreviewElement(string filePath)
        {
            try
            {
                List<FrameworkElement> elements = new();
                // The extension test ignores case; a .vsdx is read through VsdxService, as the drop
                // does, and anything else that does not end in .mvdx is read as SVG.
                bool isMvdx = filePath.EndsWith(".mvdx", StringComparison.OrdinalIgnoreCase);

                if (isMvdx)
                {
                    elements = MvdxService.Load(filePath, out _);
                }
                else if (filePath.EndsWith(".vsdx", StringComparison.OrdinalIgnoreCase))
                {
                    elements = VsdxService.Load(filePath);
                }
                else
                {
                    elements = SvgService.LoadFromSvg(filePath);
                }

                // An empty drawing and any exception both return null, so callers cannot tell a
                // failed load from an empty file.
                if (elements.Count == 0) return null;

                // The preview is half transparent and cached as a bitmap; its string tag "UI"
                // marks it apart from the drawing's own elements.
                var container = new Canvas { Opacity = 0.5, Tag = "UI" };
                container.CacheMode = new BitmapCache(); 
                
                var bounds = CalculateElementsBounds(elements, isMvdx);
                // The bounds are kept in a field so later drag-preview code can reuse them without
                // measuring again.
                _dragPreviewBoundsCached = bounds; 

                // Shifting by the negative bounds origin puts the content's top-left at the
                // container's origin. For example, bounds at (120,80) sized 200×100 move every
                // element by (-120,-80) inside a 200×100 container.
                var offset = new Vector(-bounds.X, -bounds.Y);
                foreach (var el in elements) { ApplyOffsetToElement(el, offset); container.Children.Add(el); }

                container.Width = bounds.Width;
                container.Height = bounds.Height;
                return container;
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets only the stroke properties and leaves the fill untouched; a null dash array gives a
        /// solid line.
        /// </summary>
        private void ApplyStrokeOnly(Shape shape, Brush? stroke, double thickness, System.Windows.Media.DoubleCollection? dash)
        {
            shape.Stroke = stroke;
            shape.StrokeThickness = thickness;
            shape.StrokeDashArray = dash;
        }

        private double? GetRotationAngle(FrameworkElement? el)
        {
            if (el == null) return null;
            // RenderTransform is checked before LayoutTransform, and the first RotateTransform
            // wins, either at top level or as a direct child of a TransformGroup. Nested groups
            // are not searched.
            foreach (var tr in new Transform?[] { el.RenderTransform, el.LayoutTransform })
            {
                if (tr == null) continue;
                if (tr is RotateTransform rt) return rt.Angle;
                if (tr is TransformGroup tg) foreach (var c in tg.Children) if (c is RotateTransform rt2) return rt2.Angle;
            }

            // Check Path.Data.Transform
            if (el is Path p)
            {
                // For paths the geometry's own transform is checked last. A null result means no
                // rotation was found, which is not the same as an angle of 0.
                System.Windows.Media.Transform? dt = p.Data?.Transform;
                if (dt is RotateTransform rt3) return rt3.Angle;
                if (dt is TransformGroup tg2) foreach (var c in tg2.Children) if (c is RotateTransform rt4) return rt4.Angle;
            }
            return null;
        }

        private void PlaceDimensionText(Canvas dimCanvas, TextBlock tb, Line measurementLine, double perpOffset = 8)
        {
            if (dimCanvas == null || tb == null || measurementLine == null) return;
            
            double cx = (measurementLine.X1 + measurementLine.X2) / 2.0;
            double cy = (measurementLine.Y1 + measurementLine.Y2) / 2.0;
            
            double dx = measurementLine.X2 - measurementLine.X1;
            double dy = measurementLine.Y2 - measurementLine.Y1;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // For a zero-length line the length is set to 1 so the division cannot fail; the
            // normal is then zero and the text sits on the midpoint.
            if (dist < 1e-6) dist = 1.0;
            
            // (-dy, dx) divided by the length is the unit normal. For a line from (0,0) to (100,0)
            // the text centre lands at (50,8), below the line because the y axis points down, with
            // an angle of 0°.
            double px = -dy / dist;
            double py = dx / dist;
            
            double tx = cx + px * perpOffset;
            double ty = cy + py * perpOffset;
            
            double angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            
            // Measuring and arranging at once gives ActualWidth and ActualHeight before layout
            // runs, so the text can be centred on the offset point straight away.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.Arrange(new Rect(0, 0, tb.DesiredSize.Width, tb.DesiredSize.Height));
            
            // Rotating about the centre keeps the text centred on the offset point whatever the
            // line's angle.
            tb.RenderTransformOrigin = new Point(0.5, 0.5);
            tb.RenderTransform = new RotateTransform(angleDeg);
            
            Canvas.SetLeft(tb, tx - tb.ActualWidth / 2.0);
            Canvas.SetTop(tb, ty - tb.ActualHeight / 2.0);
        }

        #endregion
    }
}
