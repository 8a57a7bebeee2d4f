/*
 * Runs the editor's selection commands on the shapes held in DrawingCanvas. These commands group
 * several selected elements into one transparent Canvas and split such a Canvas back out, change
 * Z-index stacking, rotate the selected element, select all and delete. They also report the
 * selection in the status bar and the inspector window. All handlers share the window's selection
 * state: _selectedElement holds the primary element and _multiSelectionList holds a
 * multi-selection. Most handlers read that state, change the canvas, then refresh through
 * SelectElement, RefreshToolbarUi, UpdateSelectionInfo or UpdateInspectorFromSelection, and
 * commands that alter the drawing call SaveState before their first change. Grouping and
 * ungrouping translate child coordinates between DrawingCanvas space and the group's local space,
 * and ungrouping folds the group's rotation back into each child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MiniVectorDraw
{
    public partial class MainWindow : System.Windows.Window
    {
        // --- GROUPING LOGIC ---

        private void BtnGroup_Click(object sender, RoutedEventArgs e)
        {
            // Needs at least two selected elements; with fewer, nothing changes. The bounding box
            // is built before anything moves, while every child's position is still in
            // DrawingCanvas coordinates.
            if (_multiSelectionList.ToList().Count < 2)
                return;

            // 1. Remove the bounding box of the individual selection
            if (_globalSelectionBorder != null)
            {
                DrawingCanvas.Children.Remove(_globalSelectionBorder);
                _globalSelectionBorder = null;
            }

            // The snapshot is taken after the selection border is removed but before any element
            // moves, so it holds the children still sitting on DrawingCanvas.
            SaveState();

            // 2. Calculation of exact limits (Bounding Box)
            double minX = double.MaxValue, minY = double.MaxValue;
            // These sentinels are replaced by the first corner compared, so the box starts from a
            // real point.
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var el in _multiSelectionList)
            {
                // On utilise les coins réels (Rotation + Position)
                var corners = GeometryHelper.GetRotatedElementCorners(el);

                // Using all rotated corners makes the box enclose each element as drawn; e.g. one
                // element spanning x 40..90 and another 70..150 give minX 40 and maxX 150, so the
                // group is 110 wide.
                foreach (var pt in corners)
                {
                    minX = Math.Min(minX, pt.X);
                    minY = Math.Min(minY, pt.Y);
                    maxX = Math.Max(maxX, pt.X);
                    maxY = Math.Max(maxY, pt.Y);
                }
            }

            // 3. Create the group container with explicit Name
            // Le Tag est "Group" pour que UpdateSelectionInfo le reconnaisse.
            var groupCanvas = new Canvas()
            {
                Width = maxX - minX,
                Height = maxY - minY,
                Background = Brushes.Transparent,
                Tag = "Group",
                Name = GenerateName("Group"),
                IsHitTestVisible = true
            };

            // The group sits at the box's top-left corner, so every child below is re-expressed as
            // an offset from (minX, minY).
            Canvas.SetLeft(groupCanvas, minX);
            Canvas.SetTop(groupCanvas, minY);

            // 4. Move children
            var children = _multiSelectionList.OrderBy((FrameworkElement e) => Panel.GetZIndex(e)).ToList();
            // Children are moved in ascending Z-index order, and later additions draw above
            // earlier ones inside the group, so stacking survives even where Z values tie.
            foreach (var child in children)
            {
                // An element can have only one visual parent, so it must leave DrawingCanvas
                // before groupCanvas.Children.Add further down.
                DrawingCanvas.Children.Remove(child);

                // Remove the specific event handler to prevent the child from processing the click
                // while it is already being handled by the parent (double selection).
                // This unhooks 'Shape_MouseLeftButtonDown' solely for this specific child element.
                child.MouseLeftButtonDown -= Shape_MouseLeftButtonDown;

                // Lines keep their geometry in X1/Y1/X2/Y2 rather than Canvas.Left/Top, so their
                // endpoints are shifted by the group origin directly; e.g. with minX 50, X1 60
                // becomes 10.
                var line = child as Line;
                if (line != null)
                {
                    line.X1 -= minX;
                    line.X2 -= minX;
                    line.Y1 -= minY;
                    line.Y2 -= minY;
                }
                else
                {
                    // An unset Canvas.Left/Top reads as NaN and places the element at 0, so NaN is
                    // treated as 0.
                    double left = Canvas.GetLeft(child);
                    if (double.IsNaN(left)) left = 0;
                    double top = Canvas.GetTop(child);
                    if (double.IsNaN(top)) top = 0;

                    // An explicit Width wins; NaN means auto-sized, so the laid-out ActualWidth is
                    // used instead, and the same holds for Height.
                    double w = child.Width;
                    if (double.IsNaN(w)) w = child.ActualWidth;

                    double h = child.Height;
                    if (double.IsNaN(h)) h = child.ActualHeight;

                    double localX = 0, localY = 0;

                    // Calcul spécifique pour les COTATIONS
                    // Les cotations peuvent avoir des enfants hors de leurs bornes physiques.
                    // Use their global bounding box to avoid clipping anything.
                    bool isGroup = false;
                    // Only a Canvas whose Tag starts with Cotation takes this path; with a null
                    // Tag the null-conditional yields null, which does not equal true, so no
                    // exception is thrown.
                    if (child is Canvas childCanvas && (childCanvas.Tag?.ToString().StartsWith("Cotation")) == true)
                    {
                        isGroup = true;
                    }

                    if (isGroup)
                    {
                        // Its rotated corners replace left, top, w and h, and localX/localY keep
                        // visMinX/visMinY for the correction applied after the centre arithmetic.
                        Canvas subGroup = (Canvas)child;
                        Point[] corners = GeometryHelper.GetRotatedElementCorners(subGroup);
                        double visMinX = corners.Min(p => p.X);
                        double visMinY = corners.Min(p => p.Y);
                        double visMaxX = corners.Max(p => p.X);
                        double visMaxY = corners.Max(p => p.Y);

                        w = visMaxX - visMinX;
                        h = visMaxY - visMinY;

                        left = visMinX;
                        top = visMinY;
                        localX = visMinX;
                        localY = visMinY;
                    }
                    else if (w <= 0 || double.IsNaN(w) || h <= 0 || double.IsNaN(h))
                    {
                        // Fallback pour les autres éléments (ex: TextBlock dont la largeur n'est pas encore mise à jour)
                        Rect bounds = ElementHelper.GetElementBounds(child);
                        // When the computed bounds are still empty, a fixed 10 by 10 size is used
                        // so that the size stays positive.
                        w = (bounds.Width > 0) ? bounds.Width : 10;
                        h = (bounds.Height > 0) ? bounds.Height : 10;
                    }

                    // Point central global original (approximatif pour la bounding box locale, mais suffisant car le groupe est un conteneur simple)
                    Point globalCenter = new Point(left + w / 2.0, top + h / 2.0);

                    // Coordonnées locales : Centre Global - (Position Min du Groupe)
                    Point localCenter = new Point(globalCenter.X - minX, globalCenter.Y - minY);

                    // The half-size terms cancel, so newLeft equals left - minX; e.g. left 120, w
                    // 40 and minX 100 give centre 140, local centre 40 and newLeft 20.
                    double newLeft = localCenter.X - (w / 2.0);
                    double newTop = localCenter.Y - (h / 2.0);

                    // For a Cotation canvas, left and localX are both visMinX, so newLeft reduces
                    // to -minX whatever its corners are; e.g. minX 100 gives -100, which puts the
                    // canvas's own origin at the DrawingCanvas origin as seen from inside the
                    // group.
                    if (isGroup)
                    {
                        newLeft -= localX;
                        newTop -= localY;
                    }

                    Canvas.SetLeft(child, newLeft);
                    Canvas.SetTop(child, newTop);
                }

                // Clears any per-element effect, such as the glow SelectAll adds, so the child
                // does not carry it inside the group.
                child.Effect = null;
                groupCanvas.Children.Add(child);
            }

            // --- QUAN TRỌNG: Kết nối lại sự kiện bằng hàm có sẵn ---
            AttachEventsToElement(groupCanvas);

            // --- AJOUT SÉCURITÉ SUPPLÉMENTAIRE ---
            // Ajoute un Tunneling (PreviewMouseLeftButtonDown) pour forcer la gestion du clic
            groupCanvas.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(Shape_MouseLeftButtonDown), true);
            // Both registrations pass handledEventsToo = true, so Shape_MouseLeftButtonDown on the
            // group runs even after a child or another handler has marked the event handled. The
            // preview registration fires while the event tunnels, before any child sees the click.
            groupCanvas.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Shape_MouseLeftButtonDown), true);

            DrawingCanvas.Children.Add(groupCanvas);

            // Utilisation de Dispatcher.BeginInvoke pour laisser à l'interface (WPF) 
            // le temps de charger les Adorners (poignées) du nouveau groupe avant de les configurer.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectElement(groupCanvas);
            }), DispatcherPriority.Render);
        }

        private void BtnUngroup_Click(object sender, RoutedEventArgs e)
        {
            // Only the primary selection is considered, and only a Canvas tagged exactly Group; a
            // Cotation canvas or any other element leaves the method with nothing changed.
            if (!(_selectedElement is Canvas groupCanvas) || groupCanvas.Tag?.ToString() != "Group")
                return;

            SaveState();

            // Handles are removed while the group is still in the visual tree, because
            // AdornerLayer.GetAdornerLayer finds the layer through the element's ancestors.
            DetachAdorner(groupCanvas);

            // Groupe global
            double groupLeft = Canvas.GetLeft(groupCanvas);
            double groupTop = Canvas.GetTop(groupCanvas);
            double groupAngle = GeometryHelper.GetRotationAngle(groupCanvas);

            // Children are rotated about this point: the middle of the group's box, taken from its
            // Left/Top and the Width/Height set at grouping time.
            double groupCenterX = groupLeft + groupCanvas.Width / 2.0;
            double groupCenterY = groupTop + groupCanvas.Height / 2.0;

            // Children are copied to a separate list first, because the Children collection cannot
            // be changed while it is being enumerated.
            var children = new List<FrameworkElement>();
            foreach (FrameworkElement child in groupCanvas.Children)
            {
                children.Add(child);
            }

            // Clearing detaches every child from the group, which lets each one be added to
            // DrawingCanvas as its only visual parent.
            groupCanvas.Children.Clear();
            DrawingCanvas.Children.Remove(groupCanvas);
            // The multi-selection is rebuilt below from the released children, so after ungrouping
            // they are all selected together.
            _multiSelectionList.Clear();

            foreach (FrameworkElement child in children)
            {
                double cLeft = Canvas.GetLeft(child);
                if (double.IsNaN(cLeft)) cLeft = 0;
                double cTop = Canvas.GetTop(child);
                if (double.IsNaN(cTop)) cTop = 0;

                var line = child as Line;
                if (line != null)
                {
                    // Mise à jour relative au groupe
                    Point p1 = new Point(line.X1 + groupLeft, line.Y1 + groupTop);
                    Point p2 = new Point(line.X2 + groupLeft, line.Y2 + groupTop);

                    // Endpoints are first taken back to DrawingCanvas space by adding the group
                    // origin. If the group was rotated, each endpoint is then turned about the
                    // group centre, which bakes the group's rotation into the line's coordinates.
                    // La ligne garde son propre Canvas.Left/Top (cLeft/cTop) : le centre est donc
                    // pris dans son repère, décalé d'autant.
                    if (groupAngle != 0)
                    {
                        p1 = Maths.RotatePoint(p1, groupCenterX - cLeft, groupCenterY - cTop, groupAngle);
                        p2 = Maths.RotatePoint(p2, groupCenterX - cLeft, groupCenterY - cTop, groupAngle);
                    }

                    line.X1 = p1.X;
                    line.Y1 = p1.Y;
                    line.X2 = p2.X;
                    line.Y2 = p2.Y;

                    // Reapplies the angle the line already had, now to the moved endpoints.
                    GeometryHelper.ApplyRotation(line, GeometryHelper.GetRotationAngle(line));
                }
                else
                {
                    double w = child.Width;
                    if (double.IsNaN(w)) w = child.ActualWidth;
                    double h = child.Height;
                    if (double.IsNaN(h)) h = child.ActualHeight;

                    // When the size is still unknown, measured bounds are used; only a
                    // non-positive width falls back to 10.
                    if (w <= 0 || h <= 0)
                    {
                        Rect bounds = ElementHelper.GetElementBounds(child);
                        w = bounds.Width;
                        h = bounds.Height;
                        if (w <= 0) w = 10;
                    }

                    // This is the child's centre in DrawingCanvas space before the group's
                    // rotation; e.g. cLeft 30, groupLeft 100 and w 20 give X 140. With a non-zero
                    // angle, that centre is turned about the group centre, and subtracting half
                    // the size gives the new Left/Top, so with angle 0 Left is simply 130.
                    Point localCenter = new Point(cLeft + groupLeft + (w / 2.0), cTop + groupTop + (h / 2.0));
                    if (groupAngle != 0)
                        localCenter = Maths.RotatePoint(localCenter, groupCenterX, groupCenterY, groupAngle);

                    Point globalCenter = new Point(localCenter.X - (w / 2.0), localCenter.Y - (h / 2.0));

                    Canvas.SetLeft(child, globalCenter.X);
                    Canvas.SetTop(child, globalCenter.Y);

                    double childAngle = GeometryHelper.GetRotationAngle(child);
                    // The child keeps its own angle plus the group's, so it looks the same once
                    // the group's transform is gone; e.g. 15 inside a group at 30 becomes 45. The
                    // sum is not wrapped into 0..360 here.
                    GeometryHelper.ApplyRotation(child, childAngle + groupAngle);
                }

                // Handlers are reattached because grouping removed Shape_MouseLeftButtonDown from
                // each child.
                AttachEventsToElement(child);
                DrawingCanvas.Children.Add(child);
                _multiSelectionList.Add(child);
            }

            // Le conteneur est vidé, on remet l'angle à 0 comme convenu
            GeometryHelper.ApplyRotation(groupCanvas, 0);

            // _selectedElement is set directly to the last child, without SelectElement, so the
            // toolbar reflects one element while all children stay in the multi-selection.
            if (_multiSelectionList.Count > 0)
            {
                _selectedElement = _multiSelectionList.Last();
                RefreshToolbarUi();
            }
        }
        /// <summary>
        /// Removes every adorner attached to the element, not only selection handles, and forgets
        /// _visuallyAdornedElement when it is this element.
        /// </summary>
        private void DetachAdorner(FrameworkElement element)

        {
            var layer = AdornerLayer.GetAdornerLayer(element);

            // An element with no adorner layer among its ancestors has nothing to remove.
            if (layer == null) return;



            // 1. Get existing Adorners for this element

            var adorners = layer.GetAdorners(element);



            // GetAdorners returns null, not an empty array, when the element has no adorners.
            if (adorners == null) return;



            // GetAdorners returns an array, so removing items from the layer while looping over
            // that array is allowed.
            foreach (var adorner in adorners)

            {

                // 2. Remove them physically from the Visual Tree

                layer.Remove(adorner);

            }



            // 3. Nullify reference to force garbage collection

            if (_visuallyAdornedElement == element)

            {

                _visuallyAdornedElement = null;

            }

        }





        /// <summary>
        /// Pins the print-area rectangle to the highest or lowest possible Z-index so it sits above
        /// or below every shape; this does nothing when no print area exists.
        /// </summary>
        private void EnsurePrintAreaZOrder(bool front = true)

        {

            if (_printAreaRect == null) return;

            Panel.SetZIndex(_printAreaRect, front ? int.MaxValue : int.MinValue);

        }



        private void BtnSendToBack_Click(object sender, RoutedEventArgs e)

        {

            if (_selectedElement != null)

            {

                // 1. Find current minimum Z-Index (excluding UI and Background)

                int minZIndex = int.MaxValue;



                // Scans the other top-level children, skipping the selected element, the
                // background image and anything tagged UI, so none of those sets the floor the
                // element is placed under.
                foreach (UIElement child in DrawingCanvas.Children)

                {

                    // Skip the element itself and UI elements

                    if (child is FrameworkElement fe && fe != _selectedElement && fe != _backgroundImageElement)

                    {

                        if (fe.Tag?.ToString() != "UI")

                        {

                            int z = Panel.GetZIndex(fe);

                            if (z < minZIndex) minZIndex = z;

                        }

                    }

                }



                // With no other eligible element the floor is 0, so the element ends up at -1.
                if (minZIndex == int.MaxValue) minZIndex = 0; // No other elements



                // 2. Place current element below minimum (min - 1)

                int newZ = minZIndex - 1;

                // Example: other Z values 0 and 3 give minimum 0 and newZ -1. A result of
                // int.MinValue is raised to int.MinValue + 1, so the element never takes the value
                // EnsurePrintAreaZOrder(false) gives the print area.
                if (newZ <= int.MinValue) newZ = int.MinValue + 1;



                Panel.SetZIndex(_selectedElement, newZ);

            }

        }



        private void BtnMoveBackward_Click(object sender, RoutedEventArgs e)

        {

            if (_selectedElement != null)

            {

                // Shifts the element's own Z-index by one without looking at other elements; e.g.
                // 3 becomes 2, which puts it under anything still at 3 but not under anything at
                // 1.
                int z = Panel.GetZIndex(_selectedElement);

                int newZ = z - 1;

                // Uses the same lower bound as send-to-back, so int.MinValue is never assigned
                // here.
                if (newZ <= int.MinValue) newZ = int.MinValue + 1;

                Panel.SetZIndex(_selectedElement, newZ);

            }

        }



        private void BtnMoveForward_Click(object sender, RoutedEventArgs e)

        {

            if (_selectedElement != null)

            {

                // Raises Z by one from the element's own value, mirroring BtnMoveBackward_Click.
                int z = Panel.GetZIndex(_selectedElement);

                Panel.SetZIndex(_selectedElement, z + 1);

            }

        }

        private void BtnBringToFront_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedElement == null) return;

            // 1. Find the current maximum Z-Index (excluding current element and UI)
            int maxZIndex = int.MinValue;

            // Unlike send-to-back, this scan does not exclude the background image, so the element
            // also ends up above it; only the selection itself and UI-tagged children are skipped.
            foreach (UIElement child in DrawingCanvas.Children)
            {
                if (child is FrameworkElement fe && fe != _selectedElement)
                {
                    if (fe.Tag?.ToString() != "UI")
                    {
                        int z = Panel.GetZIndex(fe);
                        if (z > maxZIndex) maxZIndex = z;
                    }
                }
            }

            // With nothing else on the canvas the element gets Z 1; otherwise, e.g. with others at
            // 2 and 5, it gets 6.
            if (maxZIndex == int.MinValue) maxZIndex = 0; // No other elements

            // 2. Set current element's Z-Index to max + 1
            Panel.SetZIndex(_selectedElement, maxZIndex + 1);
        }
        /// <summary>
        /// Wraps any angle into the range 0 up to but not including 360 before applying it; e.g.
        /// -30 % 360 is -30, which becomes 330, and 725 becomes 5. The text box shows only the
        /// integer part, so 12.7 displays as 12. SetRotation does not call SaveState; each caller
        /// takes the snapshot first.
        /// </summary>
        private void SetRotation(double angle)
        {
            if (_selectedElement == null) return;
            angle = angle % 360;
            if (angle < 0) angle += 360;
            if (TxtRotationInput != null)
                TxtRotationInput.Text = $"{(int)angle}";
            GeometryHelper.ApplyRotation(_selectedElement, angle);
            UpdateSelectionInfo();
        }

        private void BtnRotateM_Click(object sender, RoutedEventArgs e)
        {
            // The step comes from the ComboBox item's text, and text that does not parse as a
            // number makes the click do nothing. This minus button passes the negated step.
            if (CboRotationStep.SelectedItem is ComboBoxItem item && double.TryParse(item.Content.ToString(), out double val))
            {
                StepRotation(-val);
            }
        }

        private void BtnRotateP_Click(object sender, RoutedEventArgs e)
        {
            if (CboRotationStep.SelectedItem is ComboBoxItem item && double.TryParse(item.Content.ToString(), out double val))
            {
                StepRotation(val);
            }
        }

        private void BtnRotateReset_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken before SetRotation, so the saved state holds the old angle.
            SaveState();
            SetRotation(0);
        }

        private void StepRotation(double step)
        {
            if (_selectedElement != null)
            {
                SaveState();
                // The step is added to the current angle and SetRotation wraps the sum; e.g. 350
                // plus a step of 15 gives 365, which is applied as 5.
                double currentAngle = GeometryHelper.GetRotationAngle(_selectedElement);
                SetRotation(currentAngle + step);
            }
        }

        private void TxtRotationInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the typed angle, e.Handled stops further handling of the key, and
            // focusing DrawingCanvas takes keyboard focus out of the text box.
            if (e.Key == Key.Enter)
            {
                ValidateRotationInput();
                e.Handled = true;
                DrawingCanvas.Focus();
            }
        }

        private void TxtRotationInput_LostFocus(object sender, RoutedEventArgs e)
        {
            ValidateRotationInput();
        }

        private void ValidateRotationInput()
        {
            if (_selectedElement == null) return;

            // double.TryParse uses the current culture, so the decimal separator follows the
            // user's settings. Text that does not parse is replaced by the current angle,
            // truncated to an integer, and no state is saved.
            if (double.TryParse(TxtRotationInput.Text, out double angle))
            {
                SaveState();
                SetRotation(angle);
            }
            else
            {
                TxtRotationInput.Text = $"{(int)GeometryHelper.GetRotationAngle(_selectedElement)}";
            }
        }

        private void CboRotationStep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRotationToolTips();
        }

        private void UpdateRotationToolTips()
        {
            if (CboRotationStep.SelectedItem is ComboBoxItem item)
            {
                // Tooltips change only when the item's Content is a string; other content leaves
                // the previous tooltips in place.
                string? stepStr = item.Content as string;
                if (stepStr != null)
                {
                    BtnRotateM.ToolTip = $"Pivoter à gauche de {stepStr}°";
                    BtnRotateP.ToolTip = $"Pivoter à droite de {stepStr}°";
                }
            }
        }

        // --- SELECTION STATUS BAR ---

        /// <summary>
        /// A dimension group carries a DimensionTag, or a string Tag starting with "Cotation"
        /// ("Cotation", "Cotation|…", "CotationLinéaire"…).
        /// </summary>
        private static bool IsDimension(object? tag)
        {
            return tag is DimensionTag || (tag as string)?.StartsWith("Cotation") == true;
        }

        /// <summary>
        /// The rendered bounds of the element and its children in DrawingCanvas coordinates,
        /// parents' offsets and transforms included; Rect.Empty when they are unknown (nothing
        /// rendered yet, or the element is not inside DrawingCanvas).
        /// </summary>
        private Rect GetRealBounds(FrameworkElement element)
        {
            try
            {
                Rect local = VisualTreeHelper.GetDescendantBounds(element);
                if (local.IsEmpty) return Rect.Empty;
                return element.TransformToAncestor(DrawingCanvas).TransformBounds(local);
            }
            catch { return Rect.Empty; }
        }

        private void UpdateSelectionInfo()
        {

            // Builds the status-bar line of type, Up, Left, W, H and angle for the primary
            // selection, and clears it when nothing is selected. The first check covers
            // TxtSelectionInfo not yet being assigned.
            if (TxtSelectionInfo == null) return;



            if (_selectedElement == null)

            {

                TxtSelectionInfo.Text = "";

                return;

            }



            FrameworkElement el = _selectedElement;

            // The type name defaults to the CLR class name, e.g. Rectangle or Ellipse, and Canvas
            // elements are renamed below.
            string typeName = el.GetType().Name.Split('.').Last();



            // Specific processing for groups and dimensions (which use the class Canvas)

            if (el is Canvas c)

            {

                // A Canvas tagged exactly Group shows as Groupe, and one that IsDimension accepts
                // shows as Cotation; any other Canvas keeps the name Canvas.
                if (c.Tag is string tag && tag == "Group")

                {

                    typeName = "Groupe";

                }

                else

                {

                    // Check if it is a dimension by its Tag

                    // Tag may start with "Cotation|" (new format) or be exactly "Cotation" (old format)

                    var tagVal = c.Tag;

                    bool isDim = IsDimension(tagVal);



                    if (isDim)

                        typeName = "Cotation";

                }

            }

            Rect realBounds;

            // If this is a dimension group, compute the bounds manually from its children

            if (el is Canvas dimCanvas && IsDimension(dimCanvas.Tag))

            {

                // --- MANUAL CORRECTION FOR DIMENSIONS (Manual Children Iteration) ---

                // We recalculate manually based on children.



                double minX = double.MaxValue;

                double minY = double.MaxValue;

                double maxX = double.MinValue;

                double maxY = double.MinValue;

                bool hasChildren = false;



                // A dimension's bounds are the union of its children's bounds; e.g. child rects at
                // (10,20) sized 30x5 and at (15,40) sized 10x10 give min (10,20) and max (40,50),
                // so W 30 and H 30.
                foreach (var child in dimCanvas.Children)

                {

                    if (child is FrameworkElement fe)

                    {

                        Rect childRect = GetRealBounds(fe);


                        // A child with no measurable bounds uses its Canvas.Left/Top offset by the
                        // dimension canvas's own position, with a size of at least 1, so even a
                        // zero-size child widens the union.
                        if (childRect.IsEmpty || (childRect.Width == 0 && childRect.Height == 0))
                        {
                            try
                            {
                                double l = Canvas.GetLeft(fe); if (double.IsNaN(l)) l = 0;
                                double t = Canvas.GetTop(fe); if (double.IsNaN(t)) t = 0;
                                double w = (!double.IsNaN(fe.Width) && fe.Width > 0) ? fe.Width : fe.ActualWidth;
                                double h = (!double.IsNaN(fe.Height) && fe.Height > 0) ? fe.Height : fe.ActualHeight;

                                double groupLeft = Canvas.GetLeft(dimCanvas); if (double.IsNaN(groupLeft)) groupLeft = 0;
                                double groupTop = Canvas.GetTop(dimCanvas); if (double.IsNaN(groupTop)) groupTop = 0;

                                childRect = new Rect(groupLeft + l, groupTop + t, Math.Max(1, w), Math.Max(1, h));
                            }
                            catch { childRect = new Rect(0, 0, 0, 0); }
                        }

                        if (!childRect.IsEmpty)
                        {
                            minX = Math.Min(minX, childRect.Left);
                            minY = Math.Min(minY, childRect.Top);
                            maxX = Math.Max(maxX, childRect.Right);
                            maxY = Math.Max(maxY, childRect.Bottom);
                            hasChildren = true;
                        }
                    }
                }



                // With no usable child, the dimension canvas's own bounds are used.
                if (!hasChildren)

                {

                    // Fallback if empty

                    var rect = GetRealBounds(dimCanvas);

                    minX = rect.Left;

                    minY = rect.Top;

                    maxX = rect.Right;

                    maxY = rect.Bottom;

                }



                // minX, minY, maxX, maxY sont globaux (Absolus)
                double absLeft = (minX == double.MaxValue) ? 0 : minX;
                // Any bound still at its sentinel is reported as 0.
                double absTop = (minY == double.MaxValue) ? 0 : minY;

                // Largeur/Hauteur
                double dimW = (maxX == double.MinValue) ? 0 : maxX - absLeft;
                double dimH = (maxY == double.MinValue) ? 0 : maxY - absTop;

                double angle = GeometryHelper.GetRotationAngle(dimCanvas);
                // Up is the top edge and Left is the left edge, both rounded to whole units; the
                // angle keeps one decimal.
                TxtSelectionInfo.Text = $"{typeName}  Up={absTop:F0}  Left={absLeft:F0}  W={dimW:F0}  H={dimH:F0}  ∠{angle:F1}°";

                // Returning here stops the general path below from overwriting the dimension text.
                return;

            }



            realBounds = GetRealBounds(el);

            double left = realBounds.Left;

            double top = realBounds.Top;

            double width = realBounds.Width;

            double height = realBounds.Height;



            // Standard treatment for simple elements

            if (width <= 1 && height <= 1 || DrawingCanvas != null && Math.Abs(width - DrawingCanvas.ActualWidth) < 1)

            {

                // This is reached when both sides are at most 1, or when the width is within 1 of
                // DrawingCanvas's own width; && binds tighter than ||, so the two tests are
                // alternatives. ElementHelper.GetElementBounds is then tried instead, and if it
                // throws, the GetRealBounds values stand.
                try

                {

                    var brect = ElementHelper.GetElementBounds(el);

                    left = brect.Left; top = brect.Top; width = brect.Width; height = brect.Height;

                }

                catch { }
            }



            double angleSimple = GeometryHelper.GetRotationAngle(el);

            TxtSelectionInfo.Text = $"{typeName}  Up={top:F0}  Left={left:F0}  W={width:F0}  H={height:F0}  ∠{angleSimple:F1}°";
        }

        private void UpdateInspectorFromSelection()
        {
            // Nothing happens while the inspector is switched off.
            if (!_isInspectorEnabled) return;

            var infoList = new List<FrameworkElement>();
            // The multi-selection takes precedence over the single element, so with several
            // elements selected the inspector shows all of them.
            if (_multiSelectionList.Count > 0)
            {
                infoList.AddRange(_multiSelectionList);
            }
            else if (_selectedElement != null)
            {
                infoList.Add(_selectedElement);
            }

            if (_inspectorWindow == null)
            {
                // A window is created only when there is something to show; an empty selection
                // with no open window does nothing.
                if (infoList.Count > 0)
                {
                    _inspectorWindow = new InspectorWindow(infoList, _inspectorTabIndex);

                    _inspectorWindow.Owner = this;
                    // A saved position and size are restored when both coordinates are known.
                    // Otherwise the window opens 10 units right of the main window's right edge,
                    // level with its top, and that position is remembered.
                    if (!double.IsNaN(_inspectorLeft) && !double.IsNaN(_inspectorTop))
                    {
                        _inspectorWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        _inspectorWindow.Left = _inspectorLeft;
                        _inspectorWindow.Top = _inspectorTop;
                        _inspectorWindow.Width = _inspectorWidth;
                        _inspectorWindow.Height = _inspectorHeight;
                    }
                    else
                    {
                        _inspectorWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        _inspectorWindow.Left = this.Left + this.Width + 10;
                        _inspectorWindow.Top = this.Top;
                        _inspectorLeft = _inspectorWindow.Left;
                        _inspectorTop = _inspectorWindow.Top;
                    }

                    // Saving state and clearing the field on closing lets the next selection
                    // change open a new window at the saved place.
                    _inspectorWindow.Closing += (s, e) =>
                    {
                        SaveInspectorState(_inspectorWindow);
                        _inspectorWindow = null;
                    };
                    _inspectorWindow.Show();
                }
            }
            else
            {
                // An open window is refreshed in place, including with an empty list once the
                // selection has been cleared.
                _inspectorWindow.UpdateInfoList(infoList);
            }
        }
        private void UpdateInspectorEvents(List<FrameworkElement> elements)
        {
            // Detaches the hover handlers from each element; removing a handler that was never
            // added changes nothing.
            foreach (var el in elements)
            {
                el.MouseEnter -= Element_MouseEnter;
                el.MouseLeave -= Element_MouseLeave;
            }
        }



        private void Element_MouseEnter(object sender, MouseEventArgs e)

        {



        }



        private void Element_MouseLeave(object sender, MouseEventArgs e)

        {



        }



        private void BtnDelete_Click(object sender, RoutedEventArgs e)

        {

            DeleteSelection();

        }



        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)

        {

            SelectAll();

        }



        private void SelectAll()

        {

            // Clears any single selection first, then rebuilds the multi-selection from every
            // top-level child except text boxes, UI-tagged items, the background image and
            // BACKGROUND-tagged items.
            SelectElement(null);



            foreach (UIElement child in DrawingCanvas.Children)

            {

                if (child is TextBox) continue;

                if (child is FrameworkElement fe)

                {
                    if (fe.Tag?.ToString() == "UI") continue; // Skip UI (Rulers, Bin)
                    if (fe == _backgroundImageElement) continue; // Skip Background Image
                    if (fe.Tag?.ToString() == "BACKGROUND") continue;


                    // Each selected element gets a blue glow with no offset, and BtnGroup_Click
                    // clears this Effect when the element moves into a group.
                    _multiSelectionList.Add(fe);

                    // Visual highlight
                    fe.Effect = new DropShadowEffect
                    {
                        Color = Colors.DeepSkyBlue,
                        BlurRadius = POLYLINE_ANGLE_SNAP_DEGREES,
                        Opacity = 1,
                        ShadowDepth = 0
                    };
                }

            }



            if (_multiSelectionList.Count > 0)

            {

                // The last element becomes the primary selection read by the toolbar and the
                // inspector; on an empty canvas neither is refreshed.
                _selectedElement = _multiSelectionList.Last();

                RefreshToolbarUi();

                UpdateInspectorFromSelection();

            }

        }



        private void DeleteSelection()

        {

            // Does nothing when nothing is selected.
            if (_selectedElement != null || _multiSelectionList.Count > 0)

            {

                SaveState();



                // Targets are copied into a new list before SelectElement(null), so the set of
                // elements to remove stays fixed whatever deselection does to the selection state.
                List<FrameworkElement> toDelete = new List<FrameworkElement>();

                if (_multiSelectionList.Count > 0)

                    toDelete.AddRange(_multiSelectionList);

                else if (_selectedElement != null)

                    toDelete.Add(_selectedElement);
                SelectElement(null); // Désélectionner d'abord

                foreach (var element in toDelete)

                {

                    // Only direct children of DrawingCanvas are removed from it.
                    DrawingCanvas.Children.Remove(element);

                }



                // Called after the removal so the inspector reflects the selection as it is now.
                UpdateInspectorFromSelection();

            }

        }
    }
}
