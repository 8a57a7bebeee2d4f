/*
 * Finishes a shape once the user stops drawing: freehand polylines become smoothed paths, lines
 * with arrow caps become arrow paths, and each path stores the curve or arc data it needs in its
 * Tag before events are attached and the result is selected. The normalize methods move a shape's
 * Canvas.Left/Top to the top-left of its own bounds and shift the geometry, points and Tag data
 * back by the same amount, so local coordinates start near 0,0 while the shape stays in place on
 * screen. Text finishing either turns the floating TextBox into a Border holding a TextBlock, or
 * writes the edit back into the TextBlock that StartEditingText hid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
    public partial class MainWindow
    {
        /// <summary>
        /// Picks a branch by the element being drawn and the active tool, testing the branches in
        /// order. A Line with an arrow cap becomes an arrow path whatever the tool. An element that
        /// matches no earlier branch is normalized only if it is a Shape, then wired up and
        /// selected.
        /// </summary>
        private void FinalizeDrawing()
        {
            if (_currentDrawingElement is Polyline p && _activeToolName == "Crayon")
            {
                // Finds the top-left of the stroke; for points (30,40) and (50,20) this gives minX
                // 30 and minY 20.
                double minX = Double.MaxValue, minY = Double.MaxValue;
                foreach (Point pt in p.Points)
                {
                    if (pt.X < minX) minX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                }

                // Shifts every point by that corner, so the example becomes (0,20) and (20,0), and
                // the path is later placed at Left 30, Top 20 so it appears where it was drawn.
                PointCollection normPoints = new PointCollection();
                foreach (Point pt in p.Points)
                    normPoints.Add(new Point(pt.X - minX, pt.Y - minY));

                // The smoothed path is built from the shifted points, so its geometry is local to
                // the stroke's corner.
                Path smoothPath = GeometryProvider.ConvertPolylineToSmoothPath(normPoints, _currentSmoothingTolerance);
                
                // The Tag keeps the unsmoothed points and the tolerance next to the smoothed
                // geometry.
                smoothPath.Tag = new Tags
                {
                    Kind = "SmoothPath",
                    Points = normPoints,
                    Smoothing = _currentSmoothingTolerance
                };
                
                // The polyline's brush is frozen before the new path shares it; after that, the
                // brush can no longer be changed through either shape.
                Brush? freezeStroke = p.Stroke;
                if (freezeStroke != null && freezeStroke.CanFreeze) freezeStroke.Freeze();

                bool isStartArrow = _currentStartCapTag == "Arrow";
                bool isEndArrow = _currentEndCapTag == "Arrow";

                // With an arrow at either end, the smooth curve and the arrowheads are merged into
                // one GeometryGroup, which replaces the path's Data.
                smoothPath.Data = GeometryProvider.AddArrowHeads(smoothPath.Data, normPoints, isStartArrow, isEndArrow, p.StrokeThickness);

                smoothPath.Stroke = freezeStroke;
                smoothPath.StrokeThickness = p.StrokeThickness;
                smoothPath.StrokeDashArray = p.StrokeDashArray;
                // Arrow ends get Triangle caps; other ends keep the caps the polyline had.
                smoothPath.StrokeStartLineCap = isStartArrow ? PenLineCap.Triangle : p.StrokeStartLineCap;
                smoothPath.StrokeEndLineCap = isEndArrow ? PenLineCap.Triangle : p.StrokeEndLineCap;
                // Fill stays null so the open curve is not filled.
                smoothPath.Fill = null;
                smoothPath.Name = p.Name;

                Canvas.SetLeft(smoothPath, minX);
                Canvas.SetTop(smoothPath, minY);

                // The path replaces the polyline on the canvas and takes over its Name.
                DrawingCanvas.Children.Remove(p);
                DrawingCanvas.Children.Add(smoothPath);
                AttachEventsToElement(smoothPath);
                // Selection is queued on the dispatcher at Render priority instead of running now,
                // so it happens after this method returns and the new path is already in the tree.
                Dispatcher.BeginInvoke(new Action(() => SelectElement(smoothPath)), System.Windows.Threading.DispatcherPriority.Render);
            }
            else if (_currentDrawingElement is Line l && (_currentStartCapTag == "Arrow" || _currentEndCapTag == "Arrow"))
            {
                // Teste auf individuelle Endungen von Line im Tag-Array
                bool isStart = _currentStartCapTag == "Arrow";
                // A bool[] Tag on the line overrides the current cap settings for each end; the
                // array must hold at least two entries, start first, then end.
                bool isEnd   = _currentEndCapTag == "Arrow";
                if (l.Tag is bool[] arrowTags) {
                    isStart = arrowTags[0];
                    isEnd   = arrowTags[1];
                }

                // As with the stroke, the endpoints are made local to their top-left corner: a
                // line from (100,50) to (40,80) becomes (60,0) to (0,30), placed at Left 40, Top
                // 50.
                double minX = Math.Min(l.X1, l.X2);
                double minY = Math.Min(l.Y1, l.Y2);

                Point start = new Point(l.X1 - minX, l.Y1 - minY);
                Point end = new Point(l.X2 - minX, l.Y2 - minY);

                // Fill uses the stroke brush so the arrowheads in the geometry are drawn solid;
                // the Tag keeps the local start and end points.
                Path arrowPath = new Path
                {
                    Stroke = l.Stroke,
                    StrokeThickness = l.StrokeThickness,
                    StrokeDashArray = l.StrokeDashArray,
                    Fill = l.Stroke,
                    Tag = new Point[] { start, end },
                    Name = l.Name,
                    Data = GeometryProvider.CreateArrowGeometry(start, end, l.StrokeThickness, isStart, isEnd)
                };

                Canvas.SetLeft(arrowPath, minX);
                Canvas.SetTop(arrowPath, minY);
                DrawingCanvas.Children.Remove(l);
                DrawingCanvas.Children.Add(arrowPath);
                AttachEventsToElement(arrowPath);
                SelectElement(arrowPath);
            }
            else if (_activeToolName == "Arc" && _currentDrawingElement is Path ap)
            {
                // Arc paths only need their geometry shifted, and NormalizeShape moves any Tag
                // points along with it.
                NormalizeShape(ap);
                AttachEventsToElement(ap);
                SelectElement(ap);
            }
            else if (_currentDrawingElement is Path cap && _activeToolName == "ConcentricArc")
            {
                // Zentrierter Kreisbogen
                cap.Name = GenerateName("ConcentricArc");

                // Endpunkt persistieren, bevor wir normalisieren
                ConcentricArcTag tag = new ConcentricArcTag
                {
                    Center = _concentricArcCenter,
                    RadiusX = _concentricArcRadiusX,
                    RadiusY = _concentricArcRadiusY,
                    StartPoint = _concentricArcStartPoint,
                    EndPoint = Mouse.GetPosition(DrawingCanvas),
                    IsStartArrow = _currentStartCapTag == "Arrow",
                    IsEndArrow = _currentEndCapTag == "Arrow"
                };

                // With the grid magnet on, the stored end point is snapped to the grid, so it is
                // not the raw mouse position.
                if (_gridManager.IsMagnetActive)
                {
                    tag.EndPoint = _gridManager.SnapToGrid(tag.EndPoint);
                }

                // The Tag must be set before NormalizeShape, because that call shifts Center,
                // StartPoint and EndPoint by the same offset as the geometry; if it were set
                // afterwards, these points would stay in canvas coordinates.
                cap.Tag = tag;

                NormalizeShape(cap);
                AttachEventsToElement(cap);
                SelectElement(cap);
            }
            else if ((_activeToolName == "BezierQuad" || _activeToolName == "BezierCubic") && _currentDrawingElement is Path bezierPath) {
                // Normalize and attach events
                NormalizeShape(bezierPath);
                AttachEventsToElement(bezierPath);
                SelectElement(bezierPath);
            } else if (_currentDrawingElement != null) {
                // Elements that are not Shapes skip normalization and are only wired up and
                // selected.
                if (_currentDrawingElement is Shape sh) NormalizeShape(sh);
                AttachEventsToElement(_currentDrawingElement);
                SelectElement(_currentDrawingElement);
            }
        }

        /// <summary>
        /// Ends the floating TextBox in one of two ways. If StartEditingText set
        /// _textBlockBeingEdited, the hidden original is shown again and updated; otherwise a new
        /// Border holding a TextBlock is built from the box. Either way the TextBox is taken off
        /// the canvas, and empty or whitespace-only text neither changes nor creates anything.
        /// </summary>
        private void FinalizeTextCreation()
        {
            if (_activeFloatingTextBox == null) return;
            
            TextBox activeTextBox = _activeFloatingTextBox;
            // Trim removes leading and trailing whitespace, so text made only of spaces counts as
            // empty below; a null Text gives null.
            string finalText = activeTextBox.Text?.Trim();
            
            double textBoxWidth = activeTextBox.Width;
            double textBoxHeight = activeTextBox.Height;
            // Without an explicit size, the laid-out ActualWidth and ActualHeight are used.
            if (double.IsNaN(textBoxWidth)) textBoxWidth = activeTextBox.ActualWidth;
            if (double.IsNaN(textBoxHeight)) textBoxHeight = activeTextBox.ActualHeight;
            
            Brush textBoxBackground = activeTextBox.Background; // Nur die ursprünglich gewählte Farbe!

            // The field is cleared before the TextBox is removed, so any call that comes back here
            // in the meantime stops at the null guard at the top.
            _activeFloatingTextBox = null;
            DrawingCanvas.Children.Remove(activeTextBox);

            if (_textBlockBeingEdited != null)
            {
                FrameworkElement objectToReveal = _textBlockBeingEdited;
                // When the TextBlock sits in a Border, the Border is what was hidden, so the
                // Border is shown again and selected.
                if (_textBlockBeingEdited.Parent is Border parentBorder) objectToReveal = parentBorder;
                
                objectToReveal.Visibility = Visibility.Visible;

                // Empty text leaves the old content unchanged, so clearing the box does not delete
                // the existing text.
                if (!string.IsNullOrEmpty(finalText))
                {
                    _textBlockBeingEdited.Text = finalText;
                    _textBlockBeingEdited.TextAlignment = activeTextBox.TextAlignment;
                    _textBlockBeingEdited.TextWrapping = activeTextBox.TextWrapping;
                    _textBlockBeingEdited.VerticalAlignment = activeTextBox.VerticalContentAlignment;
                    
                    // Only a Border takes the background; a bare TextBlock keeps its own.
                    if (objectToReveal is Border b) b.Background = textBoxBackground;
                }
                DrawingCanvas.Focus();
                
                Dispatcher.BeginInvoke(new Action(() => SelectElement(objectToReveal)), System.Windows.Threading.DispatcherPriority.Render);
                // Clearing the field ends edit mode, so the next finish builds a new block instead
                // of editing this one.
                _textBlockBeingEdited = null;
            }
            else
            {
                if (!string.IsNullOrEmpty(finalText))
                {
                    // SaveState runs before the new block is added to the canvas.
                    SaveState();
                    
                    // The Border is sized like the TextBox, and a null background becomes
                    // Transparent.
                    Border container = new Border
                    {
                        Width = textBoxWidth, Height = textBoxHeight,
                        Background = textBoxBackground ?? Brushes.Transparent,
                        BorderBrush = Brushes.Transparent, // Kein schwarzer Rand
                        BorderThickness = new Thickness(0),
                        Name = GenerateName("TextBoxGroup")
                    };
                    
                    TextBlock tb = new TextBlock
                    {
                        Text = finalText,
                        Foreground = activeTextBox.Foreground,
                        Background = null,
                        FontFamily = activeTextBox.FontFamily,
                        FontSize = activeTextBox.FontSize,
                        FontWeight = activeTextBox.FontWeight,
                        FontStyle = activeTextBox.FontStyle,
                        TextDecorations = activeTextBox.TextDecorations,
                        TextAlignment = activeTextBox.TextAlignment,
                        TextWrapping = activeTextBox.TextWrapping,
                        VerticalAlignment = _currentVerticalAlignment,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    container.Child = tb;

                    // Gives the container a TransformGroup of translate, rotate and scale in that
                    // order, each starting as identity; the cast on the next line relies on this
                    // value, which was only just set.
                    container.RenderTransform = new TransformGroup();
                    TransformGroup tg = (TransformGroup)container.RenderTransform;
                    tg.Children.Add(new TranslateTransform());
                    tg.Children.Add(new RotateTransform());
                    tg.Children.Add(new ScaleTransform());

                    // The block takes the TextBox's canvas position, so the text stays where it
                    // was typed.
                    Canvas.SetLeft(container, Canvas.GetLeft(activeTextBox));
                    Canvas.SetTop(container, Canvas.GetTop(activeTextBox));

                    AttachEventsToElement(container);
                    DrawingCanvas.Children.Add(container);
                    DrawingCanvas.Focus();

                    Dispatcher.BeginInvoke(new Action(() => SelectElement(container)), System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// Ends a Bezier drawing. The two end points and two control points are stored in the Tag
        /// in the order P1, P2, CP1, CP2, for quadratic and cubic curves alike, and then the
        /// geometry and those points are shifted so the path's bounds start at its Canvas position.
        /// The drawing state is reset and mouse capture released even when the current element is
        /// not a Path. The undo state was recorded at the first click.
        /// </summary>
        private void FinalizeBezier()
        {
            FrameworkElement? el = _currentDrawingElement;
            if (el is Path bezierPath)
            {
                bezierPath.Tag = new Tags 
                { 
                    Kind = _activeToolName == "BezierQuad" ? "BezierQuad" : "BezierCubic",
                    Points = new PointCollection { _bezierP1, _bezierP2, _bezierCP1, _bezierCP2 }
                };
                
                // The Name is the tool name itself, not a generated one.
                bezierPath.Name = _activeToolName;
                NormalizePathElement(bezierPath);
                AttachEventsToElement(bezierPath);

                // Selection is queued at Render priority, so it runs after this method has reset
                // the drawing state.
                App.Current.Dispatcher.InvokeAsync(() => SelectElement(bezierPath), System.Windows.Threading.DispatcherPriority.Render);
            }

            _bezierStep = 0;
            _isDrawingActive = false;
            _currentDrawingElement = null;
            
            // Capture is released only if the canvas actually holds it.
            if (DrawingCanvas.IsMouseCaptured)
            {
                DrawingCanvas.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Normalisiert ein Path-Element in drei Schritten:
        /// 1. Prüft ob RenderBounds vorhanden sind (Guard-Clause)
        /// 2. Überträgt Bounds-Position auf Canvas.Left/Top (Bounds-Übertragung)
        /// 3. Kompensiert Geometrie und Tag-Punkte relativ zur neuen Position
        /// </summary>
        private void NormalizePathElement(Path path) {
            // Returns unchanged when there is no geometry. Bounds come from GetRenderBounds with a
            // pen of the path's thickness, so they include the stroke: with a thickness of 4, a
            // figure whose points start at x 10 gives a left edge of about 8.
            if (path.Data == null) return;

            // GUARD: Prüfe ob RenderBounds verfügbar sind
            Rect bounds = path.Data.GetRenderBounds(new Pen(Brushes.Black, path.StrokeThickness));
            // Empty or infinite bounds leave the path untouched, as with a geometry that has no
            // figures.
            if (bounds.IsEmpty || double.IsInfinity(bounds.Width)) {
                return;
            }
            
            double minX = bounds.Left;
            double minY = bounds.Top;
            
            // Keine Normalisierung nötig?
            if (Math.Abs(minX) < 0.1 && Math.Abs(minY) < 0.1) {
                // Bounds within 0.1 of the origin on both axes count as already normalized, so
                // repeated calls do not move the path again.
                return;
            }
            
            // SCHRITT 1: Bounds-Position auf Canvas.Left/Top übertragen
            double oldLeft = Canvas.GetLeft(path);
            // An unset Canvas position reads as NaN and is treated as 0.
            if (double.IsNaN(oldLeft)) oldLeft = 0;
            double oldTop = Canvas.GetTop(path);
            if (double.IsNaN(oldTop)) oldTop = 0;
            
            // Example: bounds at (12,5) on a path with Left 100 and Top 40 move it to Left 112,
            // Top 45.
            Canvas.SetLeft(path, oldLeft + minX);
            Canvas.SetTop(path, oldTop + minY);

            // SCHRITT 2: Geometrie-Punkte relativ zur neuen Position verschieben
            var offset = new TranslateTransform(-minX, -minY);
            // Any existing transform is kept, and the offset is applied after it inside a
            // TransformGroup, so the shift acts on the already transformed geometry; in the
            // example the shift of (-12,-5) cancels the move, and nothing changes on screen.
            if (path.Data.Transform != null && path.Data.Transform != Transform.Identity) {
                var tg = new TransformGroup();
                tg.Children.Add(path.Data.Transform);
                tg.Children.Add(offset);
                path.Data.Transform = tg;
            } else {
                path.Data.Transform = offset;
            }
            
            // SCHRITT 3: Tag-Punkte analog verschieben
            var tags = path.Tag as Tags;
            // Tag points are shifted by the same amount so they stay in the same frame as the
            // geometry; Tags.Points and Point[] are changed in place, and any other Tag type is
            // left as it is.
            if (tags != null && tags.Points != null) {
                for (int i = 0; i < tags.Points.Count; i++) {
                    var p = tags.Points[i];
                    tags.Points[i] = new Point(p.X - minX, p.Y - minY);
                }
            } 
            else if (path.Tag is Point[] parr) {
                // Only the first three entries are points: an arc's fourth holds its arrow flags.
                for (int i = 0; i < Math.Min(parr.Length, 3); i++) {
                    parr[i] = new Point(parr[i].X - minX, parr[i].Y - minY);
                }
            } 
            else if (path.Tag is ConcentricArcTag catag) {
                catag.Center = new Point(catag.Center.X - minX, catag.Center.Y - minY);
                catag.StartPoint = new Point(catag.StartPoint.X - minX, catag.StartPoint.Y - minY);
                catag.EndPoint = new Point(catag.EndPoint.X - minX, catag.EndPoint.Y - minY);
            }
        }

        /// <summary>
        /// Normalisiert alle Shape-Typen (Line, Polyline, Polygon, Path).
        /// Verschiebt Koordinaten so dass die Shape-Bounds bei (0,0) beginnen.
        /// Komplexe Methode: 4 Shape-Typen × verschiedene Geometrie-Strukturen
        /// </summary>
        private void NormalizeShape(Shape shape) {
            // Each shape kind finds its own top-left corner: the minimum of its points for
            // Polyline, Polygon and Line, or the stroked render bounds for Path. The shape is then
            // moved by that amount and its coordinates are shifted back, unless the corner is
            // already within 0.1 of 0,0.
            if (shape == null) return;

            double oldLeft = Canvas.GetLeft(shape);
            if (double.IsNaN(oldLeft)) oldLeft = 0;
            double oldTop = Canvas.GetTop(shape);
            if (double.IsNaN(oldTop)) oldTop = 0;

            if (shape is Polyline || shape is Polygon) {
                PointCollection? pts = shape is Polyline pl ? pl.Points : ((Polygon)shape).Points;
                
                // A polyline or polygon without points is left alone.
                if (pts == null || pts.Count == 0) return;
                
                double minX = Double.MaxValue, minY = Double.MaxValue;
                foreach (Point pt in pts) { 
                    if (pt.X < minX) minX = pt.X; 
                    if (pt.Y < minY) minY = pt.Y; 
                }
                
                if (Math.Abs(minX) < 0.1 && Math.Abs(minY) < 0.1) {
                    return;
                }

                Canvas.SetLeft(shape, oldLeft + minX);
                Canvas.SetTop(shape, oldTop + minY);

                // The shape's own point collection is changed in place.
                for (int i = 0; i < pts.Count; i++) {
                    pts[i] = new Point(pts[i].X - minX, pts[i].Y - minY);
                }
            } 
            else if (shape is Line ln) {
                double minX = Math.Min(ln.X1, ln.X2);
                double minY = Math.Min(ln.Y1, ln.Y2);
                
                if (Math.Abs(minX) < 0.1 && Math.Abs(minY) < 0.1) {
                    return;
                }

                Canvas.SetLeft(ln, oldLeft + minX);
                Canvas.SetTop(ln, oldTop + minY);
                
                // A line from (20,30) to (60,10) gets minX 20 and minY 10 and becomes (0,20) to
                // (40,0), with Left and Top raised by 20 and 10.
                ln.X1 -= minX; 
                ln.X2 -= minX;
                ln.Y1 -= minY; 
                ln.Y2 -= minY;
            } 
            else if (shape is Path p) {
                if (p.Data == null) return;

                Rect bounds = p.Data.GetRenderBounds(new Pen(Brushes.Black, p.StrokeThickness));
                
                // GUARD: Prüfe auch für Path
                if (bounds.IsEmpty || double.IsInfinity(bounds.Width)) {
                    return;
                }
                
                double minX = bounds.X;
                double minY = bounds.Y;
                
                if (Math.Abs(minX) < 0.1 && Math.Abs(minY) < 0.1) {
                    return;
                }

                Canvas.SetLeft(p, oldLeft + minX);
                Canvas.SetTop(p, oldTop + minY);

                var offset = new TranslateTransform(-minX, -minY);
                if (p.Data.Transform != null && p.Data.Transform != Transform.Identity) {
                    var tg = new TransformGroup();
                    tg.Children.Add(p.Data.Transform);
                    tg.Children.Add(offset);
                    p.Data.Transform = tg;
                } else {
                    p.Data.Transform = offset;
                }
                // Here the Tag points are shifted through a helper that handles the same three Tag
                // kinds as NormalizePathElement.
                UpdatePathTagsAfterNormalization(p, minX, minY);
            }
        }

        /// <summary>
        /// Fits a group Canvas to the union of its children. It moves the group to the children's
        /// top-left, sets the group's Width and Height to the union size, and shifts every child
        /// back so nothing moves on screen.
        /// </summary>
        private void NormalizeCanvasGroup(Canvas groupCanvas) {
            if (groupCanvas.Children.Count == 0) return;

            double minLeft = Double.MaxValue;
            double minTop = Double.MaxValue;
            double maxRight = Double.MinValue;
            double maxBottom = Double.MinValue;

            foreach (object childObj in groupCanvas.Children) {
                if (childObj is FrameworkElement fe) {
                    // Lines are measured from their own endpoints; other children from
                    // Canvas.Left/Top plus Width/Height, falling back to ActualWidth/ActualHeight
                    // and then to 0.
                    Rect rect = new Rect(0, 0, 0, 0);
                    
                    if (fe is Line ln) {
                        rect = new Rect(new Point(Math.Min(ln.X1, ln.X2), Math.Min(ln.Y1, ln.Y2)),
                                        new Point(Math.Max(ln.X1, ln.X2), Math.Max(ln.Y1, ln.Y2)));
                    } else {
                        double left = Canvas.GetLeft(fe); if (double.IsNaN(left)) left = 0;
                        double top = Canvas.GetTop(fe); if (double.IsNaN(top)) top = 0;
                        double width = double.IsNaN(fe.Width) ? (fe.ActualWidth > 0 ? fe.ActualWidth : 0) : fe.Width;
                        double height = double.IsNaN(fe.Height) ? (fe.ActualHeight > 0 ? fe.ActualHeight : 0) : fe.Height;
                        rect = new Rect(left, top, width, height);
                    }

                    // A child at (10,20) sized 30 by 40 and a line from (50,5) to (70,25) give
                    // minLeft 10, minTop 5, maxRight 70 and maxBottom 60.
                    if (rect.Left < minLeft) minLeft = rect.Left;
                    if (rect.Top < minTop) minTop = rect.Top;
                    if (rect.Right > maxRight) maxRight = rect.Right;
                    if (rect.Bottom > maxBottom) maxBottom = rect.Bottom;
                }
            }

            // With no FrameworkElement child, minLeft stays at MaxValue; in that case, or when the
            // corner is already near 0,0, the method returns before anything changes, so Width and
            // Height are not set either.
            if (minLeft == Double.MaxValue || (Math.Abs(minLeft) < 0.1 && Math.Abs(minTop) < 0.1)) {
                return; 
            }

            double oldLeft = Canvas.GetLeft(groupCanvas);
            if (double.IsNaN(oldLeft)) oldLeft = 0;
            double oldTop = Canvas.GetTop(groupCanvas);
            if (double.IsNaN(oldTop)) oldTop = 0;

            Canvas.SetLeft(groupCanvas, oldLeft + minLeft);
            Canvas.SetTop(groupCanvas, oldTop + minTop);

            // In the example the group becomes 60 wide and 55 high and moves by (10,5).
            groupCanvas.Width = maxRight - minLeft;
            groupCanvas.Height = maxBottom - minTop;

            foreach (UIElement child in groupCanvas.Children) {
                // Lines shift their endpoints and other children their Canvas position, both by
                // the same corner.
                if (child is Line ln) {
                    ln.X1 -= minLeft;
                    ln.X2 -= minLeft;
                    ln.Y1 -= minTop;
                    ln.Y2 -= minTop;
                } else if (child is FrameworkElement fe) {
                    double cLeft = Canvas.GetLeft(fe); if (double.IsNaN(cLeft)) cLeft = 0;
                    double cTop = Canvas.GetTop(fe); if (double.IsNaN(cTop)) cTop = 0;
                    
                    Canvas.SetLeft(fe, cLeft - minLeft);
                    Canvas.SetTop(fe, cTop - minTop);
                }
            }
            
            // A DimensionTag's three points are moved into the same local frame as the children.
            if (groupCanvas.Tag is DimensionTag dtag) {
                dtag.Point1 = new Point(dtag.Point1.X - minLeft, dtag.Point1.Y - minTop);
                dtag.Point2 = new Point(dtag.Point2.X - minLeft, dtag.Point2.Y - minTop);
                dtag.OffsetPoint = new Point(dtag.OffsetPoint.X - minLeft, dtag.OffsetPoint.Y - minTop);
            }
        }

        /// <summary>
        /// Walks the canvas children and normalizes only those that look unplaced: group Canvases
        /// with no Left, or at 0,0 with a width above 1000, and Shapes with no Left or Top. Shapes
        /// that already have a position are left alone.
        /// </summary>
        public void NormalizeAllCurrentDrawings() {
            // Works on a copied list rather than on the live Children collection.
            var elements = DrawingCanvas.Children.Cast<UIElement>().ToList();
            
            foreach (UIElement el in elements) {
                // Hidden elements are skipped, such as a text container hidden while its text is
                // being edited.
                if (el.Visibility != Visibility.Visible) continue;

                // Elements whose Tag reads UI, ProfilHandle or ProfilMarker are never normalized.
                if (el is FrameworkElement fe && fe.Tag?.ToString() == "UI") continue;
                if (el is FrameworkElement feProfil && (feProfil.Tag?.ToString() == "ProfilHandle" || feProfil.Tag?.ToString() == "ProfilMarker")) continue;

                if (el is Canvas c) {
                    if (double.IsNaN(Canvas.GetLeft(c)) || (Canvas.GetLeft(c) == 0 && Canvas.GetTop(c) == 0 && c.Width > 1000)) {
                        NormalizeCanvasGroup(c);
                    }
                } 
                else if (el is Shape sh) {
                    if (double.IsNaN(Canvas.GetLeft(sh)) || double.IsNaN(Canvas.GetTop(sh))) {
                        NormalizeShape(sh);
                    }
                }
            }
        }
        /// <summary>
        /// Helper: Aktualisiert Tag-Punkte nach Normalisierung.
        /// Wird von NormalizeShape aufgerufen (Path-Variante).
        /// </summary>
        private void UpdatePathTagsAfterNormalization(Path path, double offsetX, double offsetY) {
            // Subtracts the offset from every stored point so the Tag data follows the geometry's
            // shift. A Tags with a PointCollection or a Point[] is changed in place, a
            // ConcentricArcTag gets new Center, StartPoint and EndPoint values, and any other Tag
            // is untouched.
            var tags = path.Tag as Tags;
            
            if (tags != null && tags.Points != null) {
                for (int i = 0; i < tags.Points.Count; i++) {
                    var p = tags.Points[i];
                    tags.Points[i] = new Point(p.X - offsetX, p.Y - offsetY);
                }
            } 
            else if (path.Tag is Point[] parr) {
                // Only the first three entries are points: an arc's fourth holds its arrow flags.
                for (int i = 0; i < Math.Min(parr.Length, 3); i++) {
                    parr[i] = new Point(parr[i].X - offsetX, parr[i].Y - offsetY);
                }
            } 
            else if (path.Tag is ConcentricArcTag catag) {
                catag.Center = new Point(catag.Center.X - offsetX, catag.Center.Y - offsetY);
                catag.StartPoint = new Point(catag.StartPoint.X - offsetX, catag.StartPoint.Y - offsetY);
                catag.EndPoint = new Point(catag.EndPoint.X - offsetX, catag.EndPoint.Y - offsetY);
            }
        }
    }
}
